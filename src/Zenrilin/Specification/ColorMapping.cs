/*
 * Pairs one value with the color shown for it.
 */
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class ColorMapping
{
    public string? Value { get; set; }
    public string? Color { get; set; }
}
