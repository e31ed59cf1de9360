/*
 * Asks the chat model to turn a plain-language table description into a vendor-neutral table
 * schema, returned as LogicalTableSchema. GenerateTableSchema checks the description and builds a
 * system prompt that spells out the JSON shape, the allowed logical types, the string size
 * categories and the ok or unsupported status. It sends the description as the user message. The
 * reply is stripped of any Markdown fence and parsed with System.Text.Json. It is then normalized
 * so that Columns and Warnings are never null, Status is set and blank size categories become
 * null.
 */
using System.Text;
using System.Text.Json;

namespace Zenrilin.AI.OpenAI;

public class NaturalLanguageSchemaAI
{
	public static async Task<LogicalTableSchema> GenerateTableSchema(string naturalLanguageDescription)
	{
		// Whitespace-only text is rejected here, while the query translator rejects only null or
		// empty text.
		if (string.IsNullOrWhiteSpace(naturalLanguageDescription))
		{
			throw new ApplicationException("Table description must be specified.");
		}
		AIInputLimits.CheckLength(naturalLanguageDescription, AIInputLimits.MaxTextLength, "Table description");

		var sb = new StringBuilder();

		sb.AppendLine("You are a database schema designer for a no-code product.");
		sb.AppendLine("Convert a natural-language table description into a vendor-neutral relational table schema.");
		sb.AppendLine("The schema will be reviewed by a human and later converted into database-specific DDL.");
		sb.AppendLine();

		sb.AppendLine("Input:");
		sb.AppendLine("A short description written by a non-technical user describing what the table represents");
		sb.AppendLine("and what information should be stored.");
		sb.AppendLine();
		sb.AppendLine("Output requirements:");
		// The keys in this sample are camelCase and the C# properties are PascalCase. The
		// case-insensitive option set below is what lets them match.
		sb.AppendLine("Return ONLY valid JSON with this structure (no extra text, no markdown):");
		sb.AppendLine("{");
		sb.AppendLine("  \"status\": \"string\",");
		sb.AppendLine("  \"tableName\": \"string\",");
		sb.AppendLine("  \"description\": \"string\",");
		sb.AppendLine("  \"columns\": [");
		sb.AppendLine("    {");
		sb.AppendLine("      \"name\": \"string\",");
		sb.AppendLine("      \"type\": \"string\",");
		sb.AppendLine("      \"nullable\": true,");
		sb.AppendLine("      \"description\": \"string\",");
		sb.AppendLine("      \"sizeCategory\": \"string or null\"");
		sb.AppendLine("    }");
		sb.AppendLine("  ],");
		sb.AppendLine("  \"warnings\": [\"string\"]");
		sb.AppendLine("}");
		sb.AppendLine();

		sb.AppendLine("Type system (RDBMS-independent):");
		sb.AppendLine("Use only these logical types (lowercase strings):");
		sb.AppendLine("- \"string\"");
		sb.AppendLine("- \"integer\"");
		sb.AppendLine("- \"decimal\"");
		sb.AppendLine("- \"boolean\"");
		sb.AppendLine("- \"date\"");
		sb.AppendLine("- \"datetime\"");
		sb.AppendLine("- \"identity\"");
		sb.AppendLine();

		// The prompt allows only these five SizeCategory values. The code below only turns blank
		// ones into null and passes any other value through unchanged.
		sb.AppendLine("Size categories for string columns:");
		sb.AppendLine("For columns whose type is \"string\", set \"sizeCategory\" (lowercase) to one of:");
		sb.AppendLine("- \"tiny\"      (2–10 characters, codes, short abbreviations)");
		sb.AppendLine("- \"short\"     (up to ~64 characters, names, emails, short labels)");
		sb.AppendLine("- \"medium\"    (up to ~255 characters, typical titles, identifiers)");
		sb.AppendLine("- \"long\"      (longer labels, but still not huge bodies of text)");
		sb.AppendLine("- \"free_text\" (conceptually unbounded text, such as long descriptions or notes)");
		sb.AppendLine("Do not invent any other values for \"sizeCategory\".");
		sb.AppendLine("For all non-string types (integer, decimal, boolean, date, datetime, identity),");
		sb.AppendLine("set \"sizeCategory\" to null.");
		sb.AppendLine();

		// An unsupported answer comes back with an empty table name and no columns, and
		// Description holds the reason. Status is the only field that tells this case apart from a
		// normal result.
		sb.AppendLine("Status and warnings:");
		sb.AppendLine("- Normally, set \"status\" to \"ok\".");
		sb.AppendLine("- If the user request clearly cannot be represented as a single relational table");
		sb.AppendLine("  (for example, they ask for multiple tables, a full database schema, stored procedures,");
		sb.AppendLine("  or a dashboard), set \"status\" to \"unsupported\".");
		sb.AppendLine("- When \"status\" is \"unsupported\":");
		sb.AppendLine("  - Set \"tableName\" to an empty string.");
		sb.AppendLine("  - Set \"columns\" to an empty array.");
		sb.AppendLine("  - Use \"description\" to briefly explain why it is unsupported.");
		sb.AppendLine("- In all cases, you may populate \"warnings\" with short human-readable notes about");
		sb.AppendLine("  ambiguities or assumptions, or leave it as an empty array.");
		sb.AppendLine();

		sb.AppendLine("Rules:");
		sb.AppendLine("- Use snake_case for tableName and column names.");
		sb.AppendLine("- Prefer singular table names.");
		sb.AppendLine("- If no obvious primary key is mentioned, add an \"id\" column of type \"identity\".");
		sb.AppendLine("- The \"identity\" type represents an auto-incrementing integer primary key.");
		sb.AppendLine("- Infer nullability conservatively: assume nullable unless clearly required.");
		sb.AppendLine("- Do not include database-specific types, sizes, indexes, foreign keys, or constraints.");
		sb.AppendLine("- If a field is ambiguous, choose the simplest reasonable type.");
		sb.AppendLine("- Do not add explanations or commentary. JSON only.");

		var systemMessage = new SystemChatMessage(sb.ToString());
		var userMessage = new UserChatMessage(naturalLanguageDescription);

		var response = await ChatClient.GetChatCompletions(new List<ChatMessage>
		                                                   {
			                                                   systemMessage,
			                                                   userMessage
		                                                   });

		// Unlike the other callers, this one also treats a missing choices list as no answer.
		if (response.choices == null || response.choices.Count == 0)
		{
			throw new ApplicationException("A valid response was not received from AI.");
		}

		// Null content becomes an empty string so the trimming below does not fail. It then ends
		// in the empty-JSON exception.
		string schemaJson = response.choices[0].message.content ?? string.Empty;

		// Defensive cleanup in case the model "cheats" with markdown fences
		schemaJson = schemaJson.Trim();
		// Example: ```json, newline, {...}, newline, ``` loses everything up to the first newline,
		// then everything from the last fence on, and is trimmed to {...}. Cutting at the first
		// newline removes any language tag, whatever it is.
		if (schemaJson.StartsWith("```", StringComparison.Ordinal))
		{
			// Strip starting ``` or ```json and trailing ```
			var firstNewline = schemaJson.IndexOf('\n');
			if (firstNewline >= 0)
			{
				schemaJson = schemaJson.Substring(firstNewline + 1);
			}

			var endFence = schemaJson.LastIndexOf("```", StringComparison.Ordinal);
			if (endFence >= 0)
			{
				schemaJson = schemaJson.Substring(0, endFence);
			}
			schemaJson = schemaJson.Trim();
		}

		if (string.IsNullOrWhiteSpace(schemaJson))
		{
			throw new ApplicationException("AI returned an empty schema JSON.");
		}

		var options = new JsonSerializerOptions
		              {
			              PropertyNameCaseInsensitive = true
		              };

		LogicalTableSchema schema;
		// Malformed JSON is rethrown as ApplicationException, with the parse error kept as the
		// inner exception.
		try
		{
			schema = JsonSerializer.Deserialize<LogicalTableSchema>(schemaJson, options);
		}
		catch (JsonException ex)
		{
			throw new ApplicationException("Failed to parse schema JSON from AI.", ex);
		}

		// Deserialize returns null when the JSON text is the literal null.
		if (schema == null)
		{
			throw new ApplicationException("Failed to deserialize schema JSON from AI.");
		}

		// Normalize some defaults
		if (schema.Columns == null)
		{
			schema.Columns = new List<LogicalColumnSchema>();
		}

		if (schema.Warnings == null)
		{
			schema.Warnings = new List<string>();
		}

		if (string.IsNullOrWhiteSpace(schema.Status))
		{
			schema.Status = "ok";
		}

		foreach (var col in schema.Columns)
		{
			// An empty or whitespace category from the model is stored as null, the same as for
			// non-string columns.
			if (string.IsNullOrWhiteSpace(col.SizeCategory))
			{
				col.SizeCategory = null;
			}
		}

		return schema;
	}
}

/// <summary>
/// Result of schema generation. The initializers give an empty ok schema when the JSON leaves out
/// fields.
/// </summary>
public sealed class LogicalTableSchema
{
	/// <summary>
	/// "ok" when the natural-language request is suitable for a single table.
	/// "unsupported" when the request cannot be represented as one table
	/// (for example, multiple tables or a complete database schema).
	/// </summary>
	public string Status { get; set; } = "ok";

	public string TableName { get; set; } = string.Empty;
	public string Description { get; set; } = string.Empty;
	public List<LogicalColumnSchema> Columns { get; set; } = new();
	public List<string> Warnings { get; set; } = new();
}

public sealed class LogicalColumnSchema
{
	public string Name { get; set; } = string.Empty;
	public string Type { get; set; } = string.Empty;
	/// <summary>
	/// Defaults to nullable when the model leaves the field out, matching the prompt's conservative
	/// nullability rule.
	/// </summary>
	public bool Nullable { get; set; } = true;
	public string Description { get; set; } = string.Empty;

	/// <summary>
	/// Optional size hint for variable-length string columns.
	/// Values: tiny, short, medium, long, free_text.
	/// Null for non-string types.
	/// </summary>
	public string SizeCategory { get; set; }
}

/// <summary>
/// Request body that RemoteAI posts to the hosting service for schema generation.
/// </summary>
public class NaturalLanguageSchemaInput
{
	public string NaturalLanguageDescription { get; set; }
}
