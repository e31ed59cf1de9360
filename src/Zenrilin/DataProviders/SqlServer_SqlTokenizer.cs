using System.Collections.Generic;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// SQL Server dialect: @ parameters, bracketed identifiers, and quotes escaped only by
    /// doubling. The static helpers build a fresh tokenizer per call because a tokenizer cannot be
    /// rewound.
    /// </summary>
    public class SqlServer_SqlTokenizer : SqlTokenizer
    {
        public SqlServer_SqlTokenizer(string sql) : base(sql)
        {
        }

        protected override char ParameterPrefix => '@';
        protected override bool SupportsBracketedIdentifiers => true;
        protected override bool SupportsBacktickedIdentifiers => false;
        protected override bool SupportsBackslashEscapes => false;
        protected override bool SupportsNestedComments => true;

        public static List<ParameterToken> GetParameterTokens(string sql)
        {
            var tokenizer = new SqlServer_SqlTokenizer(sql);
            return tokenizer.GetParameterTokens();
        }

        public static bool IsReadOnlySelect(string sql, out string? reason)
        {
            var tokenizer = new SqlServer_SqlTokenizer(sql);
            return tokenizer.IsReadOnlySelect(out reason);
        }
    }
}
