/*
 * Exposes two POST endpoints, limited to the DatabaseAdmin role, that work with a ClickHouse
 * connection sent in the request body for the app named in the route. Each builds a
 * ClickHouseProvider from the body's connection string and user name, and gets the password
 * through ConnectionsController.GetPassword using the injected storage and the app id. One returns
 * the database names; the other only checks that the connection works. Any exception is logged and
 * returned as a 400 holding an ErrorResult.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Specification;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
    // DATABASE UTILITIES

    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class ClickHouseController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly ILogger<ClickHouseController> logger;
        /// <summary>
        /// The null-forgiving operator assumes an email claim on the caller. The value only feeds
        /// log messages.
        /// </summary>
        private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email)!;

        public ClickHouseController(IStorage storage, ILogger<ClickHouseController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPost("[action]")]
        [ProducesResponseType(typeof(string[]), 200)]
        public async Task<ActionResult> GetDatabases([FromRoute] string appId, [FromBody] Connection connection)
        {
            logger.LogInformation("[{Operation}] {UserEmail} fetched ClickHouse databases in app {AppId}", nameof(GetDatabases), UserEmail, appId);

            try
            {
                using DataProviders.ClickHouseProvider clickHouse = new DataProviders.ClickHouseProvider();
                clickHouse.ConnectionString = connection.ConnectionString;
                // The password is looked up after the provider is created. If the lookup throws,
                // the using declaration still disposes the provider before the catch runs.
                string password = await ConnectionsController.GetPassword(this.storage, appId, connection);
                clickHouse.Credentials = new DataProviders.Credentials(connection.UserName, password);
                var databases = await clickHouse.GetDatabaseNames().ConfigureAwait(false);
                return Ok(databases);
            }
            catch (Exception error)
            {
                // The exception object is passed to the logger here, so its details reach the log.
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetDatabases), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
        }

        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPost("[action]")]
        public async Task<ActionResult> TestConnectionString([FromRoute] string appId, [FromBody] Connection connection)
        {
            logger.LogInformation("[{Operation}] {UserEmail} tested a ClickHouse connection in app {AppId}", nameof(TestConnectionString), UserEmail, appId);

            try
            {
                string password = await ConnectionsController.GetPassword(this.storage, appId, connection);

                using DataProviders.ClickHouseProvider clickHouse = new DataProviders.ClickHouseProvider();
                clickHouse.ConnectionString = connection.ConnectionString;
                clickHouse.Credentials = new DataProviders.Credentials(connection.UserName, password);
                // Success gives an empty 200. A failed test throws, and that exception becomes the
                // 400 below.
                await clickHouse.TestConnectionString().ConfigureAwait(false);
                return Ok();
            }
            catch (Exception error)
            {
                // This warning omits the exception object, so only the ErrorResult carries the
                // failure details.
                logger.LogWarning("[{Operation}] (ClickHouse) failed for {UserEmail} in app {AppId}", nameof(TestConnectionString), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
        }
    }
}
