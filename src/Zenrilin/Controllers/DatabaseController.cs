/*
 * Exposes database provisioning for an app to users in the DatabaseAdmin role: checking whether a
 * claimable Postgres database can be made, creating one and recording it as a connection, and
 * fetching a transfer URL. Each action picks its backend by ApplicationSettings.IsSelfHosted. When
 * true it calls RemoteClaimableDatabase with the app id and caller email; otherwise it calls
 * ClaimableDatabase with the injected storage. Creation links the two layers: the provider returns
 * credentials, the password is encrypted, and the result is saved through storage, with the
 * database deleted again if that save fails. Every action turns any exception into a 500 whose
 * body carries only the exception message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;

namespace Zenrilin.Controllers
{
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class DatabaseController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly ILogger<DatabaseController> logger;

        /// <summary>
        /// Read from the Email claim on each access; it feeds the log entries and, in self-hosted
        /// mode, is passed to the remote provider as the caller's identity.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

        public DatabaseController(IStorage storage, ILogger<DatabaseController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// Check if a claimable database can still be provisioned.
        /// </summary>
        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(bool))]
        public async Task<ActionResult> CanCreateDatabase([FromRoute] string appId)
        {
            try
            {
                bool canProvision;

                // Self-hosted installs ask the remote service per app and user, while the other
                // branch decides from storage alone, without the app id or email.
                if (ApplicationSettings.IsSelfHosted)
                {
                    canProvision = await RemoteClaimableDatabase.CanCreateDatabase(appId, UserEmail);
                }
                else
                {
                    canProvision = await ClaimableDatabase.CanCreateDatabase(storage);
                }

                // An unavailable database is not an error response: the caller still gets 200 with
                // false, and the condition is only logged.
                if (!canProvision)
                {
                    logger.LogError("[{Operation}] {UserEmail} claimable database unavailable", nameof(CanCreateDatabase), UserEmail);
                }
                return Ok(canProvision);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(CanCreateDatabase), UserEmail);
                return StatusCode(500, new
                {
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// Create a fresh Postgres database
        /// </summary>
        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(void))]
        public async Task<ActionResult> CreateDatabase([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} created database in app {AppId}", nameof(CreateDatabase), UserEmail, appId);

            try
            {
                DatabaseCreationResult creationResult;

                if (ApplicationSettings.IsSelfHosted)
                {
                    creationResult = await RemoteClaimableDatabase.CreateDatabase(appId, UserEmail, connectionName);
                }
                else
                {
                    creationResult = await ClaimableDatabase.CreateDatabase(storage, UserEmail, appId, connectionName);
                }

                // Only the encrypted password is placed in the connection record; the plain value
                // from the creation result is not stored anywhere in this method.
                var encryptedPassword = EncryptDecrypt.EncryptTextAsText(creationResult.Password, ApplicationSettings.EncryptionKey);

                var newConnection = new ConnectionData
                {
                    Name = connectionName,
                    Type = "POSTGRES",
                    ConnectionString = creationResult.ConnectionString,
                    UserName = creationResult.UserName,
                    EncryptedPassword = encryptedPassword,
                    DatabaseCreatedAt = creationResult.CreatedAt,
                    DatabaseId = creationResult.DatabaseId
                };

                // This runs after provisioning, so a failure here deletes the database just made
                // before the 500 is returned.
                try
                {
                    await storage.CreateConnection(appId, newConnection);
                }
                catch
                {
                    // Cleanup calls the same backend that provisioned the database; the
                    // self-hosted one identifies it by connection name, the other by the
                    // connection record just built.
                    if (ApplicationSettings.IsSelfHosted)
                        await RemoteClaimableDatabase.DeleteDatabase(appId, UserEmail, connectionName);
                    else
                        await ClaimableDatabase.DeleteDatabase(storage, appId, newConnection, logger);
                    // Rethrowing sends the storage error to the outer handler so the caller gets a
                    // 500; if the delete above throws instead, that exception is the one reported.
                    throw;
                }
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(CreateDatabase), UserEmail);
                return StatusCode(500, new
                {
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// Fetch transfer url
        /// </summary>
        [Authorize(Roles = "DatabaseAdmin")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(string))]
        public async Task<ActionResult> StartTransfer([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} retreived transfer url in app {AppId}", nameof(StartTransfer), UserEmail, appId);
            try
            {
                string? url;
                if (ApplicationSettings.IsSelfHosted)
                {
                    url = await RemoteClaimableDatabase.StartTransfer(appId, UserEmail, connectionName);
                }
                else
                {
                    url = await ClaimableDatabase.StartTransfer(storage, appId, connectionName);
                }

                // A null URL becomes an empty string, so when no exception occurs the response is
                // always 200 with a string body.
                return Ok(url ?? string.Empty);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(StartTransfer), UserEmail);
                return StatusCode(500, new
                {
                    error = ex.Message
                });
            }
        }
    }
}
