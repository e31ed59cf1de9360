/*
 * Plain record of an org: its id and its name.
 */
namespace Zenrilin.Models
{
    public class OrgEntity
    {
        public string? OrgId { get; set; }
        public string? Name { get; set; }
    }
}
