/*
 * Manages an app's saved reports over HTTP by passing each request to the injected IStorage.
 * Listing and reading need the User role, while create, update, rename and delete need the Builder
 * role. Each action logs the caller's email claim and app id and turns failures into an
 * ErrorResult. Status codes differ by action: reads answer unexpected failures with 500 and most
 * writes with 400. UpdateReport uses 400 for ApplicationException and 500 for anything else.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;
using Zenrilin.Storage;
using Microsoft.AspNetCore.Authorization;
using Zenrilin.Specification;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace Zenrilin.Controllers
{
	[Route("api/Apps/{appId}/[controller]")]
	[ApiController]
	public class ReportsController : ControllerBase
	{
		private readonly IStorage storage;
		private readonly ILogger<ReportsController> logger;

		private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

		public ReportsController(IStorage storage, ILogger<ReportsController> logger)
		{
			this.storage = storage;
			this.logger = logger;
		}

		[Authorize(Roles = "User")]
		[HttpGet("[action]")]
		[ProducesResponseType(200, Type = typeof(System.Collections.Generic.IEnumerable<Report>))]
		public async Task<ActionResult> GetReports([FromRoute] string appId)
		{
			try
			{
				var reports = await storage.GetReports(appId);
				logger.LogInformation("[{Operation}] {UserEmail} fetched reports in app {AppId}, found {Count}",
					nameof(GetReports), UserEmail, appId, reports.Count());
				return Ok(reports);
			}
			catch (ItemNotFoundException)
			{
				logger.LogInformation("[{Operation}] no reports found for {UserEmail} in app {AppId}",
					nameof(GetReports), UserEmail, appId);
				return Ok(Array.Empty<Report>());
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(GetReports), UserEmail, appId);
				return StatusCode(500, new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "User")]
		[HttpGet("[action]")]
		[ProducesResponseType(200, Type = typeof(Report))]
		public async Task<ActionResult> GetReport([FromRoute] string appId, string name)
		{
			logger.LogInformation("[{Operation}] {UserEmail} fetched report [{ReportName}] in app {AppId}",
				nameof(GetReport), UserEmail, name, appId);
			try
			{
				// Any exception from storage, whatever its type, is answered with 500 rather than
				// 400.
				var report = await storage.GetReport(appId, name);
				return Ok(report);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(GetReport), UserEmail, appId);
				return StatusCode(500, new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> CreateReport([FromRoute] string appId, [FromBody] Report report)
		{
			logger.LogInformation("[{Operation}] {UserEmail} created a report in app {AppId}",
				nameof(CreateReport), UserEmail, appId);
			try
			{
				// Every failure of the create, whatever its exception type, is answered with 400.
				await storage.CreateReport(appId, report);
				return Ok();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(CreateReport), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> UpdateReport([FromRoute] string appId, [FromBody] Report report)
		{
			logger.LogInformation("[{Operation}] {UserEmail} updated a report in app {AppId}",
				nameof(UpdateReport), UserEmail, appId);
			try
			{
				await storage.UpdateReport(appId, report);
				return Ok();
			}
			catch (ItemNotFoundException)
			{
				try
				{
					await storage.CreateReport(appId, report);
					return Ok();
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
						nameof(UpdateReport), UserEmail, appId);
					return BadRequest(new ErrorResult(ex));
				}
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(UpdateReport), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(UpdateReport), UserEmail, appId);
				return StatusCode(500, new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> RenameReport([FromRoute] string appId,
			string oldName, string newName)
		{
			logger.LogInformation("[{Operation}] {UserEmail} renamed a report in app {AppId}",
				nameof(RenameReport), UserEmail, appId);
			try
			{
				// After the storage rename, the report is read back under newName and its
				// ReportName is set to match before saving, so the stored object names itself the
				// way it is filed.
				await storage.RenameReport(appId, oldName, newName);
				var report = await storage.GetReport(appId, newName);
				report.ReportName = newName;
				await storage.UpdateReport(appId, report);
				return Ok();
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(RenameReport), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(RenameReport), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpDelete("[action]")]
		public async Task<ActionResult> DeleteReport([FromRoute] string appId, string reportName)
		{
			logger.LogInformation("[{Operation}] {UserEmail} deleted a report in app {AppId}",
				nameof(DeleteReport), UserEmail, appId);
			try
			{
				// Any exception from the delete is answered with 400.
				await storage.DeleteReport(appId, reportName);
				return Ok();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(DeleteReport), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}
	}
}
