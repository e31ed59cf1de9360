/*
 * Exposes an ASP.NET Core API that lets users in the Builder role add, rename or re-formulate, and
 * delete calculated fields of a stored query. Each action loads the query by app id and query name
 * from IStorage, changes its fields in memory, and then writes the whole query back with
 * UpdateQuery. Add and update first check that the field name is a valid CLS identifier. They then
 * run Utils.CheckFormula against the loaded query, which yields the field's data type. Every
 * action logs the caller's email claim and turns any thrown exception into a 400 response carrying
 * an ErrorResult.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
  /// <summary>
  /// Because of [action], each endpoint's URL ends in the method name, for example POST
  /// api/Apps/{appId}/Query/AddCalculatedField. Under [ApiController], the simple string parameters
  /// that are not in the route bind from the query string, and the formula binds from the JSON
  /// body.
  /// </summary>
  [Route("api/Apps/{appId}/[controller]")]
  [ApiController]
  public class QueryController : ControllerBase
  {
    private readonly IStorage storage;

    private readonly ILogger<QueryController> logger;

    /// <summary>
    /// This is read from the email claim on every use and can be null when the token has no such
    /// claim; it is used only in log messages.
    /// </summary>
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

    public QueryController(IStorage storage, ILogger<QueryController> logger)
    {
      this.storage = storage;
      this.logger = logger;
    }

    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> AddCalculatedField([FromRoute] string appId, string queryName, string fieldName, [FromBody] string formula)
    {
      // The intent is logged before the try block, so the entry is written even when the request
      // is then rejected or fails.
      logger.LogInformation("[{Operation}] {UserEmail} added calculated field in query [{QueryName}] in app {AppId}", nameof(AddCalculatedField), UserEmail, queryName, appId);
      try
      {
        // The name is validated before the query is loaded, so an invalid identifier answers 400
        // without touching storage.
        if (FormulaParser.Util.IsValidClsIdentifier(fieldName, out string error) == false)
        {
          return BadRequest(new ErrorResult(error));
        }

        var query = await storage.GetQuery(appId, queryName);
        // CheckFormula runs before the duplicate check, so a bad formula is reported even when the
        // name is already taken; its result becomes the field's DataType.
        var type = Utils.CheckFormula(query, formula);

        var field = query.FindField(fieldName);
        if (field != null)
        {
          return BadRequest(new ErrorResult($"A field with the specified name already exists."));
        }

        query.Fields.Add(new Field(fieldName, formula, type));
        await storage.UpdateQuery(appId, query);

        return Ok();
      }
      catch (Exception ex) 
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(AddCalculatedField), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      } 
    }


    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateCalculatedField([FromRoute] string appId, string queryName, string oldFieldName, string newFieldName, [FromBody] string formula)
    {
      logger.LogInformation("[{Operation}] {UserEmail} updated calculated field in query [{QueryName}] in app {AppId}", nameof(UpdateCalculatedField), UserEmail, queryName, appId);
      try
      {
        if (FormulaParser.Util.IsValidClsIdentifier(newFieldName, out string error) == false)
        {
          return BadRequest(new ErrorResult(error));
        }

        var query = await storage.GetQuery(appId, queryName);
        // The formula is checked against the query as stored, before the field is renamed.
        var type = Utils.CheckFormula(query, formula);

        // if the name changes, the new name must not exist yet
        if (newFieldName.ToLowerInvariant() != oldFieldName.ToLowerInvariant())
        {
          var clashingField = query.FindField(newFieldName);
          if (clashingField != null)
          {
            return BadRequest(new ErrorResult($"Can't update field name because a field with the specified name already exists."));
          }
        }

        // The old field is looked up after the clash check. If the old name is missing and the new
        // name is taken, the response reports the clash.
        var field = query.FindField(oldFieldName);
        if (field == null)
        {
          return BadRequest(new ErrorResult($"Unable to find the specified field."));
        }

        // Name, formula and type change together in memory and are persisted in a single
        // UpdateQuery.
        field.FieldName = newFieldName;
        field.Formula = formula;
        field.DataType = type;
        await storage.UpdateQuery(appId, query);

        return Ok();
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateCalculatedField), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }

    [Authorize(Roles = "Builder")]
    [HttpDelete("[action]")]
    public async Task<ActionResult> DeleteCalculatedField([FromRoute] string appId, string queryName, string fieldName)
    {
      logger.LogInformation("[{Operation}] {UserEmail} deleted a calculated field in app {AppId}", nameof(DeleteCalculatedField), UserEmail, appId);
      try
      {
        var query = await storage.GetQuery(appId, queryName);
        // Unlike the other actions, this one does no name validation and no existence check here.
        // Whatever DeleteField does with an unknown name decides the result, and any exception
        // becomes a 400.
        query.DeleteField(fieldName);
        await storage.UpdateQuery(appId, query);

        return Ok();
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteCalculatedField), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }
  }
}
