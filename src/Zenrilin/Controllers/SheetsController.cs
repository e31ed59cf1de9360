/*
 * Exposes an app's sheet metadata and applies a sheet's row edits to its database. The metadata
 * actions pass the route's app id and the caller's NameIdentifier claim to IStorage, each guarded
 * by a role attribute and each logging its operation. MakeBatchChanges resolves the sheet, its
 * query and its connection in turn, then applies inserts, updates and deletes, in that order, to
 * the query's first table. Each row runs in its own transaction opened through
 * CreateRlsTransaction with the caller's email, and the matching webhooks fire after each
 * committed row. The response holds one SheetChangeResult per processed row, keyed by the client's
 * ClientId.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;
using System.Data.Common;
using System.Dynamic;
using System.Security.Claims;
using ExpandField = System.String;
using ExpandValue = System.Object;

namespace Zenrilin.Controllers
{
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class SheetsController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly IAttachmentStorage attachmentStorage;
        private readonly IWebhookQueue webhookQueue;
        private readonly ILogger<SheetsController> logger;
        /// <summary>
        /// The email goes to logs, row-level security and webhooks; the NameIdentifier below goes
        /// to the storage calls.
        /// </summary>
        private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);
        private string UserId => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        public SheetsController(IStorage storage, IAttachmentStorage attachmentStorage, IWebhookQueue webhookQueue, ILogger<SheetsController> logger)
		{
			this.storage = storage;
            this.attachmentStorage = attachmentStorage;
            this.webhookQueue = webhookQueue;
            this.logger = logger;
        }

        /// <summary>
		/// Returns an array of sheet metadata records in the requested app that the user can access
		/// </summary>
		[Authorize(Roles = "Viewer")]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(IEnumerable<Sheet>), 200)]
        public async Task<ActionResult> GetSheets([FromRoute] string appId)
        {
            try
            {
                IEnumerable<Sheet> sheets = await storage.GetSheets(appId);
                // Count() enumerates the result a second time just to log how many sheets were
                // found.
                logger.LogInformation("[{Operation}] {UserEmail} retrieved sheets in app {AppId}, found {Count}", "GetSheets", UserEmail, appId, sheets.Count());
                return Ok(sheets);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetSheets", UserEmail, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
		/// Gets the specified sheet metadata record, with the user's permissions
		/// </summary>
		[Authorize(Roles = "Viewer")]
        [HttpGet("[action]")]
        [ProducesResponseType(typeof(Sheet), 200)]
        public async Task<ActionResult> GetSheet([FromRoute] string appId, string name)
        {
            logger.LogInformation("[{Operation}] {UserEmail} opened sheet [{SheetName}] in app {AppId}", "GetSheet", UserEmail, name, appId);
            try
            {
                // Storage receives the caller's id, so the returned sheet reflects that user's
                // permissions.
                Sheet sheet = await storage.GetSheet(appId, name, UserId);
                return Ok(sheet);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "GetSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
		/// Creates the specified sheet metadata record
		/// </summary>
		[Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        public async Task<ActionResult> CreateSheet([FromRoute] string appId, [FromBody] Sheet sheet)
        {
            logger.LogInformation("[{Operation}] {UserEmail} created sheet [{SheetName}] in app {AppId}", "CreateSheet", UserEmail, sheet.SheetName, appId);
            try
            {
                // Any storage failure gives 400 with an ErrorResult body.
                await storage.CreateSheet(appId, sheet, UserId);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "CreateSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
		/// Updates the specified sheet metadata record
    	/// </summary>
		[Authorize(Roles = "User")]
        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateSheet([FromRoute] string appId, [FromBody] Sheet sheet)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated sheet [{SheetName}] in app {AppId}", "UpdateSheet", UserEmail, sheet.SheetName, appId);
            try
            {
                // filter out the edits that change the query on a locked view, user can't do that
                if (User.IsInRole("User"))
                {
                    // Re-reads the stored sheet under the caller's id to check its views before
                    // the edit is allowed.
                    Sheet existingSheet = await storage.GetSheet(appId, sheet.SheetName, UserId);
                    if (existingSheet.AreAllViewsLocked())
                    {
                        logger.LogWarning("[{Operation}] Ignoring attempt by {UserEmail} to update sheet in app {AppId}", "UpdateSheet", UserEmail, appId);
                        // The edit is dropped but the response is still 200; only the warning log
                        // records it.
                        return Ok();
                    }
                }

                await storage.UpdateSheet(appId, sheet, UserId);
                return Ok();
            }
            catch (ItemNotFoundException) when (!User.IsInRole("User"))
            {
                try
                {
                    await storage.CreateSheet(appId, sheet, UserId);
                    return Ok();
                }
                catch (Exception e)
                {
                    logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateSheet", UserEmail, appId);
                    return BadRequest(new ErrorResult(e));
                }

            }
            catch (ApplicationException e)
            {
                // Application errors give 400 and any other exception gives 500.
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(e));
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "UpdateSheet", UserEmail, appId);
                return StatusCode(500, new ErrorResult(e));
            }
        }

        /// <summary>
        /// Renames a sheet
        /// </summary>

        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        public async Task<ActionResult> RenameSheet([FromRoute] string appId, string oldName, string newName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} renamed a sheet in app {AppId}", "RenameSheet", UserEmail, appId);
            try
            {
                // The rename must come first, because the sheet is then loaded under its new name;
                // the update afterwards writes the record back with SheetName set to match.
                await storage.RenameSheet(appId, oldName, newName, UserId);
                Sheet sheet = await storage.GetSheet(appId, newName, UserId);
                sheet.SheetName = newName;
                await storage.UpdateSheet(appId, sheet, UserId);
                return Ok();
            }
            catch (ApplicationException e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "RenameSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(e));
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "RenameSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
		/// Deletes the specified sheet metadata record
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteSheet([FromRoute] string appId, string sheetName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted a sheet in app {AppId}", "DeleteSheet", UserEmail, appId);
            try
            {
                // The delete is made under the caller's id; any failure gives 400.
                await storage.DeleteSheet(appId, sheetName, UserId);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail} in app {AppId}", "DeleteSheet", UserEmail, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
		/// Processes a batch of changes (inserts, updates, deletes) to the underlying database
		/// </summary>
		[Authorize(Roles = "User")]
        [HttpPost("[action]")]
        [ProducesResponseType(typeof(List<SheetChangeResult>), 200)]
        public async Task<ActionResult> MakeBatchChanges([FromRoute] string appId, [FromBody] SheetBatchedChanges batch)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated sheet [{SheetName}] in app {AppId}", "MakeBatchChanges", UserEmail, batch.SheetName, appId);
            try
            {
                // Each lookup depends on the one before it: the sheet gives the query name and the
                // query gives the connection name.
                Sheet sheetSpec = await storage.GetSheet(appId, batch.SheetName, UserId);
                Query querySpec = await storage.GetQuery(appId, sheetSpec.QueryName!);
                Connection connectionSpec = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName); 
                // One provider serves the whole batch and is disposed after all three phases, or
                // when an exception leaves the block.
                using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connectionSpec))
                {
					DatabaseTable table = querySpec.QueryBuilderData.Tables[0]; // Only now supporting updates on the query's first table

					// Holds one entry per row processed; rows after a phase's stopping point get
					// no entry.
					List<SheetChangeResult> sheetChangeResults = new();
                    // Shared by all three phases and tested as ++errorCount == 1, so only the
                    // batch's first failure stops its loop. Example: a failing insert ends the
                    // inserts, yet the updates still run, and a later failing update makes the
                    // count 2 and does not stop them.
                    int errorCount = 0;

					#region Process inserts
					foreach (SheetDataInsert creationData in batch.InsertList)
                    {
                        string? identityColumn = null;
                        // Picks the first identity column, if there is one, and passes it to
                        // InsertRecord; null means the table has none.
                        for (int i = 0; i < table.Columns.Length; ++i)
                            if (table.Columns[i].IsIdentity)
                            {
                                identityColumn = table.Columns[i].Name;
                                break;
                            }
                        DbTransaction? transaction = null;
                        try
						{
                            // Each row gets its own transaction, so earlier rows stay committed
                            // when a later one fails; a null transaction skips both commit and
                            // rollback.
                            transaction = await dataProvider.CreateRlsTransaction(UserEmail, sheetSpec.RowLevelSecurityEnabled);
							string identity = await dataProvider.InsertRecord(transaction, table.Schema, table.Name, creationData.Fields, creationData.Values, identityColumn, false);
                            if (transaction != null)
                                await transaction.CommitAsync();

							// Identity carries the generated key back alongside the client's
							// ClientId, so the client can match it to its new row.
							sheetChangeResults.Add(new SheetChangeResult() { ErrorCode = SheetError.Success, ClientId = creationData.ClientId, Identity = identity });

							// Patch the identity if the query columns are allowing auto-increments, and the query column doesn't have a data type. Which was defined as the indication to do this.
							WebhookUtils.PatchIdentityColumnValue(sheetSpec.Webhooks, querySpec, identityColumn, creationData.CellValues, identity);
                            
							// Trigger any insert webhook(s)
							await WebhookUtils.InvokeCreateWebhooks(appId, UserEmail, webhookQueue, sheetSpec, querySpec, creationData, logger);
						}
						catch (Exception ex) when (ex is DbException || ex is ApplicationException)
						{
                            // Only DbException and ApplicationException are handled per row; any
                            // other exception goes to the outer catch, and the results gathered so
                            // far are not returned.
                            if (transaction != null)
                                await RollbackQuietly(transaction);
							// ProcessError logs the failure and supplies the message returned for
							// this row.
							string errorMessage = ProcessError(ex, "MakeBatchChanges", "InsertRecord");
							sheetChangeResults.Add(new SheetChangeResult { ErrorCode = SheetError.Failed, ClientId = creationData.ClientId, ErrorMessage = errorMessage });
                            if (++errorCount == 1)
                                break;
						}  
                        finally
                        {
                            transaction?.Dispose();
                        }
                    }
					#endregion

					#region Process updates
					foreach (SheetDataUpdate updateData in batch.UpdateList)
                    {
                        // Runs outside the per-row try, so missing or null keys throw to the outer
                        // handler and the whole request gets 500, while rows already committed
                        // stay in place.
                        RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, updateData.PrimaryKeyValues);

                        DbTransaction? transaction = null;
						try
						{
							transaction = await dataProvider.CreateRlsTransaction(UserEmail, sheetSpec.RowLevelSecurityEnabled);
							// Old values are passed along with the new ones; a
							// ConflictingUpdateException from this call is handled in the first
							// catch clause below.
							await dataProvider.UpdateRecord(transaction, table.Schema, table.Name, updateData.PrimaryKeyValues, updateData.Fields, table.Columns, updateData.OldValues, updateData.Values, false, false);
							if (transaction != null)
								await transaction.CommitAsync();

							sheetChangeResults.Add(new SheetChangeResult { ErrorCode = SheetError.Success, ClientId = updateData.ClientId });

							// Trigger any update webhook(s)
							await WebhookUtils.InvokeUpdateWebhooks(appId, UserEmail, webhookQueue, sheetSpec, querySpec, updateData, logger);
						}
                        catch (ConflictingUpdateException ex)
                        {
							if (transaction != null)
								await RollbackQuietly(transaction);
							logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}", "MakeBatchChanges", "UpdateRecord", UserEmail);
                            logger.LogError("{AdditionalInfo}", ex.GetAdditionalInfo());
							// Reads from a deep copy, so nothing ReadSingleRecord does to the
							// query can reach querySpec, which later rows still use.
							Query querySpecDeepClone = Utils.DeepClone(querySpec);
							object[]? currentValues = null;
                            SheetError sheetError = SheetError.Conflict;
                            try
							{
								// Re-reads the row under the same row-level security so the client
								// gets its current values; any exception here other than
								// RecordNotFoundException leaves the catch and ends in the outer
								// 500 branch.
								currentValues = await QueryExecutor.ReadSingleRecord(UserEmail, sheetSpec.RowLevelSecurityEnabled, connectionSpec, querySpecDeepClone, updateData.PrimaryKeyValues);
							}
							catch (RecordNotFoundException)
							{
								// A row that can no longer be read is reported as RecordMissing,
								// with no current values, instead of Conflict.
								sheetError = SheetError.RecordMissing;
							}

							// The conflict message is passed through as is, not through
							// ProcessError.
							sheetChangeResults.Add(new SheetChangeResult { ErrorCode = sheetError, ClientId = updateData.ClientId, ErrorMessage = ex.Message, CurrentValues = currentValues });
							if (++errorCount == 1)
								break;
						}
						catch (Exception ex) when (ex is DbException || ex is ApplicationException)
						{   
                            if (transaction != null)
                                await RollbackQuietly(transaction);
							string errorMessage = ProcessError(ex, "MakeBatchChanges", "UpdateRecord");
                            sheetChangeResults.Add(new SheetChangeResult { ErrorCode = SheetError.Failed, ClientId = updateData.ClientId, ErrorMessage = errorMessage });
                            if (++errorCount == 1)
                                break;
						}   
                        finally
                        {
                            transaction?.Dispose();
                        }
                    }
					#endregion

					#region Process deletes
					foreach (SheetDataDelete deletionData in batch.DeleteList)
                    {
                        RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, deletionData.PrimaryKeyValues);

                        DbTransaction? transaction = null;
                        try
						{
                            transaction = await dataProvider.CreateRlsTransaction(UserEmail, sheetSpec.RowLevelSecurityEnabled);
                            // The delete and its commit are passed in as a callback, so
                            // DeleteAttachmentsInRecord decides when they run relative to the
                            // attachment removal.
                            await AttachmentUtils.DeleteAttachmentsInRecord(attachmentStorage, logger, UserEmail, appId, sheetSpec.Columns, querySpec, connectionSpec, deletionData.PrimaryKeyValues, sheetSpec.RowLevelSecurityEnabled, async () =>
                            {
                                await dataProvider.DeleteRecord(transaction, table.Schema, table.Name, deletionData.PrimaryKeyValues, table.Fields);
                                if (transaction != null)
                                    await transaction.CommitAsync();
                            });

							sheetChangeResults.Add(new SheetChangeResult { ErrorCode = SheetError.Success, ClientId = deletionData.ClientId });

							// Trigger any delete webhook(s)
							await WebhookUtils.InvokeDeleteWebhooks(appId, UserEmail, webhookQueue, sheetSpec, querySpec, deletionData, logger);
						}
						catch (Exception ex) when (ex is DbException || ex is ApplicationException)
						{   
                            if (transaction != null)
                                await RollbackQuietly(transaction);
							string errorMessage = ProcessError(ex, "MakeBatchChanges", "DeleteRecord");
							sheetChangeResults.Add(new SheetChangeResult { ErrorCode = SheetError.Failed, ClientId = deletionData.ClientId, ErrorMessage = errorMessage });
                            if (++errorCount == 1)
                                break;
						}
						finally
						{
							transaction?.Dispose();
						}
					}
					#endregion
					// Returned as 200 even when rows failed; callers must check each entry's
					// ErrorCode.
					return Ok(sheetChangeResults);
                }
            }
            catch (ItemNotFoundException e)
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail}", "MakeBatchChanges", UserEmail);
                // A missing sheet, query or connection gives 400 with only the message, not an
                // ErrorResult.
                return BadRequest(new { e.Message });
            }
            catch (Exception e) 
            {
                logger.LogError(e, "[{Operation}] failed for {UserEmail}", "MakeBatchChanges", UserEmail);
                // Any other failure gives 500 and discards the per-row results collected so far.
                return StatusCode(500, new { e.Message });
            }
        }

        /// <summary>
        /// Logs a failed rollback and swallows it, so the row's original error is still what gets
        /// reported.
        /// </summary>
        private async Task RollbackQuietly(DbTransaction transaction)
        {
            try
            {
                await transaction.RollbackAsync();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[{Operation}] Rollback failed for {UserEmail}", "MakeBatchChanges", UserEmail);
            }
        }

		/// <summary>
		/// Returns the message the client sees for a failed row, and logs the failure at a level
		/// that depends on the kind of error.
		/// </summary>
		private string ProcessError(Exception ex, string operation, string subOperation)
		{
            string errorMessage = ex.Message;
            if (ex is DbException sqlException)
            {
                // IsUserError writes its out value into errorMessage whether it returns true or
                // false, so for any DbException the client sees that value rather than ex.Message.
                if (ExceptionUtils.IsUserError(ex, out errorMessage)) // user error, logged as a warning only
                    logger.LogWarning("[{Operation}] Error processing {SubOperation} request for {UserEmail}: {ErrorMessage}", operation, subOperation, UserEmail, errorMessage);
                else
                {
                    // The SQL text is logged only when the provider put it in the exception's Data
                    // under "Sql".
                    string? sql = sqlException.Data.Contains("Sql") ? sqlException.Data["Sql"]?.ToString() : null;
                    if (sql != null)
                        logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}, SQL: {Sql}", operation, subOperation, UserEmail, sql);
                    else
                        logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}", operation, subOperation, UserEmail);
                }
            }
            else
				logger.LogError(ex, "[{Operation}] Error processing {SubOperation} request for {UserEmail}", operation, subOperation, UserEmail);
			return errorMessage;
		}
    }
}
