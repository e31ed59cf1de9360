/*
 * Value kinds for fields, serialized as names; as the last members, AutoNumber is 14 and
 * CreatedTimestamp 15. The name matches System.ValueType, so code importing both namespaces must
 * qualify it.
 */
namespace Zenrilin.Specification;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum ValueType
{
    Text,
    Number,
    Boolean,
    Date,
    DateTime,
    DateTimeTZ,
    MultilineText,
    Money,
    Rating,
    Email,
    Url,
    USPhoneNumber,
    SocialSecurityNumber,
    USZipCode,

    // New "Auto-Calculated" value types
    AutoNumber,        // Formula: Counter
    CreatedTimestamp   // Formula: Now/UTCNow
}
