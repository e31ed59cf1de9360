/*
 * Plain record of a named connection: its type, a specification string, and the id and creation
 * time of its database.
 */
namespace Zenrilin.Models
{
    public class ConnectionEntity
    {
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? Specification { get; set; }
        public string? DatabaseId { get; set; }
        public string? DatabaseCreatedAt { get; set; }
    }
}
