/*
 * Holds shared Json.NET settings. One set restricts any type names it reads or writes to a fixed
 * list of known types. The other writes no type names at all. Both use camelCase property names
 * and indented output, and both leave null values out of the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
    public class SpecificationSerializer
    {
        public static readonly JsonSerializerSettings serializerSettings;
        public static readonly JsonKnownTypesBinder knownTypesBinder;

        static SpecificationSerializer()
        {
            // The binder is given these six types as its known list, together with the "Zenrilin"
            // string.
            knownTypesBinder = new JsonKnownTypesBinder("Zenrilin", new List<System.Type>
            {
                typeof(CompoundCriterion),
                typeof(CriterionDateValue),
                typeof(CriterionObjectValue),
                typeof(Section),
                typeof(Instructions),
                typeof(FieldItem)
            });

            serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                Formatting = global::Newtonsoft.Json.Formatting.Indented,
                TypeNameHandling = TypeNameHandling.Auto,
                NullValueHandling = NullValueHandling.Ignore,
                SerializationBinder = knownTypesBinder
            };
        }
    }

    public class SerializerSettings
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            Formatting = global::Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
