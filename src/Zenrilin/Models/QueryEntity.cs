/*
 * Plain record of a query: its id, name, connection, specification text and a flag marking it as
 * custom.
 */
namespace Zenrilin.Models
{
    public class QueryEntity
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Connection { get; set; }
        public bool IsCustomQuery { get; set; }
        public string? Specification { get; set; }
    }
}
