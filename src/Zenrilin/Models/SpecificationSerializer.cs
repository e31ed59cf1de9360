/*
 * Holds the Json.NET settings for specification objects: camelCase names, nulls omitted and
 * indented output. Type names are written for polymorphic values and resolved through a binder
 * that is built from a fixed list of types.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Zenrilin;
using Zenrilin.Specification;


namespace Zenrilin.Models
{
    public class SpecificationSerializer
    {
        /// <summary>
        /// Built from the name "Zenrilin" and six specification types, and used below as the
        /// SerializationBinder, which Json.NET consults to map between types and the type names it
        /// writes and reads.
        /// </summary>
        public static readonly JsonKnownTypesBinder knownTypesBinder = new(
            "Zenrilin",
            new List<Type>
            {
                typeof(CompoundCriterion),
                typeof(CriterionDateValue),
                typeof(CriterionObjectValue),
                typeof(Section),
                typeof(Instructions),
                typeof(FieldItem)
            }
        );

        /// <summary>
        /// TypeNameHandling.Auto writes a "$type" entry only when an object's runtime type differs
        /// from its declared type, and reads that entry back through the binder. Both writing and
        /// reading must use these same settings for polymorphic values to round-trip.
        /// </summary>
        public static readonly JsonSerializerSettings serializerSettings = new()
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            TypeNameHandling = TypeNameHandling.Auto,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
            SerializationBinder = knownTypesBinder
        };
    }
}
