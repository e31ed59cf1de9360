/*
 * Plain record of a dashboard: its name, id, description and specification text.
 */
namespace Zenrilin.Models
{
    public class DashboardEntity
    {
        public string? Name { get; set; }
        public string? Id { get; set; }
        public string? Description { get; set; }
        public string? Specification { get; set; }
    }
}
