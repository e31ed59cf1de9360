/*
 * Exposes HTTP endpoints to list, read, create, update, rename and delete an app's saved queries,
 * and passes every read and write to the injected IStorage. Each action logs the caller's email
 * claim with the operation name and app id. It then maps storage outcomes to responses:
 * ApplicationException becomes 400 with an ErrorResult, and a missing item becomes an empty list,
 * a 404 or a create, depending on the action. Reads need the User role and writes the Builder
 * role. Routes join the class template with the action name, e.g. GET
 * api/Apps/a1/Queries/GetQueries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;
using Zenrilin.Storage;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Authorization;
using Zenrilin.Specification;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace Zenrilin.Controllers
{
	/// <summary>
	/// The {appId} segment binds to each action's appId. String parameters that are not in the
	/// route, such as name or oldName, are bound from the query string by the ApiController
	/// conventions.
	/// </summary>
	[Route("api/Apps/{appId}/[controller]")]
	[ApiController]
	public class QueriesController : ControllerBase
	{
		private readonly IStorage storage;
		private readonly ILogger<QueriesController> logger;

		/// <summary>
		/// Email claim of the signed-in user, used only in log entries; FindFirstValue yields null
		/// when the claim is absent.
		/// </summary>
		private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

		public QueriesController(IStorage storage, ILogger<QueriesController> logger)
		{
			this.storage = storage;
			this.logger = logger;
		}

		[Authorize(Roles = "User")]
		[HttpGet("[action]")]
		[ProducesResponseType(200, Type = typeof(IEnumerable<Query>))]
		public async Task<ActionResult> GetQueries([FromRoute] string appId)
		{
			// The info log runs after the fetch, so it is written only when storage returns.
			// Exception types other than the two caught below are not handled in this action.
			try
			{
				var queries = await storage.GetQueries(appId);
				logger.LogInformation("[{Operation}] {UserEmail} fetched queries in app {AppId}, found {Count}",
					nameof(GetQueries), UserEmail, appId, queries.Count());
				return Ok(queries);
			}
			catch (ItemNotFoundException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(GetQueries), UserEmail, appId);
				return Ok(Array.Empty<Query>());
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(GetQueries), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "User")]
		[HttpGet("[action]")]
		[ProducesResponseType(200, Type = typeof(Query))]
		public async Task<ActionResult> GetQuery([FromRoute] string appId, string name)
		{
			logger.LogInformation("[{Operation}] {UserEmail} fetched query [{QueryName}] in app {AppId}",
				nameof(GetQuery), UserEmail, name, appId);
			try
			{
				var query = await storage.GetQuery(appId, name);
				// Unlike GetQueries, a null result here is the not-found case and becomes a 404.
				if (query == null)
				{
					return NotFound(new ErrorResult("Query not found."));
				}
				return Ok(query);
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(GetQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> CreateQuery([FromRoute] string appId, [FromBody] Query query)
		{
			logger.LogInformation("[{Operation}] {UserEmail} created query in app {AppId}",
				nameof(CreateQuery), UserEmail, appId);
			try
			{
				await storage.CreateQuery(appId, query);
				return Ok();
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(CreateQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> UpdateQuery([FromRoute] string appId, [FromBody] Query query)
		{
			logger.LogInformation("[{Operation}] {UserEmail} updated query [{QueryName}] in app {AppId}",
				nameof(UpdateQuery), UserEmail, query.QueryName, appId);
			try
			{
				await storage.UpdateQuery(appId, query);
				return Ok();
			}
			catch (ItemNotFoundException)
			{
				try
				{
					await storage.CreateQuery(appId, query);
					return Ok();
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
						nameof(UpdateQuery), UserEmail, appId);
					return BadRequest(new ErrorResult(ex));
				}
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(UpdateQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(UpdateQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		public async Task<ActionResult> RenameQuery([FromRoute] string appId,
			string oldName, string newName)
		{
			logger.LogInformation("[{Operation}] {UserEmail} renamed a query in app {AppId}",
				nameof(RenameQuery), UserEmail, appId);
			try
			{
				// After the storage-level rename, the query is read back under newName and its
				// QueryName is set to newName before saving, so the stored object carries the name
				// it is filed under.
				await storage.RenameQuery(appId, oldName, newName);
				var query = await storage.GetQuery(appId, newName);
				query.QueryName = newName;
				await storage.UpdateQuery(appId, query);
				return Ok();
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(RenameQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(RenameQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpDelete("[action]")]
		public async Task<ActionResult> DeleteQuery([FromRoute] string appId, string queryName)
		{
			logger.LogInformation("[{Operation}] {UserEmail} deleted query [{QueryName}] in app {AppId}",
				nameof(DeleteQuery), UserEmail, queryName, appId);
			try
			{
				await storage.DeleteQuery(appId, queryName);
				return Ok();
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(DeleteQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "User")]
		[HttpPost("[action]")]
		[ProducesResponseType(200, Type = typeof(DummyClass))]
		public ActionResult Dummy([FromRoute] string appId, string foo)
		{
			return Content("{}", "application/json");
		}
	}

	/// <summary>
	/// Named as Dummy's 200 response type in ProducesResponseType, which puts these four property
	/// types into that endpoint's described response metadata.
	/// </summary>
	public class DummyClass
	{
		public CriterionDateValue dateValue { get; set; }
		public CriterionObjectValue objectValue { get; set; }

		public Section section { get; set; }
		public FieldItem item { get; set; }
	}
}
