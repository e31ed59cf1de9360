/*
 * SQL Server endpoints under api/Apps/{appId}/SqlServer, each limited to the DatabaseAdmin role.
 * Each action creates its own SqlServerProvider from the posted Connection's connection string and
 * credentials, uses it inside a using block so it is disposed, and turns any exception into a 400
 * with an ErrorResult. GetDatabases and TestConnectionString get the password through GetPassword
 * with storage and the app ID. CreateDatabase uses the password from the request body directly.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using static Zenrilin.Controllers.ConnectionsController;

namespace Zenrilin.Controllers
{
	[Route("api/Apps/{appId}/[controller]"), ApiController]
	public class SqlServerController : ControllerBase
	{
		private readonly IStorage storage;
		private readonly ILogger<SqlServerController> logger;

		/// <summary>
		/// Email claim set by the authentication middleware. It is null without a principal and is
		/// used only in log entries.
		/// </summary>
		private string? UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

		public SqlServerController(IStorage storage, ILogger<SqlServerController> logger)
		{
			this.storage = storage;
			this.logger = logger;
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]"), ProducesResponseType(200, Type = typeof(string[]))]
		public async Task<ActionResult> GetDatabases([FromRoute] string appId, [FromBody] Connection connection)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} fetched databases in connection [{ConnectionName}] app {AppId}", "GetDatabases", this.UserEmail, connection.ConnectionName, appId);

			try
			{
				using (SqlServerProvider sqlServer = new SqlServerProvider())
				{
					// GetPassword comes from ConnectionsController through the static using.
					// Because it runs inside the using block, the provider is still disposed if
					// the call throws.
					string password = await GetPassword(storage, appId, connection);

					sqlServer.ConnectionString = connection.ConnectionString;
					sqlServer.Credentials = new Credentials(connection.UserName, password);

					// A successful call answers 200 with the names as a JSON array.
					List<string> databases = await sqlServer.GetDatabaseNames().ConfigureAwait(false);
					return Ok(databases);
				}
			}
			catch (Exception exception)
			{
				// Every failure becomes a 400, including storage or password-lookup errors.
				this.logger.LogError(exception, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetDatabases", this.UserEmail, appId);
				return BadRequest(new ErrorResult(exception));
			}
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]")]
		public async Task<ActionResult> CreateDatabase([FromRoute] string appId, [FromBody] Connection connection, string databaseName)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} created a SQL Server database in app {AppId}", "CreateDatabase", this.UserEmail, appId);

			try
			{
				using (SqlServerProvider sqlServer = new SqlServerProvider())
				{
					sqlServer.ConnectionString = connection.ConnectionString;
					// Takes connection.Password as sent, with no GetPassword lookup.
					sqlServer.Credentials = new Credentials(connection.UserName, connection.Password);

					await sqlServer.CreateDatabase(databaseName);
					return Ok();
				}
			}
			catch (Exception exception)
			{
				this.logger.LogError(exception, "[{Operation}] failed for {UserEmail} in app {AppId}", "CreateDatabase", this.UserEmail, appId);
				return BadRequest(new ErrorResult(exception));
			}
		}

		[Authorize(Roles = Roles.DatabaseAdmin), HttpPost("[action]")]
		public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
		{
			this.logger.LogInformation("[{Operation}] {UserEmail} tested a SQL Server connection in app {AppId}", "TestConnectionString", this.UserEmail, appId);

			try
			{
				// Here the password is resolved before the provider exists, so a lookup failure
				// never creates one.
				string password = await GetPassword(storage, appId, connection);

				using (SqlServerProvider sqlServer = new SqlServerProvider())
				{
					sqlServer.ConnectionString = connection.ConnectionString;
					sqlServer.Credentials = new Credentials(connection.UserName, password);

					await sqlServer.TestConnectionString().ConfigureAwait(false);
					return Ok();
				}
			}
			catch (Exception exception)
			{
				// Logged as a warning without the exception object. The exception still reaches
				// the client inside ErrorResult.
				this.logger.LogWarning("[{Operation}] (SQL Server) failed for {UserEmail} in app {AppId}", "TestConnectionString", this.UserEmail, appId);
				return BadRequest(new ErrorResult(exception));
			}
		}
	}
}
