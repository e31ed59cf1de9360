/*
 * Provides three DatabaseAdmin-only POST actions, each running one MySQL operation against a
 * connection posted in the body: listing database names, creating a database, or testing the
 * connection. Each action builds a MySqlProvider from the posted connection string and user name,
 * makes one call, and disposes the provider when the action ends. GetDatabases and
 * TestConnectionString resolve the password through ConnectionsController.GetPassword with the app
 * id, while CreateDatabase uses the posted password as is. Every action logs before its try block
 * and turns any exception into 400 with an ErrorResult body.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class MySqlController : ControllerBase
{
    /// <summary>
    /// Used only to pass to ConnectionsController.GetPassword when resolving a connection's
    /// password.
    /// </summary>
    private readonly IStorage storage;
    private readonly ILogger<MySqlController> logger;


    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);


    public MySqlController(IStorage storage, ILogger<MySqlController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    } // MySqlController()
    

    [Authorize(Roles = nameof(Role.DatabaseAdmin))]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(string[]))]
    public async Task<ActionResult> GetDatabases([FromRoute] string appId, [FromBody] Connection connection)
    {
        // Logged before any work, so failed attempts appear here too.
        logger.LogInformation("[{Operation}] {UserEmail} fetched MySQL databases in app {AppId}", nameof(GetDatabases), UserEmail, appId);

        try
        {
            // The provider is disposed when the action returns, on success or failure.
            string connectionPassword = await ConnectionsController.GetPassword(storage, appId, connection);

            using var mySql = new MySqlProvider();
            
            mySql.ConnectionString = connection.ConnectionString;
            mySql.Credentials = new Credentials(connection.UserName, connectionPassword);

            // The names become the 200 body; any exception from the password lookup or the
            // provider gives 400 instead.
            var databaseNames = await mySql.GetDatabaseNames().ConfigureAwait(false);

            return Ok(databaseNames);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetDatabases), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    } // GetDatabases()


    /// <summary>
    /// The connection binds from the body and databaseName from the query string.
    /// </summary>
    [Authorize(Roles = nameof(Role.DatabaseAdmin))]
    [HttpPost("[action]")]
    public async Task<ActionResult> CreateDatabase([FromRoute] string appId, [FromBody] Connection connection, string databaseName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} created a MySQL database in app {AppId}", nameof(CreateDatabase), UserEmail, appId);

        try
        {
            using var mySql = new MySqlProvider();
            
            mySql.ConnectionString = connection.ConnectionString;
            // Unlike the other two actions, the password is taken straight from the posted
            // connection, without GetPassword.
            mySql.Credentials = new Credentials(connection.UserName, connection.Password);

            // databaseName comes from the query string and goes to the provider unchanged; this
            // action makes no check on it.
            await mySql.CreateDatabase(databaseName);

            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] (MySQL) failed for {UserEmail} in app {AppId}", nameof(CreateDatabase), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    } // CreateDatabase()


    [Authorize(Roles = nameof(Role.DatabaseAdmin))]
    [HttpPost("[action]")]
    public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
    {
        logger.LogInformation("[{Operation}] {UserEmail} tested a MySQL connection in app {AppId}", nameof(TestConnectionString), UserEmail, appId);

        try
        {
            string connectionPassword = await ConnectionsController.GetPassword(storage, appId, connection);

            using var mySql = new MySqlProvider();
            
            mySql.ConnectionString = connection.ConnectionString;
            mySql.Credentials = new Credentials(connection.UserName, connectionPassword);

            // Success is an empty 200; only an exception signals a failed test.
            await mySql.TestConnectionString().ConfigureAwait(false);

            return Ok();
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning without the exception; the error itself goes back
            // to the caller in the 400 body.
            logger.LogWarning("[{Operation}] (MySQL) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    } // TestConnectionString()

} // class MySqlController
