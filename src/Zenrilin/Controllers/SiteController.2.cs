/*
 * Serves site-wide endpoints for the signed-in user: a site message, host system details, and
 * listing, adding and removing the owners of a self-hosted installation. Each action first
 * requires an email claim and answers 401 without one. Apart from the site message, the actions
 * answer 400 unless the installation is self-hosted. The owner actions then load the owner list
 * for the configured host id and require the caller's email in it, compared case-insensitively,
 * before returning or changing anything. Caught failures are logged and returned as 400 with
 * ErrorResult.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SiteController : Controller
    {
        private readonly IStorage storage;
        private readonly ILogger<AppsController> logger;

        /// <summary>
        /// Email claim of the caller; every action treats null as unauthorized.
        /// </summary>
        private string? UserEmail
        {
            get
            {
                return this.User.FindFirstValue(ClaimTypes.Email);
            }
        }

        public SiteController(IStorage storage, ILogger<AppsController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(SiteMessage))]
        public async Task<ActionResult> GetSiteMessage()
        {
            if (UserEmail == null)
            {
                return Unauthorized();
            }

            try
            {
                // Self-hosted installs fetch a message for this user and the running build number;
                // otherwise an empty message is returned without touching storage.
                if (ApplicationSettings.IsSelfHosted)
                {
                    var message = await storage.GetSiteMessage(UserEmail, BuildNumber.Value);
                    return Ok(message);
                }
                else
                {
                    return Ok(SiteMessage.Empty);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GetSiteMessage", UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
        }

        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(Dictionary<string, string>))]
        public ActionResult GetSystemInfo()
        {
            if (UserEmail == null)
            {
                return Unauthorized();
            }

            if (!ApplicationSettings.IsSelfHosted)
            {
                return BadRequest();
            }

            try
            {
                var systemInfo = new SystemInfo();
                var formattedInfo = systemInfo.GetFormattedSystemInfo();
                // Appends the configured self-hosting host id to the reported details under the
                // VDB_HOST_ID key.
                formattedInfo.Add("VDB_HOST_ID", ApplicationSettings.SelfHostingHostId!);

                return Ok(formattedInfo);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GetSiteMessage", UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
        }

        #region Host owners

        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<string>))]
        public async Task<ActionResult> GetHostOwners()
        {
            // Written before the email and self-hosted checks, so calls that are then rejected are
            // logged as fetches too.
            logger.LogInformation("[{Operation}] {UserEmail} fetched owners in app",
                "GetHostOwners", UserEmail);

            if (UserEmail == null)
            {
                return Unauthorized();
            }

            if (!ApplicationSettings.IsSelfHosted)
            {
                return BadRequest();
            }

            try
            {
                var owners = await storage.GetHostOwners(ApplicationSettings.SelfHostingHostId!);

                // Verify that the current user is an admin before
                // returning the full list of admins
                var isAdmin = owners.Any(owner => string.Equals(owner, UserEmail, StringComparison.OrdinalIgnoreCase));
                // Non-owners get 401 instead of the list, so owner emails are returned only to
                // owners.
                if (isAdmin)
                {
                    return Ok(owners);
                }
                else
                {
                    return Unauthorized();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GetHostOwners", UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Adds an owner only when the caller already is one and the trimmed address is a valid
        /// email that is not yet in the list.
        /// </summary>
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(void))]
        public async Task<ActionResult> AddNewOwner(string newOwnerEmail)
        {
            logger.LogInformation("[{Operation}] {UserEmail} added new owner [{NewOwner}]",
                "AddNewOwner", UserEmail, newOwnerEmail);

            if (UserEmail == null)
            {
                return Unauthorized();
            }

            if (!ApplicationSettings.IsSelfHosted)
            {
                return BadRequest();
            }

            newOwnerEmail = newOwnerEmail.Trim();
            if (!newOwnerEmail.IsValidEmail())
            {
                return BadRequest(new ErrorResult("Invalid email address."));
            }

            try
            {
                var allOwners = await storage.GetHostOwners(ApplicationSettings.SelfHostingHostId!);

                // Verify that the current user is allowed to perform this change
                var ownerAllowed = allOwners.Any(owner => string.Equals(owner, UserEmail, StringComparison.OrdinalIgnoreCase));
                if (!ownerAllowed)
                {
                    return Unauthorized();
                }

                // Verify that the new owner doesn't already exist
                var newOwnerAlreadyExists = allOwners.Any(owner => string.Equals(owner, newOwnerEmail, StringComparison.OrdinalIgnoreCase));
                if (newOwnerAlreadyExists)
                {
                    return BadRequest(new ErrorResult("The specified email is already an admin."));
                }

                await storage.AddHostOwner(ApplicationSettings.SelfHostingHostId!, newOwnerEmail);

                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "AddNewOwner", UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Removes an owner, allowed like AddNewOwner only when the caller's own email is in the
        /// owner list.
        /// </summary>
        [HttpDelete("[action]")]
        [ProducesResponseType(200, Type = typeof(void))]
        public async Task<ActionResult> DeleteOwner(string ownerEmail)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted owner {DeletedOwner}",
                "DeleteOwner", UserEmail, ownerEmail);

            if (UserEmail == null)
            {
                return Unauthorized();
            }

            if (!ApplicationSettings.IsSelfHosted)
            {
                return BadRequest();
            }

            try
            {
                var allOwners = await storage.GetHostOwners(ApplicationSettings.SelfHostingHostId!);

                // Verify that the current user is allowed to perform this change
                var ownerAllowed = allOwners.Any(owner => string.Equals(owner, UserEmail, StringComparison.OrdinalIgnoreCase));
                if (!ownerAllowed)
                {
                    return Unauthorized();
                }

                // Verify that an owner isn't trying to delete himself
                if (UserEmail.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new ErrorResult("You can't remove yourself."));
                }

                // The caller is an owner and cannot remove their own entry, so each request leaves
                // at least the caller in the list and the host never ends up with no owners this
                // way. ownerEmail is passed on as given, without the trimming AddNewOwner applies.
                await storage.DeleteHostOwner(ApplicationSettings.SelfHostingHostId!, ownerEmail);

                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "DeleteOwner", UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
        }
        #endregion
    }
}
