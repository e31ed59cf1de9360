using System;
using System.Reflection;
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
public class OracleController : ControllerBase
{
    private readonly IStorage storage;
    private readonly ILogger<OracleController> logger;


    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);


    public OracleController(IStorage storage, ILogger<OracleController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    } // OracleController()


    [Authorize(Roles = nameof(Role.DatabaseAdmin))]
    [HttpPost("[action]")]
    public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
    {
        logger.LogInformation("[{Operation}] {UserEmail} tested an Oracle connection in app {AppId}", nameof(TestConnectionString), UserEmail, appId);

        try
        {
            string connectionPassword = connection.Password;
            // This follows the same rule as MySqlController: the stored password replaces
            // DummyPassword only when the named connection exists and its connection string
            // matches the sent one exactly.
            if (connectionPassword == ConnectionsController.DummyPassword && !string.IsNullOrEmpty(connection.ConnectionName))
            {
                var dbConnection = await StorageUtils.GetConnection(storage, appId, connection.ConnectionName);
                if (dbConnection is not null && string.Equals(dbConnection.ConnectionString, connection.ConnectionString, StringComparison.Ordinal))
                    connectionPassword = dbConnection.Password;
            }

            using var oracle = new OracleProvider();
            
            oracle.ConnectionString = connection.ConnectionString;
            oracle.Credentials = new Credentials(connection.UserName, connectionPassword);

            await oracle.TestConnectionString().ConfigureAwait(false);

            return Ok();
        }
        catch (TargetInvocationException ex)
        {
            logger.LogWarning("[{Operation}] (Oracle) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            return BadRequest(new ErrorResult(ex.InnerException));
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings without the exception; the details go only to the
            // response.
            logger.LogWarning("[{Operation}] (Oracle) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    } // TestConnectionString()

} // class OracleController
