/*
 * Data types, with Unknown as 0 and thus the default; JSON carries names, so reordering members
 * keeps saved text valid while renaming does not.
 */
namespace Zenrilin.Specification;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum DataType
{
    Unknown,
    Text,
    Date,
    DateTime,
    DateTimeTZ,
    Integer,
    Real,
    Bool,
    Uuid,
    Enum,
    Json
}
