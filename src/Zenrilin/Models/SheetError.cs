using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenrilin.Models
{
    /// <summary>
    /// An enumeration of possible outcomes of a push or pull operation.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    [JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public enum SheetError
    {
        /// <summary>
        /// Explicit values, but the attributes serialize them as names, so renaming a member still
        /// breaks stored or sent text.
        /// </summary>
        Success = 0,
        Failed = 1,
        /// <summary>
        /// Conflict and RecordMissing are outcomes that can be told apart from a general Failed.
        /// </summary>
        Conflict = 2,
        RecordMissing = 3,
    }
}
