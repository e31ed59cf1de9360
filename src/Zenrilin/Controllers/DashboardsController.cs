using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;
using Microsoft.VisualBasic;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// The app id comes from the route and each action's method name is appended, e.g.
    /// api/Apps/{appId}/Dashboards/GetDashboard.
    /// </summary>
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class DashboardsController : ControllerBase
    {

        private readonly IStorage storage;
        private readonly ILogger<DashboardsController> logger;

        /// <summary>
        /// Caller's email claim, used only in log entries. It is null when the token carries no
        /// email claim.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

        public DashboardsController(IStorage storage, ILogger<DashboardsController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// Get a list of all available dashboards in an app.
        /// </summary>
        /// <returns>A list of dashboard objects</returns>
        [Authorize(Roles = "Viewer")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<Dashboard>))]
        public async Task<ActionResult> GetDashboards([FromRoute] string appId)
        {
            try
            {
                var result = await storage.GetDashboards(appId);

                logger.LogInformation("[{Operation}] {UserEmail} fetched dashboards in app {AppId}, found {Count}",
                    nameof(GetDashboards), UserEmail, appId, result.Count());

                return Ok(result);
            }
            catch (ItemNotFoundException rfx)
            {
                logger.LogError(rfx, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetDashboards), UserEmail, appId);
                return Ok(Array.Empty<Zenrilin.Specification.Dashboard>());
            }
            catch (ApplicationException ax)
            {
                logger.LogError(ax, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetDashboards), UserEmail, appId);
                return BadRequest(new ErrorResult(ax));
            }
        }

        /// <summary>
        /// Get a dashboard object containing widgets and other settings.
        /// </summary>
        /// <param name="appId">The UUID of the app.</param>
        /// <param name="name">The name of the dashboard</param>
        /// <returns>A dashboard object</returns>
        [Authorize(Roles = "Viewer")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(Dashboard))]
        public async Task<ActionResult> GetDashboard([FromRoute] string appId, string name)
        {
            // Logged before the fetch, so the entry is written even when the dashboard turns out
            // not to exist.
            logger.LogInformation("[{Operation}] {UserEmail} fetched dashboard [{DashboardName}] in app {AppId}", nameof(GetDashboard), UserEmail, name, appId);

            try
            {
                var dashboard = await storage.GetDashboard(appId, name);
                return Ok(dashboard);
            }
            catch (ItemNotFoundException)
            {
                return NotFound(new ErrorResult("Dashboard not found."));
            }
            catch (ApplicationException ax)
            {
                logger.LogError(ax, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetDashboard), UserEmail, appId);
                return BadRequest(new ErrorResult(ax));
            }
        }

        /// <summary>
        /// Create a new Dashboard.
        /// </summary>
        /// <param name="appId">The UUID of the app.</param>
        /// <param name="dashboard">The dashboard object.</param>
        /// <returns>HTTP status code</returns>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        public async Task<ActionResult> CreateDashboard([FromRoute] string appId, [FromBody] Dashboard dashboard)
        {
            logger.LogInformation("[{Operation}] {UserEmail} created dashboard in app {AppId}", nameof(CreateDashboard), UserEmail, appId);

            try
            {
                await storage.CreateDashboard(appId, dashboard);
                return Ok();
            }
            catch (ApplicationException ax)
            {
                logger.LogError(ax, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateDashboard), UserEmail, appId);
                return BadRequest(new ErrorResult(ax));
            }

        }

        /// <summary>
        /// Edit the contents of a dashboard.
        /// </summary>
        /// <param name="appId">The UUID of the app.</param>
        /// <param name="dashboard">The dashboard object.</param>
        /// <returns>HTTP status code</returns>
        [Authorize(Roles = "Builder")]
        [HttpPut("[action]")]
        public async Task<ActionResult> UpdateDashboard([FromRoute] string appId, [FromBody] Dashboard dashboard)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated dashboard [{DashboardName}] in app {AppId}", nameof(UpdateDashboard), UserEmail, dashboard.DashboardName, appId);

            // Set only when the update reports the dashboard missing. Every other path
            // returns inside the try block, so reaching the fallback below means "create instead",
            // which makes this endpoint an upsert.
            bool dashboardNotFound = false;
            try
            {
                await storage.UpdateDashboard(appId, dashboard);
                return Ok();
            }
            catch (ItemNotFoundException)
            {
                // Only records the miss. The create runs outside this catch so that its own
                // failures get a separate handler and a 400 response.
                dashboardNotFound = true;
            }
            catch (ApplicationException ax)
            {
                logger.LogError(ax, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateDashboard), UserEmail, appId);
                return BadRequest(new ErrorResult(ax));
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateDashboard), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }

            // The more resilient approach is to always to StoreItemIfNotExist
            if (dashboardNotFound)
            {
                try
                {
                    await storage.CreateDashboard(appId, dashboard);
                    return Ok();
                }
                catch (System.Exception ex)
                {
                    logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateDashboard), UserEmail, appId);
                    return BadRequest(new ErrorResult(ex));
                }
            }

            // Reached only if a catch clause above neither returns nor sets dashboardNotFound.
            throw new InvalidOperationException("The previous `if` block should always evaluate to true or return");
        }

        /// <summary>
        /// Rename a dashboard.
        /// </summary>
        /// <param name="appId">The UUID of the app.</param>
        /// <param name="oldName">The old name of the dashboard.</param>
        /// <param name="newName">The new name of the dashboard.</param>
        /// <returns>HTTP status code</returns>
        [Authorize(Roles = "Builder")]
        [HttpPatch("[action]")]
        public async Task<ActionResult> RenameDashboard([FromRoute] string appId, string oldName, string newName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} renamed a dashboard in app {AppId}", nameof(RenameDashboard), UserEmail, appId);

            try
            {
                // The rename changes the stored key first. The dashboard is then reloaded under
                // the new key and written back with DashboardName set, so the object's own name
                // field matches its key. If a later step fails, the rename stays in place and the
                // caller still gets 400.
                await storage.RenameDashboard(appId, oldName, newName);

                var dashboardNew = await storage.GetDashboard(appId, newName);
                dashboardNew.DashboardName = newName;
                await storage.UpdateDashboard(appId, dashboardNew);

                return Ok();
            }
            catch (ApplicationException ax)
            {
                logger.LogError(ax, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameDashboard), UserEmail, appId);
                return BadRequest(new ErrorResult(ax));
            }

            catch (System.Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameDashboard), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }


        /// <summary>
        /// Edit the description for a dashboard.
        /// </summary>
        /// <param name="appId">The UUID of the app.</param>
        /// <param name="dashboardName">The name of the dashboard.</param>
        /// <returns>HTTP status code</returns>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateDashboardSettings([FromRoute] string appId, string dashboardName, [FromBody] DashboardSettings settings)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated settings of dashboard [{DashboardName}] in app {AppId}", nameof(UpdateDashboardSettings), UserEmail, dashboardName, appId);

            try
            {
                // Settings are stored first, then the description is copied into the dashboard
                // object itself, so both places hold the same text. The ItemNotFoundException
                // catch covers a miss in either step.
                await storage.UpdateDashboardSettings(appId, dashboardName, settings);

                var dashboard = await storage.GetDashboard(appId, dashboardName);
                dashboard.Description = settings.Description;
                await storage.UpdateDashboard(appId, dashboard);

                return Ok();
            }
            catch (ItemNotFoundException)
            {
                return NotFound(new ErrorResult("Dashboard not found."));
            }
            catch (ApplicationException ax)
            {
                logger.LogError(ax, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateDashboardSettings), UserEmail, appId);
                return BadRequest(new ErrorResult(ax));
            }

            catch (System.Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateDashboardSettings), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Delete a dashboard.
        /// </summary>
        /// <param name="appId">The UUID of the app.</param>
        /// <param name="dashboardName">The name of the dashboard.</param>
        /// <returns>HTTP status code</returns>
        [Authorize(Roles = "Builder")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteDashboard([FromRoute] string appId, string dashboardName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted dashboard [{DashboardName}] in app {AppId}", nameof(DeleteDashboard), UserEmail, dashboardName, appId);

            // Only ApplicationException is turned into a 400 here. Any other exception leaves this
            // method unhandled.
            try
            {
                await storage.DeleteDashboard(appId, dashboardName);
                return Ok();
            }
            catch (ApplicationException ax)
            {
                logger.LogError(ax, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteDashboard), UserEmail, appId);
                return BadRequest(new ErrorResult(ax));
            }
        }



    }
}
