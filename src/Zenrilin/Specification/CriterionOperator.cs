/*
 * Comparison operators for criteria; both JSON libraries write each member name exactly as
 * declared, so isTrue appears in output with its lowercase first letter, and renaming any member
 * changes saved text.
 */
namespace Zenrilin.Specification;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum CriterionOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanEquals,
    LessThan,
    LessThanEquals,
    Between,
    NotBetween,
    InList,
    NotInList,
    StartsWith,
    NotStartsWith,
    Contains,
    NotContains,
    IsNull,
    IsNotNull,
    IsEmpty,
    IsNotEmpty,
    isTrue,
    IsFalse
}
