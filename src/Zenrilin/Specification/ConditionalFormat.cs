/*
 * Pairs a criteria tree, Condition, with a Color, under an Id.
 */
namespace Zenrilin.Specification;

public class ConditionalFormat
{
    public string? Id { get; set; }
    public CompoundCriterion? Condition { get; set; }
    public string? Color { get; set; }
}
