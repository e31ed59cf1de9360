namespace Zenrilin.Models;

/// <summary>
/// Represents an email job to be processed by the background service
/// </summary>
public class EmailJob
{
    /// <summary>
    /// Email subject
    /// </summary>
    public required string Subject { get; init; }

    /// <summary>
    /// HTML content of the email
    /// </summary>
    public required string ContentHtml { get; init; }

    /// <summary>
    /// Recipient email address
    /// </summary>
    public required string ToRecipientEmail { get; init; }

    /// <summary>
    /// CC recipient email address (optional)
    /// </summary>
    public string? CcRecipientEmail { get; init; }

    /// <summary>
    /// Reply-to email address (optional)
    /// </summary>
    public string? ReplyToEmail { get; init; }

    /// <summary>
    /// Sender email address
    /// </summary>
    public string SenderEmail { get; init; } = "DoNotReply@mailer.example";

    /// <summary>
    /// Email type for logging purposes
    /// </summary>
    public required string EmailType { get; init; }

    /// <summary>
    /// Application ID
    /// </summary>
    public string? AppId { get; init; }
}
