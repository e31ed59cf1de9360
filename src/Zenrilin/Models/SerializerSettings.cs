/*
 * Shared Json.NET settings that write camelCase property names, leave out null values and indent
 * the output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Zenrilin.Models
{
    public class SerializerSettings
    {
        /// <summary>
        /// There is a single static instance, so any change to it affects every later use.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };
    }
}
