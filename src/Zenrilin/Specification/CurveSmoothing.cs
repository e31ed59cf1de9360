/*
 * Auto is 0, so an unset field means Auto; On and Off are 100 and 101.
 */
namespace Zenrilin.Specification;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum CurveSmoothing
{
    Auto = 0,
    On = 100,
    Off = 101
}
