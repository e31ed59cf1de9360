/*
 * Field validation rules grouped by the kind of value they check. Both JSON libraries write the
 * member names rather than their numbers, which run from RequiredField at 0 to URL at 22, so
 * renaming a member changes saved text while reordering does not.
 */
namespace Zenrilin.Specification;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum ValidationType
{
    //Numeric
    RequiredField,
    Min,
    Max,
    MustBeYes,
    MustBeNo,

    //Date/time
    MinDate,
    MaxDate,
    Past,
    TodayOrPast,
    TodayOrFuture,
    Future,
    DateOfBirth,

    //Text
    MinLen,
    MaxLen,
    WhitelistChars,
    BlacklistChars,
    Regex,
    SSN,
    USPhoneNumber,
    Email,
    USZipCode,
    CreditCardNumber,
    URL
}
