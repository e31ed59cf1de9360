using Azure;
using Azure.Communication.Email;

namespace Zenrilin.Models;

/// <summary>
/// Sends mail through Azure Communication Services at ZENRILIN_EMAIL_ENDPOINT with
/// VDB_EMAIL_ACCESS_KEY. Without an access key there is no mail service.
/// </summary>
public static class Mailer
{
    public static bool ServiceAvailable => !string.IsNullOrEmpty(ApplicationSettings.EmailAccessKey);

    public static async Task<EmailSendOperation> SendMail(string subject, string contentHtml, string toEmail, string? ccEmail, string? replyToEmail, string senderEmail)
    {
        var client = new EmailClient($"endpoint={ApplicationSettings.AzureEmailEndpoint};accesskey={ApplicationSettings.EmailAccessKey}");
        var recipients = new EmailRecipients([new EmailAddress(toEmail)], string.IsNullOrEmpty(ccEmail) ? null : [new EmailAddress(ccEmail)]);
        var message = new EmailMessage(senderEmail, recipients, new EmailContent(subject) { Html = contentHtml });
        if (!string.IsNullOrEmpty(replyToEmail))
            message.ReplyTo.Add(new EmailAddress(replyToEmail));

        return await client.SendAsync(WaitUntil.Started, message);
    }
}
