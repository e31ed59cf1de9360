/*
 * Describes one table that takes part in a query: its alias, schema and name, the fields chosen
 * from it, its column, primary-key and foreign-key metadata, and the join conditions and join type
 * that attach it to others. Each DatabaseField can point back here through its Table property,
 * which JSON serialization skips.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class DatabaseTable
{

    #region Properties - Serialized
    public string? Alias { get; set; }
    public string? Schema { get; set; }
    public string? Name { get; set; }
    public List<DatabaseField>? Fields { get; set; }
    public Column[]? Columns { get; set; }
    public PrimaryKeyColumns? PrimaryKeyColumns { get; set; }
    public ForeignKey[]? ForeignKeys { get; set; }
    public List<JoinCondition>? JoinConditions { get; set; }
    public JoinType JoinType { get; set; }
    #endregion
}
