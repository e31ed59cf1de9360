/*
 * Hosted background loop that drains the email queue one job at a time until the host stops. Each
 * job is passed to Mailer.SendMail, and the returned operation is awaited to completion. A Failed
 * status or any exception is logged with the job's type, recipient and app id, and the loop moves
 * on to the next job. Cancellation that ends the queue read is logged as a normal stop, while any
 * other error escaping the loop is logged as critical and rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenrilin.Models;

/// <summary>
/// Background service that processes email jobs from the email queue
/// </summary>
public class EmailBackgroundService : BackgroundService
{
    private readonly IEmailQueue queue;
    private readonly ILogger<EmailBackgroundService> logger;

    public EmailBackgroundService(IEmailQueue queue, ILogger<EmailBackgroundService> logger)
    {
        this.queue = queue;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Email background service started");

        try
        {
            await foreach (var job in queue.ReadAllAsync(stoppingToken))
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }

                logger.LogInformation("[{Operation}] Sending email {EmailType} to {RecipientEmail}", 
                    nameof(EmailBackgroundService), job.EmailType, job.ToRecipientEmail);

                try
                {
                    var operation = await Mailer.SendMail(
                        job.Subject,
                        job.ContentHtml,
                        job.ToRecipientEmail,
                        job.CcRecipientEmail,
                        job.ReplyToEmail,
                        job.SenderEmail);

                    // Cancellation during this wait is caught by the inner handler below and
                    // logged as a send error; the loop then ends at the next read or cancellation
                    // check.
                    await operation.WaitForCompletionAsync(stoppingToken);
                    
                    // Only Failed is logged; any other final status passes silently.
                    if (operation.Value.Status == Azure.Communication.Email.EmailSendStatus.Failed)
                    {
                        logger.LogError("[{Operation}] Email send failed for {EmailType} to {RecipientEmail} in app {AppId}", 
                            "SendEmail", job.EmailType, job.ToRecipientEmail, job.AppId);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "[{Operation}] Error sending email {EmailType} to {RecipientEmail} in app {AppId}", 
                        "SendEmail", job.EmailType, job.ToRecipientEmail, job.AppId);
                    // Continue processing other emails even if one fails
                }
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Email background service stopped");
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Email background service encountered a fatal error");
            throw;
        }
    }
}
