/*
 * Forwards a signed-in user's message to support, using the route's app id only for logging. The
 * sending path depends on whether an email access key is configured. With one, the message is
 * converted to HTML and sent through Mailer with the caller's email among the arguments; without
 * one, the raw text goes to RemoteMailer. ApplicationException becomes a 400, anything else a 500.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Claims;

using Zenrilin.Models;


namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class MailController(ILogger<MailController> logger) : Controller
{
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);


    [Authorize(Roles = nameof(Role.User))]
    [HttpPost("[action]")]
    public async Task<ActionResult> EmailSupport([FromRoute] string appId, [FromBody] string message)
    {
        // Logged before sending, so the entry appears even when sending then fails.
        logger.LogInformation("[{Operation}] {UserEmail} sent a message in app {AppId}", nameof(EmailSupport), UserEmail, appId);

        try
        {
            if (!string.IsNullOrEmpty(ApplicationSettings.EmailAccessKey))
            {
                string msgHtml = HtmlUtils.PlainTextToHtml(message, true);
                await Mailer.SendMail("Your question or comment", msgHtml, "support@zentetia.example", null, UserEmail, "DoNotReply@zentetia.example");
            }
            else
            {
                await RemoteMailer.EmailSupport(UserEmail, message);
            }
            
            return Ok();
        }
        catch (ApplicationException ex)
        {
            // ApplicationException is handled ahead of the general catch, so it maps to 400 rather
            // than falling through to the 500 branch.
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(EmailSupport), UserEmail);
            return BadRequest(new ErrorResult(ex));
        }
        catch (System.Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(EmailSupport), UserEmail);
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(ex));
        }
    } // EmailSupport()

} // class MailController
