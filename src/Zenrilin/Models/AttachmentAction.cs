namespace Zenrilin.Models;

/// <summary>
/// What AttachmentUtils.PerformActionOnField does to a record's attachment field.
/// </summary>
public enum AttachmentAction
{
    Add,
    Remove,
    Rename
}
