namespace Zenrilin.Models;

/// <summary>
/// The feature flags the client reads from InitJS.
/// </summary>
public class Features
{
    public static Features Instance { get; } = new Features();

    public bool Mercury { get; set; }
    public bool IsSelfHosted { get; set; }
    public bool Containerized { get; set; }
    public bool IsReportr { get; set; }
}
