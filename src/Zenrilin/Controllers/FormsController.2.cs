/*
 * Serves the form endpoints of one app under api/Apps/{appId}/Forms and hands all persistence to
 * IStorage. Reads need the User role and changes need the Builder role. Each action logs with the
 * caller's email, calls storage inside a try block, and turns any exception into an ErrorResult:
 * reads return 500, and most writes return 400. UpdateForm works as an upsert by falling back to
 * CreateForm when the form is not found. RenameForm and EnableEmbed each load the stored form,
 * change one field and write it back. GetLineItemsTableForeignKeys combines two stored queries
 * with a live data provider to find the keys that link them.
 */
using Zenrilin.Specification;
using Zenrilin.Models;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.DataProviders;
using Zenrilin.Storage;
using Microsoft.AspNetCore.Authorization;
using System.Net.Http.Headers;
using System.Security.Claims;

namespace Zenrilin.Controllers;

[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class FormsController : ControllerBase
{
    private readonly IStorage storage;
    private readonly ILogger<FormsController> logger;

    /// <summary>
    /// Reads the email claim of the authenticated user; FindFirstValue gives null when the claim is
    /// absent. It is used only as a log field.
    /// </summary>
    private string UserEmail
    {
        get { return this.User.FindFirstValue(ClaimTypes.Email); }
    }

    public FormsController(IStorage storage, ILogger<FormsController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    [Authorize(Roles = "User")]
    [HttpGet("[action]")]
    [ProducesResponseType(typeof(IEnumerable<Form>), 200)]
    public async Task<ActionResult> GetForms([FromRoute] string appId)
    {
        try
        {
            var forms = await this.storage.GetForms(appId);
            // Logging happens after the read succeeds, so the count of forms found can be
            // included; failures are logged in the catch instead.
            logger.LogInformation("[{Operation}] {UserEmail} retrieved forms in app {AppId}, found {Count}", nameof(GetForms), UserEmail, appId, forms.Count());
            return this.Ok(forms);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetForms), UserEmail, appId);
            // Any failure of the read is reported as a server error (500) with the exception
            // wrapped in ErrorResult.
            return this.StatusCode(500, new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "User")]
    [HttpGet("[action]")]
    [ProducesResponseType(typeof(Form), 200)]
    public async Task<ActionResult> GetForm([FromRoute] string appId, string name)
    {
        // This entry is written before the lookup, so it also appears for lookups that then fail,
        // followed by the error entry.
        logger.LogInformation("[{Operation}] {UserEmail} retrieved form [{FormName}] in app {AppId}", nameof(GetForm), UserEmail, name, appId);
        try
        {
            var form = await this.storage.GetForm(appId, name);
            return this.Ok(form);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetForm), UserEmail, appId);
            return this.StatusCode(500, new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> CreateForm([FromRoute] string appId, [FromBody] Form form)
    {
        logger.LogInformation("[{Operation}] {UserEmail} created form [{FormName}] in app {AppId}", nameof(CreateForm), UserEmail, form.FormName, appId);
        try
        {
            await this.storage.CreateForm(appId, form);
            return this.Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateForm), UserEmail, appId);
            // Any failure of the create is returned as 400 rather than 500.
            return this.BadRequest(new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    [ProducesResponseType(typeof(List<ForeignKey>), 200)]
    public async Task<ActionResult> GetLineItemsTableForeignKeys(string appId, string queryName, string lineItemsTableQueryName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} in app {AppId}", nameof(GetLineItemsTableForeignKeys), UserEmail, appId);
        try
        {
            var querySpec = await this.storage.GetQuery(appId, queryName);
            var lineItemsQuery = await this.storage.GetQuery(appId, lineItemsTableQueryName);
            // Only the main query's connection is opened, so both tables are looked up through
            // that one provider.
            var connection = await storage.GetConnection(appId, querySpec.ConnectionName);
            // Only the first table of each query's builder data is used. If either list is empty,
            // the indexing throws and the catch returns 400.
            var mainTable = querySpec.QueryBuilderData.Tables[0];
            var lineItemsTable = lineItemsQuery.QueryBuilderData.Tables[0];
            var foreignKeys = new List<ForeignKey>();
            // The provider is disposed when the using block ends, after the list has been filled.
            using (var provider = ProviderConfig.CreateDataProvider(connection))
            {
                foreach (var item in await provider.GetForeignKeys().ConfigureAwait(false))
                {
                    // Keeps only keys where the line-items table is the referencing side (Schema,
                    // Table) and the main table is the referenced side (ForeignSchema,
                    // ForeignTable). For example, with main table dbo.Orders and line items
                    // dbo.OrderLines, a key from OrderLines to Orders is kept, while a key from
                    // OrderLines to Products is dropped. The comparison is an exact string match.
                    if (item.ForeignSchema == mainTable.Schema &&
                        item.ForeignTable == mainTable.Name &&
                        item.Schema == lineItemsTable.Schema &&
                        item.Table == lineItemsTable.Name)
                    {
                        foreignKeys.Add(item);
                    }
                }

                return this.Ok(foreignKeys);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetLineItemsTableForeignKeys), UserEmail, appId);
            return this.BadRequest(new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateForm([FromRoute] string appId, [FromBody] Form form)
    {
        logger.LogInformation("[{Operation}] {UserEmail} updated form [{FormName}] in app {AppId}", nameof(UpdateForm), UserEmail, form.FormName, appId);
        try
        {
            await this.storage.UpdateForm(appId, form);
            return this.Ok();
        }
        catch (ItemNotFoundException)
        {
            // try to create the form if it doesn't exist
            try
            {
                await this.storage.CreateForm(appId, form);
                return this.Ok();
            }
            catch (Exception ex)
            {
                return this.BadRequest(new ErrorResult(ex));
            }
        }
        catch (ApplicationException ex)
        {
            // Application errors are treated as bad input (400); any other exception is a server
            // error (500).
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateForm), UserEmail, appId);
            return this.BadRequest(new ErrorResult(ex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateForm), UserEmail, appId);
            return this.StatusCode(500, new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> RenameForm([FromRoute] string appId, string oldName, string newName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} renamed a form in app {AppId}", nameof(RenameForm), UserEmail, appId);
        try
        {
            // The stored form is renamed first, and then re-read under its new name so that the
            // FormName inside the spec matches. If the re-read or the update fails, the rename has
            // already taken effect.
            await this.storage.RenameForm(appId, oldName, newName);

            // rename inside the form spec as well
            var form = await this.storage.GetForm(appId, newName);
            form.FormName = newName;
            await this.storage.UpdateForm(appId, form);
            return this.Ok();
        }
        catch (ApplicationException ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameForm), UserEmail, appId);
            return this.BadRequest(new ErrorResult(ex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameForm), UserEmail, appId);
            // Both handlers give the same result, a logged 400.
            return this.BadRequest(new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpDelete("[action]")]
    public async Task<ActionResult> DeleteForm([FromRoute] string appId, string formName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} deleted form [{FormName}] in app {AppId}", nameof(DeleteForm), UserEmail, formName, appId);
        try
        {
            // formName is bound from the query string; every failure is returned as 400.
            await this.storage.DeleteForm(appId, formName);
            return this.Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteForm), UserEmail, appId);
            return this.BadRequest(new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    [ProducesResponseType(typeof(string), 200)]
    public async Task<ActionResult> EnableEmbed([FromRoute] string appId, string formName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} enabled embed on form [{FormName}] in app {AppId}", nameof(EnableEmbed), UserEmail, formName, appId);
        try
        {
            // Read, change, write back: a new token is generated on every call, so enabling again
            // replaces the previous token.
            var form = await this.storage.GetForm(appId, formName);
            form.EmbedToken = IdUtils.Generate8CharId();
            await this.storage.UpdateForm(appId, form);
            // The new token is the response body, so the caller can build the embed link.
            return this.Ok(form.EmbedToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(EnableEmbed), UserEmail, appId);
            return this.BadRequest(new ErrorResult(ex));
        }
    }
}
