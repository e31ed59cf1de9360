/*
 * Holds one action: its id and ActionType, the field it concerns, a value, and an error message.
 */
using System.Reflection;
using Newtonsoft.Json;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class Action
{
    public string? Id { get; set; }
    public ActionType ActionType { get; set; }
    public string? FieldName { get; set; }
    public string? Value { get; set; }
    public string? ErrorMessage { get; set; }
}
