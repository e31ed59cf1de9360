namespace Zenrilin.Models;

/// <summary>
/// A file kept in a record's attachment field: the app it belongs to, its id, file name and
/// content type.
/// </summary>
public class Attachment
{
    public string AppId { get; set; } = null!;
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Type { get; set; }

    public Attachment Clone() => (Attachment)MemberwiseClone();
}
