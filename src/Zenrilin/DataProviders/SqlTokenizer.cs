/*
 * Scans SQL text one character at a time with a single forward-only cursor, skipping string
 * literals, quoted identifiers and comments so that only live SQL is examined. Subclasses choose
 * the dialect: the parameter prefix and whether brackets, backticks, backslash escapes and nested
 * comments are recognized. GetNextToken, GetParameterTokens, RemoveTrailingSemicolonsAndComments
 * and IsReadOnlySelect all move the same cursor and never reset it, so a second scan on the same
 * instance starts where the first stopped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zenrilin.DataProviders
{
    public abstract class SqlTokenizer
    {
        private string input;
        /// <summary>
        /// Cursor into input, shared by every scan; each skip routine leaves it no further than
        /// input.Length, which EndOfInput relies on by testing for equality.
        /// </summary>
        private int i;

        protected abstract char ParameterPrefix { get; }
        protected abstract bool SupportsBracketedIdentifiers { get; }
        protected abstract bool SupportsBacktickedIdentifiers { get; }
        protected abstract bool SupportsBackslashEscapes { get; }
        protected virtual bool SupportsNestedComments => false;

        public SqlTokenizer(string sql)
        {
            this.input = sql;
            this.i = 0;
        }

        protected bool EndOfInput()
        {
            return this.i == this.input.Length;
        }

        private void SkipWhite()
        {
            while (this.i < this.input.Length && char.IsWhiteSpace(this.input[this.i]))
            {
                ++this.i;
            }
        }

        /// <summary>
        /// The caller has already matched "--"; the line break itself is left for SkipWhite, and a
        /// comment on the last line runs to the end of input.
        /// </summary>
        private void SkipSingleLineComment()
        {
            this.i += 2;
            while (this.i < this.input.Length && this.input[this.i] != '\r' && this.input[this.i] != '\n')
            {
                ++this.i;
            }
        }

        /// <summary>
        /// An unclosed comment consumes the rest of the input. Where comments nest, each /* inside
        /// needs its own */, as the server reads them.
        /// </summary>
        private void SkipMultilineComment()
        {
            this.i += 2;
            int depth = 1;
            while (this.i < this.input.Length)
            {
                if (this.i + 1 < this.input.Length && this.input[this.i] == '*' && this.input[this.i + 1] == '/')
                {
                    this.i += 2;
                    if (--depth == 0)
                        break;
                    continue;
                }
                if (this.SupportsNestedComments && this.i + 1 < this.input.Length && this.input[this.i] == '/' && this.input[this.i + 1] == '*')
                {
                    this.i += 2;
                    ++depth;
                    continue;
                }
                ++this.i;
            }
        }

        /// <summary>
        /// Skips a quoted identifier starting at its opening character; a doubled closing character
        /// is an escaped one and stays inside, so "a""b" or [a]]b] is one item, and an unclosed
        /// item runs to the end of input.
        /// </summary>
        private void SkipEnclosedItem(char beginChar, char endChar)
        {
            ++this.i;
            while (this.i < this.input.Length)
            {
                if (this.input[this.i] == endChar)
                {
                    if (this.i + 1 < this.input.Length && this.input[this.i + 1] == endChar)
                    {
                        ++this.i;
                    }
                    else
                    {
                        ++this.i;
                        break;
                    }
                }
                ++this.i;
            }
        }

        /// <summary>
        /// Skips a single-quoted literal with the same doubling rule, so 'it''s' is one literal;
        /// where backslash escapes apply, the backslash and the next character are skipped as a
        /// pair, so 'a\'b' also stays one literal.
        /// </summary>
        private void SkipString()
        {
            ++this.i;
            while (this.i < this.input.Length)
            {
                if (this.SupportsBackslashEscapes && this.input[this.i] == '\\' && this.i + 1 < this.input.Length)
                {
                    this.i += 2;
                    continue;
                }
                if (this.input[this.i] == '\'')
                {
                    if (this.i + 1 < this.input.Length && this.input[this.i + 1] == '\'')
                    {
                        ++this.i;
                    }
                    else
                    {
                        ++this.i;
                        break;
                    }
                }
                ++this.i;
            }
        }

        private void SkipDoubleQuotedIdentifier()
        {
            SkipEnclosedItem('"', '"');
        }

        private void SkipBracketedIdentifier()
        {
            SkipEnclosedItem('[', ']');
        }

        private void SkipBacktickedIdentifier()
        {
            SkipEnclosedItem('`', '`');
        }

        private void SkipWord()
        {
            int start = i;
            // '@', ':' and '#' are not breakers, so a parameter such as @p or a name such as
            // @@version is read as one word by GetNextToken.
            string wordBreakers = "'\"[]-+*/()=<>!,;.`&|^%?";    // note characters that break words
            while (this.i < this.input.Length && !char.IsWhiteSpace(this.input[this.i]) && wordBreakers.IndexOf(this.input[this.i]) == -1)
            {
                ++this.i;
            }

            // bullet proof this method to always at least consume one char
            // this can happen without this when parsing invalid SQL queries, for example
            // "...cs.crm_tbdesignation a1"
            if (this.i == start && this.i < this.input.Length)
            {
                // A breaker character therefore becomes a one-character token, e.g. "a.b" reads as
                // a, ., b, and "(" is a token of its own.
                ++this.i;
            }
        }

        /// <summary>
        /// Consumes the next SQL token and returns it, or null if the token is a noise token.
        /// </summary>
        public string? GetNextToken()
        {
            SkipWhite();
            if (this.i == this.input.Length)
            {
                return null;
            }

            if (this.input[this.i] == '\'')
            {
                SkipString();
                return null;
            }
            if (this.input[this.i] == '"')
            {
                SkipDoubleQuotedIdentifier();
                return null;
            }
            if (this.SupportsBracketedIdentifiers && this.input[this.i] == '[')
            {
                SkipBracketedIdentifier();
                return null;
            }
            if (this.SupportsBacktickedIdentifiers && this.input[this.i] == '`')
            {
                SkipBacktickedIdentifier();
                return null;
            }
            if (this.i + 1 < this.input.Length && this.input[this.i] == '-' && this.input[this.i + 1] == '-')
            {
                SkipSingleLineComment();
                return null;
            }
            if (this.i + 1 < this.input.Length && this.input[this.i] == '/' && this.input[i + 1] == '*')
            {
                SkipMultilineComment();
                return null;
            }

            int start = this.i;
            SkipWord();
            return this.input.Substring(start, this.i - start);
        }

        private string GetParameterName()
        {
            ++this.i;	// skip the @ or :
            var sb = new StringBuilder();
            while (this.i < this.input.Length && (char.IsLetterOrDigit(this.input[this.i]) || "_@#".IndexOf(this.input[this.i]) != -1))
            {
                sb.Append(this.input[this.i]);
                ++this.i;
            }
            return sb.ToString();
        }

        public List<ParameterToken> GetParameterTokens()
        {
            var parameters = new List<ParameterToken>();
            while (this.i < this.input.Length)
            {
                this.SkipWhite();
                if (this.i == this.input.Length)
                {
                    break;
                }

                if (this.input[this.i] == '\'')
                {
                    this.SkipString();
                    continue;
                }
                if (this.input[this.i] == '"')
                {
                    this.SkipDoubleQuotedIdentifier();
                    continue;
                }
                if (this.SupportsBracketedIdentifiers && this.input[this.i] == '[')
                {
                    this.SkipBracketedIdentifier();
                    continue;
                }
                if (this.SupportsBacktickedIdentifiers && this.input[this.i] == '`')
                {
                    this.SkipBacktickedIdentifier();
                    continue;
                }
                if (this.i + 1 < this.input.Length && this.input[this.i] == '-' && this.input[this.i + 1] == '-')
                {
                    this.SkipSingleLineComment();
                    continue;
                }
                if (this.i + 1 < this.input.Length && this.input[this.i] == '/' && this.input[this.i + 1] == '*')
                {
                    this.SkipMultilineComment();
                    continue;
                }
                else // we couldn't do a clean skip, must be an interesting token
                {
                    // The prefix must be followed directly by a letter, so @@version falls through
                    // to SkipWord and is swallowed as an ordinary word; a prefix inside a word, as
                    // in a@b, is never seen here because SkipWord consumes the whole word.
                    // ParameterToken records the position of the prefix.
                    if (this.i + 1 < this.input.Length && this.input[this.i] == this.ParameterPrefix && char.IsLetter(this.input[this.i + 1]))
                    {
                        int start = this.i;
                        string parameterName = this.GetParameterName();
                        parameters.Add(new ParameterToken(parameterName, start));
                        continue;
                    }

                    // consume any other characters that we have not deliberately skipped
                    this.SkipWord();
                }
            }

            return parameters;
        }

        /// <summary>
        /// Removes trailing semi-colons, white space and comments from the specified query.
        /// </summary>
        public string RemoveTrailingSemicolonsAndComments()
        {
            // end holds the index just past the last token that is neither a comment nor a
            // semicolon; strings and quoted identifiers count as content. E.g. "select 1; -- done"
            // returns "select 1", "a; b;" returns "a; b", and input holding only comments or
            // semicolons returns an empty string.
            int end = 0;
            while (true)
            {
                SkipWhite();
                if (this.i == this.input.Length)
                {
                    break;
                }

                bool isComment = (this.i + 1 < this.input.Length
                    && (
                        (this.input[this.i] == '-' && this.input[this.i + 1] == '-')
                        || (this.input[this.i] == '/' && this.input[i + 1] == '*')
                    )
                );
                bool isSemicolon = this.input[this.i] == ';';

                // The flags are taken before GetNextToken moves the cursor past the token.
                this.GetNextToken();
                if (!isComment && !isSemicolon)
                {
                    end = this.i;
                }
            }
            return this.input.Substring(0, end);
        }

        /// <summary>
        /// Matched case-insensitively against whole tokens, so updated_at does not match UPDATE,
        /// while a bare identifier spelled like a listed word, such as a column named comment,
        /// does; INTO is listed so SELECT ... INTO is refused.
        /// </summary>
        private static readonly HashSet<string> ForbiddenKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            // DML
            "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE",
            // DDL
            "CREATE", "ALTER", "DROP", "RENAME", "COMMENT",
            // DCL
            "GRANT", "REVOKE", "DENY",
            // stored procedures / anonymous blocks
            "EXEC", "EXECUTE", "CALL", "DO",
            // session / transaction control and other administrative commands
            "SET", "USE", "LOCK", "KILL", "SHUTDOWN", "WAITFOR", "BEGIN", "COMMIT", "PURGE", "FLASHBACK", "AUDIT", "INTO", "COPY", "LOAD", "OPENROWSET", "OPENQUERY", "OPENDATASOURCE", "PRAGMA", "ATTACH", "DETACH", "VACUUM", "REINDEX", "ROLLBACK", "SAVEPOINT"
        };

        /// <summary>
        /// Returns true when the SQL is a safe read-only SELECT statement: it
        /// must look like a SELECT (or a CTE whose body is a SELECT) and contain
        /// no keywords that modify data, change the schema, or execute
        /// statements, ignoring anything inside quotes, brackets or comments.
        /// Trailing semicolons are permitted.  The reason the query was
        /// rejected is returned on failure so it can be explained to the user.
        /// </summary>
        public bool IsReadOnlySelect(out string? reason)
        {
            if (this.input.Contains("/*!"))
            {
                reason = "Executable comments are not allowed.";
                return false;
            }

            bool sawContent = false;
            bool sawSemicolon = false;

            while (!this.EndOfInput())
            {
                string? token = this.GetNextToken();
                if (token is null)
                {
                    continue;   // white space, string, quoted identifier or comment
                }

                // After the first semicolon only further semicolons may follow, e.g. "select 1;;"
                // passes and "select 1; select 2" fails.
                if (sawSemicolon)
                {
                    if (token != ";")
                    {
                        reason = "Multiple statements are not allowed. Combine into a single SELECT statement, or use a CTE (WITH ... SELECT) if you need intermediate results.";
                        return false;    // anything after the semicolon is another statement
                    }
                    continue;
                }
                else if (token == ";")
                {
                    sawSemicolon = true;
                    continue;
                }

                // The first real token after any opening parentheses decides the statement kind,
                // and it is not itself checked against ForbiddenKeywords.
                if (!sawContent)
                {
                    // leading opening parentheses (e.g. "(SELECT ...)") are skipped.
                    if (token == "(")
                    {
                        continue;
                    }

                    sawContent = true;
                    if (!string.Equals(token, "SELECT", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(token, "WITH", StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "Only a single read-only SELECT statement is allowed. Statement must begin with SELECT or WITH (for CTEs).";
                        return false;
                    }
                    continue;
                }

                // Text inside strings, quoted identifiers and comments never reaches this check
                // because GetNextToken returns null for it, so a double-quoted "delete" identifier
                // is allowed.
                if (ForbiddenKeywords.Contains(token))
                {
                    reason = "Forbidden keyword '" + token + "' found. Only read-only SELECT queries are permitted -- no data modification (INSERT/UPDATE/DELETE), schema changes (CREATE/ALTER/DROP), or administrative commands are allowed. Rewrite the query as a pure SELECT.";
                    return false;
                }
            }

            // Also reached when the text held only comments, opening parentheses or semicolons.
            if (!sawContent)
            {
                reason = "The query is empty.";
                return false;
            }

            reason = null;
            return true;
        }

    }
}
