/*
 * Binds the shared tokenizer to Oracle rules: parameters start with ':', neither square brackets
 * nor backticks quote identifiers, and a backslash inside a string literal is an ordinary
 * character. Each static helper builds a fresh tokenizer, because one instance's cursor only
 * advances.
 */
using System.Collections.Generic;

namespace Zenrilin.DataProviders
{
    public class Oracle_SqlTokenizer : SqlTokenizer
    {
        public Oracle_SqlTokenizer(string sql) : base(sql)
        {
        }

        protected override char ParameterPrefix => ':';
        protected override bool SupportsBracketedIdentifiers => false;
        protected override bool SupportsBacktickedIdentifiers => false;
        protected override bool SupportsBackslashEscapes => false;

        public static List<ParameterToken> GetParameterTokens(string sql)
        {
            var tokenizer = new Oracle_SqlTokenizer(sql);
            return tokenizer.GetParameterTokens();
        }

        public static bool IsReadOnlySelect(string sql, out string? reason)
        {
            var tokenizer = new Oracle_SqlTokenizer(sql);
            return tokenizer.IsReadOnlySelect(out reason);
        }
    }
}
