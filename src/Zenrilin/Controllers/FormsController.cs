/*
 * Exposes an HTTP API for the forms of one app: list, read, create, update-or-create, rename and
 * delete them, issue an embed token, and find the foreign keys that join a line-items table to a
 * main table. Each action hands its work to the injected IStorage, logs with the caller's email
 * and app id, and turns any exception into an ErrorResult. Reads need the Viewer role and return
 * 500 on failure. Changes need the Builder role and mostly return 400. Rename and embed both read
 * a form, change it, and write it back through UpdateForm.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;
using Zenrilin.DataProviders;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// Every action here routes under the app id, and [action] makes the method name part of the
    /// URL, so renaming a method changes its public path.
    /// </summary>
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class FormsController : ControllerBase {

        /// <summary>
        /// The single store that every action reads from and writes to. Nothing is cached in the
        /// controller, so each request goes to storage.
        /// </summary>
        private readonly IStorage storage;
        private readonly ILogger<FormsController> logger;

        /// <summary>
        /// Null when the caller has no email claim. It is only used in log entries here.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

        public FormsController(IStorage storage, ILogger<FormsController> logger) {
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// Lists every form in the app. Count() walks the result once for the log entry before the
        /// same result is returned to the caller.
        /// </summary>
        [Authorize(Roles = "Viewer")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<Form>))]
        public async Task<ActionResult> GetForms([FromRoute]string appId) {
            try
            {
                var result = await storage.GetForms(appId);
                logger.LogInformation("[{Operation}] {UserEmail} retrieved forms in app {AppId}, found {Count}", nameof(GetForms), UserEmail, appId, result.Count());
                return Ok(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetForms), UserEmail, appId);

                return StatusCode(500, new ErrorResult(ex));
            }            
        }

        /// <summary>
        /// With [ApiController], the plain string name binds from the query string, so the URL
        /// looks like GetForm?name=X. A failed lookup returns 500, not 404.
        /// </summary>
        [Authorize(Roles = "Viewer")]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(Form))]
        public async Task<ActionResult> GetForm([FromRoute]string appId, string name) {
            // Logged before the lookup, so the entry appears even when the form cannot be read.
            logger.LogInformation("[{Operation}] {UserEmail} retrieved form [{FormName}] in app {AppId}", nameof(GetForm), UserEmail, name, appId);
            try
            {
                var result = await storage.GetForm(appId, name);
                return Ok(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetForm), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }            
        }

        /// <summary>
        /// The form is bound from the JSON body. Any failure in storage, including one that looks
        /// like a server fault, is reported as 400.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        public async Task<ActionResult> CreateForm([FromRoute]string appId, [FromBody]Form form) {
            logger.LogInformation("[{Operation}] {UserEmail} created form [{FormName}] in app {AppId}", nameof(CreateForm), UserEmail, form.FormName, appId);
            try
            {                
                await storage.CreateForm(appId, form);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateForm), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }            
        }

        /// <summary>
        /// Both query names come from the query string even though the verb is POST. The result is
        /// the foreign keys whose source is the line-items query's first table and whose target is
        /// the main query's first table.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(List<ForeignKey>))]
        public async Task<ActionResult> GetLineItemsTableForeignKeys(string appId, string queryName, string lineItemsTableQueryName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} in app {AppId}", nameof(GetLineItemsTableForeignKeys), UserEmail, appId);
            try
            {
                var querySpec  = await storage.GetQuery(appId, queryName);
                var lineItemsQuery = await storage.GetQuery(appId, lineItemsTableQueryName);
                // The connection comes from the main query alone, so both tables are looked up
                // through that one connection.
                var connection   = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
                
                // Only the first table of each query is compared. A query with no tables throws
                // here and is reported as 400.
                var mainTable       = querySpec.QueryBuilderData.Tables[0];
                var lineItemsTable  = lineItemsQuery.QueryBuilderData.Tables[0];
                
                // Stays empty and is returned as [] when no key matches, for example when the two
                // tables are not related.
                var foreignKeys = new List<ForeignKey>();
                
                // The using block disposes the provider even though the method returns from inside
                // it.
                using (var provider = ProviderConfig.CreateDataProvider(connection))
                {
                    // Every foreign key visible on the connection is fetched, then filtered in
                    // memory below.
                    var allForeignKeys = await provider.GetForeignKeys().ConfigureAwait(false);
                    // Example: with main table dbo.Orders and line-items table dbo.OrderLines, a
                    // key on dbo.OrderLines that references dbo.Orders is kept. A key from
                    // dbo.Orders to dbo.Customers is dropped. The comparisons use string ==, so
                    // they are case-sensitive.
                    foreach (var fk in allForeignKeys)
                    {
                        // Only extract FKs FROM the line items table TO the main query
                        if (fk.ForeignSchema == mainTable.Schema &&
                            fk.ForeignTable  == mainTable.Name   &&
                            fk.Schema        == lineItemsTable.Schema &&
                            fk.Table         == lineItemsTable.Name)
                        {
                            foreignKeys.Add(fk);
                        }
                    }
                    return Ok(foreignKeys);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetLineItemsTableForeignKeys), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }            
        }        

        /// <summary>
        /// Works as an upsert. The action first tries to update, and if storage reports that the
        /// form does not exist, it creates the form instead.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]        
        public async Task<ActionResult> UpdateForm([FromRoute]string appId, [FromBody]Form form) {
            logger.LogInformation("[{Operation}] {UserEmail} updated form [{FormName}] in app {AppId}", nameof(UpdateForm), UserEmail, form.FormName, appId);
            // Records that the form was missing so the create can run after the try block ends. An
            // int flag is used where a bool would do.
            var itemNotFound = 0;            
            try
            {
                await storage.UpdateForm(appId, form);
                return Ok();
            }
            catch (ItemNotFoundException)
            {
                // This catch is listed first, so a missing form takes this path and is not logged
                // or turned into an error by the broader handlers below.
                itemNotFound = 1;
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateForm), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateForm), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }

            // The create runs outside the catch blocks, so a failure during creation gets its own
            // 400 response.
            if (itemNotFound == 1) {
                try
                {                
                    // The form passed to create is the same body that was sent for the update, so
                    // the new form keeps the name given in the body.
                    await storage.CreateForm(appId, form);
                    return Ok();
                }
                catch (Exception ex)
                {
                    return BadRequest(new ErrorResult(ex));
                }
            }

            return StatusCode(500);
        }        

        /// <summary>
        /// Runs three storage steps in order and they are not done as one unit. If the reload or
        /// the save fails, the rename has already taken effect and the caller still receives 400.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]        
        public async Task<ActionResult> RenameForm([FromRoute]string appId, string oldName, string newName) {
            logger.LogInformation("[{Operation}] {UserEmail} renamed a form in app {AppId}", nameof(RenameForm), UserEmail, appId);
            try
            {                
                await storage.RenameForm(appId, oldName, newName);
                // Reloads under the new name. Loading under the old name would fail here, because
                // the rename has already run.
                var form = await storage.GetForm(appId, newName);
                // Writes the new name into the form's own data as well, so the stored body carries
                // the same name it is now filed under.
                form.FormName = newName;
                await storage.UpdateForm(appId, form);
                
                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameForm), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {                
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameForm), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }            
        }        

        /// <summary>
        /// formName comes from the query string. Every failure is reported as 400.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpDelete("[action]")]        
        public async Task<ActionResult> DeleteForm([FromRoute]string appId, string formName) {
            logger.LogInformation("[{Operation}] {UserEmail} deleted form [{FormName}] in app {AppId}", nameof(DeleteForm), UserEmail, formName, appId);
            try
            {
                await storage.DeleteForm(appId, formName);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteForm), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }            
        }

        /// <summary>
        /// Creates a fresh 8-character token each time it is called and saves it on the form.
        /// Calling it again replaces any earlier token. The token is returned as the response body.
        /// </summary>
        [Authorize(Roles = "Builder")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(string))]
        public async Task<ActionResult> EnableEmbed([FromRoute]string appId, string formName) {
            logger.LogInformation("[{Operation}] {UserEmail} enabled embed on form [{FormName}] in app {AppId}", nameof(EnableEmbed), UserEmail, formName, appId);
            try
            {                
                var form = await storage.GetForm(appId, formName);
                form.EmbedToken = IdUtils.Generate8CharId();
                // Saving goes through the normal update path, so the whole form is written back,
                // not only the token field.
                await storage.UpdateForm(appId, form);                
                return Ok(form.EmbedToken);
            }
            catch (Exception ex)
            {                
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(EnableEmbed), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }            
        }                  
    }
}
