namespace Zenrilin.DataProviders
{
    using System.Collections.Generic;

    /// <summary>
    /// An SQL tokenizer that can be used for parsing ClickHouse queries
    /// </summary>
    public class ClickHouse_SqlTokenizer : SqlTokenizer
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sql">Query text</param>
        public ClickHouse_SqlTokenizer(string sql) : base(sql)
        {
        }

        /// <summary>
        /// The prefix to indicate that this is a query parameter.
        /// </summary>
        protected override char ParameterPrefix => '@';

        /// <summary>
        /// Gets a value indicating whether this tokenizer supports bracketed identifiers (e.g. "[Customer]")
        /// </summary>
        protected override bool SupportsBracketedIdentifiers => false;

        /// <summary>
        /// Gets a value indicating whether this tokenizer supports backquotes surrounding identifiers (e.g. "`Customer`")
        /// </summary>
        protected override bool SupportsBacktickedIdentifiers => true;

        /// <summary>
        /// Gets a value indicating whether this tokenizer supports copying backslash in string literals
        /// </summary>
        protected override bool SupportsBackslashEscapes => true;

        /// <summary>
        /// Gets a value indicating whether block comments nest, each /* needing its own */
        /// </summary>
        protected override bool SupportsNestedComments => true;

        /// <summary>
        /// Given a SQL query text, returns a list with the query's parameter tokens
        /// </summary>
        /// <param name="sql">Query text</param>
        /// <returns>A list with the query's parameter tokens</returns>
        public static List<ParameterToken> GetParameterTokens(string sql)
        {
            // Unlike the Postgres and Sqlite tokenizers, this one enables backticked identifiers
            // and backslash escapes in string literals. Quoted text is then read by those rules
            // when looking for '@' parameters.
            var tokenizer = new ClickHouse_SqlTokenizer(sql);
            return tokenizer.GetParameterTokens();
        }

        /// <summary>
        /// Returns a value indicating whether the query is a read-only select
        /// </summary>
        /// <param name="sql">The query text</param>
        /// <param name="reason">If not read-only, explains why</param>
        /// <returns>A value indicating whether the query is a read-only select</returns>
        public static bool IsReadOnlySelect(
            string sql,
            out string reason)
        {
            // A new instance is built per call so each check starts at the beginning of the text.
            var tokenizer = new ClickHouse_SqlTokenizer(sql);
            return tokenizer.IsReadOnlySelect(out reason);
        }
    }
}
