/*
 * Builds a system prompt from the database type and schema DDL, sends it with the user's text
 * through ChatClient, and turns the first returned choice into bare SQL. Prompt wording depends on
 * the isQuery flag and on the RDBMS name. The reply is then stripped of a Markdown code fence,
 * trimmed and cut of one trailing semicolon before it is wrapped in a TranslationResult.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Zenrilin.Models;

namespace Zenrilin.AI.OpenAI
{
    public class NaturalLanguageAI
    {
        public static async Task<TranslationResult> TranslateNaturalLanguage(
            string rdbmsName, string all_ddl, string naturalLanguageText, bool isQuery)
        {
            // Null or empty text is rejected before any prompt is built or request is sent.
            if (String.IsNullOrEmpty(naturalLanguageText))
            {
                throw new ApplicationException("Text to translate must be specified.");
            }

            StringBuilder sb = new StringBuilder();
            if (isQuery)
            {
                sb.Append("Given the following SQL tables, write SQL queries in response to user requests.\n");
            }
            else
            {
                sb.Append("Given the following SQL tables, write SQL commands in response to user requests.\n");
            }
            sb.Append("Your response should only have SQL code.\n");
            sb.Append("RDBMS type is " + rdbmsName + ".\n");
            // These comparisons are exact and case-sensitive, so a name such as "mysql" gets no
            // dialect rule but still appears in the RDBMS line above.
            if (rdbmsName == "MySQL"
                || rdbmsName == "PostgreSQL")
            {
                sb.Append("Any query parameters should be named, for example, @foo. Do not use positional parameters.\n");
            }
            else if (rdbmsName == "SQL Server")
            {
                sb.Append("Queries must use SQL syntax and not T-SQL.\n");
            }
            else if (rdbmsName == "Oracle")
            {
                sb.Append("Quote all identifiers.\n");
            }
            sb.Append("If suitable tables or columns don't seem to exist then reply with this exact SQL: select 0\n");
            sb.Append("\n");
            // The DDL comes last, after a blank line, so every instruction comes before the schema
            // text.
            sb.Append(all_ddl);
            SystemChatMessage systemChatMessage = new SystemChatMessage(sb.ToString());
            UserChatMessage userChatMessage = new UserChatMessage(naturalLanguageText);
            ChatCompletionResponse chatCompletionResponse = await ChatClient.GetChatCompletions(
                new List<ChatMessage>() { systemChatMessage, userChatMessage });
            // Only an empty choices list is rejected; any further choices are ignored.
            if (chatCompletionResponse.choices.Count == 0)
            {
                throw new ApplicationException("A valid response was not received from AI.");
            }
            string sql = chatCompletionResponse.choices[0].message.content;
            // Handle Markdown in the OpenAI reply.
            string markdownStart = "```sql";
            string markdownEnd = "```";
            // A reply fenced with a bare ``` and no language tag has that bare opening fence
            // removed instead of the exact "```sql" prefix.
            if (sql.StartsWith(markdownStart, StringComparison.OrdinalIgnoreCase))
            {
                sql = sql.Substring(markdownStart.Length);
            }
            else if (sql.StartsWith(markdownEnd))
            {
                sql = sql.Substring(markdownEnd.Length);
            }
            // Everything from the first remaining fence onward is dropped. For example,
            // "```sql\nselect 1;\n```\nNote" becomes "\nselect 1;\n" here, then "select 1" after
            // the trim and the semicolon cut.
            int pos = sql.IndexOf(markdownEnd);
            if (pos != -1)
            {
                sql = sql.Substring(0, pos);
            }
            // It seems to often return the sql with a semicolon at the end.
            // Since this is a single SQL / T-SQL command, assume the semicolon can be removed.
            sql = sql.Trim();
            // Trimming first means a semicolon followed by a newline is still removed, but only
            // one semicolon is removed.
            if (sql.EndsWith(";"))
            {
                sql = sql.Substring(0, sql.Length - 1);
            }
            TranslationResult translationResult = new TranslationResult();
            translationResult.Sql = sql;
            return translationResult;
        }
    }
}
