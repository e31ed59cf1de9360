/*
 * Gathers the possible sources of available values: a static list, a named query, a table or a
 * search, plus flags for offering existing values and for allowing values that were not offered.
 */
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class AvailableValues
{
    public LabelValuePair[]? StaticValues { get; set; }
    public AvailableValuesQuery? AvailableValuesQuery { get; set; }
    public AvailableValuesTable? AvailableValuesTable { get; set; }
    public AvailableValuesSearch? AvailableValuesSearch { get; set; }
    public bool OfferExistingValues { get; set; }
    public bool AllowUnofferedValues { get; set; }
}
