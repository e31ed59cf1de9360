/*
 * Exposes an app's saved queries over HTTP under api/Apps/{appId}/Queries: listing, fetching,
 * creating, updating, renaming and deleting them through the injected IStorage. Each action
 * requires a role and logs the caller's email from the claims. Most actions turn an
 * ApplicationException into a 400 carrying an ErrorResult. Renaming also rewrites the query name
 * in the app's forms, sheets and reports, so they keep pointing at it. A placeholder Dummy action
 * and DummyClass declare a response type made of several specification types.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using Zenrilin.DataProviders;

namespace Zenrilin.Controllers
{
  /// <summary>
  /// Plain holder for an email and a role string; either may be null.
  /// </summary>
  public class AppUser
  {
    public string? Email { get; set; }
    public string? Role { get; set; }
  }

  
  /// <summary>
  /// Every action template uses [action], so each endpoint is its method name under this route, for
  /// example GET api/Apps/abc/Queries/GetQueries with appId "abc".
  /// </summary>
  [Route("api/Apps/{appId}/[controller]")]
  [ApiController]
  public class QueriesController : ControllerBase
  {
    private readonly IStorage storage;

    private readonly ILogger<QueriesController> logger;

    /// <summary>
    /// Read from the claims on every access; it is null when the email claim is absent, and it only
    /// feeds log messages here.
    /// </summary>
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

    /// <summary>
    /// The NameIdentifier claim; RenameQuery passes it to the sheet load and save calls, so sheets
    /// are read and written for the calling user.
    /// </summary>
    private string UserId => User.FindFirstValue(ClaimTypes.NameIdentifier);

    public QueriesController(IStorage storage, ILogger<QueriesController> logger)
    {
      this.storage = storage;
      this.logger = logger;
    }

    /// <summary>
    /// Requires the "User" role. Count() walks the whole result a second time just to log how many
    /// were found.
    /// </summary>
    [Authorize(Roles = "User")]
    [HttpGet("[action]")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<Query>))]
    public async Task<ActionResult> GetQueries([FromRoute]string appId)
    {
      try
      {
        var result = await storage.GetQueries(appId);
        logger.LogInformation("[{Operation}] {UserEmail} fetched queries in app {AppId}, found {Count}", nameof(GetQueries), UserEmail, appId, result.Count());
        return Ok(result);
      }
      catch (ItemNotFoundException ex)
      {
        // A missing item is logged as an error, but the caller still gets 200 with an empty list
        // rather than a failure.
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetQueries), UserEmail, appId);
        return Ok(Array.Empty<Query>());
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetQueries), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }

    /// <summary>
    /// Requires the "Viewer" role, and name is read from the query string. The log entry is written
    /// before the lookup, so failed and missing lookups are logged too.
    /// </summary>
    [Authorize(Roles = "Viewer")]
    [HttpGet("[action]")]
    [ProducesResponseType(200, Type = typeof(Query))]
    public async Task<ActionResult> GetQuery([FromRoute] string appId, string name)
    {
      logger.LogInformation("[{Operation}] {UserEmail} fetched query [{QueryName}] in app {AppId}", nameof(GetQuery), UserEmail, name, appId);
      try
      {
        var query = await storage.GetQuery(appId, name);
        // A null from storage becomes 404; only ApplicationException is caught, so other
        // exceptions leave the method uncaught.
        if (query == null)
        {
          return NotFound(new ErrorResult("Query not found."));
        }

        return Ok(query);
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }

    /// <summary>
    /// Looks up the named connection, has QueryUtils build a query for schema.table through it,
    /// then stores the query under queryName. The data provider is disposed when the method exits.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> CreateSimpleQuery([FromRoute] string appId, string queryName, string connectionName, string schema, string table)
    {
      logger.LogInformation("[{Operation}] {UserEmail} created query in app {AppId}", nameof(CreateSimpleQuery), UserEmail, appId);
      try
      {
        var connection = await StorageUtils.GetConnection(storage, appId, connectionName);
        using var dataProvider = ProviderConfig.CreateDataProvider(connection);
        var query = await QueryUtils.BuildSimpleQuery(connection, queryName, schema, table);
        await storage.CreateQuery(appId, query);

        return Ok();
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateSimpleQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }

    /// <summary>
    /// Stores the posted query exactly as it arrives in the request body.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> CreateQuery([FromRoute] string appId, [FromBody] Query query)
    {
      logger.LogInformation("[{Operation}] {UserEmail} created query in app {AppId}", nameof(CreateQuery), UserEmail, appId);
      try
      {
        await storage.CreateQuery(appId, query);

        return Ok();
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(CreateQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }

    /// <summary>
    /// Behaves as an upsert: it updates when the query exists and creates it when the update
    /// reports ItemNotFoundException. Any other exception is logged and returned as 400.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateQuery([FromRoute] string appId, [FromBody] Query query)
    {
      // query.QueryName is read here, outside the try, so this line runs before any error
      // handling.
      logger.LogInformation("[{Operation}] {UserEmail} updated query [{QueryName}] in app {AppId}", nameof(UpdateQuery), UserEmail, query.QueryName, appId);
      try
      {
        await storage.UpdateQuery(appId, query);

        return Ok();
      }
      catch (ItemNotFoundException)
      {
        try
        {
          await storage.CreateQuery(appId, query);
          return Ok();
        }
        catch (Exception ex)
        {
          logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateQuery), UserEmail, appId);
          return BadRequest(new ErrorResult(ex));
        }
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(UpdateQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }

    /// <summary>
    /// Renames in storage, then walks every form, sheet and report of the app and saves only those
    /// whose references changed. Each save is a separate storage call with no rollback, so an
    /// exception part-way leaves the earlier changes in place.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    public async Task<ActionResult> RenameQuery([FromRoute] string appId, string oldName, string newName)
    {
      logger.LogInformation("[{Operation}] {UserEmail} renamed a query in app {AppId}", nameof(RenameQuery), UserEmail, appId);
      try
      {
        await storage.RenameQuery(appId, oldName, newName);

        // Reloads the query under its new name and writes QueryName back, so the stored body
        // matches its key. If the lookup returns null, the assignment throws and the general catch
        // answers 400.
        var newQuery = await storage.GetQuery(appId, newName);
        newQuery.QueryName = newName;
        await storage.UpdateQuery(appId, newQuery);

        var forms = await storage.GetForms(appId);
        foreach (var item in forms)
        {
          // The listing items are only used for their names; the full form is loaded so that
          // RenameQueryReferences can scan it.
          var form = await storage.GetForm(appId, item.FormName);
          var modified = form.RenameQueryReferences(oldName, newName);
          // The form's own QueryName is checked separately from its inner references; either one
          // marks the form as modified.
          if (form.QueryName == oldName)
          {
            form.QueryName = newName;
            modified = true;
          }

          if (modified)
          {
            await storage.UpdateForm(appId, form);
          }
        }
        var sheets = await storage.GetSheets(appId);
        foreach (var item in sheets)
        {
          // Sheets are loaded and saved with UserId, unlike forms and reports.
          var sheet = await storage.GetSheet(appId, item.SheetName, UserId);
          var modified = sheet.RenameQueryReferences(oldName, newName);
          if (sheet.QueryName == oldName)
          {
            sheet.QueryName = newName;
            modified = true;
          }

          if (modified)
          {
            await storage.UpdateSheet(appId, sheet, UserId);
          }
        }

        var reports = await storage.GetReports(appId);
        // we don't modify query references in reports
        foreach (var item in reports)
        {
          // Only the listing item's QueryName is compared, and the full report is loaded only when
          // it matches.
          if (item.QueryName == oldName)
          {
            var report = await storage.GetReport(appId, item.ReportName);
            report.QueryName = newName;
            await storage.UpdateReport(appId, report);
          }
        }


        return Ok();
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RenameQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }

    [Authorize(Roles = "Builder")]
    [HttpDelete("[action]")]
    public async Task<ActionResult> DeleteQuery([FromRoute] string appId, string queryName)
    {
      logger.LogInformation("[{Operation}] {UserEmail} deleted query [{QueryName}] in app {AppId}", nameof(DeleteQuery), UserEmail, queryName, appId);
      try
      {
        await storage.DeleteQuery(appId, queryName);

        return Ok();
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DeleteQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
    }


    /// <summary>
    /// The attribute declares DummyClass as the 200 response type for API metadata. The body
    /// actually returned is always the literal {}, whatever appId and foo are.
    /// </summary>
    [Authorize(Roles = "User")]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(DummyClass))]
    public ActionResult Dummy([FromRoute]string appId, string foo)
    {
      return Content("{}", "application/json");
    }
  }

  /// <summary>
  /// Holds five nullable properties, each typed by a specification class; in this file it appears
  /// only as Dummy's declared response type.
  /// </summary>
  public class DummyClass
  {
    public CriterionDateValue? dateValue { get; set; }
    public CriterionObjectValue? objectValue { get; set; }
    public Section? section { get; set; }
    public FieldItem? item { get; set; }
    public Instructions? instructions { get; set; }
  }
}
