/*
 * Serves forms opened through an embed link: the route carries an embed token and an app id. Each
 * action loads the form from storage and compares the route token with the one stored on the form
 * before it does anything else. GetForm resolves the form's query and connection and gathers the
 * allowed values for its fields. It returns a copy of the form with the token and webhooks
 * removed, and no record data. CreateRecord inserts one row into the first table of the form's
 * query, then queues the form's create webhooks as "anonymous". Failures become 400, 404 or 500
 * responses carrying an ErrorResult.
 */
using Azure.Core;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Data.Common;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
	[Route("api/[controller]/{embedToken}/Apps/{appId}")]
	[ApiController]
	public class EmbedController : Controller
	{
		readonly IStorage storage;
		readonly IWebhookQueue webhookQueue;
		private readonly Microsoft.Extensions.Logging.ILogger<ConnectionsController> logger;

		public EmbedController(IStorage storage, IWebhookQueue webhookQueue, Microsoft.Extensions.Logging.ILogger<ConnectionsController> logger)
		{
			this.storage = storage;
			this.webhookQueue = webhookQueue;
			this.logger = logger;
		}

		/// <summary>
		/// Rejects the request when the stored token is null, empty or shorter than 8 characters,
		/// or differs from the route token. A form without a token can therefore never be opened
		/// this way. The ApplicationException falls to the general catch blocks, which makes a 500
		/// response.
		/// </summary>
		void VerifyEmbedToken(Form form, string embedToken) {
			if (string.IsNullOrEmpty(form.EmbedToken) || form.EmbedToken.Length < 8 || form.EmbedToken != embedToken) {
				throw new ApplicationException($"This form link is no longer valid.");
			}
		}

		[HttpGet("Forms/{formName}")]
		[ProducesResponseType(200, Type = typeof(FormPlusData))]
		public async Task<ActionResult> GetForm([FromRoute] string embedToken, [FromRoute] string appId, [FromRoute] string formName)
		{
			logger.LogInformation("[{Operation}] opened form [{FormName}] in app {AppId}",
				"EmbedGetForm", formName, appId);

			List<string> errors = new List<string>();

			try
			{
				// A null result gives 404 here, but an ItemNotFoundException thrown by this lookup
				// reaches the outer catch, which returns 400.
				Form formSpec = await storage.GetForm(appId, formName);
				if (formSpec == null)
				{
					return NotFound(new ErrorResult($"Form named \"{formName}\" could not be found."));
				}
				VerifyEmbedToken(formSpec, embedToken);

				Query querySpec;
				// A missing query is turned into null so that both a throw and a null result take
				// the same 404 path.
				try
				{
					querySpec = await storage.GetQuery(appId, formSpec.QueryName);
				}
				catch (ItemNotFoundException)
				{
					querySpec = null;
				}
				if (querySpec == null)
				{
					return NotFound(new ErrorResult($"Query named \"{formSpec.QueryName}\" could not be found."));
				}

				Connection conn = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
				if (conn == null)
				{
					return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
				}

				List<AvailableValuesResult> availableValuesResults = null;
				// A failed value lookup is not fatal: its message goes into Errors and
				// AvailableValuesResults stays null in the response.
				try
				{
					availableValuesResults = await DataUtils.GetAvailableValues(storage, appId, formSpec.Fields, conn, formSpec.QueryName);
				}
				catch (Exception ex)
				{
					errors.Add(ex.Message);
				}

				// Round-trips the form through JSON to get a separate copy, so clearing the token
				// and webhooks below leaves formSpec itself unchanged.
				Form publicSpec = JsonConvert.DeserializeObject<Form>(
					JsonConvert.SerializeObject(formSpec, Zenrilin.Models.SpecificationSerializer.serializerSettings),
					Zenrilin.Models.SpecificationSerializer.serializerSettings);
				publicSpec.EmbedToken = null;
				publicSpec.Webhooks = null;

				// Serialized by hand and returned as raw content so the specification serializer
				// settings are used, not the MVC default JSON formatter.
				string formDataJson = JsonConvert.SerializeObject(
					new FormPlusData
					{
						Data = new List<object[]>(), // Default to no data
						Query = querySpec,
						OrderedQueries = new Query[] { }, // Default to no queries
						Spec = publicSpec,
						Errors = errors,
						AvailableValuesResults = availableValuesResults
					},
					Zenrilin.Models.SpecificationSerializer.serializerSettings
				);

				return Content(formDataJson, "application/json");
			}
			catch (ItemNotFoundException ex)
			{
				logger.LogError(ex, "[{Operation}] form not found",
					"EmbedGetForm");
				return BadRequest(new ErrorResult($"Form named \"" + formName + "\" could not be found."));
			}
			catch (SpecificationException ex)
			{
				logger.LogError(ex, "[{Operation}] failed",
					"EmbedGetForm");
				return BadRequest(new ErrorResult(ex));
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "[{Operation}] failed",
					"EmbedGetForm");
				return StatusCode(500, new ErrorResult(ex));
			}
		}

		[HttpPost("[action]")]
		[ProducesResponseType(200, Type = typeof(MasterDetailResult))]
		public async Task<ActionResult> CreateRecord([FromRoute] string embedToken, [FromRoute] string appId, [FromBody] RecordCreationData creationData)
		{
			logger.LogInformation("[{Operation}] record created in form [{FormName}] in app {AppId}",
				"EmbedCreateRecord", creationData.FormName, appId);
			try
			{
				// Get the form spec
				Form formSpec = await storage.GetForm(appId, creationData.FormName);
				if (formSpec == null)
				{
					return NotFound(new ErrorResult($"Form named \"{creationData.FormName}\" could not be found."));
				}
				VerifyEmbedToken(formSpec, embedToken);

				Query querySpec = await storage.GetQuery(appId, formSpec.QueryName);
				Connection conn = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);

				// The record always goes into the first table of the query builder data. Its
				// identity column name is needed so the insert can return the new key.
				DatabaseTable parentTable = querySpec.QueryBuilderData.Tables[0];
				string identityColumn = DataUtils.GetIdentityColumnName(parentTable);

				// The provider is disposed only after the webhooks are queued, because the return
				// sits inside the using block.
				using (var dataProvider = ProviderConfig.CreateDataProvider(conn))
				{
					string newRecordIdentity = await dataProvider.InsertRecord(null, parentTable.Schema, parentTable.Name, creationData.Fields, creationData.Values,
						identityColumn);

					MasterDetailResult result = new MasterDetailResult
					{
						MasterRecordIdentity = newRecordIdentity
					};

					// Patch the identity column so it's available within the webhooks
					WebhookUtils.PatchIdentityColumnValue(formSpec.Webhooks, querySpec, identityColumn, creationData.CellValues, result.MasterRecordIdentity);

					// Runs after the insert and the identity patch, passing "anonymous" as the
					// acting user.
					await WebhookUtils.InvokeCreateWebhooks(appId, "anonymous", webhookQueue, formSpec, querySpec, creationData);

					return Ok(result);
				}
			}
			catch (Exception ex)
			{				
				string errorMessage;
				// errorMessage is set on both paths, either to friendly text or to the raw
				// exception message. User errors are logged as warnings without the exception.
				// Either way the response is a 500 carrying that message.
				if (ExceptionUtils.IsUserError(ex, out errorMessage)) {
					logger.LogWarning("[{Operation}] failed: {ErrorMessage}",
						"EmbedCreateRecord", errorMessage);
				}
				else {
					logger.LogError(ex, "[{Operation}] failed",
						"EmbedCreateRecord");
				}
				return StatusCode(500, new ErrorResult(errorMessage));
			}
		}

	}
}
