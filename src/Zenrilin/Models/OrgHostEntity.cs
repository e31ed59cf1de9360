/*
 * Links a host id to an org id and holds no other data.
 */
namespace Zenrilin.Models;

public class OrgHostEntity
{
    public string? HostId { get; set; }
    public string? OrgId { get; set; }
}
