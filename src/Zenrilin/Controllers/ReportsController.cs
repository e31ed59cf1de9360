/*
 * Exposes HTTP endpoints for listing, reading, creating, updating, renaming and deleting an app's
 * reports, each passing the appId route value to the injected IStorage. Read actions require the
 * Viewer role and write actions the Builder role. Every action logs the caller's email claim and
 * the app, and turns storage exceptions into ErrorResult bodies: 500 for unexpected failures on
 * reads and updates, 400 for most write failures. UpdateReport falls back to CreateReport when the
 * report is missing, and RenameReport renames, reloads and rewrites the report so its stored
 * content carries the new name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;
using System.Security.Claims;
using System.Web;
using Microsoft.Data.SqlClient;
using Zenrilin.DataProviders;
using Serilog;

namespace Zenrilin.Controllers;

/// <summary>
/// Routes resolve as api/Apps/{appId}/Reports/{ActionName}, for example GET
/// api/Apps/a1/Reports/GetReports, so every action receives appId from the path.
/// </summary>
[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class ReportsController : ControllerBase
{
    private readonly IStorage storage;
    private readonly ILogger<ReportsController> logger;

    /// <summary>
    /// Email claim of the authenticated user, used only in log messages; it is null when the
    /// principal has no email claim.
    /// </summary>
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

    public ReportsController(IStorage storage, ILogger<ReportsController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    [Authorize(Roles = nameof(Role.Viewer))]
    [HttpGet("[action]")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<Report>))]
    public async Task<ActionResult> GetReports([FromRoute] string appId)
    {
        try
        {
            var reports = await storage.GetReports(appId);

            // Count() enumerates the returned sequence only to put its size in the log entry.
            logger.LogInformation("[{Operation}] {UserEmail} fetched reports in app {AppId}, found {Count}", "GetReports", UserEmail, appId, reports.Count());

            return Ok(reports);
        }
        catch (ItemNotFoundException)
        {
            // An app with no reports gets 200 and an empty array rather than an error.
            logger.LogInformation("[{Operation}] no reports found for {UserEmail} in app {AppId}", "GetReports", UserEmail, appId);

            return Ok(Array.Empty<Report>());
        }
        catch (Exception x)
        {
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetReports", UserEmail, appId);

            return StatusCode(500, new ErrorResult(x));
        }
    }

    [Authorize(Roles = nameof(Role.Viewer))]
    [HttpGet("[action]")]
    [ProducesResponseType(200, Type = typeof(Report))]
    public async Task<ActionResult> GetReport([FromRoute] string appId, string name)
    {
        // Logged before the storage call, so the entry appears even when the fetch then fails; the
        // write actions below follow the same order.
        logger.LogInformation("[{Operation}] {UserEmail} fetched report [{ReportName}] in app {AppId}", "GetReport", UserEmail, name, appId);

        try
        {
            var report = await storage.GetReport(appId, name);

            return Ok(report);
        }
        catch (Exception x)
        {
            // Any failure, including a missing report, becomes 500 here, unlike GetReports, which
            // maps not-found to an empty list.
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetReport", UserEmail, appId);

            return StatusCode(500, new ErrorResult(x));
        }
    }

    [Authorize(Roles = nameof(Role.Builder))]
    [HttpPost("[action]")]
    public async Task<ActionResult> CreateReport([FromRoute] string appId, [FromBody] Report report)
    {
        logger.LogInformation("[{Operation}] {UserEmail} created a report in app {AppId}", "CreateReport", UserEmail, appId);

        try
        {
            await storage.CreateReport(appId, report);

            return Ok();
        }
        catch (Exception x)
        {
            // Create failures of every kind return 400 with the exception wrapped in an
            // ErrorResult.
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "CreateReport", UserEmail, appId);

            return BadRequest(new ErrorResult(x));
        }
    }

    [Authorize(Roles = nameof(Role.Builder))]
    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateReport([FromRoute] string appId, [FromBody] Report report)
    {
        logger.LogInformation("[{Operation}] {UserEmail} updated a report in app {AppId}", "UpdateReport", UserEmail, appId);

        // Set only when the report does not exist yet; that sends control to the create
        // branch below, so this action creates missing reports.
        bool reportNotFound = false;
        try
        {
            // The ItemNotFoundException handler is listed first, so a missing report goes to
            // creation instead of being reported; other ApplicationExceptions give 400 and
            // anything else 500.
            await storage.UpdateReport(appId, report);

            return Ok();
        }
        catch (ItemNotFoundException)
        {
            reportNotFound = true;
        }
        catch (System.ApplicationException x)
        {
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateReport", UserEmail, appId);

            return BadRequest(new ErrorResult(x));
        }
        catch (Exception x)
        {
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateReport", UserEmail, appId);

            return StatusCode(500, new ErrorResult(x));
        }

        if(reportNotFound)
        {
            try
            {
                // Creation reuses the submitted report unchanged, and any failure here gives 400,
                // even for exceptions that would have given 500 during the update.
                await storage.CreateReport(appId, report);

                return Ok();
            }
            catch (Exception x)
            {
                logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateReport", UserEmail, appId);

                return BadRequest(new ErrorResult(x));
            }
        }

        throw new Exception("Failed to update or create report.");
    }

    [Authorize(Roles = nameof(Role.Builder))]
    [HttpPost("[action]")]
    public async Task<ActionResult> RenameReport([FromRoute] string appId, string oldName, string newName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} renamed a report in app {AppId}", "RenameReport", UserEmail, appId);

        try
        {
            // Renames in storage first, then loads the report under its new name and writes
            // ReportName back, so the stored body matches the new name; a failure after the rename
            // leaves the rename in place.
            await storage.RenameReport(appId, oldName, newName);

            var report = await storage.GetReport(appId, newName);
            report.ReportName = newName; //update ReportName
            await storage.UpdateReport(appId, report);

            return Ok();
        }
        catch (System.ApplicationException x)
        {
            // Both handlers return 400, so a failed rename never produces a 500 response.
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "RenameReport", UserEmail, appId);

            return BadRequest(new ErrorResult(x));
        }
        catch (Exception x)
        {
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "RenameReport", UserEmail, appId);

            return BadRequest(new ErrorResult(x));
        }
    }

    [Authorize(Roles = nameof(Role.Builder))]
    [HttpDelete("[action]")]
    public async Task<ActionResult> DeleteReport([FromRoute] string appId, string reportName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} deleted a report in app {AppId}", "DeleteReport", UserEmail, appId);

        try
        {
            // Any exception thrown by storage during deletion returns 400.
            await storage.DeleteReport(appId, reportName);

            return Ok();
        }
        catch (Exception x)
        {
            logger.LogError(x, "[{Operation}] failed for {UserEmail} in app {AppId}", "DeleteReport", UserEmail, appId);

            return BadRequest(new ErrorResult(x));
        }
    }
}
