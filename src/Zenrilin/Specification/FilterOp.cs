/*
 * Lacking a JSON converter, these serialize as numbers, so reordering shifts saved values; TopN is
 * 6.
 */
namespace Zenrilin.Specification;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum FilterOp
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEquals,
    LessThan,
    LessThanOrEquals,
    TopN,
    BottomN,
    TopPercent,
    BottomPercent,
    InList
}
