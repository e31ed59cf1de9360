namespace Zenrilin.AI.OpenAI;

/// <summary>
/// Serialized as {"field","dataType"} objects into the user message.
/// </summary>
public class FieldForLayout
{
	public string field { get; set; }
	public string dataType { get; set; }
};

/// <summary>
/// Names match the lowercase keys the prompt asks for. The prompt asks for a width of 1 to 4, but
/// nothing here checks it.
/// </summary>
public class FieldLayoutSuggestion
{
	public string field { get; set; }
	public int width { get; set; }
}

public class RowLayoutSuggestion
{
	public FieldLayoutSuggestion[] fields { get; set; }
}

public class SectionLayoutSuggestion
{
	public string title { get; set; }
	public RowLayoutSuggestion[] rows { get; set; }
}

public class FormLayoutSuggestion
{
	public SectionLayoutSuggestion[] sections { get; set; }
}
