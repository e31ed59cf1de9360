namespace Zenrilin.Models;

/// <summary>
/// An app's public API key, as ResetPublicApiKey hands it out once.
/// </summary>
public class PublicApiKey
{
    public string AppId { get; set; } = null!;
    public string ApiKey { get; set; } = null!;
}
