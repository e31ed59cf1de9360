using System.Reflection;
using Newtonsoft.Json;
using Zenrilin.Attributes;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class DatabaseField
{
    public string? Name { get; set; }
    public string? Alias { get; set; }
    public DataType DataType { get; set; }
    public bool Select { get; set; }

    // Table is client-lib hidden because an external API consumer does not need to know about it.
    // And we really want to minimise the shape of the available API to external consumers, since
    // it is far easier to maintain support for 'bare minimum' API functionality than ALL of it.

    // We are not serializing this, since we would get a circular reference. DatabaseTable contains
    // DatabaseField objects. DatabaseField object has DatabaseTable property. DatabaseTable contains 
    // DatabaseField objects...and round we go.
    [ClientLibHidden]
    [JsonIgnore]
    public DatabaseTable? Table { get; set; }

    /// <summary>
    /// Prefixes the table alias when a table is linked: table alias o and field alias total give
    /// o.total. Table is not serialized, so after loading only the alias is returned until the
    /// field is linked again.
    /// </summary>
    public override string ToString()
    {
        if (this.Table == null)
            return this.Alias!;

        return this.Table.Alias + "." + this.Alias;
    }
}
