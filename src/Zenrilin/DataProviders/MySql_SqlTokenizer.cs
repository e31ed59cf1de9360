/*
 * Binds the shared tokenizer to MySQL rules: parameters start with '@', backtick-quoted
 * identifiers and backslash escapes inside string literals are recognized, and square brackets are
 * not. Each static helper builds a fresh tokenizer for one scan, because an instance's cursor only
 * moves forward.
 */
using System.Collections.Generic;

namespace Zenrilin.DataProviders
{
    public class MySql_SqlTokenizer : SqlTokenizer
    {
        public MySql_SqlTokenizer(string sql) : base(sql)
        {
        }

        protected override char ParameterPrefix => '@';
        protected override bool SupportsBracketedIdentifiers => false;
        protected override bool SupportsBacktickedIdentifiers => true;
        protected override bool SupportsBackslashEscapes => true;

        public static List<ParameterToken> GetParameterTokens(string sql)
        {
            var tokenizer = new MySql_SqlTokenizer(sql);
            return tokenizer.GetParameterTokens();
        }

        public static bool IsReadOnlySelect(string sql, out string? reason)
        {
            var tokenizer = new MySql_SqlTokenizer(sql);
            return tokenizer.IsReadOnlySelect(out reason);
        }
    }
}
