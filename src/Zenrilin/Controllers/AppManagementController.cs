/*
 * Manages one app (workspace), identified by the appId route value: updating its settings,
 * summarising its contents, resetting its public API key and deleting it. Every action logs the
 * caller and app, delegates to IStorage, and turns any exception into a 400 carrying an
 * ErrorResult. Deletion is guarded. It goes ahead only when storage reports no connections,
 * queries, forms, sheets or reports, and in Reportr mode no dashboards either. It then removes the
 * app record before the attachment folder held in IAttachmentStorage.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using Zenrilin.Models;
using System;
using System.Linq;

namespace Zenrilin.Controllers
{
   [Route("api/Apps/{appId}/[controller]")]
   [ApiController]
   public class AppManagementController : Controller
   {
      private readonly IStorage storage;
      private readonly IAttachmentStorage attachmentStorage;
      private readonly ILogger<AppManagementController> logger;
      /// <summary>
      /// Null when the principal has no email claim. GetAppInfo passes this value directly to
      /// storage.GetAuthorization.
      /// </summary>
      private string UserEmail { get { return User.FindFirstValue(ClaimTypes.Email); } }

      public AppManagementController(IStorage storage, IAttachmentStorage attachmentStorage, ILogger<AppManagementController> logger)
      {
         this.storage = storage;
         this.attachmentStorage = attachmentStorage;
         this.logger = logger;
      }

      [Authorize(Roles = "Owner")]
      [HttpPost("[action]")]
      public async Task<ActionResult> UpdateAppSettings([FromRoute] string appId, [FromBody] AppSettings settings)
      {
         logger.LogInformation("[{Operation}] {UserEmail} updated app {AppId}", "UpdateAppSettings", UserEmail, appId);

         try
         {
            // The settings are stored as posted. Both catch blocks below return 400 and differ
            // only in the exception type they match.
            await storage.UpdateAppSettings(appId, settings);
            return Ok();
         }
         catch (ApplicationException ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateAppSettings", UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateAppSettings", UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
         }
      }

      [Authorize(Roles = "Viewer")]
      [HttpGet("[action]")]
      [ProducesResponseType(200, Type = typeof(AppInfo))]
      public async Task<ActionResult> GetAppInfo([FromRoute] string appId)
      {
         logger.LogInformation("[{Operation}] {UserEmail} retrieved app info for {AppId}", "GetAppInfo", UserEmail, appId);

         try
         {
            // The caller's authorization entry for this app supplies the display name; the counts
            // below are read from storage separately.
            var appEntity = await storage.GetAuthorization(appId, UserEmail);

            AppInfo appInfo = new AppInfo();
            appInfo.AppId = appId;
            appInfo.Name = appEntity.AppName;

            var connections = await StorageUtils.GetConnections(storage, appId);
            var queries = await storage.GetQueries(appId);
            var reports = await storage.GetReports(appId);

            // Count() enumerates each returned sequence. For example, three connections and no
            // queries give ConnectionCount 3 and QueryCount 0.
            appInfo.ConnectionCount = connections.Count();
            appInfo.QueryCount = queries.Count();
            appInfo.ReportCount = reports.Count();

            // Only one group of counts is filled per mode. Reportr sets DashboardCount, other
            // modes set SheetCount and FormCount, and the unfilled fields keep their defaults.
            if (ApplicationSettings.IsReportr)
            {
               var dashboards = await storage.GetDashboards(appId);
               appInfo.DashboardCount = dashboards.Count();
            }
            else
            {
               var sheets = await storage.GetSheets(appId);
               var forms = await storage.GetForms(appId);

               appInfo.SheetCount = sheets.Count();
               appInfo.FormCount = forms.Count();
            }

            return Ok(appInfo);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetAppInfo", UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
         }
      }

      [Authorize(Roles = "Owner")]
      [HttpPost("[action]")]
      [ProducesResponseType(200, Type = typeof(PublicApiKey))]
      public async Task<ActionResult> ResetPublicApiKey([FromRoute] string appId)
      {
         logger.LogInformation("[{Operation}] {UserEmail} reset public api key for {AppId}", "ResetPublicApiKey", UserEmail, appId);

         try
         {
            // The PublicApiKey that storage returns from the reset is sent back as the 200 body.
            var result = await storage.ResetPublicApiKey(appId);
            return Ok(result);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "ResetPublicApiKey", UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
         }
      }

      [Authorize(Roles = "Owner")]
      [HttpDelete("[action]")]
      public async Task<ActionResult> DeleteApp([FromRoute] string appId)
      {
         logger.LogInformation("[{Operation}] {UserEmail} deleted app {AppId}", "DeleteApp", UserEmail, appId);
         // One message covers every blocking case, so the response does not say which kind of
         // content remains.
         string errorMsg = "This workspace cannot be deleted because it is not empty.";

         try
         {
            // The checks run in order and stop at the first non-empty kind. For example, an app
            // with no connections but one query gets a 400 at the query check, and forms, sheets
            // and reports are never read.
            if ((await StorageUtils.GetConnections(storage, appId)).Any())
               return BadRequest(new ErrorResult(errorMsg));

            if ((await storage.GetQueries(appId)).Any())
               return BadRequest(new ErrorResult(errorMsg));

            if ((await storage.GetForms(appId)).Any())
               return BadRequest(new ErrorResult(errorMsg));

            if ((await storage.GetSheets(appId)).Any())
               return BadRequest(new ErrorResult(errorMsg));

            if ((await storage.GetReports(appId)).Any())
               return BadRequest(new ErrorResult(errorMsg));

            // Dashboards block deletion only in Reportr mode. The && short-circuits, so in other
            // modes they are not fetched at all.
            if (ApplicationSettings.IsReportr && (await storage.GetDashboards(appId)).Any())
               return BadRequest(new ErrorResult(errorMsg));

            // The app record is deleted first. If that throws, the catch returns 400 and the
            // attachment folder is left untouched.
            await storage.DeleteApp(appId);
            AttachmentUtils.DeleteApplicationAttachmentFolder(attachmentStorage, logger, UserEmail, appId);

            return Ok();
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} app {AppId}", "DeleteApp", UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
         }
      }
   }
}
