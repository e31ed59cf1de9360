/*
 * Builds the queued mail jobs for sharing an app and for sign-in codes. Each method fills one
 * EmailJob with subject, HTML body and recipient, uses its own method name as the email type, and
 * HTML-encodes the text values it puts into the body.
 */
using System.Net;

namespace Zenrilin.Models;

/// <summary>
/// The mails the program sends, as jobs for the email queue.
/// </summary>
public static class EmailBuilder
{
    public static EmailJob AddUserToApp(string toEmail, string inviterName, string inviterEmail, string appId, string appName, string? appUrl)
    {
        // With no appUrl the body has no link paragraph. The URL and app name are HTML-encoded
        // before they go into the anchor.
        string link = appUrl == null ? "" : $"<p><a href=\"{WebUtility.HtmlEncode(appUrl)}\">Open {WebUtility.HtmlEncode(appName)}</a></p>";
        return new EmailJob
        {
            Subject = $"{inviterName} shared {appName} with you",
            ContentHtml = $"<p>{WebUtility.HtmlEncode(inviterName)} ({WebUtility.HtmlEncode(inviterEmail)}) gave you access to the app {WebUtility.HtmlEncode(appName)}.</p>{link}",
            ToRecipientEmail = toEmail,
            ReplyToEmail = inviterEmail,
            EmailType = nameof(AddUserToApp),
            AppId = appId
        };
    }

    public static EmailJob SendOtpCode(string toEmail, string code, int codeTtlMinutes, string productId)
    {
        // The Reportr product id puts the Reportr name into the subject; any other id uses the
        // configured product name.
        string productName = productId == AppConstants.ReportrProductId ? AppConstants.ReportrProductName : ApplicationSettings.ProductName;
        return new EmailJob
        {
            Subject = $"Your {productName} sign-in code: {code}",
            ContentHtml = $"<p>Your sign-in code is <b>{WebUtility.HtmlEncode(code)}</b>.</p><p>It expires in {codeTtlMinutes} minutes.</p>",
            ToRecipientEmail = toEmail,
            EmailType = nameof(SendOtpCode)
        };
    }
}
