namespace Zenrilin.Models;

/// <summary>
/// What to translate into SQL: the request in plain language, and whether it asks for a query
/// (rather than a change to the data).
/// </summary>
public class TranslationInput
{
    public string NaturalLanguage { get; set; } = null!;
    public bool IsQuery { get; set; }
}
