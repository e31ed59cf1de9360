/*
 * Plain record of a form: its id, name, query and specification text.
 */
namespace Zenrilin.Models
{
    public class FormEntity
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Query { get; set; }
        public string? Specification { get; set; }
    }
}
