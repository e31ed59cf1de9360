/*
 * Action kinds, written by both JSON libraries as member names, so renaming one stops previously
 * saved JSON with the old name from reading back.
 */
namespace Zenrilin.Specification;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum ActionType
{
    Hide,
    Disable,
    ClearAndDisable,
    SetValue,
    FailSubmit
}
