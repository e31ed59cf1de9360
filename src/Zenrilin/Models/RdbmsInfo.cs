/*
 * Carries a database provider's name and its version text.
 */
namespace Zenrilin.Models;

public class RdbmsInfo
{
    public string ProviderName { get; set; }
    public string VersionInfo { get; set; }
}
