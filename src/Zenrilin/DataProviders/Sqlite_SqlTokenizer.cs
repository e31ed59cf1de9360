namespace Zenrilin.DataProviders
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An SQL tokenizer that can be used for parsing Sqlite queries
    /// </summary>
    public class Sqlite_SqlTokenizer : SqlTokenizer
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sql">Query text</param>
        public Sqlite_SqlTokenizer(string sql) : base(sql)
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
        /// Given a SQL query text, returns a list with the query's parameter tokens
        /// </summary>
        /// <param name="sql">Query text</param>
        /// <returns>A list with the query's parameter tokens</returns>
        public static List<ParameterToken> GetParameterTokens(string sql)
        {
            // A fresh tokenizer per call, since reading moves the tokenizer's position. Like
            // Postgres, this dialect turns off bracketed and backticked identifiers and backslash
            // escapes.
            var tokenizer = new Sqlite_SqlTokenizer(sql);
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
            // The reason only carries meaning when false is returned.
            var tokenizer = new Sqlite_SqlTokenizer(sql);
            return tokenizer.IsReadOnlySelect(out reason);
        }

        /// <summary>
        /// Returns a value indicating whether the SQL uses sqlite's AUTOINCREMENT feature
        /// </summary>
        /// <returns>A value indicating whether the SQL uses sqlite's AUTOINCREMENT feature</returns>
        public bool DetectAutoIncrement()
        {
            // The loop stops only at end of input or on a match. After a false result the instance
            // has read everything, so use a new tokenizer for any other scan of the same text.
            while (!this.EndOfInput())
            {
                var token = this.GetNextToken();
                // A null token is skipped and the scan goes on, so it never ends the search early.
                if (token != null)
                {
                    // The whole token is compared, ignoring case. "autoincrement" matches, but a
                    // name that only contains the word, such as "AUTOINCREMENT_ID", does not.
                    if (string.Equals(token, "AUTOINCREMENT", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // This is also the result for empty input.
            return false;
        }
    }
}
