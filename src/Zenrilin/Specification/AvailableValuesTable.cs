/*
 * Names a schema and table, plus the columns that supply each value and its label.
 */
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class AvailableValuesTable
{
    public string? Schema { get; set; }
    public string? Table { get; set; }
    public string? ValueField { get; set; }
    public string? LabelField { get; set; }
}
