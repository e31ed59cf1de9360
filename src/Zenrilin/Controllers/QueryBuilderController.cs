/*
 * Offers two endpoints for the "Builder" role, each of which resolves a named connection from the
 * app's storage and creates a data provider for it. BuildQuery turns a posted QueryBuilderData
 * into SQL text, and DetectQueryParameters lists the unique parameter names found in posted SQL.
 * Errors are logged; an ApplicationException becomes a 400, and any other exception becomes a 500
 * with an ErrorResult.
 */
using Microsoft.AspNetCore.Mvc;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;

namespace Zenrilin.Controllers
{
  [Route("api/Apps/{appId}/[controller]")]
  [ApiController]
  public class QueryBuilderController : ControllerBase
  {
    private readonly IStorage storage;

    private readonly ILogger<QueryBuilderController> logger;

    /// <summary>
    /// Null when the email claim is missing; it is used only in log messages.
    /// </summary>
    private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

    public QueryBuilderController(IStorage storage, ILogger<QueryBuilderController> logger)
    {
      this.storage = storage;
      this.logger = logger;
    }

    /// <summary>
    /// SetupBackPointers runs on the posted data before SqlBuilder receives it together with the
    /// provider for the connection. The generated SQL string is returned with status 200, and the
    /// provider is disposed after the method returns.
    /// </summary>
    [Authorize(Roles = "Builder")]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(string))]
    public async Task<ActionResult> BuildQuery([FromRoute] string appId, string connectionName, [FromBody] QueryBuilderData queryBuilderData)
    {
      logger.LogInformation("[{Operation}] {UserEmail} built a query in app {AppId}", nameof(BuildQuery), UserEmail, appId);
      try
      {
        var connection = await StorageUtils.GetConnection(storage, appId, connectionName);
        using var dataProvider = ProviderConfig.CreateDataProvider(connection);
        queryBuilderData.SetupBackPointers();
        var queryBuilder = new SqlBuilder(dataProvider, queryBuilderData);
        var sql = queryBuilder.BuildSql();

        return Ok(sql);
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(BuildQuery), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(BuildQuery), UserEmail, appId);
        return StatusCode(500, new ErrorResult(ex));
      }
    }

    /// <summary>
    /// The SQL arrives as a raw JSON string body. Parameter detection is done by the connection's
    /// own data provider, so the result follows that provider's rules.
    /// </summary>
    [Authorize(Roles = "Builder")]    
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(List<string>))]
    public async Task<ActionResult> DetectQueryParameters([FromRoute] string appId, string connectionName, [FromBody] string sql)
    {
      logger.LogInformation("[{Operation}] {UserEmail} detected query parameters in app {AppId}", nameof(DetectQueryParameters), UserEmail, appId);
      // A null or empty connection name is rejected with 400 before storage is touched.
      if (string.IsNullOrEmpty(connectionName))
        return BadRequest(new ErrorResult("A connection must be specified."));

      try
      {
        var connection = await StorageUtils.GetConnection(storage, appId, connectionName);
        using var dataProvider = ProviderConfig.CreateDataProvider(connection);
        // ToList finishes the enumeration while the provider is still alive, because the using
        // declaration disposes it when the method exits.
        var parameters = dataProvider.GetUniqueParameterNames(sql).ToList();

        return Ok(parameters);
      }
      catch (ApplicationException ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DetectQueryParameters), UserEmail, appId);
        return BadRequest(new ErrorResult(ex));
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DetectQueryParameters), UserEmail, appId);
        return StatusCode(500, new ErrorResult(ex));
      }
    }
  }
}
