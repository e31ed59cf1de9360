/*
 * Marks a date criterion as Specific or Relative; JSON holds the names, so reordering members
 * keeps existing JSON readable.
 */
namespace Zenrilin.Specification;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum CriterionDateType
{
    Specific,
    Relative
}
