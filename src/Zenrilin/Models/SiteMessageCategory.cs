/*
 * Site message severities, written as their names by both Newtonsoft.Json and System.Text.Json.
 */
namespace Zenrilin.Models;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum SiteMessageCategory
{
    None,
    Information,
    Warning,
    Error
}
