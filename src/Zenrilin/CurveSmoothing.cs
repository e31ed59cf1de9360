/*
 * Three curve-smoothing settings, serialized as their names under both System.Text.Json and
 * Newtonsoft.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

[JsonConverter(typeof(JsonStringEnumConverter))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
public enum CurveSmoothing
{
    Auto = 0,
    On = 100,
    Off = 101
}
