/*
 * Functions a criterion can name, with None as value 0 and so the default; both serializers write
 * member names.
 */
namespace Zenrilin.Specification;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum CriterionFunction
{
    None,
    Date,
    Year,
    Month,
    Quarter
}
