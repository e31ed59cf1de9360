/*
 * Plain record of a host: its id, a hashed key, its creator, and a site message with its category
 * and more-info URL.
 */
namespace Zenrilin.Models;

public class HostEntity
{
    public string? HostId { get; set; }
    public string? HashedKey { get; set; }
    public string? CreatedBy { get; set; }
    public string? SiteMessage { get; set; }
    public string? SiteMessageCategory { get; set; }
    public string? MoreInfoUrl { get; set; }
}
