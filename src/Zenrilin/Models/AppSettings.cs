namespace Zenrilin.Models;

/// <summary>
/// The app settings a user edits: name, description, icon and colour.
/// </summary>
public class AppSettings
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
}
