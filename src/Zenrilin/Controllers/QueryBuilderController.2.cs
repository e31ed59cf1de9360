/*
 * Turns query-builder input into SQL text and lists the parameter names found in SQL, using the
 * data provider configured for a named connection of the app. Both actions look up the connection
 * through StorageUtils.GetConnection, pass it to ProviderConfig.CreateDataProvider and dispose the
 * provider when done. ApplicationException maps to 400 and any other exception to 500, both with
 * an ErrorResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Storage;
using Zenrilin.Specification;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace Zenrilin.Controllers
{
	[Route("api/Apps/{appId}/[controller]")]
	[ApiController]
	public class QueryBuilderController : ControllerBase
	{
		private readonly IStorage storage;
		private readonly ILogger<QueryBuilderController> logger;

		private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

		public QueryBuilderController(IStorage storage, ILogger<QueryBuilderController> logger)
		{
			this.storage = storage;
			this.logger = logger;
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		[ProducesResponseType(200, Type = typeof(string))]
		public async Task<ActionResult> BuildQuery([FromRoute] string appId, string connectionName, [FromBody] QueryBuilderData queryBuilderData)
		{
			logger.LogInformation("[{Operation}] {UserEmail} built a query in app {AppId}",
				nameof(BuildQuery), UserEmail, appId);
			try
			{
				// The SQL string is built and returned inside the using block, while the provider
				// that SqlBuilder was given is still undisposed.
				using (var dataProvider = ProviderConfig.CreateDataProvider(
					await StorageUtils.GetConnection(storage, appId, connectionName)))
				{
					// Runs on the deserialized body before SqlBuilder is constructed, so the
					// builder receives the model after this setup.
					queryBuilderData.SetupBackPointers();
					var sqlBuilder = new SqlBuilder(dataProvider, queryBuilderData);
					string sql = sqlBuilder.BuildSql();
					return Ok(sql);
				}
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(BuildQuery), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(BuildQuery), UserEmail, appId);
				return StatusCode(500, new ErrorResult(ex));
			}
		}

		[Authorize(Roles = "Builder")]
		[HttpPost("[action]")]
		[ProducesResponseType(200, Type = typeof(List<string>))]
		public async Task<ActionResult> DetectQueryParameters([FromRoute] string appId, string connectionName, [FromBody] string sql)
		{
			logger.LogInformation("[{Operation}] {UserEmail} detected query parameters in app {AppId}",
				nameof(DetectQueryParameters), UserEmail, appId);
			// This check runs before any storage access, so a null or empty name fails at once
			// with 400; BuildQuery does no such check.
			if (string.IsNullOrEmpty(connectionName))
			{
				return BadRequest(new ErrorResult("A connection must be specified."));
			}
			try
			{
				using (var dataProvider = ProviderConfig.CreateDataProvider(
					await StorageUtils.GetConnection(storage, appId, connectionName)))
				{
					// ToList materializes the names inside the using block, so enumeration
					// finishes before the provider is disposed.
					var parameters = dataProvider.GetUniqueParameterNames(sql).ToList();
					return Ok(parameters);
				}
			}
			catch (ApplicationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(DetectQueryParameters), UserEmail, appId);
				return BadRequest(new ErrorResult(ex));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
					nameof(DetectQueryParameters), UserEmail, appId);
				return StatusCode(500, new ErrorResult(ex));
			}
		}
	}
}
