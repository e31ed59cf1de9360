/*
 * Links a host id to an app id and holds no other data.
 */
namespace Zenrilin.Models;

public class HostAppEntity
{
    public string? HostId { get; set; }
    public string? AppId { get; set; }
}
