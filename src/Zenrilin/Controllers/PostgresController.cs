/*
 * Offers three POST endpoints for PostgreSQL under an app route, open only to the `DatabaseAdmin`
 * role: list databases, create a database, and test a connection. Each request builds its own
 * `PostgresProvider` from the posted connection string and credentials and disposes it when done.
 * Every failure is logged and returned as 400 with an `ErrorResult`. Only the connection test
 * reads stored connections, to recover a saved password.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers
{
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class PostgresController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly ILogger<PostgresController> logger;
        /// <summary>
        /// Read from the caller's email claim and used only in log messages.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email)!;

        public PostgresController(IStorage storage, ILogger<PostgresController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        // PostgreSQL.

        [Authorize(Roles = nameof(ConnectionRoles.DatabaseAdmin))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(string[]))]
        public async Task<ActionResult> GetDatabases([FromRoute] string appId, [FromBody] Connection connection)
        {
            logger.LogInformation("[{Operation}] {UserEmail} fetched PostgreSQL databases in app {AppId}", nameof(GetDatabases), UserEmail, appId);
            try
            {
                // The `using` block disposes the provider on both the return path and the
                // exception path, so no provider outlives the request.
                using (PostgresProvider postgres = new PostgresProvider())
                {
                    postgres.ConnectionString = connection.ConnectionString;
                    postgres.Credentials = new Credentials(connection.UserName, connection.Password);
                    List<string> databases = await postgres.GetDatabaseNames().ConfigureAwait(false);
                    return Ok(databases);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetDatabases), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }


        [Authorize(Roles = nameof(ConnectionRoles.DatabaseAdmin))]
        [HttpPost("[action]")]
        public async Task<ActionResult> CreateDatabase([FromRoute] string appId, [FromBody] Connection connection, string databaseName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} created a PostgreSQL database in app {AppId}", nameof(CreateDatabase), UserEmail, appId);
            try
            {
                using (PostgresProvider postgres = new PostgresProvider())
                {
                    postgres.ConnectionString = connection.ConnectionString;
                    postgres.Credentials = new Credentials(connection.UserName, connection.Password);
                    await postgres.CreateDatabase(databaseName);
                    return Ok();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateDatabase), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }


        [Authorize(Roles = nameof(ConnectionRoles.DatabaseAdmin))]
        [HttpPost("[action]")]
        public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
        {
            logger.LogInformation("[{Operation}] {UserEmail} tested a PostgreSQL connection in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            try
            {
                string password = connection.Password;

                // When the client sends back the placeholder password together with a connection
                // name, the saved password is used instead. It is swapped in only if the stored
                // connection string is identical to the posted one; otherwise the placeholder
                // itself is sent as the password.
                if (password == ConnectionsController.DummyPassword && !string.IsNullOrEmpty(connection.ConnectionName))
                {
                    Connection? c = await StorageUtils.GetConnection(storage, appId, connection.ConnectionName);
                    if (c != null && c.ConnectionString == connection.ConnectionString)
                    {
                        password = c.Password;
                    }
                }

                using (PostgresProvider postgres = new PostgresProvider())
                {
                    postgres.ConnectionString = connection.ConnectionString;
                    postgres.Credentials = new Credentials(connection.UserName, password);
                    await postgres.TestConnectionString().ConfigureAwait(false);
                    // Runs only after a successful test; a failing test throws past it into the
                    // catch.
                    postgres.ClearConnectionPool();
                    return Ok();
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning without the exception object, unlike the other endpoints.
                // The exception details still go back to the caller in the `ErrorResult`.
                logger.LogWarning("[{Operation}] (PostgreSQL) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }
    }
}
