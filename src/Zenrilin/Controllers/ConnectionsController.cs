/*
 * Serves the HTTP API for the database connections of one app, with the app id taken from the
 * route: listing, reading, creating, renaming, updating and deleting them, and asking a connection
 * for its RDBMS version. Each action logs the caller's email, works through IStorage directly or
 * through StorageUtils, and maps exceptions to responses. ApplicationException becomes 400, while
 * other exceptions become 500 in some actions and 400 in others. DummyPassword links reads and
 * writes: GetConnection sends it in place of the real password, and GetPassword and
 * UpdateConnection turn it back into the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// Every action gets appId from this route segment and passes it to storage unchanged, so all
    /// reads and writes are scoped to one app.
    /// </summary>
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class ConnectionsController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly CacheWrapper cache;
        private readonly ILogger<ConnectionsController> logger;
        /// <summary>
        /// The email claim is read on each access. It is used for log messages and, in
        /// DeleteConnection, as an argument to the remote delete.
        /// </summary>
        private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email)!;

        /// <summary>
        /// Sent to clients instead of the stored password. GetPassword and UpdateConnection treat
        /// this exact string as "keep the stored password".
        /// </summary>
        public static readonly string DummyPassword = "**************";

        /// <summary>
        /// The password to connect with. A saved connection's stored password stands in for DummyPassword
        /// only when the connection string sent is the stored one, so it is never sent to another server.
        /// </summary>
        public static async Task<string> GetPassword(IStorage storage, string appId, Connection connection)
        {
            // The stored password is used only when all of these hold: the placeholder was sent, a
            // name was given, a saved connection exists, and its connection string matches the one
            // sent. Example: Password "**************" and name "Sales" with the saved connection
            // string returns the saved password. If the connection string points at another host,
            // the placeholder itself is returned, so the stored password never goes to a different
            // server.
            if (connection.Password == DummyPassword && !string.IsNullOrEmpty(connection.ConnectionName))
            {
                // Callers of this helper in this controller check for null, so a missing saved
                // connection falls through to the final return.
                var savedConnection = await StorageUtils.GetConnection(storage, appId, connection.ConnectionName);
                if (savedConnection != null && savedConnection.ConnectionString == connection.ConnectionString)
                    return savedConnection.Password;
            }
            // In every other case the password is returned exactly as sent, which includes the
            // placeholder string when no saved connection matched.
            return connection.Password;
        }

        public ConnectionsController(IStorage storage, IDistributedCache distributedCache, ILogger<ConnectionsController> logger)
        {
            this.storage = storage;
            this.cache = new CacheWrapper(distributedCache);
            this.logger = logger;
        }

        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(string), 200)]
        public async Task<ActionResult> GetServerIP([FromRoute] string appId)
        {
            // One cache key shared by every app and user, since the server's public address does
            // not depend on the route.
            string key = "ip_address";
            try
            {
                // A cache miss returns null and triggers one lookup against the address service
                // configured in ApplicationSettings.
                string? ipAddress = await cache.Get(key);
                if (ipAddress == null)
                {
                    ipAddress = await AjaxUtils.AjaxGet(ApplicationSettings.ServerIpUrl);
                    // 86400 seconds is one day, so a changed public address can stay stale for up
                    // to a day.
                    await cache.Set(key, ipAddress, 86400);
                }
                return Ok(ipAddress);
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] Error processing request", nameof(GetServerIP));
                // Any failure, including the outside lookup, answers 200 with an empty string
                // instead of an error status.
                return Ok(string.Empty);
            }
        }

        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(IEnumerable<Connection>), 200)]
        public async Task<ActionResult> GetConnections([FromRoute] string appId)
        {
            try
            {
                var connections = await StorageUtils.GetConnections(storage, appId);
                logger.LogInformation("[{Operation}] {UserEmail} fetched connections in app {AppId}, found {Count}", nameof(GetConnections), UserEmail, appId, connections.Count());
                return Ok(connections);
            }
            catch (Zenrilin.Storage.ItemNotFoundException error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetConnections), UserEmail, appId);
                // A missing app or connection list is reported as an empty list rather than an
                // error.
                return Ok(Array.Empty<Connection>());
            }
            catch (System.ApplicationException error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetConnections), UserEmail, appId);
                // ApplicationException is treated as a caller error (400). Anything else falls to
                // the 500 handler below.
                return BadRequest(new ErrorResult(error));
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetConnections), UserEmail, appId);
                return StatusCode(500, new ErrorResult(error));
            }
        }

        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(Connection), 200)]
        public async Task<ActionResult> GetConnectionHeader([FromRoute] string appId, string name)
        {
            // Logs under GetConnection's operation name, so entries from this action and
            // GetConnection look alike in the logs.
            logger.LogInformation("[{Operation}] {UserEmail} fetched connection {ConnectionName} in app {AppId}", nameof(GetConnection), UserEmail, name, appId);

            try
            {
                Connection? connection = await StorageUtils.GetConnection(storage, appId, name);
                if (connection == null)
                {
                    return NotFound();
                }

                // Only the name and provider are copied into a new object. The password,
                // connection string and user name stay at their defaults and never reach the
                // client.
                var strippedConnection = new Connection
                {
                    ConnectionName = connection.ConnectionName,
                    ProviderName = connection.ProviderName,
                };

                return Ok(strippedConnection);
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetConnection), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
        }

        /// <summary>
        /// The route name lets other code generate links to this action. The {name} segment picks
        /// the connection.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpGet("{name}", Name = "GetConnection")]
        [ProducesResponseType(typeof(Connection), 200)]
        public async Task<ActionResult> GetConnection([FromRoute] string appId, string name)
        {
            logger.LogInformation("[{Operation}] {UserEmail} fetched connection {ConnectionName} in app {AppId}", nameof(GetConnection), UserEmail, name, appId);

            try
            {
                Connection? dataConnection = await StorageUtils.GetConnection(this.storage, appId, name);

                if (dataConnection == null)
                {
                    return NotFound();
                }

                // The stored password is replaced with the placeholder before the object is
                // serialized. A later UpdateConnection can echo the placeholder back to keep the
                // real password.
                dataConnection.Password = DummyPassword;
                return Ok(dataConnection);
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetConnection), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
        }

        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPost("[action]")]
        public async Task<ActionResult> PostConnection([FromRoute] string appId, [FromBody] Connection dataConnection)
        {
            logger.LogInformation("[{Operation}] {UserEmail} created {Provider} connection", "AddConnection", UserEmail, dataConnection.ProviderName);

            // The reserved-name check runs before storage is touched, so a demo connection is
            // never created through this action.
            if (DemoUtils.IsDemoConnectionName(dataConnection.ConnectionName))
            {
                logger.LogError("[{Operation}] failed for {UserEmail} in app {AppId}: Demo is reserved", nameof(PostConnection), UserEmail, appId);
                return BadRequest(new ErrorResult("Demo is a reserved name. Please choose another name."));
            }

            try
            {
                await StorageUtils.CreateConnection(storage, appId, dataConnection);
                return Ok();
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(PostConnection), UserEmail, appId);
                // Every exception from creation, including validation failures, is answered with
                // 400.
                return BadRequest(new ErrorResult(error));
            }
        }

        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPost("[action]")]
        public async Task<ActionResult> RenameConnection([FromRoute] string appId, string oldName, string newName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} renamed a connection in app {AppId}", nameof(RenameConnection), UserEmail, appId);

            // Both names are checked: the reserved connection cannot be renamed away, and no other
            // connection can take its name.
            if (DemoUtils.IsDemoConnectionName(oldName))
            {
                logger.LogError("[{Operation}] failed for {UserEmail} in app {AppId}: Demo is reserved", nameof(RenameConnection), UserEmail, appId);
                return BadRequest(new ErrorResult("Demo is a reserved connection. It cannot be renamed."));
            }
            if (DemoUtils.IsDemoConnectionName(newName))
            {
                logger.LogError("[{Operation}] failed for {UserEmail} in app {AppId}: Demo is reserved", nameof(RenameConnection), UserEmail, appId);
                return BadRequest(new ErrorResult("Demo is a reserved name. Please choose another name."));
            }

            try
            {
                // The connection is renamed first. Queries and semantic layers that reference it
                // are then repointed one at a time, so stored references follow the new name.
                await this.storage.RenameConnection(appId, oldName, newName);

                var queries = await this.storage.GetQueries(appId);
                foreach (var query in queries)
                {
                    // Matching is exact and case-sensitive against oldName. The listed entry is
                    // used only to find matches: each match is reloaded by name and that loaded
                    // object is saved.
                    if (query.ConnectionName == oldName)
                    {
                        var q = await this.storage.GetQuery(appId, query.QueryName);
                        q!.ConnectionName = newName;
                        await this.storage.UpdateQuery(appId, q);
                    }
                }

                // Same pass as for queries, over semantic layers: each one bound to the old name
                // is loaded in full, given the new name and saved.
                var semanticLayers = await this.storage.GetSemanticLayers(appId);
                foreach (var layerSummary in semanticLayers)
                {
                    if (layerSummary.ConnectionName == oldName)
                    {
                        var semanticLayer = await this.storage.GetSemanticLayer(appId, layerSummary.SemanticLayerName);
                        semanticLayer!.ConnectionName = newName;
                        await this.storage.UpdateSemanticLayer(appId, semanticLayer);
                    }
                }

                return Ok();
            }
            catch (System.ApplicationException error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameConnection), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameConnection), UserEmail, appId);
                return StatusCode(500, new ErrorResult(error));
            }
        }

        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPut("[action]")]
        public async Task<ActionResult> UpdateConnection([FromRoute] string appId, [FromBody] Connection dataConnection)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated a connection in app {AppId}", nameof(UpdateConnection), UserEmail, appId);

            try
            {
                // A client that echoes the placeholder keeps the stored password. Unlike
                // GetPassword, no connection-string comparison is made here, and any other value
                // replaces the password.
                if (dataConnection.Password == DummyPassword)
                {
                    var c = await StorageUtils.GetConnection(storage, appId, dataConnection.ConnectionName);
                    // If no saved connection exists, the placeholder string itself is passed on as
                    // the password.
                    if (c != null)
                        dataConnection.Password = c.Password;
                }

                await StorageUtils.UpdateConnection(storage, appId, dataConnection);
                return Ok();
            }
            catch (System.ApplicationException error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateConnection), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateConnection), UserEmail, appId);
                return StatusCode(500, new ErrorResult(error));
            }
        }

        [Authorize(Roles = "DatabaseAdmin")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteConnection([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted a connection in app {AppId}", nameof(DeleteConnection), UserEmail, appId);

            try
            {
                // Read directly from storage, not through StorageUtils. This object is the only
                // source of the database details used by the delete below.
                var connectionData = await storage.GetConnection(appId, connectionName);

                // A creation timestamp marks a connection that owns a created database. Other
                // connections go straight to removing the stored entry.
                if (connectionData.DatabaseCreatedAt != null)
                {
                    try
                    {
                        // Self-hosted installs delete through the remote service by app, user and
                        // name. Otherwise the database is deleted locally using the loaded
                        // connection data.
                        if (ApplicationSettings.IsSelfHosted)
                        {
                            await RemoteClaimableDatabase.DeleteDatabase(appId, UserEmail, connectionName);
                        }
                        else
                        {
                            await ClaimableDatabase.DeleteDatabase(this.storage, appId, connectionData, this.logger);
                        }
                    }
                    catch (Exception error)
                    {
                        // A failed database delete is logged and swallowed, so the stored
                        // connection is still removed even when the database itself may remain.
                        logger.LogError(error, "[{Operation}] failed to delete database, ignoring error", nameof(DeleteConnection));
                    }
                }

                // Runs after the database delete, because the connection entry is needed to find
                // that database.
                await storage.DeleteConnection(appId, connectionName);
                return Ok();
            }
            catch (System.ApplicationException error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteConnection), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteConnection), UserEmail, appId);
                return StatusCode(500, new ErrorResult(error));
            }
        }

        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(RdbmsInfo), 200)]
        public async Task<ActionResult> GetRdbmsInfo([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} fetched RDBMS info in app {AppId}", nameof(GetRdbmsInfo), UserEmail, appId);

            try
            {
                Connection? connection = await StorageUtils.GetConnection(this.storage, appId, connectionName);

                // A missing connection answers 404 before any provider is created.
                if (connection == null)
                {
                    return NotFound();
                }

                // The provider is disposed when the method leaves this scope, after the version
                // has been read.
                using var dataProvider = DataProviders.ProviderConfig.CreateDataProvider(connection);
                // Credentials are set on the provider separately from the connection it was built
                // from.
                dataProvider.Credentials = new DataProviders.Credentials(connection.UserName, connection.Password);
                // Contacts the target database, so an unreachable server or bad credentials
                // surface here and are answered with 400.
                var versionInfo = await dataProvider.GetRdbmsVersion();

                var rdbmsInfo = new RdbmsInfo
                {
                    ProviderName = connection.ProviderName,
                    VersionInfo = versionInfo
                };
                return Ok(rdbmsInfo);
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetRdbmsInfo), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
        }

        [Authorize(Roles = "DatabaseAdmin")]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(void), 200)]
        public async Task<ActionResult> ClearCachedConnectionList([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] {UserEmail} cleared connection list in app {AppId}", nameof(ClearCachedConnectionList), UserEmail, appId);

            try
            {
                // Only the cached connection list is cleared; stored connections are left as they
                // are.
                await storage.ClearCachedConnectionList(appId);
                return Ok();
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(ClearCachedConnectionList), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
        }
    }
}
