/*
 * Names a schema and table to search, the value and label fields, and extra fields with labels to
 * display; DeepClone gives a copy whose display list is separate.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class AvailableValuesSearch
{
    public string? Schema { get; set; }
    public string? Table { get; set; }
    public string? ValueField { get; set; }
    public string? LabelField { get; set; }
    public List<FieldAndLabel>? DisplayFields { get; set; }

    /// <summary>
    /// MemberwiseClone copies the string properties. DisplayFields gets a new list holding the same
    /// elements, so adding or removing entries on the clone leaves the original list unchanged; a
    /// null list stays null.
    /// </summary>
    public AvailableValuesSearch DeepClone()
    {
        var result = (AvailableValuesSearch)this.MemberwiseClone();

        if (this.DisplayFields != null)
        {
            result.DisplayFields = new List<FieldAndLabel>();
            for (int i = 0; i < this.DisplayFields.Count; i++)
                result.DisplayFields.Add(this.DisplayFields[i]);
        }

        return result;
    }
}
