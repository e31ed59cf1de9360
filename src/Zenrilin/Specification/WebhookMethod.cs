/*
 * Both JSON libraries write these as the uppercase member names, such as POST, so saved JSON
 * matches the usual HTTP method spelling.
 */
namespace Zenrilin.Specification;

/// <summary>
/// HTTP methods supported by webhook operators
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum WebhookMethod
{
    GET,
    POST,
    PUT,
    PATCH,
    DELETE
}
