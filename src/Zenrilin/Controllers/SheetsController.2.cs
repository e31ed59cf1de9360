/*
 * Serves HTTP endpoints under one app for listing, reading, creating, updating, renaming and
 * deleting sheet definitions through IStorage, and for applying a batch of row inserts, updates
 * and deletes to the table behind a sheet. The definition endpoints log, call storage, and turn
 * exceptions into 400 or 500 responses. The batch endpoint loads the sheet, then its query, then
 * that query's connection, and opens one data provider. It runs each change in its own
 * transaction, queues webhooks after each commit, and returns a result list keyed by the client's
 * ids.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Data.Common;
using System.Security.Claims;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class SheetsController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly IWebhookQueue webhookQueue;
        private readonly ILogger<SheetsController> logger;

        /// <summary>
        /// Email claim of the calling principal, used in log entries and passed to the transaction
        /// and webhook calls of the batch endpoint; null when the token carries no email claim.
        /// </summary>
        private string? UserEmail
        {
            get
            {
                return User.FindFirstValue(ClaimTypes.Email);
            }
        }

        /// <summary>
        /// Name-identifier claim of the caller, handed to every storage call that reads or changes
        /// a single sheet; null if the claim is absent.
        /// </summary>
        private string? UserId
        {
            get
            {
                return User.FindFirstValue(ClaimTypes.NameIdentifier);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SheetsController"/> class.
        /// </summary>
        public SheetsController(IStorage storage, IWebhookQueue webhookQueue, ILogger<SheetsController> logger)
        {
            this.storage = storage;
            this.webhookQueue = webhookQueue;
            this.logger = logger;
        }


        /// <summary>
        /// Returns all sheet definitions of the app; any storage failure is logged and answered
        /// with 400 and the exception wrapped in ErrorResult.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<Sheet>))]
        public async Task<ActionResult> GetSheets([FromRoute] string appId)
        {
            try
            {
                var sheets = await storage.GetSheets(appId);
                logger.LogInformation("[{Operation}] {UserEmail} retrieved sheets in app {AppId}, found {Count}", "GetSheets", UserEmail, appId, sheets.Count());
                return Ok(sheets);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetSheets", UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        [Authorize(Roles = "User")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(Sheet))]
        public async Task<ActionResult> GetSheet([FromRoute] string appId, string name)
        {
            // Logged before the lookup, so the entry is written even when the lookup then fails.
            logger.LogInformation("[{Operation}] {UserEmail} opened sheet [{SheetName}] in app {AppId}", "GetSheet", UserEmail, name, appId);

            try
            {
                var sheet = await storage.GetSheet(appId, name, UserId);
                return Ok(sheet);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Only callers in the Builder role may add a sheet definition; any storage error becomes
        /// 400.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        public async Task<ActionResult> CreateSheet([FromRoute] string appId, [FromBody] Sheet sheet)
        {
            logger.LogInformation("[{Operation}] {UserEmail} created sheet [{SheetName}] in app {AppId}", "CreateSheet", UserEmail, sheet.SheetName, appId);

            try
            {
                await storage.CreateSheet(appId, sheet, UserId);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "CreateSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Saves a changed sheet definition. For callers in the User role the stored copy is
        /// checked first: if all its views are locked, nothing is saved, only a warning is logged,
        /// and 200 is still returned. ApplicationException maps to 400, any other unhandled failure
        /// to 500.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateSheet([FromRoute] string appId, [FromBody] Sheet sheet)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated sheet [{SheetName}] in app {AppId}", "UpdateSheet", UserEmail, sheet.SheetName, appId);

            try
            {
                if (User.IsInRole("User"))
                {
                    // The lock state is read from the stored definition, not from the posted body.
                    var sheetSpec = await storage.GetSheet(appId, sheet.SheetName, UserId);
                    if (sheetSpec.AreAllViewsLocked())
                    {
                        logger.LogWarning("[{Operation}] Ignoring attempt by {UserEmail} to update sheet in app {AppId}", "UpdateSheet", UserEmail, appId);
                        return Ok();
                    }
                }
                await storage.UpdateSheet(appId, sheet, UserId);
                return Ok();
            }
            catch (ItemNotFoundException) when (!User.IsInRole("User"))
            {
                // If error reason is that the sheet doesn't exist in Zenrilin we treat this as a sheet creation.
                try
                {
                    // Reached only when storage throws ItemNotFoundException and the caller is not
                    // in the User role; when the filter is false the exception goes on to the
                    // later handlers instead. A failure of this creation is answered with 400.
                    await storage.CreateSheet(appId, sheet, UserId);
                    return Ok();
                }
                catch (Exception ex2)
                {
                    logger.LogError(ex2, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateSheet", UserEmail, appId);
                    return BadRequest(new ErrorResult(ex2));
                }
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                // Failures other than ApplicationException are reported as 500, unlike the 400
                // used just above.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateSheet", UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Renames in storage first and then rewrites the stored definition so its SheetName
        /// matches; the reload looks the sheet up by newName, so it depends on the rename having
        /// already succeeded.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        public async Task<ActionResult> RenameSheet([FromRoute] string appId, string oldName, string newName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} renamed a sheet in app {AppId}", "RenameSheet", UserEmail, appId);

            try
            {
                await storage.RenameSheet(appId, oldName, newName, UserId);
                // Also update the sheet name in the websheet specification file.
                var sheet = await storage.GetSheet(appId, newName, UserId);
                sheet.SheetName = newName;
                await storage.UpdateSheet(appId, sheet, UserId);
                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "RenameSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "RenameSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Builder-only removal of a sheet definition by name; any failure becomes 400.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteSheet([FromRoute] string appId, string sheetName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted a sheet in app {AppId}", "DeleteSheet", UserEmail, appId);

            try
            {
                await storage.DeleteSheet(appId, sheetName, UserId);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", "DeleteSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
        }

        // /api/apps/<app id>/sheets/MakeBatchChanges
        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(List<SheetChangeResult>))]
        public async Task<ActionResult> MakeBatchChanges([FromRoute] string appId, [FromBody] SheetBatchedChanges batch)
        {
            // Applies inserts, then updates, then deletes, each change in its own transaction, so
            // a change that committed stays committed even when a later one fails. The result list
            // holds one entry per attempted change, in that order, carrying the change's ClientId
            // so the caller can match outcomes to its edits.
            logger.LogInformation("[{Operation}] {UserEmail} updated sheet [{SheetName}] in app {AppId}",
                "MakeBatchChanges", UserEmail, batch.SheetName, appId);

            try
            {
                // These three lookups all run before any change is tried, so a failure here leaves
                // the database untouched and goes to the outer handlers.
                var sheetSpec = await storage.GetSheet(appId, batch.SheetName, UserId);
                var querySpec = await storage.GetQuery(appId, sheetSpec.QueryName);

                var connectionSpec = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
                // The provider is disposed when this block ends, after each per-change transaction
                // has already been disposed.
                using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connectionSpec))
                {
                    // Every change in the batch is written to this first table of the query; no
                    // other table of the query is touched.
                    var table = querySpec.QueryBuilderData.Tables[0];

                    var results = new List<SheetChangeResult>();
                    // Shared by all three loops and never reset between them.
                    int errorCount = 0;
                    // Reassigned for each change; a null transaction is allowed, so every commit
                    // and rollback below is guarded.
                    DbTransaction? transaction;

                    // Commit the inserts
                    foreach (var creationData in batch.InsertList)
                    {
                        // Name of the first column flagged IsIdentity, or null if there is none,
                        // passed to InsertRecord; for columns Id (identity) and Name it is Id. The
                        // same value is found on every pass of the loop.
                        string? identityColumn = null;
                        for (int i = 0; i < table.Columns.Length; ++i)
                        {
                            if (table.Columns[i].IsIdentity)
                            {
                                identityColumn = table.Columns[i].Name;
                                break;
                            }
                        }

                        // Each row gets a fresh transaction built from the caller's email and the
                        // sheet's row-level-security flag.
                        transaction = await dataProvider.CreateRlsTransaction(UserEmail, sheetSpec.RowLevelSecurityEnabled);
                        try
                        {
                            // The returned identity is sent back to the client in the result's
                            // Identity field and also fed to the create webhooks.
                            var identity = await dataProvider!.InsertRecord(
                                transaction, table!.Schema, table.Name, creationData.Fields, creationData.Values, identityColumn, false);

                            if (transaction != null)
                            {
                                await transaction.CommitAsync();
                            }

                            // The success entry is added only after the commit, so a DbException
                            // or ApplicationException thrown by the commit lands in the catch
                            // instead.
                            results.Add(new SheetChangeResult
                            {
                                ErrorCode = SheetError.Success,
                                ClientId = creationData.ClientId,
                                Identity = identity
                            });

                            // Copies the new identity into the row's cell values before the create
                            // webhooks are queued, since the client sent those values before the
                            // database assigned it.
                            Zenrilin.Models.WebhookUtils.PatchIdentityColumnValue(sheetSpec.Webhooks, querySpec, identityColumn, creationData.CellValues, identity);
                            await Zenrilin.Models.WebhookUtils.InvokeCreateWebhooks(appId, UserEmail, webhookQueue, sheetSpec, querySpec, creationData);
                        }
                        catch (Exception ex) when (ex is DbException || ex is ApplicationException)
                        {
                            if (transaction != null)
                            {
                                await transaction.RollbackAsync();
                            }

                            string errorMessage;
                            // IsUserError sets the log level and yields the message returned to
                            // the client: a user error gets a warning with that message, anything
                            // else a full error log with the exception.
                            if (ExceptionUtils.IsUserError(ex, out errorMessage))
                            {
                                logger.LogWarning("[{Operation}] Error processing {SubOperation} request for {UserEmail}: {ErrorMessage}",
                                    "MakeBatchChanges",
                                    "InsertRecord",
                                    UserEmail,
                                    errorMessage);
                            }
                            else
                            {
                                logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}",
                                    "MakeBatchChanges",
                                    "InsertRecord",
                                    UserEmail);
                            }

                            results.Add(new SheetChangeResult
                            {
                                ErrorCode = SheetError.Failed,
                                ClientId = creationData.ClientId,
                                ErrorMessage = errorMessage,
                            });

                            // We only return one change error at a time. Continuing here would ensure that we always return all errors, but that could also result in a large number of errors if all changes fail, 
                            // so it's cleaner to stop on the first error.
                            if (++errorCount == 1)
                            {
                                break;
                            }
                        }
                        finally
                        {
                            // Runs whether the change committed, rolled back, or threw an
                            // exception the catch does not handle.
                            transaction?.Dispose();
                        }
                    }

                    // Commit the updates
                    foreach (var updateData in batch.UpdateList)
                    {
                        // Called outside the try, so an exception for missing key values skips the
                        // per-change handling, goes to the outer handlers, and discards the
                        // results gathered so far.
                        RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, updateData.PrimaryKeyValues);

                        transaction = await dataProvider.CreateRlsTransaction(UserEmail, sheetSpec.RowLevelSecurityEnabled);
                        try
                        {
                            // OldValues are passed along with the new Values; a
                            // ConflictingUpdateException from this call is handled by the next
                            // catch rather than as a generic failure.
                            await dataProvider.UpdateRecord(
                                transaction, table!.Schema, table.Name, updateData.PrimaryKeyValues, updateData.Fields, table.Columns, updateData.OldValues, updateData.Values, false, false);

                            if (transaction != null)
                            {
                                await transaction.CommitAsync();
                            }

                            results.Add(new SheetChangeResult
                            {
                                ErrorCode = SheetError.Success,
                                ClientId = updateData.ClientId,
                            });

                            // Update webhooks are queued only after the commit and the success
                            // entry.
                            await Zenrilin.Models.WebhookUtils.InvokeUpdateWebhooks(appId, UserEmail, webhookQueue, sheetSpec, querySpec, updateData);
                        }
                        catch (ConflictingUpdateException ex)
                        {
                            if (transaction != null)
                            {
                                await transaction.RollbackAsync();
                            }

                            logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}", 
                                "MakeBatchChanges", "UpdateRecord", UserEmail);

                            logger.LogError("{AdditionalInfo}", ex.GetAdditionalInfo());

                            // The read below gets a deep copy, so anything it does to the query
                            // cannot reach querySpec, which the remaining changes still use.
                            var queryForSingleResult = Zenrilin.Models.Utils.DeepClone(querySpec);

                            object[]? currentValues = null;
                            var sheetError = SheetError.Conflict;

                            try
                            {
                                // Fetches the row's present values and returns them in
                                // CurrentValues; if the row no longer exists the code becomes
                                // RecordMissing and CurrentValues stays null.
                                currentValues = await QueryExecutor.ReadSingleRecord(UserEmail, sheetSpec.RowLevelSecurityEnabled, connectionSpec, queryForSingleResult, updateData.PrimaryKeyValues);
                            }
                            catch (RecordNotFoundException)
                            {
                                sheetError = SheetError.RecordMissing;
                            }

                            // Conflicts return the raw exception message rather than going through
                            // IsUserError.
                            results.Add(new SheetChangeResult
                            {
                                ErrorCode = sheetError,
                                ClientId = updateData.ClientId,
                                ErrorMessage = ex.Message,
                                CurrentValues = currentValues
                            });

                            // errorCount equals one only on the batch's first failure, so only
                            // that failure ends a loop, and only the current one. For example,
                            // after an insert fails, an update failure makes it two: it is
                            // recorded, the update loop goes on, and the delete loop still runs.
                            if (++errorCount == 1)
                            {
                                break;
                            }
                        }
                        catch (Exception ex) when (ex is DbException || ex is ApplicationException)
                        {
                            if (transaction != null)
                            {
                                await transaction.RollbackAsync();
                            }

                            string errorMessage;
                            if (ExceptionUtils.IsUserError(ex, out errorMessage))
                            {
                                logger.LogWarning("[{Operation}] Error processing {SubOperation} request for {UserEmail}: {ErrorMessage}",
                                    "MakeBatchChanges",
                                    "UpdateRecord",
                                    UserEmail,
                                    errorMessage);
                            }
                            else
                            {
                                logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}",
                                    "MakeBatchChanges",
                                    "UpdateRecord",
                                    UserEmail);
                            }

                            results.Add(new SheetChangeResult
                            {
                                ErrorCode = SheetError.Failed,
                                ClientId = updateData.ClientId,
                                ErrorMessage = errorMessage
                            });

                            if (++errorCount == 1)
                            {
                                break;
                            }
                        }
                        finally
                        {
                            transaction?.Dispose();
                        }
                    }

                    // Commit the deletes
                    foreach (var deletionData in batch.DeleteList)
                    {
                        // Same key check as for updates, also outside the try, with the same
                        // effect on failure.
                        RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, deletionData.PrimaryKeyValues);

                        transaction = await dataProvider.CreateRlsTransaction(UserEmail, sheetSpec.RowLevelSecurityEnabled);
                        try
                        {
                            await dataProvider.DeleteRecord(transaction, table!.Schema, table.Name, deletionData.PrimaryKeyValues, table.Fields);

                            if (transaction != null)
                            {
                                await transaction.CommitAsync();
                            }

                            results.Add(new SheetChangeResult
                            {
                                ErrorCode = SheetError.Success,
                                ClientId = deletionData.ClientId,
                            });

                            await Zenrilin.Models.WebhookUtils.InvokeDeleteWebhooks(appId, UserEmail, webhookQueue, sheetSpec, querySpec, deletionData);
                        }
                        catch (Exception ex) when (ex is DbException || ex is ApplicationException)
                        {
                            if (transaction != null)
                            {
                                await transaction.RollbackAsync();
                            }

                            // Unlike inserts and updates, delete failures are always logged at
                            // error level and return the raw exception message, without
                            // IsUserError.
                            logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}", 
                                "MakeBatchChanges", "DeleteRecord", UserEmail);

                            results.Add(new SheetChangeResult
                            {
                                ErrorCode = SheetError.Failed,
                                ClientId = deletionData.ClientId,
                                ErrorMessage = ex.Message,
                            });

                            // We only return one change error at a time. Continuing here would ensure that we always return all errors, but that could also result in a large number of errors if all changes fail, 
                            // so it's cleaner to stop on the first error.
                            if (++errorCount == 1)
                            {
                                break;
                            }
                        }
                        finally
                        {
                            transaction?.Dispose();
                        }
                    }

                    // Returned with 200 even when some changes failed; each entry's ErrorCode says
                    // which ones did.
                    return Ok(results);
                }
            }
            catch (ItemNotFoundException ex)
            {
                // These two handlers answer with an anonymous object holding only Message, not the
                // ErrorResult shape used by the other endpoints.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "MakeBatchChanges", UserEmail);
                return BadRequest(new { Message = ex.Message });
            }
            catch (Exception ex)
            {
                // Any exception type that is not ItemNotFoundException and escapes the per-change
                // handlers ends the whole request with 500.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", "MakeBatchChanges", UserEmail);
                return StatusCode(500, new { Message = ex.Message });
            }
        }
    }
}
