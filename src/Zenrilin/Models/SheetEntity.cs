/*
 * Plain record of a sheet: its id, name, query and specification text.
 */
namespace Zenrilin.Models
{
    public class SheetEntity
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Query { get; set; }
        public string? Specification { get; set; }
    }
}
