/*
 * Exposes a JSON API under an app's route for creating, updating, deleting and reloading form
 * records, and for looking up line-item queries and rows. Most actions follow one chain: load the
 * form spec from storage, then its query spec, then the connection, and treat the first table of
 * the query builder data as the target table. Single-table writes run inside a transaction opened
 * with the caller's email and the form's row-level security flag. The transaction is committed on
 * success, or rolled back and the error rethrown. Requests that carry line items are passed to
 * MasterDetailUtils instead. Webhooks are queued only after the write has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Controllers
{
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class FormController : ControllerBase
    {
        readonly IStorage storage;
        readonly IWebhookQueue webhookQueue;
        readonly ILogger<FormController> logger;

        /// <summary>
        /// Reads the email claim of the signed-in user. It is used both for logging and as the
        /// identity that row-level security transactions and reads run under.
        /// </summary>
        private string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

        public FormController(IStorage storage, IWebhookQueue webhookQueue, ILogger<FormController> logger)
        {
            this.storage = storage;
            this.webhookQueue = webhookQueue;
            this.logger = logger;
        }

        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(MasterDetailResult))]
        public async Task<ActionResult> CreateRecord([FromRoute] string appId, [FromBody] RecordCreationData creationData, bool returnRecord)
        {
            // This log call sits before the try block, so it records the attempt even when the
            // write later fails.
            logger.LogInformation("[{Operation}] {UserEmail} created a record in form [{FormName}] in app {AppId}", nameof(CreateRecord), UserEmail, creationData.FormName, appId);
            try
            {
                var formSpec = await storage.GetForm(appId, creationData.FormName);
                var querySpec = await storage.GetQuery(appId, formSpec.QueryName);
                var connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
                // Only the first table of the query is written to. Any other tables in the query
                // definition play no part in the insert.
                var table = querySpec.QueryBuilderData.Tables[0];
                // The identity column name is passed to the insert so the provider can report the
                // generated key. That key then becomes MasterRecordIdentity.
                var identityColumn = DataUtils.GetIdentityColumnName(table);
                MasterDetailResult masterResult;
                // A null LineItems selects the plain single-table insert. Any list, even an empty
                // one, takes the master-detail path.
                if (creationData.LineItems == null)
                {
                    using var dataProvider = ProviderConfig.CreateDataProvider(connection);
                    // The null checks on commit and rollback below let the insert still run when
                    // no transaction object is returned.
                    using var transaction = await dataProvider.CreateRlsTransaction(UserEmail, formSpec.RowLevelSecurityEnabled);
                    try
                    {
                        var identity = await dataProvider.InsertRecord(transaction, table.Schema, table.Name, creationData.Fields, creationData.Values, identityColumn, returnRecord);
                        // Commit happens only after InsertRecord returns, so a failed insert never
                        // leaves a partial write committed.
                        if (transaction is not null) await transaction.CommitAsync();
                        masterResult = new MasterDetailResult() { MasterRecordIdentity = identity };
                    }
                    catch
                    {
                        // Roll back first, then rethrow, so the outer catch can still log the
                        // error and turn it into a 500 response.
                        if (transaction is not null) await transaction.RollbackAsync();
                        throw;
                    }
                }
                else
                    masterResult = await MasterDetailUtils.CreateMasterDetailRecord(UserEmail, storage, appId, formSpec, querySpec, connection, creationData, returnRecord);
    
                // The generated identity is patched into the cell values before the webhooks are
                // invoked, because InvokeCreateWebhooks reads creationData. Swapping these two
                // lines would send webhooks without the new key.
                WebhookUtils.PatchIdentityColumnValue(formSpec.Webhooks, querySpec, identityColumn, creationData.CellValues, masterResult.MasterRecordIdentity);        
                await WebhookUtils.InvokeCreateWebhooks(appId, UserEmail, webhookQueue, formSpec, querySpec, creationData);
                return Ok(masterResult);
            }
            catch (Exception error)
            {
                // IsUserError picks warning or error logging. In both branches the body carries
                // its errorMessage out value rather than error.Message.
                if (ExceptionUtils.IsUserError(error, out var errorMessage))
                    logger.LogWarning("[{Operation}] failed for {UserEmail}: {ErrorMessage}", nameof(CreateRecord), UserEmail, errorMessage);
                else
                    logger.LogError(error, "[{Operation}] failed for {UserEmail}", nameof(CreateRecord), UserEmail);
                return StatusCode(StatusCodes.Status500InternalServerError, new { errorMessage });
            }
        }

        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(List<SheetChangeResult>))]
        public async Task<ActionResult> UpdateRecord([FromRoute] string appId, [FromBody] RecordUpdateData updateData, bool overwrite, bool returnRecord)
        {
            logger.LogInformation("[{Operation}] {AppId} [{FormName}] {UserEmail} updated record", nameof(UpdateRecord), appId, updateData.FormName, UserEmail);
            try
            {
                var formSpec = await storage.GetForm(appId, updateData.FormName);
                var querySpec = await storage.GetQuery(appId, formSpec.QueryName);
                var connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);

                // The primary key values are checked against the query before any connection or
                // transaction is opened.
                RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, updateData.PrimaryKeyValues);

                List<SheetChangeResult> sheetChangeResults;
                if (updateData.LineItemsChanges == null)
                {
                    // On this path the list stays empty. The provider's UpdateRecord result is not
                    // added to it, so clients get an empty array.
                    sheetChangeResults = new List<SheetChangeResult>();
                    using (var dataProvider = ProviderConfig.CreateDataProvider(connection))
                    using (var transaction = await dataProvider.CreateRlsTransaction(UserEmail, formSpec.RowLevelSecurityEnabled))
                    {
                        try
                        {
                            var table = querySpec.QueryBuilderData.Tables[0];
                            // Old values and the overwrite flag are passed through with the new
                            // values. Table.Columns supplies the column metadata for the update.
                            await dataProvider.UpdateRecord(transaction, table.Schema, table.Name, updateData.PrimaryKeyValues, updateData.Fields, table.Columns, updateData.OldValues, updateData.Values, overwrite, returnRecord);
                            if (transaction is not null) await transaction.CommitAsync();
                        }
                        catch
                        {
                            if (transaction is not null) await transaction.RollbackAsync();
                            throw;
                        }
                    }
                }
                else
                    sheetChangeResults = await MasterDetailUtils.UpdateMasterDetailRecord(UserEmail, storage, appId, formSpec, querySpec, connection, updateData, overwrite, returnRecord);

                // Update webhooks run only when the write and commit above completed without
                // throwing.
                await WebhookUtils.InvokeUpdateWebhooks(appId, UserEmail, webhookQueue, formSpec, querySpec, updateData);
                return Ok(sheetChangeResults);
            }
            catch (ConflictingUpdateException error)
            {
                logger.LogError(error, "[{Operation}] Error processing request for {UserEmail}", nameof(UpdateRecord), UserEmail);
                // The additional conflict details go to a separate log entry. Only error.Message
                // is returned to the client.
                logger.LogError("{AdditionalInfo}", error.GetAdditionalInfo());
                return StatusCode(StatusCodes.Status500InternalServerError, new { errorMessage = error.Message });
            }
            catch (Exception error)
            {
                if (ExceptionUtils.IsUserError(error, out var errorMessage))
                    logger.LogWarning("[{Operation}] Error processing request for {UserEmail}: {ErrorMessage}", nameof(UpdateRecord), UserEmail, errorMessage);
                else
                    logger.LogError(error, "[{Operation}] Error processing request for {UserEmail}", nameof(UpdateRecord), UserEmail);
                // As in CreateRecord, the body holds the message produced by IsUserError.
                return StatusCode(StatusCodes.Status500InternalServerError, new { errorMessage });
            }
        }

        [Authorize(Roles = "User")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteRecord([FromRoute] string appId, [FromBody] RecordDeletionData deletionData)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted record in form [{FormName}] in app {AppId}", nameof(DeleteRecord), UserEmail, deletionData.FormName, appId);
            try
            {
                var formSpec = await storage.GetForm(appId, deletionData.FormName);
                var querySpec = await storage.GetQuery(appId, formSpec.QueryName);
                var connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
                // Keys are verified before the target table is resolved or a provider is created.
                RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, deletionData.PrimaryKeyValues);
                var table = querySpec.QueryBuilderData.Tables[0];
                using (var dataProvider = ProviderConfig.CreateDataProvider(connection))
                using (var transaction = await dataProvider.CreateRlsTransaction(UserEmail, formSpec.RowLevelSecurityEnabled))
                {
                    try
                    {
                        // Unlike update, delete passes table.Fields rather than table.Columns.
                        await dataProvider.DeleteRecord(transaction, table.Schema, table.Name, deletionData.PrimaryKeyValues, table.Fields);
                        if (transaction is not null) await transaction.CommitAsync();
                    }
                    catch
                    {
                        if (transaction is not null) await transaction.RollbackAsync();
                        throw;
                    }
                    // Webhooks are queued inside the using block after commit, so they are reached
                    // only if the delete succeeded. The provider and transaction are disposed
                    // after this point.
                    await WebhookUtils.InvokeDeleteWebhooks(appId, UserEmail, webhookQueue, formSpec, querySpec, deletionData);
                    return Ok();
                }
            }
            catch (Exception error)
            {
                // Every failure is logged as an error here, with no user-error distinction, and
                // error.Message is returned in the body.
                logger.LogError(error, "[{Operation}] failed for {UserEmail}", nameof(DeleteRecord), UserEmail);
                return StatusCode(StatusCodes.Status500InternalServerError, new { errorMessage = error.Message });
            }
        }

        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(object[]))]
        public async Task<ActionResult> ReloadRecord([FromRoute] string appId, string formName, [FromBody] ColumnAndValue[] primaryKeyValues)
        {
            logger.LogInformation("[{Operation}] {UserEmail} reloaded record in form [{formName}] in app {AppId}", nameof(ReloadRecord), UserEmail, formName, appId);
            try
            {
                var formSpec = await storage.GetForm(appId, formName);
                var querySpec = await storage.GetQuery(appId, formSpec.QueryName);
                var connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
                RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, primaryKeyValues);
                // A read-only lookup through QueryExecutor, honouring row-level security for the
                // caller. No transaction or commit is involved.
                var values = await QueryExecutor.ReadSingleRecord(UserEmail, formSpec.RowLevelSecurityEnabled, connection, querySpec, primaryKeyValues);
                return Ok(values);
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail}", nameof(ReloadRecord), UserEmail);
                return StatusCode(StatusCodes.Status500InternalServerError, new { errorMessage = error.Message });
            }
        }

        /// <summary>
        /// Restricted to the Builder role, unlike the record actions, which need the User role.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(Query[]))]
        public async Task<ActionResult> GetCandidatesForLineItemsQuery([FromRoute] string appId, string formName)   // Returns queries
        {
            logger.LogInformation("[{Operation}] {UserEmail} in app {AppId}", nameof(GetCandidatesForLineItemsQuery), UserEmail, appId);
            try
            {
                var formSpec = await storage.GetForm(appId, formName);
                var querySpec = await storage.GetQuery(appId, formSpec.QueryName);
                var connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
                var mainTable = querySpec.QueryBuilderData.Tables[0];

                using var provider = ProviderConfig.CreateDataProvider(connection);
                // Credentials must be set from the connection before GetForeignKeys queries the
                // database schema.
                provider.Credentials = new Credentials(connection.UserName, connection.Password);
                List<ForeignKey> allForeignKeys = await provider.GetForeignKeys().ConfigureAwait(false);
                var queries = await storage.GetQueries(appId);
                var queryObjects = new List<Query>();
                // This finds child queries of the main table. Suppose the main table is dbo.Orders
                // and there is a foreign key from dbo.OrderLines to dbo.Orders. Every non-custom
                // query whose first table is dbo.OrderLines is then added. Two foreign keys from
                // the same child table add that query twice.
                foreach (var fk in allForeignKeys)
                {
                    // ForeignSchema and ForeignTable name the referenced table. Schema and Table
                    // name the referencing table that holds the key.
                    if (fk.ForeignSchema == mainTable.Schema && fk.ForeignTable == mainTable.Name)
                    {
                        foreach (var qSpec in queries)
                        {
                            // Custom queries are skipped. Only builder queries have a first table
                            // to compare.
                            if (!qSpec.IsCustomQuery)
                            {
                                // The full query is loaded from storage for each matching foreign
                                // key and each candidate. The work therefore grows with keys times
                                // queries.
                                var q = await storage.GetQuery(appId, qSpec.QueryName);
                                var table = q.QueryBuilderData.Tables[0];
                                if (table.Schema == fk.Schema && table.Name == fk.Table)
                                    queryObjects.Add(q);
                            }
                        }
                    }
                }
                return Ok(queryObjects);
            }
            catch (ApplicationException error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetCandidatesForLineItemsQuery), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetCandidatesForLineItemsQuery), UserEmail, appId);
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(error));
            }
        }

        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryResult))]
        public async Task<ActionResult> GetLineItems([FromRoute] string appId, string formName, [FromBody] List<ParameterValue> parameterValues)
        {
            logger.LogInformation("[{Operation}] {UserEmail} getting line items in form [{FormName}] in app {AppId}", nameof(GetLineItems), UserEmail, formName, appId);
            try
            {
                var formSpec = await storage.GetForm(appId, formName);
                // A null or empty LineItemsTables list is reported as a client error through the
                // ApplicationException handler.
                if (formSpec.LineItemsTables == null || formSpec.LineItemsTables.Count == 0)
                    throw new ApplicationException("This form does not have line items.");
                // Only the first line-items table is read. Its query, not the form's main query,
                // drives the parameters and the connection.
                var querySpec = await storage.GetQuery(appId, formSpec.LineItemsTables[0].QueryName);
                RequestVerifier.VerifyQueryParametersSupplied(querySpec, parameterValues);
                var connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
                // A missing connection returns 404 rather than passing through the exception
                // handlers.
                if (connection is null) return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
    
                // With 1,001 requested, 1,000 returned rows pass the check below, while 1,001
                // proves the limit was exceeded without fetching the whole set.
                var rowLimit = 1_001; // get one row more so that we have an early indication to exceeding the upper limit
                // Parameters were already verified two lines earlier, so validation inside the
                // executor is turned off.
                var queryResult = await QueryExecutor.ReadAllValues(UserEmail, formSpec.RowLevelSecurityEnabled, connection, querySpec, parameterValues, validateParameters: false, rowLimit: rowLimit);
                if (queryResult.Data.Count > 1000)
                    throw new ApplicationException("Line items query returned more than the upper limit of " + 1000 + " rows.");
    
                // Serialized with the specification serializer settings and returned as raw JSON
                // content, so the default MVC JSON formatter does not shape this response.
                var serializedData = JsonConvert.SerializeObject(queryResult, SpecificationSerializer.serializerSettings);
                return Content(serializedData, "application/json");
            }
            catch (ApplicationException error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetLineItems), UserEmail, appId);
                return BadRequest(new ErrorResult(error));
            }
            catch (Exception error)
            {
                logger.LogError(error, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetLineItems), UserEmail, appId);
                return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(error));
            }
        }
    }

    /// <summary>
    /// Response of CreateRecord. The single-table path sets only MasterRecordIdentity and leaves
    /// SheetResult null.
    /// </summary>
    public class MasterDetailResult
    {
        /// <summary>
        /// Held as a string, as returned by the insert or by the master-detail path.
        /// </summary>
        public string MasterRecordIdentity { get; set; }
        public List<SheetChangeResult> SheetResult { get; set; }
    }
}
