/*
 * Tests an Oracle connection posted in the body, for a DatabaseAdmin in the given app. The
 * password comes from ConnectionsController.GetPassword, and an OracleProvider is built from the
 * posted connection string and user name. Any failure becomes 400 with an ErrorResult body and is
 * logged only as a warning.
 */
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
            // Resolved before the provider is created, so a failure here also ends in the catch
            // clauses below.
            string connectionPassword = await ConnectionsController.GetPassword(storage, appId, connection);

            using var oracle = new OracleProvider();
            
            oracle.ConnectionString = connection.ConnectionString;
            oracle.Credentials = new Credentials(connection.UserName, connectionPassword);

            // A successful test returns an empty 200.
            await oracle.TestConnectionString().ConfigureAwait(false);

            return Ok();
        }
        catch (TargetInvocationException ex)
        {
            logger.LogWarning("[{Operation}] (Oracle) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
            // The wrapper is unwrapped, so the response carries the inner exception's error
            // instead of the TargetInvocationException itself.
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
