/*
 * Horizontal alignment, written to JSON as Left, Center or Right by either serializer rather than
 * as 0, 1 or 2.
 */
namespace Zenrilin.Specification;

[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum Alignment
{
    Left,
    Center,
    Right
}
