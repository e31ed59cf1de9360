namespace Zenrilin.Models
{
  /// <summary>
  /// The signed-in user, the apps they are authorized for, and whether they own this host.
  /// </summary>
  public class UserData
  {
    public bool IsHostAdmin { get; set; }
    public TokenPayload User { get; set; }
    public IEnumerable<AuthorizationEntity> AuthorizedApps { get; set; }
  }
}
