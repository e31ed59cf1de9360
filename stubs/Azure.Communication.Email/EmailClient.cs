// Stand-in for the Azure.Communication.Email package, which no registry here serves: the members
// the program's Mailer calls. Each message is written as a text file into the folder named by
// ZENRILIN_MAIL_FOLDER (default: zenrilin-mail in the temp folder) instead of being sent.
using System.Text;

namespace Azure.Communication.Email;

public class EmailClient(string connectionString)
{
    public static string Folder => Environment.GetEnvironmentVariable("ZENRILIN_MAIL_FOLDER") is { Length: > 0 } folder
        ? folder
        : Path.Combine(Path.GetTempPath(), "zenrilin-mail");

    public async Task<EmailSendOperation> SendAsync(WaitUntil waitUntil, EmailMessage message, CancellationToken cancellationToken = default)
    {
        if (!connectionString.Contains("accesskey=", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The connection string has no access key.", nameof(connectionString));

        var text = new StringBuilder()
            .AppendLine($"From: {message.SenderAddress}")
            .AppendLine($"To: {string.Join(", ", message.Recipients.To.Select(a => a.Address))}")
            .AppendLine($"Cc: {string.Join(", ", message.Recipients.CC.Select(a => a.Address))}")
            .AppendLine($"Reply-To: {string.Join(", ", message.ReplyTo.Select(a => a.Address))}")
            .AppendLine($"Subject: {message.Content.Subject}")
            .AppendLine()
            .AppendLine(message.Content.Html);
        Directory.CreateDirectory(Folder);
        string path = Path.Combine(Folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(path, text.ToString(), cancellationToken);
        return new EmailSendOperation(new EmailSendResult(EmailSendStatus.Succeeded));
    }
}

public class EmailMessage(string senderAddress, EmailRecipients recipients, EmailContent content)
{
    public string SenderAddress { get; } = senderAddress;
    public EmailRecipients Recipients { get; } = recipients;
    public EmailContent Content { get; } = content;
    public IList<EmailAddress> ReplyTo { get; } = new List<EmailAddress>();
}

public class EmailRecipients(IEnumerable<EmailAddress> to, IEnumerable<EmailAddress>? cc = null)
{
    public IList<EmailAddress> To { get; } = to.ToList();
    public IList<EmailAddress> CC { get; } = (cc ?? []).ToList();
}

public class EmailContent(string subject)
{
    public string Subject { get; } = subject;
    public string? Html { get; set; }
}

public class EmailAddress(string address)
{
    public string Address { get; } = address;
}

public class EmailSendOperation(EmailSendResult value)
{
    public EmailSendResult Value { get; } = value;

    public Task WaitForCompletionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}

public class EmailSendResult(EmailSendStatus status)
{
    public EmailSendStatus Status { get; } = status;
}

public enum EmailSendStatus
{
    Succeeded,
    Failed
}
