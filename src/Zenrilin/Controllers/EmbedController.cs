/*
 * Serves a form to callers who hold its embed token instead of a login. GET returns the form
 * definition with its query and lookup values, after blanking the token, webhook URLs and header
 * values. POST inserts a record into the first table of the form's query and queues the form's
 * create webhooks. Both actions load the form by app id and name, check the route token against
 * the token stored on the form, and then resolve the query and connection by name.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;

namespace Zenrilin.Controllers;

/// <summary>
/// Both actions take the embed token and app id from these route segments.
/// </summary>
[Route("api/[controller]/{embedToken}/Apps/{appId}")]
[ApiController]
public class EmbedController : Controller
{
    private readonly IStorage storage;
    private readonly IWebhookQueue webhookQueue;
    private readonly ILogger<ConnectionsController> logger;

    public EmbedController(IStorage storage, IWebhookQueue webhookQueue, ILogger<ConnectionsController> logger)
    {
        this.storage = storage;
        this.webhookQueue = webhookQueue;
        this.logger = logger;
    }

    /// <summary>
    /// Rejects a form that has no token, a token shorter than 8 characters, or a token that differs
    /// from the route value; the comparison takes fixed time. The ApplicationException it throws
    /// ends up in each action's general catch, which returns a 500 with this message.
    /// </summary>
    static void VerifyEmbedToken(Form form, string embedToken)
    {
        if (String.IsNullOrEmpty(form.EmbedToken) || form.EmbedToken.Length < 8 || !SecurityUtils.FixedTimeEquals(form.EmbedToken, embedToken))
        {
            throw new ApplicationException("This form link is no longer valid.");
        }
    }

    /// <summary>
    /// Changes the form object in place and treats null webhook or header lists as empty. It has to
    /// run after VerifyEmbedToken, because it clears the token that the check reads.
    /// </summary>
    static void RemoveSecrets(Form form)
    {
        form.EmbedToken = String.Empty;
        foreach (Webhook webhookSpec in form.Webhooks ?? new List<Webhook>())
        {
            webhookSpec.Url = String.Empty;
            foreach (WebhookHeader webhookHeader in webhookSpec.Headers ?? new List<WebhookHeader>())
            {
                webhookHeader.Value = String.Empty;
            }
        }
    }

    [AllowAnonymous]
    [HttpGet("Forms/{formName}")]
    [ProducesResponseType(200, Type = typeof(FormPlusData))] // Ok
    public async Task<ActionResult> GetForm([FromRoute] string embedToken, [FromRoute] string appId, [FromRoute] string formName)
    {
        // This logs the raw route values before they are validated.
        logger.LogInformation("[{Operation}] opened form [{FormName}] in app {AppId}", "EmbedGetForm", formName, appId);

        // Invalid ids get a bare 400 with no error body.
        if (!IdUtils.IsValidAppId(appId))
        {
            return this.BadRequest();
        }
        if (!Zenrilin.Models.Storage.IsValidName(formName))
        {
            return this.BadRequest();
        }

        // This list collects lookup failures so the form still loads. For example, a failed lookup
        // leaves AvailableValuesResults null and adds one message here.
        List<string> errors = new List<string>();
        try
        {
            // Get the form spec
            Form formSpec = await storage.GetForm(appId, formName);
            if (formSpec == null)
            {
                return NotFound(new ErrorResult(string.Format("Form named \"{0}\" could not be found.", formName)));
            }
            VerifyEmbedToken(formSpec, embedToken);

            // Get the query spec
            Query? querySpec;
            // A missing query can arrive either as ItemNotFoundException or as null; both end in
            // the same 404 naming the query.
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
                return NotFound(new ErrorResult(string.Format("Query named \"{0}\" could not be found.", formSpec.QueryName)));
            }

            // Get the connection spec
            Connection connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
            if (connection == null)
            {
                return NotFound(new ErrorResult(string.Format("Connection named \"{0}\" could not be found.", querySpec.ConnectionName)));
            }

            // Get available values for lookup fields or choices
            List<AvailableValuesResult> availableValuesResults = null;
            // A failure while loading lookup values is not fatal; only its message is sent back.
            try
            {
                availableValuesResults = await DataUtils.GetAvailableValues(storage, appId, formSpec.Fields, connection, formSpec.QueryName);
            }
            catch (Exception error)
            {
                errors.Add(error.Message);
            }

            // Remove sensitive values from the api response
            RemoveSecrets(formSpec);

            // Get the form data and availableValues in json format using non-public serializer
            string json = JsonConvert.SerializeObject(new FormPlusData() { Data = new List<object[]>(), Query = querySpec, OrderedQueries = Array.Empty<Query>(), Spec = formSpec, Errors = errors, AvailableValuesResults = availableValuesResults }, SpecificationSerializer.serializerSettings);
            return Content(json, "application/json");
        }
        catch (ItemNotFoundException notFoundError)
        {
            logger.LogError(notFoundError, "[{Operation}] form not found", "EmbedGetForm");
            return this.BadRequest(new ErrorResult("Form named \"" + formName + "\" could not be found."));
        }
        catch (SpecificationException parseError)
        {
            logger.LogError(parseError, "[{Operation}] failed", "EmbedGetForm");
            return this.BadRequest(new ErrorResult(parseError));
        }
        catch (Exception error)
        {
            logger.LogError(error, "[{Operation}] failed", "EmbedGetForm");
            return this.StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(error));
        }
    }

    [AllowAnonymous]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(MasterDetailResult))] // Ok
    public async Task<ActionResult> CreateRecord([FromRoute] string embedToken, [FromRoute] string appId, [FromBody] RecordCreationData creationData)
    {
        // This logs creationData.FormName before the null check on creationData further down.
        logger.LogInformation("[{Operation}] record created in form [{FormName}] in app {AppId}", "EmbedCreateRecord", creationData.FormName, appId);

        if (!IdUtils.IsValidAppId(appId))
        {
            return this.BadRequest();
        }
        if (creationData == null)
        {
            return this.BadRequest();
        }
        if (!Zenrilin.Models.Storage.IsValidName(creationData.FormName))
        {
            return this.BadRequest();
        }

        try
        {
            // Get the form spec
            Form formSpec = await storage.GetForm(appId, creationData.FormName);
            if (formSpec == null)
            {
                return NotFound(new ErrorResult(string.Format("Form named \"{0}\" could not be found.", creationData.FormName)));
            }
            VerifyEmbedToken(formSpec, embedToken);

            // Get the query spec
            Query querySpec = await storage.GetQuery(appId, formSpec.QueryName);

            // Get the connection spec
            Connection connection = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);

            // Insert the record
            DatabaseTable table = querySpec.QueryBuilderData.Tables[0];
            // The identity column name is passed to InsertRecord, whose return value is kept as
            // the new record's identity.
            string identityColumn = DataUtils.GetIdentityColumnName(table);
            using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connection))
            {
                // Insert the record
                string recordIdentity = await dataProvider.InsertRecord(null, table.Schema, table.Name, creationData.Fields, creationData.Values, identityColumn, false);
                MasterDetailResult result = new MasterDetailResult();
                result.MasterRecordIdentity = recordIdentity;

                // The new identity is written into the cell values before the webhooks are
                // invoked, so the webhook payloads can include it.
                WebhookUtils.PatchIdentityColumnValue(formSpec.Webhooks, querySpec, identityColumn, creationData.CellValues, result.MasterRecordIdentity);
                // Embedded submissions have no signed-in user, so the webhooks are invoked with
                // "anonymous" as the user.
                await WebhookUtils.InvokeCreateWebhooks(appId, "anonymous", webhookQueue, formSpec, querySpec, creationData, logger);

                return Ok(result); // HTTP 200
            }
        }
        catch (Exception error)
        {
            // User errors are logged as warnings and everything else as errors. Either way the
            // response is a 500 carrying errorMessage, which holds the friendly text or the raw
            // exception message.
            if (ExceptionUtils.IsUserError(error, out string errorMessage))
            {
                logger.LogWarning("[{Operation}] failed: {ErrorMessage}", "EmbedCreateRecord", errorMessage);
            }
            else
            {
                logger.LogError(error, "[{Operation}] failed", "EmbedCreateRecord");
            }
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(errorMessage));
        }
    }
}
