/*
 * Names a query, plus the result fields that supply each value and its label.
 */
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class AvailableValuesQuery
{
    public string? QueryName { get; set; }
    public string? ValueField { get; set; }
    public string? LabelField { get; set; }
}
