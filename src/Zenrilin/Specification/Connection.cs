/*
 * Holds the details for reaching one database: a name, the provider, a connection string, an
 * optional user name and password, and the database's creation time, kept as text.
 */
using System.Reflection;

namespace Zenrilin.Specification;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class Connection
{
    public string ConnectionName { get; set; }
    public string? ProviderName { get; set; }
    public string? ConnectionString { get; set; }
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? DatabaseCreatedAt { get; set; }
}
