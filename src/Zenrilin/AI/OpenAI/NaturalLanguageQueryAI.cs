/*
 * Turns a user's plain-language request into SQL for a given database type and schema by asking
 * the chat model. TranslateNaturalLanguage checks the input lengths and builds a system prompt
 * from the query-or-command wording, database-specific hints and the DDL. It sends the request as
 * the user message. It then strips Markdown fences, surrounding whitespace and one trailing
 * semicolon from the reply.
 */
namespace Zenrilin.AI.OpenAI;

public class NaturalLanguageQueryAI
{
	public static async Task<Zenrilin.Models.TranslationResult> TranslateNaturalLanguage(string rdbmsName, string all_ddl, string naturalLanguageText, bool isQuery)
	{
		if (string.IsNullOrEmpty(naturalLanguageText))
		{
			throw new ApplicationException("Text to translate must be specified.");
		}
		AIInputLimits.CheckLength(naturalLanguageText, AIInputLimits.MaxTextLength, "Text to translate");
		AIInputLimits.CheckLength(all_ddl, AIInputLimits.MaxSchemaLength, "Database schema");
		AIInputLimits.CheckLength(rdbmsName, AIInputLimits.MaxRdbmsNameLength, "Database type");

		string queryOrUpdate;
		if (isQuery)
		{
			queryOrUpdate = "Given the following SQL tables, write SQL queries in response to user requests.\n";
		}
		else
		{
			queryOrUpdate = "Given the following SQL tables, write SQL commands in response to user requests.\n";
		}

		string prompt = queryOrUpdate;
		prompt += "Your response should only have SQL code.\n";
		prompt += "RDBMS type is " + rdbmsName + ".\n";

		// These matches are exact and case-sensitive, and any other database type gets no extra
		// hint.
		if (rdbmsName == "MySQL" || rdbmsName == "PostgreSQL" || rdbmsName == "ClickHouse")
		{
			prompt += "Any query parameters should be named, for example, @foo. Do not use positional parameters.\n";
		}
		else if (rdbmsName == "SQL Server")
		{
			prompt += "Queries must use SQL syntax and not T-SQL.\n";
		}
		else if (rdbmsName == "Oracle")
		{
			prompt += "Quote all identifiers.\n";
		}

		prompt += "If suitable tables or columns don't seem to exist then reply with this exact SQL: select 0\n";
		prompt += "\n";
		prompt += all_ddl;

		var systemMessage = new SystemChatMessage(prompt);
		var user = new UserChatMessage(naturalLanguageText);

		var response = await ChatClient.GetChatCompletions(new List<ChatMessage>
		{
			systemMessage,
			user,
		});

		if (response.choices.Count == 0)
		{
			throw new ApplicationException("A valid response was not received from AI.");
		}

		var choice = response.choices[0];
		string sql = choice.message.content;

		string markdownStart = "```sql";
		string markdownEnd = "```";
		// Example: a reply of ```sql, newline, select * from t;, newline, ``` is cut to the text
		// between the fences. It is then trimmed and loses its semicolon, giving select * from t.
		if (sql.StartsWith(markdownStart, StringComparison.OrdinalIgnoreCase))
		{
			sql = sql.Substring(markdownStart.Length);
		}
		else if (sql.StartsWith(markdownEnd))
		{
			sql = sql.Substring(markdownEnd.Length);
		}
		int endPosition = sql.IndexOf(markdownEnd);
		if (endPosition != -1)
		{
			sql = sql.Substring(0, endPosition);
		}
		sql = sql.Trim();

		// Force trailing semicolons on queries to be removed
		if (sql.EndsWith(";"))
		{
			sql = sql.Substring(0, sql.Length - 1);
		}	

		return new Zenrilin.Models.TranslationResult
		       {
			       Sql = sql
		       };
	}
}

/// <summary>
/// Request body that RemoteAI posts to the hosting service for the same translation.
/// </summary>
public class NaturalLanguageQueryInput
{
	public string RdbmsName { get; set; }
	public string Ddl { get; set; }
	public string NaturalLanguageText { get; set; }
	public bool IsQuery { get; set; }
}
