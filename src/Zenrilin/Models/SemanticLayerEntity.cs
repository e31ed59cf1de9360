namespace Zenrilin.Models
{
    public class SemanticLayerEntity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Connection { get; set; }

        public string Specification { get; set; }
    }
}
