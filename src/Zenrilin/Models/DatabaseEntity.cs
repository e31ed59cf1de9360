/*
 * Plain record of a database: its id, creator, creation time, an external id and the app it
 * belongs to.
 */
namespace Zenrilin.Models
{
    public class DatabaseEntity
    {
        public string? Id { get; set; }
        public string? CreatedBy { get; set; }
        public string? CreatedAt { get; set; }
        public string? ExternalId { get; set; }
        public string? AppId { get; set; }

    }
}
