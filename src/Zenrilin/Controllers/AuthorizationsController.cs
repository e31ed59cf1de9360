/*
 * Manages an app's authorization entries, which pair an email or domain with a roles string: it
 * lists them, reads one, grants access in bulk, changes roles and removes entries. Reads require
 * the User role and every change requires Owner. AuthorizeUsers copies app properties from the
 * caller's own entry into each new entry and queues an invitation email for every address it adds.
 * Role changes and deletions refuse to act on the caller's own address, compared after trimming
 * and ignoring case.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Security.Claims;
using Zenrilin.Models;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// The <see cref="AuthorizationsController"/> provides data access API for user authorization data.
    /// </summary>
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class AuthorizationsController : ControllerBase
    {
        private readonly IStorage storage;
        /// <summary>
        /// Used only by AuthorizeUsers, to queue one invitation per authorized address.
        /// </summary>
        private readonly IEmailQueue emailQueue;
        private readonly ILogger<AuthorizationsController> logger;

        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);
        /// <summary>
        /// The caller's display name, used as the inviter in invitation emails.
        /// </summary>
        private string UserName => User.FindFirstValue(ClaimTypes.Name);

        /// <summary>
        /// Creates a new instance of the <see cref="AuthorizationsController"/> class.
        /// </summary>
        public AuthorizationsController(IStorage storage, IEmailQueue emailQueue, ILogger<AuthorizationsController> logger)
        {
            this.storage = storage;
            this.emailQueue = emailQueue;
            this.logger = logger;
        }

        /// <summary>
        /// Gets authorization data.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<AuthorizationEntity>))]
        public async Task<ActionResult> GetAuthorizations([FromRoute] string appId)
        {
            try
            {
                var users = await storage.GetAuthorizedUsers(appId);

                // The count is logged after the fetch; Count() enumerates the returned sequence.
                logger.LogInformation("[{Operation}] {UserEmail} retrieved authorized users for {AppId}, found {Count}",
                    nameof(GetAuthorizations), UserEmail, appId, users.Count());

                return Ok(users);
            }
            catch (ItemNotFoundException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                nameof(GetAuthorizations), UserEmail, appId);
                // A missing app or entry list is answered with an empty array and 200, so callers
                // cannot tell it apart from an app with no users.
                return Ok(Array.Empty<AuthorizationEntity>());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                nameof(GetAuthorizations), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Gets authorization data.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(AuthorizationEntity))]
        public async Task<ActionResult> GetAuthorization([FromRoute] string appId, string emailOrDomain)
        {
            logger.LogInformation("[{Operation}] {UserEmail} retrieved authorization in app {AppId}",
                nameof(GetAuthorization), UserEmail, appId);

            try
            {
                var authorization = await storage.GetAuthorization(appId, emailOrDomain);
                return Ok(authorization);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                nameof(GetAuthorization), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Authorizes specified emails to this app.
        /// </summary>
        [Authorize(Roles = "Owner")]
        [HttpPost("[action]")]
        public async Task<ActionResult> AuthorizeUsers([FromRoute] string appId, string roles, [FromBody] string emailsText)
        {
            logger.LogInformation("[{Operation}] {UserEmail} authorized users in app {AppId}",
                nameof(AuthorizeUsers), UserEmail, appId);

            // The body is a plain string with one address per line.
            if (string.IsNullOrEmpty(emailsText))
            {
                return BadRequest(new ErrorResult("Invalid request: emails not specified."));
            }

            var emails = emailsText.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (emails.Length == 0)
            {
                return BadRequest(new ErrorResult("Invalid request: emails not specified."));
            }
            
            try
            {
                // The caller's own entry is the template for the new ones; if it cannot be read,
                // the exception reaches the catch and the request ends with a 400.
                var entity = await storage.GetAuthorization(appId, UserEmail);
                string? appUrl = null;
                // A link for the email is built only when the entry has no HostId, using one of
                // two base addresses chosen by ApplicationSettings.IsReportr; otherwise appUrl
                // stays null.
                if (string.IsNullOrEmpty(entity.HostId))
                {
                    if (ApplicationSettings.IsReportr)
                    {
                        appUrl = $"https://app.report-site.example/apps/{appId}/";
                    }
                    else
                    {
                        appUrl = $"https://app.data-site.example/apps/{appId}/";
                    }
                }

                int invalidCount = 0;
                foreach (var newUserEmail in emails ?? [])
                {
                    // Whitespace-only lines are skipped without counting as invalid.
                    if (!string.IsNullOrWhiteSpace(newUserEmail))
                    {
                        // Each valid address is stored and emailed immediately, and invalid ones
                        // are only counted, so later lines are still processed after a bad one.
                        if (Validations.IsValidEmail(newUserEmail))
                        {
                            var newEntity = new AuthorizationEntity();
                            // App fields come from the caller's entry, then the address and the
                            // roles string, passed through unchanged, are overridden.
                            newEntity.CopyAppPropertiesFrom(entity);
                            newEntity.EmailOrDomain = newUserEmail;
                            newEntity.UserRoles = roles;
                            await storage.CreateAuthorization(newEntity);

                            logger.LogInformation("[{Operation}] sending email to {NewUserEmail}", nameof(AuthorizeUsers), newUserEmail);
                            var job = EmailBuilder.AddUserToApp(newUserEmail, UserName, UserEmail, entity.AppId, entity.AppName, appUrl);
                            await emailQueue.EnqueueAsync(job);
                        }
                        else
                        {
                            invalidCount++;
                        }
                    }
                }

                // The outcome is partial: with three lines and one invalid address, two entries
                // are created and emailed, yet the response is a 400.
                if (invalidCount > 0)
                {
                    logger.LogError("[{Operation}] failed for {UserEmail} in app {AppId}: invalid emails",
                    nameof(AuthorizeUsers), UserEmail, appId);
                    return BadRequest(new ErrorResult($"One or more emails are invalid and were not authorized."));
                }

                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(AuthorizeUsers), UserEmail, appId);
                // Here every exception, including storage failures, becomes a 400.
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Updates the roles of the specified user.
        /// </summary>
        [Authorize(Roles = "Owner")]
        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateUserRoles(string emailOrDomain, [FromRoute] string appId, string roles)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated user roles in app {AppId}",
                 nameof(UpdateUserRoles), UserEmail, appId);

            try
            {
                if (string.Equals(emailOrDomain?.Trim(), UserEmail, StringComparison.OrdinalIgnoreCase))
                {
                    // A plain string body is used here rather than an ErrorResult.
                    return BadRequest("A workspace owner cannot change their own role.");
                }

                await storage.UpdateUserRoles(emailOrDomain, appId, roles);
                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(UpdateUserRoles), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(UpdateUserRoles), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Deletes authorization entry.
        /// </summary>
        [Authorize(Roles = "Owner")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteAuthorization([FromRoute] string appId, string emailOrDomain)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted authorization in app {AppId}",
                nameof(DeleteAuthorization), UserEmail, appId);

            try
            {
                // This uses the same self-check as UpdateUserRoles, so an owner cannot delete
                // their own entry.
                if (string.Equals(emailOrDomain?.Trim(), UserEmail, StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("A workspace owner cannot remove themselves.");
                }

                await storage.DeleteAuthorization(appId, emailOrDomain);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(DeleteAuthorization), UserEmail, appId);

                // The storage layer may put a JSON-encoded ErrorResult in the exception message;
                // it is parsed when possible, and a non-JSON message raises JsonException and
                // falls back to wrapping the exception.
                ErrorResult? message;
                try
                {
                    message = JsonConvert.DeserializeObject<ErrorResult>(ex.Message);
                }
                catch (JsonException)
                {
                    message = new ErrorResult(ex);
                }
                return BadRequest(message);
            }
        }
    }
}
