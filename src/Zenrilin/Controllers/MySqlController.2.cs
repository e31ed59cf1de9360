/*
 * Lets database administrators list MySQL databases, create one, or test a connection, using
 * connection settings posted in the request body. Each action logs the caller and builds a
 * MySqlProvider from the posted connection string and credentials. It then awaits one provider
 * call and returns 200 OK, or 400 with an ErrorResult for any exception. Only the connection test
 * reads the injected storage, to swap a placeholder password for a saved one.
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

/// <summary>
/// Routes resolve to api/Apps/{appId}/MySql/&lt;method name&gt;, because [controller] drops the
/// Controller suffix and [action] inserts each method's name.
/// </summary>
[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class MySqlController : ControllerBase
{
    readonly IStorage storage;
    readonly ILogger<MySqlController> logger;
    /// <summary>
    /// Holds the caller's email claim for log entries, or null when the principal has no email
    /// claim.
    /// </summary>
    private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

    public MySqlController(IStorage storage, ILogger<MySqlController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    /// <summary>
    /// Only users in the DatabaseAdmin role reach this action; the other actions here carry the
    /// same rule.
    /// </summary>
    [Authorize(Roles = "DatabaseAdmin")]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(string[]))]
    public async Task<ActionResult> GetDatabases([FromRoute] string appId, [FromBody] Connection connection)
    {
        logger.LogInformation("[{Operation}] {UserEmail} fetched MySQL databases in app {AppId}", nameof(GetDatabases), UserEmail, appId);
        try
        {
            // The using declaration disposes the provider when control leaves the try block, by
            // return or by exception, before the catch runs.
            using var mySql = new MySqlProvider();
            mySql.ConnectionString = connection.ConnectionString;
            mySql.Credentials = new(connection.UserName, connection.Password);
            var databases = await mySql.GetDatabaseNames().ConfigureAwait(false);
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
        logger.LogInformation("[{Operation}] {UserEmail} created a MySQL database in app {AppId}", nameof(CreateDatabase), UserEmail, appId);
        try
        {
            using var mySql = new MySqlProvider();
            mySql.ConnectionString = connection.ConnectionString;
            mySql.Credentials = new(connection.UserName, connection.Password);
            await mySql.CreateDatabase(databaseName);
            return Ok();
        }
        catch (Exception error)
        {
            logger.LogError(error, "[{Operation}] (MySQL) failed for {UserEmail} in app {AppId}", nameof(CreateDatabase), UserEmail, appId);
            return BadRequest(new ErrorResult(error));
        }
    }

    [Authorize(Roles = "DatabaseAdmin")]
    [HttpPost("[action]")]
    public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
    {
        logger.LogInformation("[{Operation}] {UserEmail} tested a MySQL connection in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
        try
        {
            var password = connection.Password;
            // When the posted password equals the placeholder and a connection name is given, the
            // stored password replaces it, but only if the saved connection string matches the
            // posted one exactly. In every other case, the posted value is used as sent,
            // placeholder included.
            if (password == ConnectionsController.DummyPassword && !string.IsNullOrEmpty(connection.ConnectionName))
            {
                var savedConnection = await StorageUtils.GetConnection(storage, appId, connection.ConnectionName);
                if (savedConnection != null && savedConnection.ConnectionString == connection.ConnectionString)
                {
                    password = savedConnection.Password;
                }
            }
            using var mySql = new MySqlProvider();
            mySql.ConnectionString = connection.ConnectionString;
            mySql.Credentials = new(connection.UserName, password);
            await mySql.TestConnectionString().ConfigureAwait(false);
            return Ok();
        }
        catch (Exception error)
        {
            logger.LogWarning("[{Operation}] (MySQL) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            return BadRequest(new ErrorResult(error));
        }
    }
}
