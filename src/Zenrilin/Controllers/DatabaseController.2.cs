/*
 * Manages databases provisioned on demand for an app: checking whether one can be created,
 * creating it and recording it as a connection, and starting its transfer. Each action picks its
 * backend from ApplicationSettings.IsSelfHosted, calling RemoteClaimableDatabase with app, user
 * email and name when self-hosted and ClaimableDatabase with storage otherwise. CreateDatabase
 * stores the connection only after provisioning returns, and it deletes the new database again if
 * that store fails. Every error becomes 500 with an anonymous Message object instead of
 * ErrorResult.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// Shares the api/Apps/{appId} prefix with ConnectionsController; the controller token resolves
    /// to Database.
    /// </summary>
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class DatabaseController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly ILogger<DatabaseController> logger;

        /// <summary>
        /// Passed to the remote service as the acting user and written to the logs; null when the
        /// principal has no email claim.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

        public DatabaseController(IStorage storage, ILogger<DatabaseController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        // POST api/<DatabaseController>/CanCreateDatabase
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpPost("[action]")]
        [ProducesResponseType(typeof(bool), 200)]
        public async Task<ActionResult> CanCreateDatabase([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] {UserEmail} checked database creatability in app {AppId}",
                    nameof(CanCreateDatabase), this.UserEmail, appId);

            try
            {
                bool ret;
                // Self-hosted deployments ask the remote service for this app and user; otherwise
                // the answer comes from storage alone, without appId.
                if (ApplicationSettings.IsSelfHosted)
                {
                    ret = await RemoteClaimableDatabase.CanCreateDatabase(appId, this.UserEmail);
                }
                else
                {
                    ret = await ClaimableDatabase.CanCreateDatabase(storage);
                }

                // A false answer is still 200 with false in the body; only this warning marks it
                // in the logs.
                if (!ret)
                {
                    logger.LogWarning("[{Operation}] {UserEmail} unable to create database",
                        nameof(CanCreateDatabase), this.UserEmail);
                }

                return Ok(ret);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}",
                    nameof(CanCreateDatabase), this.UserEmail);
                return StatusCode(500, new { Message = ex.Message });
            }
        }

        // POST api/<DatabaseController>/CreateDatabase
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpPost("[action]")]
        [ProducesResponseType(typeof(void), 200)]
        public async Task<ActionResult> CreateDatabase([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} created database in app {AppId}",
                    nameof(CreateDatabase), this.UserEmail, appId);

            try
            {
                DatabaseCreationResult dbResult;
                if (ApplicationSettings.IsSelfHosted)
                {
                    dbResult = await RemoteClaimableDatabase.CreateDatabase(appId, this.UserEmail, connectionName);
                }
                else
                {
                    dbResult = await ClaimableDatabase.CreateDatabase(storage, this.UserEmail, appId, connectionName);
                }

                // The password from the provisioning result is encrypted with the application key,
                // and only the encrypted text goes into the connection record.
                string? encryptedPassword = Zenrilin.Models.EncryptDecrypt.EncryptTextAsText(dbResult.Password, ApplicationSettings.EncryptionKey);

                // Type is fixed to POSTGRES; a non-null DatabaseCreatedAt makes
                // ConnectionsController.DeleteConnection delete the database along with the
                // record.
                ConnectionData connection = new ConnectionData
                {
                    Name = connectionName,
                    Type = "POSTGRES",
                    ConnectionString = dbResult.ConnectionString,
                    UserName = dbResult.UserName,
                    EncryptedPassword = encryptedPassword,
                    DatabaseCreatedAt = dbResult.CreatedAt,
                    DatabaseId = dbResult.DatabaseId,
                };

                // If this store fails after the database was created, the database is deleted
                // again before the 500 is returned.
                try
                {
                    await storage.CreateConnection(
                        appId: appId,
                        cd: connection);
                }
                catch
                {
                    // The cleanup picks its backend the same way creation did; the local path gets
                    // the appId and the ConnectionData that was not saved.
                    if (ApplicationSettings.IsSelfHosted)
                        await RemoteClaimableDatabase.DeleteDatabase(appId, this.UserEmail, connectionName);
                    else
                        await ClaimableDatabase.DeleteDatabase(storage, appId, connection, logger);
                    // Rethrows the original exception so the outer handler logs it and returns
                    // 500; if the cleanup delete throws, that exception propagates instead.
                    throw;
                }

                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}",
                    nameof(CreateDatabase), this.UserEmail);
                return StatusCode(500, new { Message = ex.Message });
            }
        }

        // POST api/<DatabaseController>/StartTransfer
        [Authorize(Roles = UserRole.DatabaseAdmin)]
        [HttpPost("[action]")]
        [ProducesResponseType(typeof(string), 200)]
        public async Task<ActionResult> StartTransfer([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} retreived transfer url in app {AppId}",
                    nameof(StartTransfer), this.UserEmail, appId);

            try
            {
                string ret;
                if (ApplicationSettings.IsSelfHosted)
                {
                    ret = await RemoteClaimableDatabase.StartTransfer(appId, this.UserEmail, connectionName);
                }
                else
                {
                    ret = await ClaimableDatabase.StartTransfer(storage, appId, connectionName);
                }

                // A null result is sent as an empty string, so the body is always a string.
                return Ok(ret ?? string.Empty);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}",
                    nameof(StartTransfer), this.UserEmail);
                return StatusCode(500, new { Message = ex.Message });
            }
        }
    }
}
