/*
 * Special defaults such as today's date or the signed-in user's first name, last name or email;
 * None, value 0, means no special default.
 */
namespace Zenrilin.Specification;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum SpecialDefaultValue
{
    None,
    Today,
    LoggedInUsersFirstName,
    LoggedInUsersLastName,
    LoggedInUsersEmail
}
