/*
 * Names and describes a dashboard and lists the items laid out on it.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class Dashboard
{
    public string? DashboardName { get; set; }
    public string? Description { get; set; }
    public List<DashboardItem>? Items { get; set; }
}
