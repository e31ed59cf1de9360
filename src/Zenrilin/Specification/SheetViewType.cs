namespace Zenrilin.Specification;

//Shared: created by any user. All other users have access to it.
//Private: created by any user. Only that user has access to it.
//Locked: created by builders. Only builders have access to it.

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum SheetViewType
{
    /// <summary>
    /// Names are written to JSON by the converters, so renaming a member breaks stored sheet views.
    /// </summary>
    Shared,
    Private,
    Locked
}
