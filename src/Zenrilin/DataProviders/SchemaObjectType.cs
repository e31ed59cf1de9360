using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenrilin.DataProviders
{
    /// <summary>
    /// An enumeration for all of the possible schema object types.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    [JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum SchemaObjectType
    {
        /// <summary>
        /// Unknown is the default value 0, so an object type that was never set reads as Unknown
        /// rather than as Table.
        /// </summary>
        Unknown,
        /// <summary>
        /// The attributes make both JSON libraries write these values as names, so renaming a
        /// member changes the stored or sent text.
        /// </summary>
        Table,
        View,
        StoredProcedure
    }
}
