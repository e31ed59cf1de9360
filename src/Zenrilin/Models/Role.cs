/*
 * Lists user roles; with no explicit values, Viewer is 0 and Owner is 4.
 */
namespace Zenrilin.Models;

public enum Role
{
    Viewer,
    User,
    Builder,
    DatabaseAdmin,
    Owner
}
