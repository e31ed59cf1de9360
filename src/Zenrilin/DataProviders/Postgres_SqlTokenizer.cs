namespace Zenrilin.DataProviders
{
    using System.Collections.Generic;

    /// <summary>
    /// An SQL tokenizer that can be used for parsing Postgres queries
    /// </summary>
    public class Postgres_SqlTokenizer : SqlTokenizer
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sql">Query text</param>
        public Postgres_SqlTokenizer(string sql) : base(sql)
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
        protected override bool SupportsBacktickedIdentifiers => false;

        /// <summary>
        /// Gets a value indicating whether this tokenizer supports copying backslash in string literals
        /// </summary>
        protected override bool SupportsBackslashEscapes => false;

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
            // A new tokenizer is built for every call because a tokenizer reads through its text
            // from start to end and keeps its position. The settings above differ from ClickHouse
            // in two ways: backticks are not identifier quotes here, and backslash escapes are not
            // enabled.
            var tokenizer = new Postgres_SqlTokenizer(sql);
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
            // The reason is set by the tokenizer's own check, with the same per-call instance rule
            // as GetParameterTokens. Read it only when the result is false.
            var tokenizer = new Postgres_SqlTokenizer(sql);
            return tokenizer.IsReadOnlySelect(out reason);
        }
    }
}
