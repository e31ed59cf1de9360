/*
 * Lists the apps the signed-in user can access and creates new apps, under the unscoped api/Apps
 * route. Both actions allow anonymous requests and do their own identity checks. Listing needs an
 * email claim, while creation needs a token payload read with a generator built from
 * ApplicationSettings.TokenSecret. On self-hosted installs only host owners may create apps, and
 * the creator is always recorded with the Owner role.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Claims;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
   [Route("api/[controller]")]
   [ApiController]
   public class AppsController : Controller
   {
      private readonly IStorage storage;
      private readonly ILogger<AppsController> logger;
      private string UserEmail { get { return User.FindFirstValue(ClaimTypes.Email); } }

      public AppsController(IStorage storage, ILogger<AppsController> logger)
      {
         this.storage = storage;
         this.logger = logger;
      }

      [AllowAnonymous]
      [HttpGet("[action]")]
      [ProducesResponseType(200, Type = typeof(List<AuthorizationEntity>))]
      public async Task<ActionResult> GetAuthorizedApps()
      {
         // AllowAnonymous lets requests without an email claim reach this point, so they are
         // turned into a 401 here.
         if (UserEmail == null)
            return Unauthorized();

         try
         {
            // The storage result is passed through StorageUtils.FilterAppsForThisSite before it is
            // counted for the log and returned.
            var apps = StorageUtils.FilterAppsForThisSite(await storage.GetAuthorizedApps(UserEmail));
            logger.LogInformation("[{Operation}] {UserEmail} retrieved list of {AppCount} apps", "ListApps", UserEmail, apps.Count());
            return Ok(apps);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "GetAuthorizedApps", UserEmail);
            return BadRequest(new ErrorResult(ex));
         }
      }

      [AllowAnonymous]
      [HttpPost("[action]")]
      [ProducesResponseType(200, Type = typeof(string))]
      public async Task<ActionResult> CreateApp(string appName, string description, string icon, string color)
      {
         try
         {
            var generator = new TokenGenerator(ApplicationSettings.TokenSecret);
            var payload = TokenPayload.GetTokenPayload(HttpContext, generator, true);
            // A null payload is answered with a 401 before any storage access.
            if (payload == null)
               return Unauthorized();

            if (ApplicationSettings.IsSelfHosted)
            {
               // In self-hosted mode the payload's email is checked against the configured host
               // id. A non-owner gets a 400 with the NotAdmin code rather than a 401 or 403.
               string hostId = ApplicationSettings.SelfHostingHostId;
               var isOwner = await storage.IsHostOwner(hostId, payload.UserEmail);
               if (!isOwner)
               {
                  logger.LogWarning("[{Operation}] failed because {UserEmail} is not an admin", "CreateApp", UserEmail);
                  return BadRequest(new ErrorResult("NotAdmin", "Only admins can create new workspaces."));
               }
            }

            logger.LogInformation("[{Operation}] {UserEmail} created app {AppName}", "CreateApp", UserEmail, appName);

            AuthorizationEntity entity = new AuthorizationEntity();
            // AppId is left null because the new id comes back from storage.CreateApp and is
            // returned as the 200 body.
            entity.AppId = null;
            entity.AppName = appName;
            entity.Description = description;
            entity.Icon = icon;
            entity.Color = color;
            // Identity fields come from the token payload, not the claims principal. The Owner
            // role given here is what the settings, key-reset and delete endpoints require.
            entity.EmailOrDomain = payload.UserEmail;
            entity.UserName = payload.UserFullName;
            entity.UserId = payload.UserId;
            entity.UserRoles = "Owner";

            var appId = await storage.CreateApp(entity);
            return Ok(appId);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "CreateApp", UserEmail);
            return BadRequest(new ErrorResult(ex));
         }
      }
   }
}
