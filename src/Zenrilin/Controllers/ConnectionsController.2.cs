/*
 * Serves the per-app connection endpoints under api/Apps/{appId}/Connections: listing, reading,
 * creating, renaming, updating and deleting stored connections, plus a server IP lookup, an RDBMS
 * version probe and a cache clear. Each action logs the caller's email claim, delegates to
 * IStorage directly or through StorageUtils, and turns exceptions into responses: usually
 * ApplicationException becomes 400 and other failures become 500, though some actions return 400
 * for everything. GetConnection replaces the password with DummyPassword before returning it, and
 * UpdateConnection turns that same mask back into the stored password, so the two actions depend
 * on one constant. The connection name "demo" is rejected on create, rename and update.
 */
#nullable enable
using System.Collections;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// appId comes from this route segment and every action binds it with [FromRoute]; the
    /// controller token resolves to Connections.
    /// </summary>
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class ConnectionsController : ControllerBase
    {
        /// <summary>
        /// Mask that GetConnection returns in place of the stored password; UpdateConnection
        /// compares incoming passwords against this exact string to decide whether to keep the
        /// stored one.
        /// </summary>
        public static readonly string DummyPassword = "**************";

        private readonly IStorage storage;
        /// <summary>
        /// Wraps the injected distributed cache; in this controller only GetServerIP reads or
        /// writes through it.
        /// </summary>
        private readonly CacheWrapper cache;
        private readonly ILogger<ConnectionsController> logger;

        /// <summary>
        /// Email claim of the authenticated user, used only in log messages; FindFirstValue yields
        /// null when the principal has no email claim.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

        /// <summary>
        /// Names are compared against this after ToLowerInvariant and Trim, so "Demo", " DEMO " and
        /// "demo" all match.
        /// </summary>
        private string DemoDBNameLowercase = "demo";

        public ConnectionsController(IStorage storage, Microsoft.Extensions.Caching.Distributed.IDistributedCache distributedCache, ILogger<ConnectionsController> logger)
        {
            this.storage = storage;
            // A new CacheWrapper is built for each controller instance around the injected
            // IDistributedCache.
            this.cache = new CacheWrapper(distributedCache);
            this.logger = logger;
        }

        // GET: api/<ConnectionsController>/GetServerIP
        [Authorize(Roles = UserRole.User)]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(String), 200)]
        public async Task<ActionResult> GetServerIP([FromRoute] string appId)
        {
            // One cache key for every app, so appId has no effect on the result.
            string key = "ip_address";
            try
            {
                // A null result counts as a miss and triggers the outbound lookup below.
                string? ipAddress = await cache.Get<String?>(key);

                if (ipAddress == null)
                {
                    // Fetches this server's public address from the ipify service as plain text.
                    ipAddress = await AjaxUtils.AjaxGet("https://api.ipify.org?format=text");
                    await cache.Set(key, ipAddress, 3600 * 24); // Cache for 1 day
                }

                return Ok(ipAddress);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] Error processing request", nameof(GetServerIP));
                // Failures still return 200 with an empty string, so callers see an empty body
                // rather than an error status.
                return Ok(string.Empty);
            }
        }

        // GET: api/<ConnectionsController>/GetConnections
        [Authorize(Roles = UserRole.User)]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(IEnumerable<Connection>), 200)]
        public async Task<ActionResult> GetConnections([FromRoute] string appId)
        {
            try
            {
                var ret = await StorageUtils.GetConnections(storage, appId);

                logger.LogInformation("[{Operation}] {UserEmail} fetched connections in app {AppId}, found {Count}",
                    nameof(GetConnections), this.UserEmail, appId, ret.Count());
                return Ok(ret);
            }
            catch (ItemNotFoundException ex)
            {
                // Catch clauses are tried in order, so ItemNotFoundException is matched before the
                // broader ApplicationException and Exception handlers.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(GetConnections), this.UserEmail, appId);
                // A not-found condition is reported as an empty list with status 200 rather than
                // as an error.
                return Ok(Array.Empty<Connection>());
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(GetConnections), this.UserEmail, appId);
                // ApplicationException is reported as 400; any other exception falls to the
                // handler below and becomes 500.
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(GetConnections), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        // GET api/<ConnectionsController>/5
        [Authorize(Roles = UserRole.User)]
        [HttpGet("{name}", Name = "GetConnection")]
        [ProducesResponseType(typeof(Connection), 200)]
        public async Task<ActionResult> GetConnection([FromRoute] string appId, string name)
        {
            // Logged before the lookup, so the entry appears even when the connection does not
            // exist or the call fails.
            logger.LogInformation("[{Operation}] {UserEmail} fetched connection {ConnectionName} in app {AppId}",
                nameof(GetConnection), this.UserEmail, name, appId);
            try
            {
                // A null result for an unknown name becomes 404; any exception, whatever its type,
                // becomes 400.
                var ret = await StorageUtils.GetConnection(storage, appId, name);
                if (ret == null)
                    return NotFound();

                // masking the password
                ret.Password = DummyPassword;

                return Ok(ret);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(GetConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        // POST api/<ConnectionsController>/PostConnection
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpPost("[action]")]
        public async Task<ActionResult> PostConnection([FromRoute] string appId, [FromBody] Connection dataConnection)
        {
            // Logged under the label AddConnection and before validation, so rejected requests are
            // logged as well.
            logger.LogInformation("[{Operation}] {UserEmail} created {Provider} connection",
                    "AddConnection", this.UserEmail, dataConnection.ProviderName);

            // With the null-conditional, a null ConnectionName compares as null, never equals
            // "demo", and passes on to storage.
            if (dataConnection.ConnectionName?.ToLowerInvariant().Trim() == DemoDBNameLowercase)
            {
                logger.LogError("[{Operation}] failed for {UserEmail} in app {AppId}: Demo is reserved",
                    nameof(PostConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult("Demo is a reserved name. Please choose another name."));
            }

            try
            {
                // Any exception from the create, whatever its type, is returned as 400.
                await StorageUtils.CreateConnection(storage, appId, dataConnection);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(PostConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        // POST api/<ConnectionsController>/RenameConnection
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpPost("[action]")]
        public async Task<ActionResult> RenameConnection([FromRoute] string appId, string oldName, string newName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} renamed a connection in app {AppId}",
                    nameof(RenameConnection), this.UserEmail, appId);

            // Both names are checked, so the demo connection cannot be renamed and no other
            // connection can take its name.
            if (oldName?.ToLowerInvariant().Trim() == DemoDBNameLowercase)
            {
                logger.LogError("[{Operation}] failed for {UserEmail} in app {AppId}: Demo is reserved",
                    nameof(RenameConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult("Demo is a reserved connection. It cannot be renamed."));
            }
            if (newName?.ToLowerInvariant().Trim() == DemoDBNameLowercase)
            {
                logger.LogError("[{Operation}] failed for {UserEmail} in app {AppId}: Demo is reserved",
                    nameof(RenameConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult("Demo is a reserved name. Please choose another name."));
            }

            try
            {
                // Calls storage directly, without StorageUtils; ApplicationException becomes 400
                // and other failures become 500.
                await storage.RenameConnection(appId, oldName, newName);
                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(RenameConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(RenameConnection), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        // PUT api/<ConnectionsController>/UpdateConnection
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpPut("[action]")]
        public async Task<ActionResult> UpdateConnection([FromRoute] string appId, [FromBody] Connection dataConnection)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated a connection in app {AppId}",
                    nameof(UpdateConnection), this.UserEmail, appId);

            // Only the name in the body is checked, because that name identifies the connection
            // being updated; unlike the other reserved-name rejections, this one is not logged.
            if (dataConnection.ConnectionName?.ToLowerInvariant().Trim() == DemoDBNameLowercase)
            {
                return BadRequest(new ErrorResult("Demo is a reserved connection. It cannot be modified."));
            }

            try
            {
                // A client that sends back the masked value it got from GetConnection keeps the
                // current password: the stored connection is loaded and its password is copied in
                // before saving.
                if (dataConnection.Password == DummyPassword)
                {
                    // The null-forgiving operator assumes the body carries a name; if no stored
                    // connection is found, the password is still the mask when UpdateConnection is
                    // called.
                    var connection = await StorageUtils.GetConnection(storage, appId, dataConnection.ConnectionName!);
                    if (connection != null)
                    {
                        dataConnection.Password = connection.Password;
                    }
                }

                await StorageUtils.UpdateConnection(storage, appId, dataConnection);
                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(UpdateConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(UpdateConnection), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        // DELETE api/<ConnectionsController>/DeleteConnection
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteConnection([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted a connection in app {AppId}",
                    nameof(DeleteConnection), this.UserEmail, appId);

            try
            {
                // Loaded through storage directly so DatabaseCreatedAt can be checked;
                // DatabaseController.CreateDatabase sets that field on connections whose database
                // it provisioned.
                var conn = await storage.GetConnection(appId, connectionName);
                if (conn.DatabaseCreatedAt != null)
                {
                    // Claimable database. Delete it first.
                    try
                    {
                        // Self-hosted installs delete through the remote service, using app, user
                        // email and name; otherwise the database is removed using the loaded
                        // connection.
                        if (ApplicationSettings.IsSelfHosted)
                        {
                            await RemoteClaimableDatabase.DeleteDatabase(appId, UserEmail, connectionName);
                        }
                        else
                        {
                            await ClaimableDatabase.DeleteDatabase(storage, conn, logger);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Database deletion failures are logged and swallowed, so the connection
                        // record below is still removed.
                        logger.LogError(ex, "[{Operation}] failed to delete database, ignoring error",
                            nameof(DeleteConnection));
                    }
                }
                // Runs after the database deletion step, whether that step succeeded, failed or
                // was skipped.
                await storage.DeleteConnection(appId, connectionName);
                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(DeleteConnection), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(DeleteConnection), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        // GET api/<ConnectionsController>/GetRdbmsInfo
        [Authorize(Roles = UserRole.User)]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(RdbmsInfo), 200)]
        public async Task<ActionResult> GetRdbmsInfo([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} fetched RDBMS info in app {AppId}",
                    nameof(GetRdbmsInfo), this.UserEmail, appId);

            try
            {
                // A null result for an unknown name becomes 404 before any provider is built.
                var connection = await StorageUtils.GetConnection(storage, appId, connectionName);
                if (connection == null)
                    return NotFound();

                using IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection);
                // Credentials are set apart from the connection; the stored UserName and Password
                // are asserted non-null with the null-forgiving operator.
                dataProvider.Credentials = new DataProviders.Credentials(connection.UserName!, connection.Password!);

                // Goes out to the database server, so a network or login failure surfaces here and
                // is returned as 400.
                String versionInfo = await dataProvider.GetRdbmsVersion();

                // The response carries only the provider name and version string, none of the
                // connection settings.
                RdbmsInfo ret = new RdbmsInfo
                {
                    ProviderName = connection.ProviderName,
                    VersionInfo = versionInfo,
                };

                return Ok(ret);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(GetRdbmsInfo), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        // GET api/<ConnectionsController>/ClearCachedConnectionList
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(void), 200)]
        public async Task<ActionResult> ClearCachedConnectionList([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] {UserEmail} cleared connection list in app {AppId}",
                    nameof(ClearCachedConnectionList), this.UserEmail, appId);

            try
            {
                // Delegates entirely to storage; any failure becomes 400.
                await storage.ClearCachedConnectionList(appId);

                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(ClearCachedConnectionList), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

    }
}
