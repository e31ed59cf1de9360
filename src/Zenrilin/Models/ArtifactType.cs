namespace Zenrilin.Models;

/// <summary>
/// The kinds of artifact the public API creates from a specification.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum ArtifactType
{
    Query,
    Form,
    Sheet,
    Report
}
