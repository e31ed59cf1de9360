/*
 * Auto is 0 and the default; Thin, Medium and Thick are 100, 200 and 300, but JSON stores names.
 */
namespace Zenrilin.Specification;
    
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum StrokeWidth
{
    Auto = 0,
    Thin = 100,
    Medium = 200,
    Thick = 300
}
