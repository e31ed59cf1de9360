/*
 * Provides HTTP endpoints under an app's route for creating, updating, deleting and reloading
 * single records of a form, and for reading its line items. Each endpoint first loads the form
 * spec from storage, then the query that form names, then that query's connection, and treats the
 * query's first table as the record's table. Writes open a data provider and a possibly null
 * row-level-security transaction. They commit on success, and roll back and rethrow on failure.
 * Create and update hand off to MasterDetailUtils when line items are sent, and successful writes
 * then queue webhooks.
 */
using System.Data.Common;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using static Zenrilin.Models.StorageUtils;
using static Zenrilin.Models.WebhookUtils;

namespace Zenrilin.Controllers;

/// <summary>
/// The [controller] token resolves to "Form", so every action is reached as
/// api/Apps/{appId}/Form/{ActionName} with the app id bound from the path.
/// </summary>
[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class FormController : ControllerBase
{
	/// <summary>
	/// Forms, queries and connections are fetched from here by name on every request, so no spec
	/// state is kept between calls.
	/// </summary>
	private readonly IStorage storage;
	/// <summary>
	/// Only DeleteRecord uses this, to remove a record's attachments.
	/// </summary>
	private readonly IAttachmentStorage attachmentStorage;
	private readonly IWebhookQueue webhookQueue;
	private readonly ILogger<FormController> logger;

	/// <summary>
	/// Is null when the principal has no email claim. The same value goes to logs, to
	/// row-level-security transactions and to webhook invocation.
	/// </summary>
	private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

	public FormController(IStorage storage, IAttachmentStorage attachmentStorage, IWebhookQueue webhookQueue, ILogger<FormController> logger)
	{
		this.storage = storage;
		this.attachmentStorage = attachmentStorage;
		this.webhookQueue = webhookQueue;
		this.logger = logger;
	}

	/// <summary>
	/// Returns the new master record's identity. When line items are present, the result comes from
	/// the master-detail path instead.
	/// </summary>
	[Authorize(Roles = "User")]
	[HttpPost("[action]")]
	[ProducesResponseType(200, Type = typeof(MasterDetailResult))]
	public async Task<ActionResult> CreateRecord([FromRoute] string appId, [FromBody] RecordCreationData creationData, bool returnRecord)
	{
		// Written before any spec is loaded or any check runs, so the line appears even when the
		// creation later fails.
		logger.LogInformation("[{Operation}] {UserEmail} created a record in form [{FormName}] in app {AppId}",
			nameof(CreateRecord), UserEmail, creationData.FormName, appId);

		try
		{
			Form formSpec = await storage.GetForm(appId, creationData.FormName);
			Query querySpec = await storage.GetQuery(appId, formSpec.QueryName);
			Connection connectionSpec = await GetConnection(storage, appId, querySpec.ConnectionName);

			// This check runs after all three specs load, so a missing form, query or connection
			// is reported before the DenyCreate flag is.
			if (formSpec.DenyCreate)
				throw new ApplicationException("This form does not allow creating records.");

			// A query whose builder data has no tables throws here, and the outer catch turns that
			// into a 500.
			DatabaseTable table = querySpec.QueryBuilderData.Tables[0];
			// The same column name is used to fetch the generated key on insert and, further down,
			// to patch the webhook cell values.
			string identityColumn = DataUtils.GetIdentityColumnName(table);

			MasterDetailResult result;

			// Only a null LineItems takes the single-row insert. Any non-null value, even an empty
			// collection, goes through CreateMasterDetailRecord.
			if (creationData.LineItems == null)
			{
				using IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connectionSpec);
				using DbTransaction? transaction = await dataProvider.CreateRlsTransaction(UserEmail, formSpec.RowLevelSecurityEnabled);

				try
				{
					// Returns the new row's identity as a string, which becomes
					// MasterRecordIdentity in the response.
					string identity = await dataProvider.InsertRecord(transaction, table.Schema, table.Name,
						creationData.Fields, creationData.Values, identityColumn, returnRecord);

					if (transaction != null)
						await transaction.CommitAsync();

					result = new MasterDetailResult { MasterRecordIdentity = identity };
				}
				catch
				{
					if (transaction != null)
						await transaction.RollbackAsync();

					// The rethrow lets the outer catch log and answer with a 500, while the using
					// declarations still dispose the transaction and the provider.
					throw;
				}
			}
			else
				result = await MasterDetailUtils.CreateMasterDetailRecord(
					UserEmail, storage, appId,
					formSpec, querySpec, connectionSpec, creationData, returnRecord);

			// Runs before the webhooks are queued and receives creationData.CellValues together
			// with the new identity. Any change it makes to those values is therefore seen by
			// InvokeCreateWebhooks, which gets the same creationData.
			PatchIdentityColumnValue(formSpec.Webhooks, querySpec, identityColumn,
				creationData.CellValues, result.MasterRecordIdentity);

			await InvokeCreateWebhooks(appId, UserEmail, webhookQueue, formSpec, querySpec, creationData, logger);

			return Ok(result);
		}
		catch (Exception exception)
		{
			// IsUserError only decides between a warning and an error log. Its errorMessage
			// becomes the response body in both cases.
			if (ExceptionUtils.IsUserError(exception, out string errorMessage))
				logger.LogWarning("[{Operation}] failed for {UserEmail}: {ErrorMessage}", nameof(CreateRecord), UserEmail, errorMessage);
			else
				logger.LogError(exception, "[{Operation}] failed for {UserEmail}", nameof(CreateRecord), UserEmail);

			return StatusCode(500, new { message = errorMessage });
		}
	}

	/// <summary>
	/// The overwrite and returnRecord query flags are passed through unchanged to both the
	/// single-table and the master-detail update.
	/// </summary>
	[Authorize(Roles = "User")]
	[HttpPost("[action]")]
	[ProducesResponseType(200, Type = typeof(List<SheetChangeResult>))]
	public async Task<ActionResult> UpdateRecord(
		[FromRoute] string appId, [FromBody] RecordUpdateData updateData, bool overwrite, bool returnRecord)
	{
		logger.LogInformation("[{Operation}] {AppId} [{FormName}] {UserEmail} updated record",
			nameof(UpdateRecord), appId, updateData.FormName, UserEmail);

		try
		{
			Form formSpec = await storage.GetForm(appId, updateData.FormName);
			Query querySpec = await storage.GetQuery(appId, formSpec.QueryName);
			Connection connectionSpec = await GetConnection(storage, appId, querySpec.ConnectionName);

			if (formSpec.DenyUpdate)
				throw new ApplicationException("This form does not allow updating records.");

			// Runs before any provider is created, so a request without the required key values
			// never opens a connection.
			RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, updateData.PrimaryKeyValues);

			List<SheetChangeResult> sheetChangeResults;

			if (updateData.LineItemsChanges == null)
			{
				// The single-table path always returns an empty list; only
				// UpdateMasterDetailRecord fills in sheet change results.
				sheetChangeResults = [];

				using IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connectionSpec);
				using DbTransaction? transaction = await dataProvider.CreateRlsTransaction(UserEmail, formSpec.RowLevelSecurityEnabled);

				try
				{
					DatabaseTable table = querySpec.QueryBuilderData.Tables[0];

					// OldValues is sent alongside Values with the overwrite flag. A
					// ConflictingUpdateException raised here, or on the master-detail path, is
					// handled by the dedicated catch below.
					await dataProvider.UpdateRecord(transaction, table.Schema, table.Name,
						updateData.PrimaryKeyValues, updateData.Fields, table.Columns,
						updateData.OldValues, updateData.Values,
						overwrite, returnRecord);

					if (transaction != null)
						await transaction.CommitAsync();
				}
				catch
				{
					if (transaction != null)
						await transaction.RollbackAsync();

					throw;
				}
			}
			else
				sheetChangeResults = await MasterDetailUtils.UpdateMasterDetailRecord(
					UserEmail, storage, appId,
					formSpec, querySpec, connectionSpec, updateData, overwrite, returnRecord);

			await InvokeUpdateWebhooks(appId, UserEmail, webhookQueue, formSpec, querySpec, updateData, logger);

			return Ok(sheetChangeResults);
		}
		catch (ConflictingUpdateException exception)
		{
			logger.LogError(exception, "[{Operation}] Error processing request for {UserEmail}", nameof(UpdateRecord), UserEmail);
			logger.LogError("{AdditionalInfo}", exception.GetAdditionalInfo());
			return StatusCode(500, new { message = exception.Message });
		}
		catch (Exception exception)
		{
			if (ExceptionUtils.IsUserError(exception, out string errorMessage))
				logger.LogWarning("[{Operation}] Error processing request for {UserEmail}: {ErrorMessage}", nameof(UpdateRecord), UserEmail, errorMessage);
			else
				logger.LogError(exception, "[{Operation}] Error processing request for {UserEmail}", nameof(UpdateRecord), UserEmail);

			return StatusCode(500, new { message = errorMessage });
		}
	}

	/// <summary>
	/// HttpDelete with a JSON body that carries the form name and the primary key values of the
	/// row.
	/// </summary>
	[Authorize(Roles = "User")]
	[HttpDelete("[action]")]
	public async Task<ActionResult> DeleteRecord([FromRoute] string appId, [FromBody] RecordDeletionData deletionData)
	{
		logger.LogInformation("[{Operation}] {UserEmail} deleted record in form [{FormName}] in app {AppId}",
			nameof(DeleteRecord), UserEmail, deletionData.FormName, appId);

		try
		{
			Form formSpec = await storage.GetForm(appId, deletionData.FormName);
			Query querySpec = await storage.GetQuery(appId, formSpec.QueryName);
			Connection connectionSpec = await GetConnection(storage, appId, querySpec.ConnectionName);

			if (formSpec.DenyDelete)
				throw new ApplicationException("This form does not allow deleting records.");

			RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, deletionData.PrimaryKeyValues);

			DatabaseTable table = querySpec.QueryBuilderData.Tables[0];

			using IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connectionSpec);
			using DbTransaction? transaction = await dataProvider.CreateRlsTransaction(UserEmail, formSpec.RowLevelSecurityEnabled);

			try
			{
				// Attachments are looked up while the row still exists, by the same primary key
				// values, and removed once the delete has committed. If this throws, the catch rolls
				// back and the row and its attachments stay.
				await AttachmentUtils.DeleteAttachmentsInRecord(attachmentStorage, logger, UserEmail, appId,
					formSpec.Fields, querySpec, connectionSpec, deletionData.PrimaryKeyValues, formSpec.RowLevelSecurityEnabled, async () =>
					{
						// The row delete and the commit happen inside the callback that
						// DeleteAttachmentsInRecord invokes, not directly in this method.
						await dataProvider.DeleteRecord(transaction, table.Schema, table.Name, deletionData.PrimaryKeyValues, table.Fields);

						if (transaction != null)
							await transaction.CommitAsync();
					});
			}
			catch
			{
				if (transaction != null)
					await transaction.RollbackAsync();

				throw;
			}

			// Reached only when the delete callback and attachment handling finished without
			// throwing.
			await InvokeDeleteWebhooks(appId, UserEmail, webhookQueue, formSpec, querySpec, deletionData, logger);

			return Ok();
		}
		catch (Exception exception)
		{
			// Unlike create and update, every failure here is logged as an error, and the raw
			// exception message is returned.
			logger.LogError(exception, "[{Operation}] failed for {UserEmail}", nameof(DeleteRecord), UserEmail);
			return StatusCode(500, new { message = exception.Message });
		}
	}

	/// <summary>
	/// The Viewer role is enough because this only reads the row matching the given primary key
	/// values.
	/// </summary>
	[Authorize(Roles = "Viewer")]
	[HttpPost("[action]")]
	[ProducesResponseType(200, Type = typeof(object[]))]
	public async Task<ActionResult> ReloadRecord(
		[FromRoute] string appId, string formName, [FromBody] ColumnAndValue[] primaryKeyValues)
	{
		logger.LogInformation("[{Operation}] {UserEmail} reloaded record in form [{formName}] in app {AppId}",
			nameof(ReloadRecord), UserEmail, formName, appId);

		try
		{
			Form formSpec = await storage.GetForm(appId, formName);
			Query querySpec = await storage.GetQuery(appId, formSpec.QueryName);
			Connection connectionSpec = await GetConnection(storage, appId, querySpec.ConnectionName);

			RequestVerifier.VerifyPrimaryKeysSupplied(querySpec, primaryKeyValues);

			// Row-level security follows the form's setting. A possibly null array is handed to Ok
			// as is.
			object[]? valueArray = await QueryExecutor.ReadSingleRecord(
				UserEmail, formSpec.RowLevelSecurityEnabled,
				connectionSpec, querySpec, primaryKeyValues);

			return Ok(valueArray);
		}
		catch (Exception exception)
		{
			logger.LogError(exception, "[{Operation}] failed for {UserEmail}", nameof(ReloadRecord), UserEmail);
			return StatusCode(500, new { message = exception.Message });
		}
	}

	/// <summary>
	/// Finds builder (non-custom) queries whose first table has a foreign key that points at the
	/// form's main table, as options for a line items query.
	/// </summary>
	[Authorize(Roles = "Builder")]
	[HttpPost("[action]")]
	[ProducesResponseType(200, Type = typeof(Query[]))]
	public async Task<ActionResult> GetCandidatesForLineItemsQuery([FromRoute] string appId, string formName)
	{
		logger.LogInformation("[{Operation}] {UserEmail} in app {AppId}",
			nameof(GetCandidatesForLineItemsQuery), UserEmail, appId);

		try
		{
			Form formSpec = await storage.GetForm(appId, formName);
			Query masterQuerySpec = await storage.GetQuery(appId, formSpec.QueryName);
			Connection connectionSpec = await GetConnection(storage, appId, masterQuerySpec.ConnectionName);
			DatabaseTable mainTable = masterQuerySpec.QueryBuilderData.Tables[0];

			using IDataProvider provider = ProviderConfig.CreateDataProvider(connectionSpec);
			// Credentials are set on the provider directly from the connection spec before reading
			// database metadata.
			provider.Credentials = new Credentials(connectionSpec.UserName, connectionSpec.Password);

			List<ForeignKey> allForeignKeys = await provider.GetForeignKeys().ConfigureAwait(false);
			IEnumerable<Query> queries = await storage.GetQueries(appId);
			var queryObjects = new List<Query>();

			foreach (ForeignKey foreignKey in allForeignKeys)
			{
				// The referenced side (ForeignSchema, ForeignTable) must be the main table. For
				// example, a key from sales.Lines to sales.Orders qualifies when the form's main
				// table is sales.Orders.
				if (foreignKey.ForeignSchema == mainTable.Schema && foreignKey.ForeignTable == mainTable.Name)
				{
					foreach (Query queryObject in queries)
					{
						if (!queryObject.IsCustomQuery)
						{
							// Each builder query is reloaded by name once per matching key, so k
							// keys and n queries cost k×n storage reads.
							Query querySpec = await storage.GetQuery(appId, queryObject.QueryName);
							DatabaseTable table = querySpec.QueryBuilderData.Tables[0];

							// Nothing removes duplicates: a query whose table holds two keys to
							// the main table is added twice.
							if (table.Schema == foreignKey.Schema && table.Name == foreignKey.Table)
								queryObjects.Add(querySpec);
						}
					}
				}
			}

			return Ok(queryObjects);
		}
		catch (ApplicationException exception)
		{
			logger.LogError(exception, "[{Operation}] failed for {UserEmail} in app {AppId}",
				nameof(GetCandidatesForLineItemsQuery), UserEmail, appId);

			// ApplicationException maps to a 400 with an ErrorResult, and any other exception maps
			// to a 500.
			return BadRequest(new ErrorResult(exception));
		}
		catch (Exception exception)
		{
			logger.LogError(exception, "[{Operation}] failed for {UserEmail} in app {AppId}",
				nameof(GetCandidatesForLineItemsQuery), UserEmail, appId);

			return StatusCode(500, new ErrorResult(exception));
		}
	}

	[Authorize(Roles = "Viewer")]
	[HttpPost("[action]")]
	[ProducesResponseType(200, Type = typeof(QueryResult))]
	public async Task<ActionResult> GetLineItems(
		[FromRoute] string appId, string formName, [FromBody] List<ParameterValue> parameterValues)
	{
		logger.LogInformation("[{Operation}] {UserEmail} getting line items in form [{FormName}] in app {AppId}",
			nameof(GetLineItems), UserEmail, formName, appId);

		try
		{
			Form formSpec = await storage.GetForm(appId, formName);

			// A null list and an empty list are both rejected with the same message.
			if (formSpec.LineItemsTables == null || formSpec.LineItemsTables.Count == 0)
				throw new ApplicationException("This form does not have line items.");

			// Only the first line items table is read, and its parameters must all be supplied.
			Query querySpec = await storage.GetQuery(appId, formSpec.LineItemsTables[0].QueryName);
			RequestVerifier.VerifyQueryParametersSupplied(querySpec, parameterValues);

			Connection connectionSpec = await GetConnection(storage, appId, querySpec.ConnectionName);

			if (connectionSpec == null)
				return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));

			// Asking for 1001 rows is how an overflow is detected: a query with 1500 matching rows
			// returns 1001, which trips the check below, while one with exactly 1000 passes.
			QueryResult queryResult = await QueryExecutor.ReadAllValues(
				UserEmail, formSpec.RowLevelSecurityEnabled, connectionSpec, querySpec,
				parameterValues, execFormulas: false, maxRows: 1001);

			if (queryResult.Data!.Count > 1000)
				throw new ApplicationException("Line items query returned more than the upper limit of 1000 rows.");

			// The result is serialized with the specification serializer settings, not the default
			// output formatter, and returned as raw JSON content.
			string json = JsonConvert.SerializeObject(queryResult, SpecificationSerializer.serializerSettings);
			return Content(json, "application/json");
		}
		catch (ApplicationException exception)
		{
			logger.LogError(exception, "[{Operation}] failed for {UserEmail} in app {AppId}",
				nameof(GetLineItems), UserEmail, appId);

			return BadRequest(new ErrorResult(exception));
		}
		catch (Exception exception)
		{
			logger.LogError(exception, "[{Operation}] failed for {UserEmail} in app {AppId}",
				nameof(GetLineItems), UserEmail, appId);

			return StatusCode(500, new ErrorResult(exception));
		}
	}
}

/// <summary>
/// Response body of CreateRecord. The single-row insert path fills only MasterRecordIdentity and
/// leaves SheetResult unset.
/// </summary>
public class MasterDetailResult
{
	public string MasterRecordIdentity { get; set; }
	public List<SheetChangeResult> SheetResult { get; set; }
}
