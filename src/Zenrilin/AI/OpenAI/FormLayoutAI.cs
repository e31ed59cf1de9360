/*
 * Asks the chat model to arrange a form's fields into sections and rows, with widths in each row
 * adding up to at most four units, and then parses its JSON answer. LayoutForm caps the field
 * count and the name lengths. The fixed layout instructions go in the system message and the
 * serialized field list goes in the user message. Any Markdown code fence around the reply is
 * stripped before it is deserialized into FormLayoutSuggestion.
 */
namespace Zenrilin.AI.OpenAI;

public class FormLayoutAI
{
	/// <summary>
	/// The sample JSON fixes the shape of the reply. Its keys must match the property names of the
	/// FormLayoutSuggestion classes, or those values stay unset after deserialization.
	/// </summary>
	static readonly string formLayoutSystemPrompt = @"
Supplied below are fields to be displayed in a data entry form.
Your job is to lay out the form.
The form should have multiple rows of fields.
Each row must have a minumum of 1 field and a maximum of 4.
Arrange the fields such that similar fields are displayed together, keeping in mind that some rows can have more than one field.
Consider text length when arranging fields. Fields that are likely to be long should have their own row.
Suggest a width for each field. Width can vary from 1 unit to 4 units and must be a whole number.
Total available width for a row is 4 units, and the sum of the widths of all fields in a row cannot exceed 4 units.
Numeric and date fields should have a width of 1 or 2 units.
Boolean fields should have width of 4 units.
Text fields can have a width of 1 to 4 units depending on content.
When possible, size the fields such that they fill the width of every row.

If there are groups of rows that can be clearly identifiable as belonging together, then divide the rows into sections.
Each section should have a minumum of two rows, three or more would be preferable. It is acceptable to only have one section.

If field names provide no context and appear to be similar, treat them uniformly with equal widths and organize them in a straightforward manner.

Your answer must be in the following JSON format, and should not have any other output:
{
  ""sections"": [
    {
      ""title"": ""Personal"",
      ""rows"": [
        { ""fields"": [ { ""field"": ""emp_no"", ""width"": 1 } ] },
        { ""fields"": [ { ""field"": ""first_name"", ""width"": 2 }, { ""field"": ""last_name"", ""width"": 2 } ] },
        { ""fields"": [ { ""field"": ""salary"", ""width"": 1 }, { ""field"": ""commission"", ""width"": 1 } ] }
      ]
    }
  ]
}
";

	public static async Task<FormLayoutSuggestion> LayoutForm(List<FieldForLayout> fields)
	{
		// A null list passes these checks and is serialized as null in the user message.
		if (fields != null && fields.Count > 300)
		{
			throw new ApplicationException($"Too many fields for AI layout (maximum {300}).");
		}
		foreach (var f in (fields ?? new List<FieldForLayout>()))
		{
			// f?.field guards against null entries, and CheckLength ignores null or empty values,
			// so only over-long names throw.
			AIInputLimits.CheckLength(f?.field, AIInputLimits.MaxNamedObjectLength, "Field name");
			AIInputLimits.CheckLength(f?.dataType, AIInputLimits.MaxNamedObjectLength, "Field data type");
		}
		var systemMessage = new SystemChatMessage(formLayoutSystemPrompt);

		var fieldListData = Newtonsoft.Json.JsonConvert.SerializeObject(fields);
		var user = new UserChatMessage("Here are the fields to arrange and their data types:\r\n" + fieldListData);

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
		string formLayoutData = choice.message.content;

		// OpenAI sometimes returns the JSON encursed in text. Let's try to strip that off.
		// Look for ```json at the start and for ``` at a later position.
		// Strip the ```json.
		// Keep text up to ``` but do not include that.

		string jsonStart = "```json";
		string jsonEnd = "```";
		// Example: a reply of ```json, newline, {...}, newline, ``` loses its opening seven
		// characters here. It is then cut at the closing fence below, which leaves newline-padded
		// JSON that the deserializer accepts.
		if (formLayoutData.StartsWith(jsonStart, StringComparison.OrdinalIgnoreCase))
		{
			formLayoutData = formLayoutData.Substring(jsonStart.Length);
		}
		else if (formLayoutData.StartsWith(jsonEnd))
		{
			formLayoutData = formLayoutData.Substring(jsonEnd.Length);
		}
		// Only the first fence after the stripped opening counts, and a reply with no fence at all
		// is kept whole.
		int endPosition = formLayoutData.IndexOf(jsonEnd);
		if (endPosition != -1)
		{
			formLayoutData = formLayoutData.Substring(0, endPosition);
		}

		FormLayoutSuggestion suggestion = Newtonsoft.Json.JsonConvert.DeserializeObject<FormLayoutSuggestion>(formLayoutData);
		return suggestion;
	}
}
