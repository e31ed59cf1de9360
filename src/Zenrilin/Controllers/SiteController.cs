/*
 * Serves self-hosting site endpoints under api/Site: a per-user site message, system info, and
 * reading and changing the host's owner list. Each action reads the caller's email claim and
 * answers 401 when it is missing. All actions except the site message also answer 400 on
 * deployments that are not self-hosted. Owner actions load the owner list for the configured host
 * id and require the caller to be in it, matched case-insensitively, before reading, adding or
 * deleting. Exceptions inside the try blocks are logged with the operation name and caller email
 * and returned as 400 with an ErrorResult.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;
using System.Dynamic;
using System.Security.Claims;
using static System.Net.Mime.MediaTypeNames;

namespace Zenrilin.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SiteController : Controller
    {
        private readonly IStorage storage;
        private readonly ILogger<AppsController> logger;
        /// <summary>
        /// Re-reads the email claim on every access and is null when the request has no such claim,
        /// which the actions treat as an unauthenticated caller.
        /// </summary>
        private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);
        public SiteController(IStorage storage, ILogger<AppsController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// AllowAnonymous lets any request reach the action, so the null-email check inside is what
        /// requires a signed-in caller.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(SiteMessage), 200)]
        public async Task<ActionResult> GetSiteMessage()
        {
            if (UserEmail == null) // no permission to retrieve cookies
                return Unauthorized();
            try
            {
                // Only self-hosted deployments look up a message for this user and the current
                // build number; other deployments get SiteMessage.Empty.
                if (ApplicationSettings.IsSelfHosted)
                {
                    SiteMessage message = await storage.GetSiteMessage(UserEmail, BuildNumber.Value);
                    return Ok(message);
                }
                return Ok(SiteMessage.Empty);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail}", "GetSiteMessage", UserEmail);
                return BadRequest(new ErrorResult(e));
            }
        }

        [AllowAnonymous]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(Dictionary<string, string>), 200)]
        public ActionResult GetSystemInfo()
        {
            if (UserEmail == null) // no permission to retrieve cookies
                return Unauthorized();
            if (ApplicationSettings.IsSelfHosted == false)
                return BadRequest();
            try
            {
                SystemInfo systemInfo = new SystemInfo();
                Dictionary<string, string> formattedInfo = systemInfo.GetFormattedSystemInfo();
                // Dictionary.Add throws if the formatted info already holds this key, and the
                // catch below turns that into a 400.
                formattedInfo.Add("VDB_HOST_ID", ApplicationSettings.SelfHostingHostId);
                return Ok(formattedInfo);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail}", "GetSystemInfo", UserEmail);
                return BadRequest(new ErrorResult(e));
            }
        }

        [AllowAnonymous]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(IEnumerable<string>), 200)]
        public async Task<ActionResult> GetHostOwners()
        {
            // Logging runs before the null check, so anonymous calls are also recorded, with a
            // null email.
            logger.LogInformation("[{Operation}] {UserEmail} fetched owners in app", "GetHostOwners", UserEmail);
            if (UserEmail == null) // no permission to retrieve cookies
                return Unauthorized();
            if (ApplicationSettings.IsSelfHosted == false)
                return BadRequest();
            try
            {
                IEnumerable<string> owners = await storage.GetHostOwners(ApplicationSettings.SelfHostingHostId);
                if (!owners.Any(owner => String.Equals(owner, UserEmail, StringComparison.OrdinalIgnoreCase)))
                    return Unauthorized();
                return Ok(owners);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail}", "GetHostOwners", UserEmail);
                return BadRequest(new ErrorResult(e));
            }
        }

        [AllowAnonymous]
        [HttpPost("[action]")]
        [ProducesResponseType(typeof(void), 200)]
        public async Task<ActionResult> AddNewOwner(string newOwnerEmail)
        {
            logger.LogInformation("[{Operation}] {UserEmail} added new owner [{NewOwner}]", "AddNewOwner", UserEmail, newOwnerEmail);
            if (UserEmail == null) // no permission to retrieve cookies
                return Unauthorized();
            if (ApplicationSettings.IsSelfHosted == false)
                return BadRequest();
            // Trimming before validation keeps surrounding spaces from failing the check or being
            // stored; a null value stays null and is left to IsValidEmail.
            newOwnerEmail = newOwnerEmail?.Trim();
            if (!Validations.IsValidEmail(newOwnerEmail))
                return BadRequest(new ErrorResult("Invalid email address."));
            try
            {
                IEnumerable<string> owners = await storage.GetHostOwners(ApplicationSettings.SelfHostingHostId);
                if (!owners.Any(owner => String.Equals(owner, UserEmail, StringComparison.OrdinalIgnoreCase)))
                    return Unauthorized();
                // The duplicate check ignores case, so adding an existing owner with different
                // casing returns 400 instead of storing a second entry.
                if (owners.Any(owner => String.Equals(owner, newOwnerEmail, StringComparison.OrdinalIgnoreCase)))
                    return BadRequest(new ErrorResult("The specified email is already an admin."));
                // The null-forgiving operator relies on IsValidEmail having already rejected a
                // null address.
                await storage.AddHostOwner(ApplicationSettings.SelfHostingHostId, newOwnerEmail!);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail}", "AddNewOwner", UserEmail);
                return BadRequest(new ErrorResult(e));
            }
        }

        [AllowAnonymous]
        [HttpDelete("[action]")]
        [ProducesResponseType(typeof(void), 200)]
        public async Task<ActionResult> DeleteOwner(string ownerEmail)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted owner {DeletedOwner}", "DeleteOwner", UserEmail, ownerEmail);
            if (UserEmail == null) // no permission to retrieve cookies
                return Unauthorized();
            if (ApplicationSettings.IsSelfHosted == false)
                return BadRequest();
            try
            {
                IEnumerable<string> owners = await storage.GetHostOwners(ApplicationSettings.SelfHostingHostId);
                if (!owners.Any(owner => String.Equals(owner, UserEmail, StringComparison.OrdinalIgnoreCase)))
                    return Unauthorized();
                // Callers can't delete their own entry. A null ownerEmail compares unequal here
                // and is passed on to storage unchanged.
                if (UserEmail.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase))
                    return BadRequest(new ErrorResult("You can't remove yourself."));
                await storage.DeleteHostOwner(ApplicationSettings.SelfHostingHostId, ownerEmail);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail}", "DeleteOwner", UserEmail);
                return BadRequest(new ErrorResult(e));
            }
        }       
    }
}
