/*
 * Records one member of an org by email, together with that member's role.
 */
namespace Zenrilin.Models
{
    public class OrgMemberEntity
    {
        public string? Email {  get; set; }
        public string? OrgId { get; set; }
        public string? Role { get; set; }
    }
}
