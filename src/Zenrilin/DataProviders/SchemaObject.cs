using System.Collections.Generic;
using System.Reflection;
using Zenrilin.Specification;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// A table, view or stored procedure of a database, with its columns once they are read.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class SchemaObject
    {
        public SchemaObject()
        {
        }

        public SchemaObject(string schema, string objectName, SchemaObjectType type)
        {
            this.Schema = schema;
            this.ObjectName = objectName;
            this.Type = type;
        }

        public string Schema { get; set; }
        public string ObjectName { get; set; }
        public SchemaObjectType Type { get; set; }
        public string BusinessName { get; set; }
        public string Description { get; set; }
        public List<Column> Columns { get; set; }
    }
}
