/*
 * Join kinds with fixed numbers, Unknown being 0 so an unset join is Unknown; JSON still carries
 * the names.
 */
namespace Zenrilin.Specification;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum JoinType
{
    Unknown = 0,
    Inner = 1,
    LeftOuter = 2,
    RightOuter = 3,
    FullOuter = 4
}
