/*
 * Declares an empty type with no members.
 */
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class Crosstab
{
}
