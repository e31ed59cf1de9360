/*
 * Plain record of a report: its id, name, type, query and specification text.
 */
namespace Zenrilin.Models
{
    public class ReportEntity
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? Query { get; set; }
        public string? Specification { get; set; }
    }
}
