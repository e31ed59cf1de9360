namespace Zenrilin.DataProviders
{
    using Zenrilin.Models;

    using System;
    using System.Text;
    using System.Collections.Generic;

    /// <summary>
    /// Common SQL utilities
    /// </summary>
    public static class SqlUtils
    {
        /// <summary>
        /// Performs security checks on an SQL identifier (e.g. a table name or a column name)
        /// and throws an exception if the identifier is potentially dangerous
        /// </summary>
        /// <param name="identifier">The identifier to check</param>
        /// <param name="nameOfIdentifier">The name of the identifier (e.g. "table name" or "column name")</param>
        /// <returns>The SQL identifier</returns>
        public static string SecurityCheckSQLIdentifier(
            string identifier,
            string nameOfIdentifier)
        {
            // README
            // Anyone reviewing this code for security should note that we accept every character that
            // may appear in a CLS-compliant identifier, even if it is a non-Latin character, plus a
            // small list of extra characters. Any other character is rejected.

            string whitelist = " @$#_";
            // A null or empty label falls back to generic wording so the error still reads as a
            // sentence. SafeAppend and SafeAppendList always pass null.
            if (string.IsNullOrEmpty(nameOfIdentifier))
            {
                nameOfIdentifier = "a table or column name";
            }
            
            // Null and empty names are rejected outright rather than producing an empty quoted
            // identifier.
            if (string.IsNullOrEmpty(identifier))
            {
                throw new SecurityException($"Error: {nameOfIdentifier} was not supplied.");
            }

            for (var i=0; i<identifier.Length; i++)
            {
                var c = identifier[i];
                // isFirst is false for every position, so the first character is judged by the
                // same rule as the rest.
                if (!Utils.IsClsCompliantIdentifierChar(c, isFirst: false))
                {
                    // Space, '@', '$', '#' and '_' also pass, so "Order Details" and "#temp" are
                    // accepted. Dots, quotes, brackets, semicolons and hyphens are not, so a
                    // qualified "dbo.Product" fails as one identifier.
                    if (!whitelist.Contains(c))
                    {
                        throw new SecurityException($"Error: {nameOfIdentifier} has a disallowed character ({c}).");
                    }
                }
            }

            // The name is returned unchanged. This check does not escape anything.
            return identifier;
        }

        /// <summary>
        /// Performs security checks on the supplied SQL identifier (e.g. a table name or column name),
        /// and if the identifier is deemed to be safe, it is appended to the supplied StringBuilder
        /// </summary>
        /// <param name="sb">The SQL statement</param>
        /// <param name="identifier">The SQL identifier (e.g. a table name or a column name)</param>
        /// <param name="escaper">This object encapsulates some logic learned from experience to know how to properly escape an identifier</param>
        /// <returns>The supplied StringBuilder</returns>
        public static StringBuilder SafeAppend(
            this StringBuilder sb,
            string identifier,
            IEscapeIdentifier escaper)
        {
            // The check runs on the raw name before escaping, because the escaped form may contain
            // quote characters that the whitelist would reject.
            SecurityCheckSQLIdentifier(identifier, null);
            sb.Append(escaper.EscapeIdentifier(identifier));

            return sb;
        }

        /// <summary>
        /// Performs security checks on a list of SQL identifiers (e.g. a table name or a list of column names),
        /// and if the identifier is deemed to be safe, it is appended to the supplied StringBuilder
        /// </summary>
        /// <param name="sb">The SQL statement</param>
        /// <param name="identifiers">A list with the SQL identifiers</param>
        /// <param name="escaper">This object encapsulates some logic learned from experience to know how to properly escape an identifier</param>
        /// <returns>The supplied StringBuilder</returns>
        public static StringBuilder SafeAppendList(
            this StringBuilder sb,
            List<string> identifiers,
            IEscapeIdentifier escaper)
        {
            var escapedIdentifiers = new List<string>();
            foreach (var identifier in identifiers)
            {
                // A bad name throws before anything is appended, so sb never receives part of the
                // list.
                SecurityCheckSQLIdentifier(identifier, null);
                escapedIdentifiers.Add(escaper.EscapeIdentifier(identifier));
            }

            // An empty list appends nothing. For ["a", "b"] the text appended is the escaped a,
            // then ", ", then the escaped b.
            sb.Append(string.Join(", ", escapedIdentifiers));

            return sb;
        }

        /// <summary>
        /// Appends the supplied SQL identifier, escaped by the supplied escaper, to the supplied StringBuilder
        /// without performing any security checks
        /// </summary>
        /// <param name="sb">The SQL statement</param>
        /// <param name="identifier">The SQL identifier (e.g. a table name, column name or schema name) to append (not checked)</param>
        /// <param name="escaper">The escaper to use</param>
        /// <returns>The supplied StringBuilder</returns>
        public static StringBuilder UnsafeAppend(
            this StringBuilder sb,
            string identifier,
            IEscapeIdentifier escaper)
        {
            // No whitelist check here, so the escaper alone decides what is written.
            sb.Append(escaper.EscapeIdentifier(identifier));

            return sb;
        }

        /// <summary>
        /// Appends a list of identifiers without checking. The identifiers are appended using the supplied escaper to escape them.
        /// </summary>
        /// <param name="sb">The string builder to append the list of escaped identifiers to</param>
        /// <param name="identifiers">The identifiers to append. They will be escaped, but not checked.</param>
        /// <param name="escaper">The escaper to use</param>
        /// <returns>The supplied StringBuilder</returns>
        public static StringBuilder UnsafeAppendList(
            this StringBuilder sb,
            List<string> identifiers,
            IEscapeIdentifier escaper)
        {
            var escapedIdentifiers = new List<string>();
            foreach (var identifier in identifiers)
            {
                // Same joining as SafeAppendList, but without the per-name check.
                escapedIdentifiers.Add(escaper.EscapeIdentifier(identifier));
            }

            sb.Append(string.Join(", ", escapedIdentifiers));
            return sb;
        }
    }
}
