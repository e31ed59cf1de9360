namespace Zenrilin.Models;

/// <summary>
/// The settings of a dashboard kept beside its specification.
/// </summary>
public class DashboardSettings
{
    public string? Description { get; set; }
}
