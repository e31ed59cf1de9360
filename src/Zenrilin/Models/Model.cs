/*
 * Holds a list of model entries and converts it to and from JSON with the shared specification
 * serializer settings. Null or empty JSON gives a ModelConfig whose Models is null, and FindModel
 * then returns null. Otherwise FindModel returns the first entry whose Id equals modelId, or null
 * if none matches.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Reflection;

namespace Zenrilin.Models
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Model
    {
        public string Id { get; set; }
        public string Alias { get; set; }
        public string Endpoint { get; set; }
        public string ModelName { get; set; }
        public string ApiKey { get; set; }
        public ModelApiCompatibility ApiCompatibility { get; set; }
    }

    public class ModelConfig
    {
        public List<Model> Models { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, SpecificationSerializer.serializerSettings);
        }

        public static ModelConfig FromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
                return new ModelConfig();
            return JsonConvert.DeserializeObject<ModelConfig>(json, SpecificationSerializer.serializerSettings);
        }

        public Model FindModel(string modelId)
        {
            if (Models == null)
                return null;
            return Models.Where(m => m.Id == modelId).FirstOrDefault(); 
        }
    }
}
