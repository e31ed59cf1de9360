/*
 * Tests an Oracle connection for database administrators, using connection settings posted in the
 * request body. If the placeholder password is sent for a named saved connection with a matching
 * connection string, the saved password is used. The connection is opened through a disposable
 * OracleProvider. Success returns 200 OK and failure returns 400 with an ErrorResult.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using System.Security.Claims;

namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class OracleController : ControllerBase
{
    readonly IStorage storage;
    readonly ILogger<OracleController> logger;

    private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

    public OracleController(IStorage storage, ILogger<OracleController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    [Authorize(Roles = "DatabaseAdmin")]
    [HttpPost("[action]")]
    public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
    {
        logger.LogInformation("[{Operation}] {UserEmail} tested an Oracle connection in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
        try
        {
            var password = connection.Password;
            // The stored password is used only for a named saved connection whose stored
            // connection string equals the posted one; otherwise the posted password, placeholder
            // included, is used.
            if (password == ConnectionsController.DummyPassword && !string.IsNullOrEmpty(connection.ConnectionName))
            {
                var savedConnection = await StorageUtils.GetConnection(storage, appId, connection.ConnectionName);
                if (savedConnection != null && savedConnection.ConnectionString == connection.ConnectionString)
                {
                    password = savedConnection.Password;
                }
            }
            using var oracle = new OracleProvider();
            oracle.ConnectionString = connection.ConnectionString;
            oracle.Credentials = new(connection.UserName, password);
            await oracle.TestConnectionString().ConfigureAwait(false);
            return Ok();
        }
        catch (System.Reflection.TargetInvocationException error)
        {
            logger.LogWarning("[{Operation}] (Oracle) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            return BadRequest(new ErrorResult(error.InnerException));
        }
        catch (Exception error)
        {
            logger.LogWarning("[{Operation}] (Oracle) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            return BadRequest(new ErrorResult(error));
        }
    }
}
