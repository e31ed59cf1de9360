/*
 * Exposes HTTP endpoints, restricted to the Builder role, that list, read, create, update, rename
 * and delete the semantic layers of one app, with the app id taken from the route. Each action
 * hands its work to the injected IStorage. It logs the caller's email and the app id, and turns
 * storage exceptions into HTTP results that carry an ErrorResult. Update falls back to create when
 * storage reports the layer missing. Rename chains a storage rename, a read and an update so that
 * the stored layer's own name matches its new key.
 */
using Microsoft.AspNetCore.Mvc;

using Zenrilin.Models;
using Zenrilin.Specification;
using Microsoft.AspNetCore.Authorization;
using Zenrilin.Storage;
using System.Security.Claims;

namespace Zenrilin.Controllers;


/// <summary>
/// With [controller] resolving to SemanticLayers and [action] to the method name, a read looks like
/// GET api/Apps/a1/SemanticLayers/GetSemanticLayer?name=Sales. String parameters not marked
/// FromRoute, such as name, bind from the query string.
/// </summary>
[Route("api/Apps/{appId}/[controller]")]
[ApiController]
public class SemanticLayersController : ControllerBase
{
    private readonly IStorage storage;
    private readonly ILogger<SemanticLayersController> logger;

    /// <summary>
    /// Read from the signed-in user's email claim. It yields null when that claim is absent, which
    /// only changes the log text.
    /// </summary>
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

    public SemanticLayersController(IStorage storage, ILogger<SemanticLayersController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    [Authorize(Roles = "Builder")]
    [HttpGet("[action]")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(IEnumerable<SemanticLayer>))]
    public async Task<ActionResult> GetSemanticLayers([FromRoute] string appId)
    {
        try
        {
            var result = await storage.GetSemanticLayers(appId);
            logger.LogInformation("[{Operation}] {UserEmail} fetched semantic layers in app {AppId}, found {Count}", nameof(GetSemanticLayers), UserEmail, appId, result.Count());
            return Ok(result);
        }
        catch (ItemNotFoundException)
        {
            // A not-found signal from storage is treated as an empty list, so callers get 200 with
            // [] rather than an error.
            logger.LogInformation("[{Operation}] no semantic layers found for {UserEmail} in app {AppId}", nameof(GetSemanticLayers), UserEmail, appId);
            return Ok(Array.Empty<SemanticLayer>());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetSemanticLayers), UserEmail, appId);
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpGet("[action]")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(SemanticLayer))]
    public async Task<ActionResult> GetSemanticLayer([FromRoute] string appId, string name)
    {
        // Logged before the storage call, so this entry appears even when the read then fails and
        // returns 500.
        logger.LogInformation("[{Operation}] {UserEmail} fetched semantic layer [{SemanticLayerName}] in app {AppId}", nameof(GetSemanticLayer), UserEmail, name, appId);

        try
        {
            var result = await storage.GetSemanticLayer(appId, name);
            return Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetSemanticLayer), UserEmail, appId);
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> CreateSemanticLayer([FromRoute] string appId, [FromBody] SemanticLayer semanticLayer)
    {
        logger.LogInformation("[{Operation}] {UserEmail} created a semantic layer in app {AppId}", nameof(CreateSemanticLayer), UserEmail, appId);
        try
        {
            await storage.CreateSemanticLayer(appId, semanticLayer);
            return Ok();
        }
        catch (ItemNotFoundException ex)
        {
            // A not-found failure returns 404 without writing an error log entry. Any other
            // failure becomes 400.
            return NotFound(new ErrorResult(ex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateSemanticLayer), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }


    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateSemanticLayer([FromRoute] string appId, [FromBody] SemanticLayer semanticLayer)
    {
        logger.LogInformation("[{Operation}] {UserEmail} updated a semantic layer in app {AppId}", nameof(UpdateSemanticLayer), UserEmail, appId);

        // Set by the not-found handler so that the create fallback runs outside the try, after its
        // catch clauses have finished.
        bool layerNotFound = false;
        try
        {
            await storage.UpdateSemanticLayer(appId, semanticLayer);
            return Ok();
        }
        catch (ItemNotFoundException)
        {
            layerNotFound = true;
        }
        catch (ApplicationException ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateSemanticLayer), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateSemanticLayer), UserEmail, appId);
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult(ex));
        }

        // Upsert path: updating a layer named Sales that storage does not hold raises
        // ItemNotFoundException, and this create then stores it and returns 200. A failed create
        // is reported as 400 under the UpdateSemanticLayer operation name.
        if (layerNotFound)
        {
            try
            {
                await storage.CreateSemanticLayer(appId, semanticLayer);
                return Ok();
            }
            catch (Exception createException)
            {
                logger.LogError(createException, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateSemanticLayer), UserEmail, appId);
                return BadRequest(new ErrorResult(createException));
            }
        }
        else
            throw new ApplicationException("Update failed for some unknown reason");


    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> RenameSemanticLayer([FromRoute] string appId, string oldName, string newName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} renamed a semantic layer in app {AppId}", nameof(RenameSemanticLayer), UserEmail, appId);

        try
        {
            await storage.RenameSemanticLayer(appId, oldName, newName);
            // The layer is reread under the new name so its own SemanticLayerName field can be set
            // to match, then written back. If the rename succeeds but the read or update throws,
            // nothing here undoes the rename, and the caller still gets 400.
            var semanticLayer = await storage.GetSemanticLayer(appId, newName);
            semanticLayer.SemanticLayerName = newName;
            await storage.UpdateSemanticLayer(appId, semanticLayer);
            return Ok();
        }
        catch (ApplicationException ex)
        {
            // Both catch clauses log and return 400, so an ApplicationException and any other
            // exception look the same to the caller.
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameSemanticLayer), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameSemanticLayer), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    [Authorize(Roles = "Builder")]
    [HttpDelete("[action]")]
    public async Task<ActionResult> DeleteSemanticLayer([FromRoute] string appId, string semanticLayerName)
    {
        logger.LogInformation("[{Operation}] {UserEmail} deleted a semantic layer in app {AppId}", nameof(DeleteSemanticLayer), UserEmail, appId);
        try
        {
            // Every failure, including a layer that does not exist, is reported as 400 rather than
            // 404.
            await storage.DeleteSemanticLayer(appId, semanticLayerName);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteSemanticLayer), UserEmail, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }
}
