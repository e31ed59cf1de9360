/*
 * Combines criteria as All or Any; both JSON libraries write the name, not the number.
 */
namespace Zenrilin.Specification;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum CompoundCriterionType
{
    All,
    Any
}
