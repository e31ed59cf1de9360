using System.Collections.Generic;
using System.Reflection;

namespace Zenrilin.Specification;

/// <summary>
/// The tables of a connection as people name and describe them, with the relationships between
/// them and notes, for the AI helpers.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class SemanticLayer
{
    public string SemanticLayerName { get; set; } = null!;
    public string ConnectionName { get; set; } = null!;
    public List<SemanticTable> Tables { get; set; } = [];
    public List<ForeignKey> ForeignKeys { get; set; } = [];
    public string? Notes { get; set; }
}

/// <summary>
/// A table of a semantic layer: its columns and keys with the names and descriptions people use.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class SemanticTable
{
    public string Schema { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? BusinessName { get; set; }
    public string? Description { get; set; }
    public List<Column> Columns { get; set; } = [];
    public List<string> PrimaryKeyColumns { get; set; } = [];
}
