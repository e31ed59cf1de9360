/*
 * Lets database administrators list PostgreSQL databases, create one, or test a connection, using
 * settings posted in the request body. Each action logs the caller and builds a disposable
 * PostgresProvider from the posted connection string and credentials. It then awaits one provider
 * call and maps success to 200 OK and any exception to 400 with an ErrorResult. Listing and
 * testing get their password from ConnectionsController.GetPassword, while creation uses the
 * posted password directly.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class PostgresController : ControllerBase
{
    readonly IStorage storage;
    readonly ILogger<PostgresController> logger;

    private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

    public PostgresController(IStorage storage, ILogger<PostgresController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    [Authorize(Roles = "DatabaseAdmin")]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(string[]))]
    public async Task<ActionResult> GetDatabases([FromRoute] string appId, [FromBody] Connection connection)
    {
        logger.LogInformation("[{Operation}] {UserEmail} fetched PostgreSQL databases in app {AppId}", nameof(GetDatabases), UserEmail, appId);
        try
        {
            // The password comes from ConnectionsController.GetPassword with the app id and posted
            // connection, not straight from the body.
            string password = await ConnectionsController.GetPassword(storage, appId, connection);
            using var postgres = new PostgresProvider();
            postgres.ConnectionString = connection.ConnectionString;
            postgres.Credentials = new(connection.UserName, password);
            var databases = await postgres.GetDatabaseNames().ConfigureAwait(false);
            return Ok(databases);
        }
        catch (Exception error)
        {
            logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetDatabases), UserEmail, appId);
            return BadRequest(new ErrorResult(error));
        }
    }

    [Authorize(Roles = "DatabaseAdmin")]
    [HttpPost("[action]")]
    public async Task<ActionResult> CreateDatabase([FromRoute] string appId, [FromBody] Connection connection, string databaseName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} created a PostgreSQL database in app {AppId}", nameof(CreateDatabase), UserEmail, appId);
        try
        {
            using var postgres = new PostgresProvider();
            postgres.ConnectionString = connection.ConnectionString;
            // Unlike listing and testing, this uses the posted password as sent, without resolving
            // it through GetPassword.
            postgres.Credentials = new(connection.UserName, connection.Password);
            await postgres.CreateDatabase(databaseName);
            return Ok();
        }
        catch (Exception error)
        {
            logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateDatabase), UserEmail, appId);
            return BadRequest(new ErrorResult(error));
        }
    }

    [Authorize(Roles = "DatabaseAdmin")]
    [HttpPost("[action]")]
    public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
    {
        logger.LogInformation("[{Operation}] {UserEmail} tested a PostgreSQL connection in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
        try
        {
            string password = await ConnectionsController.GetPassword(storage, appId, connection);
            using var postgres = new PostgresProvider();
            postgres.ConnectionString = connection.ConnectionString;
            postgres.Credentials = new(connection.UserName, password);
            await postgres.TestConnectionString().ConfigureAwait(false);
            // The pool is cleared only after a successful test; if the test throws, control jumps
            // to the catch and this call is skipped.
            postgres.ClearConnectionPool();
            return Ok();
        }
        catch (Exception error)
        {
            logger.LogWarning("[{Operation}] (PostgreSQL) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            return BadRequest(new ErrorResult(error));
        }
    }
}
