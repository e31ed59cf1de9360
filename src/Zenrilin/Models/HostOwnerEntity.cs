/*
 * Links a host id to one owner and holds no other data.
 */
namespace Zenrilin.Models;

public class HostOwnerEntity
{
    public string? HostId { get; set; }
    public string? Owner { get; set; }
}
