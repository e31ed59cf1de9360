using System.Reflection;

namespace Zenrilin.Specification;

/// <summary>
/// A criterion on one field: the leaf of a filter tree, as Criterion's XmlInclude names it.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class FieldCriterion : Criterion
{
}
