using Newtonsoft.Json;
using System.Reflection;
using Zenrilin.Attributes;

namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class DatabaseField
    {
        /// <summary>
        /// Name is kept alongside Alias; ToString and the criterion lookup in QueryBuilderData both
        /// go by Alias, never by Name.
        /// </summary>
        public string Name { get; set; }
        
        public string Alias { get; set; }

        public DataType DataType { get; set; }
        
        public bool Select { get; set; }

        /// <summary>
        /// Not serialized, because JSON cannot hold the cycle back to the owning table;
        /// QueryBuilderData.SetupBackPointers restores it after loading.
        /// </summary>
        [ClientLibHidden]
        [JsonIgnore]
        public DatabaseTable Table { get; set; }

        /// <summary>
        /// Renders "TableAlias.FieldAlias" once SetupBackPointers has linked the field, otherwise
        /// just the field's own alias.
        /// </summary>
        public override string ToString()
        {
            if (Table == null)
                return this.Alias;
            return this.Table.Alias + "." + this.Alias;
        }
    }
}
