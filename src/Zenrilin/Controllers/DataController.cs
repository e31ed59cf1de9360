/*
 * Serves the HTTP API that loads and runs the data behind an app's sheets, reports and forms, plus
 * builder and database-admin tools for testing queries and raw SQL. Most endpoints follow one
 * chain: look up the sheet, report or form spec in storage, follow its QueryName to a Query,
 * resolve that query's connection, then run the query through QueryExecutor. The result is
 * serialized with SpecificationSerializer's settings. Any missing link in that chain ends the
 * request early with a 404. Row counts are logged and compared with the shared MaxRows cap, so one
 * oversized result fails the request instead of being sent to the client. Failures are logged with
 * the caller's email and turned into 400 or 500 responses, and the status chosen depends on the
 * endpoint and the exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
    // ReSharper disable once ClassNeverInstantiated.Global
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class DataController : ControllerBase
    {
        // Allow more rows for self-hosted installations, which usually should not be exposed to the public.
        private static readonly int MaxRows = ApplicationSettings.IsSelfHosted ? 100000 : 10000;

        /// <summary>
        /// Storage for specs, queries and connections, injected once per controller instance. Every
        /// lookup in this class, including the dependency walk in QueryGraph, goes through it.
        /// </summary>
        private readonly IStorage storage;

        /// <summary>
        /// Structured logger. Operation names go in the {Operation} placeholder, so log entries
        /// from different endpoints can be filtered the same way.
        /// </summary>
        private readonly ILogger<DataController> logger;

        /// <summary>
        /// Email claim of the signed-in user, or null when the principal has no such claim. It is
        /// used for logging and is passed to QueryExecutor.ReadAllValues for row-level security.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);

        /// <summary>
        /// Name-identifier claim of the signed-in user. It is passed to storage.GetSheet on every
        /// sheet lookup, so the sheet resolved for a given name can depend on who is asking.
        /// </summary>
        private string UserId => User.FindFirstValue(ClaimTypes.NameIdentifier);

        /// <summary>
        /// Both dependencies come from the ASP.NET Core container. The controller keeps no other
        /// state between requests.
        /// </summary>
        public DataController(IStorage storage, ILogger<DataController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// Returns a sheet spec together with its query, the queries it depends on in dependency
        /// order, the first data page run with default parameter values, and the lookup values for
        /// its columns, all serialized as one SheetPlusData JSON document.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(SheetPlusData))]
        public async Task<ActionResult> GetSheet(
            [FromRoute] string appId,
            string sheetName)
        {
            // Collects non-fatal problems. Only a failed available-values lookup adds to it, and
            // the list is sent back in SheetPlusData.Errors instead of failing the request.
            var errors = new List<string>();
            try
            {
                // The user id is part of the lookup, so two users asking for the same sheet name
                // may get different specs or a null one. A null result means the user gets a 404.
                var sheetSpec = await storage.GetSheet(appId, sheetName, this.UserId);
                if (sheetSpec is null)
                {
                    return NotFound(new ErrorResult($"Sheet named \"{sheetName}\" could not be found."));
                }
                
                // Each spec names its query by QueryName. A dangling reference is reported as 404
                // with the query's name, not the sheet's, so the broken link is visible to the
                // caller.
                var querySpec = await this.storage.GetQuery(appId, sheetSpec.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{sheetSpec.QueryName}\" could not be found."));
                }

                // Walks the query's dependencies through storage and returns their names in
                // dependency order. The client receives the loaded queries in this same order.
                var queryNames = await QueryGraph.GetQueryNamesInDependencyOrder(appId, querySpec, this.storage);
                
                // Select only builds a lazy sequence of GetQuery tasks. Task.WhenAll on the next
                // line enumerates it, which starts all lookups before any is awaited.
                var queries = queryNames.Select(queryName => storage.GetQuery(appId, queryName));
                // Task.WhenAll returns results in the same order as the input tasks, so the array
                // keeps the dependency order from GetQueryNamesInDependencyOrder even though the
                // lookups run concurrently.
                var queriesInDependencyOrder = await Task.WhenAll(queries);
                // Resolved after the dependency walk. A missing connection therefore only shows up
                // after the dependent queries have already been loaded.
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                // Use default parameter values to test a query, if supplied
                var parameterValues = GetDefaultParameterValues(querySpec.Parameters);

                List<object[]> data;
                // Runs the query only when it has no parameters, or when at least one parameter
                // has a usable default. "Parameters?.Count is not > 0" is true for both a null
                // list and an empty list. Example: a query with two parameters and no defaults
                // skips the database and returns an empty data list, while a query with no
                // parameters runs with a null parameter list.
                if (querySpec.Parameters?.Count is not > 0 || parameterValues is not null)
                {
                    // Asks for MaxRows + 1 rows so that a result larger than the cap can be told
                    // apart from one of exactly MaxRows. With the hosted cap of 10000, a query
                    // that reaches 10001 rows is rejected on the next lines. Formulas are not
                    // executed here.
                    var result = await QueryExecutor.ReadAllValues(this.UserEmail, sheetSpec.RowLevelSecurityEnabled, 
                        connectionSpec, querySpec, parameterValues, execFormulas: false, MaxRows + 1);
                    data = result.Data;
                    this.LogRowCount("GetSheet", sheetName, data.Count);
                    // The count is logged before this check, so oversized fetches still leave a
                    // log entry. The ApplicationException thrown here is not a
                    // SpecificationException, so it reaches the generic catch and becomes a 500.
                    if (data.Count > MaxRows)
                    {
                        throw new ApplicationException(GetMaxRowsExceededMessage(MaxRows));
                    }
                }
                else
                {
                    this.LogRowCount("GetSheet", sheetName, 0);
                    data = new List<object[]>();
                }

                List<AvailableValuesResult> availableValuesResults = null;
                try
                {
                    // Loads the choices for the sheet's columns from the same connection. Any
                    // failure is caught below, so the sheet still loads with null
                    // AvailableValuesResults and the message in Errors.
                    availableValuesResults = await DataUtils.GetAvailableValues(storage, appId, sheetSpec, connectionSpec);
                }
                catch (Exception ex)
                {
                    // Only the message is kept. The exception itself is not logged here, so this
                    // failure shows up only in the response.
                    errors.Add(ex.Message);
                }
                // We pass the query spec to the client so that it can
                // query options for relevant existing foreign key values
                // (for example, when filling in records or record pickers).
                // We also pass it the list of ordered dependency queries for
                // the same reason.
                var sheetPlusData = new SheetPlusData
                {
                    Data = data,
                    Query = querySpec,
                    OrderedQueries = queriesInDependencyOrder,
                    Spec = sheetSpec,
                    Errors = errors,
                    AvailableValuesResults = availableValuesResults
                };
                // Serialized by hand with SpecificationSerializer's settings and returned as raw
                // content, so the JSON shape is set by those settings and not by the MVC formatter
                // that Ok() would use.
                var json = JsonConvert.SerializeObject(sheetPlusData, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (SpecificationException ex)
            {
                // Specification problems are treated as a bad request (400) with the exception
                // wrapped in ErrorResult. The next catch turns everything else, including the
                // MaxRows overflow, into a 500.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetSheet), this.UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetSheet), this.UserEmail);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Returns the formula script for the query behind one named object, as
        /// application/javascript. Only the first non-empty name is used, checked in the order
        /// sheet, chart, report, line items form, so sending several names silently ignores the
        /// later ones.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpGet("[action]")]
        public async Task<ActionResult> GetFormulas(
            [FromRoute] string appId,
            string sheetName,
            string reportName,
            string chartName,
            string lineItemsFormName)
        {
            try
            {
                string queryName;
                FormulaFlavor formulaFlavor;
                // A sheet name wins over the other three names. Sheet, report and line-items
                // requests all use the Sheet formula flavor.
                if (!string.IsNullOrEmpty(sheetName))
                {
                    var sheetSpec = await storage.GetSheet(appId, sheetName, this.UserId);
                    if (sheetSpec is null)
                    {
                        return NotFound(new ErrorResult($"Sheet named \"{sheetName}\" could not be found."));
                    }

                    queryName = sheetSpec.QueryName;
                    formulaFlavor = FormulaFlavor.Sheet;
                }
                else if (!string.IsNullOrEmpty(chartName))
                {
                    var reportSpec = await this.storage.GetReport(appId, chartName);
                    if (reportSpec is null)
                    {
                        return NotFound(new ErrorResult($"Report named \"{chartName}\" could not be found."));
                    }

                    // Charts are looked up among reports by the same GetReport call. They are the
                    // only case given the Raw flavor. Example: chartName "Sales" and reportName
                    // "Sales" yield the same query but different scripts.
                    queryName = reportSpec.QueryName;
                    formulaFlavor = FormulaFlavor.Raw;
                }
                else if (!string.IsNullOrEmpty(reportName))
                {
                    var reportSpec = await this.storage.GetReport(appId, reportName);
                    if (reportSpec is null)
                    {
                        return NotFound(new ErrorResult($"Report named \"{reportName}\" could not be found."));
                    }

                    queryName = reportSpec.QueryName;
                    formulaFlavor = FormulaFlavor.Sheet;
                }
                else if (!string.IsNullOrEmpty(lineItemsFormName))
                {
                    var formSpec = await this.storage.GetForm(appId, lineItemsFormName);
                    if (formSpec is null)
                    {
                        return NotFound(new ErrorResult($"Form named \"{lineItemsFormName}\" could not be found."));
                    }
                    
                    if (formSpec.LineItemsTables is null || formSpec.LineItemsTables.Count == 0)
                    {
                        return NotFound(new ErrorResult($"Form named \"{lineItemsFormName}\" does not have line items."));
                    }

                    // Only the first line items table is considered. A form with several tables
                    // still gets formulas for table 0 alone.
                    queryName = formSpec.LineItemsTables[0].QueryName;
                    formulaFlavor = FormulaFlavor.Sheet;
                }
                else
                {
                    // Reached when all four names are null or empty.
                    return BadRequest(new ErrorResult("Invalid formula request."));
                }
                
                var querySpec = await this.storage.GetQuery(appId, queryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{queryName}\" could not be found."));
                }
                // The flavor chosen above is passed on, so one query can produce different scripts
                // depending on which kind of object asked for it.
                var script = QueryExecutor.GetFormulaScript(querySpec, formulaFlavor);
                return Content(script, "application/javascript");
            }
            catch (Exception ex)
            {
                // Unlike the data endpoints, every exception here, specification or not, is
                // answered with 400.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetFormulas), UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Re-runs a sheet's query with parameter values from the request body. The result is
        /// capped at MaxRows in the same way as GetSheet.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryResult))]
        public async Task<ActionResult> ExecuteSheetQuery(
            [FromRoute] string appId, string sheetName, [FromBody] List<ParameterValue> parameterValues)
        {
            try
            {
                var sheetSpec = await storage.GetSheet(appId, sheetName, this.UserId);
                if (sheetSpec is null)
                {
                    return NotFound(new ErrorResult($"Sheet named \"{sheetName}\" could not be found."));
                }

                var querySpec = await storage.GetQuery(appId, sheetSpec.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{sheetSpec.QueryName}\" could not be found."));
                }

                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                // The where clause is rebuilt from the supplied parameter values and the returned
                // query replaces querySpec. Every later step therefore uses the rewritten query,
                // not the stored one.
                querySpec = QueryUtils.RewriteWhereClause(connectionSpec, querySpec, parameterValues);
                // The sheet's row-level security flag travels with the user's email, so the same
                // query can return different rows for different users. MaxRows + 1 works as in
                // GetSheet.
                var result = await QueryExecutor.ReadAllValues(this.UserEmail, sheetSpec.RowLevelSecurityEnabled, 
                    connectionSpec, querySpec, parameterValues, execFormulas: false, MaxRows + 1);
                this.LogRowCount("ExecuteSheetQuery", sheetName, result.Data.Count);
                // An overflow throws, and the catch below sends it back as a 500 with the text
                // from GetMaxRowsExceededMessage. That text asks the user to narrow the result
                // with parameters.
                if (result.Data.Count > MaxRows)
                {
                    throw new ApplicationException(GetMaxRowsExceededMessage(MaxRows));
                }
                var json = JsonConvert.SerializeObject(result, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(ExecuteSheetQuery), this.UserEmail, appId);
                // The Execute* endpoints answer failures with a bare { error } object, not
                // ErrorResult, so clients read these errors from a different shape than on the
                // Get* endpoints.
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Report counterpart of GetSheet: the same lookup chain, the same default-parameter rule
        /// and the same MaxRows check, but without the available-values step. The spec is returned
        /// as ReportPlusData.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(ReportPlusData))]
        public async Task<ActionResult> GetReport(
            [FromRoute] string appId,
            string reportName)
        {
            var errors = new List<string>();
            try
            {
                var reportSpec = await this.storage.GetReport(appId, reportName);
                if (reportSpec is null)
                {
                    return NotFound(new ErrorResult($"Report named \"{reportName}\" could not be found."));
                }
                var querySpec = await this.storage.GetQuery(appId, reportSpec.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{reportSpec.QueryName}\" could not be found."));
                }
                var queryNames = await QueryGraph.GetQueryNamesInDependencyOrder(appId, querySpec, this.storage);
                var queries = queryNames.Select(queryName => storage.GetQuery(appId, queryName));
                var queriesInDependencyOrder = await Task.WhenAll(queries);
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                // Use default parameter values to test a query, if supplied
                var parameterValues = GetDefaultParameterValues(querySpec.Parameters);

                List<object[]> data;
                // Same condition as in GetSheet: run only when there are no parameters or when
                // some default value exists. Otherwise send an empty list.
                if (querySpec.Parameters?.Count is not > 0 || parameterValues is not null)
                {
                    var result = await QueryExecutor.ReadAllValues(this.UserEmail, reportSpec.RowLevelSecurityEnabled, 
                        connectionSpec, querySpec, parameterValues, execFormulas: false, MaxRows + 1);
                    data = result.Data;
                    this.LogRowCount("GetReport", reportName, data.Count);
                    if (data.Count > MaxRows)
                    {
                        throw new ApplicationException(GetMaxRowsExceededMessage(MaxRows));
                    }
                }
                else
                {
                    this.LogRowCount("GetReport", reportName, 0);
                    data = new List<object[]>();
                }
                    
                // We pass the query spec to the client so that it can
                // query options for relevant existing foreign key values
                // (for example, when filling in records or record pickers).
                // We also pass it the list of ordered dependency queries for
                // the same reason.
                var reportPlusData = new ReportPlusData
                {
                    Data = data,
                    Query = querySpec,
                    OrderedQueries = queriesInDependencyOrder,
                    Spec = reportSpec,
                    Errors = errors
                };
                var json = JsonConvert.SerializeObject(reportPlusData, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (SpecificationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetReport), this.UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetReport), this.UserEmail);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Report counterpart of ExecuteSheetQuery. The where clause is rewritten from the posted
        /// parameters and the result is capped at MaxRows.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryResult))]
        public async Task<ActionResult> ExecuteReportQuery(
            [FromRoute] string appId, string reportName, [FromBody] List<ParameterValue> parameterValues)
        {
            // Logged before any lookup, so requests that fail with 404 are still recorded.
            this.logger.LogInformation("[{Operation}] {UserEmail} executed query for report {ReportName} in app {AppId}", nameof(ExecuteReportQuery), this.UserEmail, reportName, appId);
            
            try
            {
                var reportSpec = await this.storage.GetReport(appId, reportName);
                if (reportSpec is null)
                {
                    return NotFound(new ErrorResult($"Report named \"{reportName}\" could not be found."));
                }

                var querySpec = await this.storage.GetQuery(appId, reportSpec.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{reportSpec.QueryName}\" could not be found."));
                }
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                querySpec = QueryUtils.RewriteWhereClause(connectionSpec, querySpec, parameterValues);
                var result = await QueryExecutor.ReadAllValues(this.UserEmail, reportSpec.RowLevelSecurityEnabled, 
                    connectionSpec, querySpec, parameterValues, execFormulas: false, MaxRows + 1);
                this.LogRowCount("ExecuteReportQuery", reportName, result.Data.Count);
                if (result.Data.Count > MaxRows)
                {
                    throw new ApplicationException(GetMaxRowsExceededMessage(MaxRows));
                }
                var json = JsonConvert.SerializeObject(result, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(ExecuteReportQuery), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Form counterpart of GetSheet. The includeData flag lets a client get the spec, dependent
        /// queries and field values without reading any rows.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(FormPlusData))]
        public async Task<ActionResult> GetForm(
            [FromRoute] string appId,
            string formName,
            bool includeData)
        {
            var errors = new List<string>();
            try
            {
                var formSpec = await this.storage.GetForm(appId, formName);
                if (formSpec is null)
                {
                    return NotFound(new ErrorResult($"Form named \"{formName}\" could not be found."));
                }
                Query querySpec;
                // A missing query may arrive either as ItemNotFoundException or as null. Catching
                // it here maps both to the same 404. Without this catch, the outer
                // ItemNotFoundException handler would answer 400 with a misleading "form not
                // found" message.
                try
                {
                    querySpec = await this.storage.GetQuery(appId, formSpec.QueryName);
                }
                catch (ItemNotFoundException)
                {
                    querySpec = null;
                }

                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{formSpec.QueryName}\" could not be found."));
                }

                var queryNames = await QueryGraph.GetQueryNamesInDependencyOrder(appId, querySpec, this.storage);
                var queries = queryNames.Select(queryName => storage.GetQuery(appId, queryName));
                var queriesInDependencyOrder = await Task.WhenAll(queries);
                    
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                // Use default parameter values to test a query, if supplied
                var parameterValues = GetDefaultParameterValues(querySpec.Parameters);

                List<object[]> data;
                // Data is read only when asked for and when the parameter rule from GetSheet
                // allows it. Example: with includeData false, the query never runs, even if it has
                // no parameters.
                if (includeData && (querySpec.Parameters?.Count is not > 0 || parameterValues is not null))
                {
                    var result = await QueryExecutor.ReadAllValues(this.UserEmail, formSpec.RowLevelSecurityEnabled,
                        connectionSpec, querySpec, parameterValues, execFormulas: false, MaxRows + 1);
                    data = result.Data;
                    this.LogRowCount("GetForm", formName, data.Count);
                    if (data.Count > MaxRows)
                    {
                        throw new ApplicationException(GetMaxRowsExceededMessage(MaxRows));
                    }
                }
                else
                {
                    // Zero is logged both when data was not requested and when parameters have no
                    // defaults, so the log does not separate those two cases.
                    this.LogRowCount("GetForm", formName, 0);
                    data = new List<object[]>();
                }

                List<AvailableValuesResult> availableValuesResults = null;
                try
                {
                    // Form fields are passed along with the form's query name. Any failure is
                    // recorded in Errors and leaves AvailableValuesResults null, as for sheets.
                    availableValuesResults = await DataUtils.GetAvailableValues(this.storage, appId, 
                        formSpec.Fields, connectionSpec, formSpec.QueryName);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
                // We pass the query spec to the client so that it can
                // query options for relevant existing foreign key values
                // (for example, when filling in records or record pickers).
                // We also pass it the list of ordered dependency queries for
                // the same reason.
                var formPlusData = new FormPlusData
                {
                    Data = data,
                    Query = querySpec,
                    OrderedQueries = queriesInDependencyOrder,
                    Spec = formSpec,
                    Errors = errors,
                    AvailableValuesResults = availableValuesResults
                };
                var json = JsonConvert.SerializeObject(formPlusData, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (ItemNotFoundException ex)
            {
                // Catches ItemNotFoundException thrown anywhere else in the method, for example by
                // GetForm, and reports it as a missing form with 400 rather than 404.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetForm), UserEmail);
                return BadRequest(new ErrorResult("Form named \"" + formName + "\" could not be found."));
            }
            catch (SpecificationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetForm), this.UserEmail);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetForm), this.UserEmail);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Returns only the lookup values for a sheet's columns. The query and connection are still
        /// resolved, because the lookups run against that connection.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(List<AvailableValuesResult>))]
        public async Task<ActionResult> GetSheetAvailableValues(
            [FromRoute] string appId,
            string sheetName)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} fetched available values in app {AppId}", nameof(GetSheetAvailableValues), this.UserEmail, appId);
            try
            {
                var sheetSpec = await storage.GetSheet(appId, sheetName, this.UserId);
                if (sheetSpec is null)
                {
                    return NotFound(new ErrorResult($"Sheet named \"{sheetName}\" could not be found."));
                }
                
                var querySpec = await this.storage.GetQuery(appId, sheetSpec.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{sheetSpec.QueryName}\" could not be found."));
                }
                
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }
                
                // Errors are not caught here, unlike inside GetSheet. A failing lookup fails the
                // whole request.
                var availableValuesResults = await DataUtils.GetAvailableValues(this.storage, appId, 
                    sheetSpec.Columns, connectionSpec, sheetSpec.QueryName);
                
                var json = JsonConvert.SerializeObject(availableValuesResults, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (SpecificationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetSheetAvailableValues), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetSheetAvailableValues), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Same as GetSheetAvailableValues, but for the columns of a form's first line items table.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(List<AvailableValuesResult>))]
        public async Task<ActionResult> GetLineItemsAvailableValues(
            [FromRoute] string appId,
            string formName)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} in form [{FormName}] in app {AppId}", nameof(GetLineItemsAvailableValues), this.UserEmail, formName, appId);
            try
            {
                var formSpec = await this.storage.GetForm(appId, formName);
                if (formSpec is null)
                {
                    return NotFound(new ErrorResult($"Form named \"{formName}\" could not be found."));
                }
                
                if (formSpec.LineItemsTables is null || formSpec.LineItemsTables.Count == 0)
                {
                    // A form without line items throws instead of returning 404. The generic catch
                    // turns this into a 500.
                    throw new ApplicationException("Form does not have a line items table.");
                }
                // As elsewhere, only table 0 is used. Its own QueryName and Columns drive the
                // lookup, not the form's main query.
                var lineItemsTable = formSpec.LineItemsTables[0];
                var querySpec = await this.storage.GetQuery(appId, lineItemsTable.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{lineItemsTable.QueryName}\" could not be found."));
                }
                
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }
                var availableValuesResults = await DataUtils.GetAvailableValues(this.storage, appId, 
                    lineItemsTable.Columns, connectionSpec, lineItemsTable.QueryName);
                
                var json = JsonConvert.SerializeObject(availableValuesResults, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (SpecificationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetLineItemsAvailableValues), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetLineItemsAvailableValues), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Lookup values for the main fields of a form, resolved through the form's own query and
        /// connection.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpGet("[action]")]
        [ProducesResponseType(200, Type = typeof(List<AvailableValuesResult>))]
        public async Task<ActionResult> GetFormAvailableValues(
            [FromRoute] string appId,
            string formName)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} fetched available values in app {AppId}", nameof(GetFormAvailableValues), this.UserEmail, appId);
            try
            {
                var formSpec = await this.storage.GetForm(appId, formName);
                if (formSpec is null)
                {
                    return NotFound(new ErrorResult($"Form named \"{formName}\" could not be found."));
                }
                
                var querySpec = await this.storage.GetQuery(appId, formSpec.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{formSpec.QueryName}\" could not be found."));
                }
                
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }
                
                var availableValuesResults = await DataUtils.GetAvailableValues(this.storage, appId, 
                    formSpec.Fields, connectionSpec, formSpec.QueryName);
                
                var json = JsonConvert.SerializeObject(availableValuesResults, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (SpecificationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetFormAvailableValues), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetFormAvailableValues), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Form counterpart of ExecuteSheetQuery: rewrite the where clause from the posted values,
        /// read at most MaxRows + 1 rows, and fail if the result is larger.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryResult))]
        public async Task<ActionResult> ExecuteFormQuery(
            [FromRoute] string appId, string formName, [FromBody] List<ParameterValue> parameterValues)
        {
            try
            {
                var formSpec = await this.storage.GetForm(appId, formName);
                if (formSpec is null)
                {
                    return NotFound(new ErrorResult($"Form named \"{formName}\" could not be found."));
                }

                var querySpec = await storage.GetQuery(appId, formSpec.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{formSpec.QueryName}\" could not be found."));
                }

                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                querySpec = QueryUtils.RewriteWhereClause(connectionSpec, querySpec, parameterValues);
                var result = await QueryExecutor.ReadAllValues(this.UserEmail, formSpec.RowLevelSecurityEnabled,
                    connectionSpec, querySpec, parameterValues, execFormulas: false, MaxRows + 1);
                this.LogRowCount("ExecuteFormQuery", formName, result.Data.Count);
                if (result.Data.Count > MaxRows)
                {
                    throw new ApplicationException(GetMaxRowsExceededMessage(MaxRows));
                }
                var json = JsonConvert.SerializeObject(result, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(ExecuteFormQuery), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Lists the allowed values for one parameter of a named query, taken either from a table
        /// or from another query. The caller's maxRows is passed straight through.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryResult))]
        public async Task<ActionResult> GetAvailableValuesForQueryParameter(
            [FromRoute] string appId, string queryName, string parameterName, [FromBody] List<ParameterValue> parameterValues, int maxRows)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} fetched available values in app {AppId}", nameof(GetAvailableValuesForQueryParameter), this.UserEmail, appId);
            try
            {
                var querySpec = await storage.GetQuery(appId, queryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{queryName}\" could not be found."));
                }

                // Parameter names must match exactly, because string == is ordinal and
                // case-sensitive. Only the first match is used.
                var parameter = querySpec.Parameters.Find(p => p.Name == parameterName);
                if (parameter is null)
                {
                    return BadRequest(new { error = "Parameter not found in specified query." });
                }

                if (parameter.AvailableValues is null)
                {
                    return BadRequest(new { error = "Parameter does not have available values." });
                }
                
                // We could potentially return too many rows here (indeed, that's why the user can specify maxRows)
                // but no need to enforce the MaxRows limit here, as it is simply a listing of available values.
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                QueryResult result = null;

                // A table source takes priority over a query source when both are set.
                if (parameter.AvailableValues.AvailableValuesTable is not null)
                {
                    result = await QueryExecutor.GetAvailableValues(
                        connectionSpec,
                        parameter.AvailableValues.AvailableValuesTable,
                        maxRows);
                }
                else if (parameter.AvailableValues.AvailableValuesQuery is not null)
                {
                    // The values query is loaded by name and run on the connection of the
                    // parameter's own query, not on a connection resolved from the values query.
                    var availableValuesQuerySpec = await this.storage.GetQuery(appId, parameter.AvailableValues.AvailableValuesQuery.QueryName);
                    
                    // The posted parameter values go to the values query, so one parameter's
                    // choices can depend on values already chosen for the others.
                    result = await QueryExecutor.ReadValues(
                        connectionSpec,
                        availableValuesQuerySpec,
                        parameterValues,
                        maxRows);
                }
                else
                {
                    return BadRequest(new { error = "Available values for the parameter is not specified as a table or a query." });
                }

                var json = JsonConvert.SerializeObject(result, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetAvailableValuesForQueryParameter), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Looks up display values in foreign tables for the key values sent in the body. The query
        /// is chosen from a form or a sheet named in that same body.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(ForeignTableValues))]
        public async Task<ActionResult> FillInValuesFromForeignTables(
            [FromRoute] string appId, [FromBody] ForeignTableValues foreignTableValues)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} {AppId}", nameof(FillInValuesFromForeignTables), this.UserEmail, appId);
            try
            {
                string queryName;
                // A form name takes precedence over a sheet name when both are sent.
                if (!string.IsNullOrEmpty(foreignTableValues.FormName))
                {
                    var formSpec = await this.storage.GetForm(appId, foreignTableValues.FormName);
                    if (formSpec is null)
                    {
                        return NotFound(new ErrorResult($"Form named \"{foreignTableValues.FormName}\" could not be found."));
                    }

                    // The LineItemsTable flag switches to the query of the form's first line items
                    // table. A form without one gets a 400.
                    if (foreignTableValues.LineItemsTable)
                    {
                        if (formSpec.LineItemsTables is null || formSpec.LineItemsTables.Count == 0)
                        {
                            return BadRequest(new { error = "Form does not have a line items table." });
                        }
                        
                        queryName = formSpec.LineItemsTables[0].QueryName;
                    }
                    else
                    {
                        queryName = formSpec.QueryName;
                    }
                }
                else if (!string.IsNullOrEmpty(foreignTableValues.SheetName))
                {
                    var sheetSpec = await this.storage.GetSheet(appId, foreignTableValues.SheetName, this.UserId);
                    if (sheetSpec is null)
                    {
                        return NotFound(new ErrorResult($"Sheet named \"{foreignTableValues.SheetName}\" could not be found."));
                    }

                    queryName = sheetSpec.QueryName;
                }
                else
                {
                    return BadRequest(new { error = "Form or sheet name must be specified." });
                }

                var querySpec = await this.storage.GetQuery(appId, queryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{queryName}\" could not be found."));
                }

                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }
                // The posted object itself is handed to DataProviderUtil together with the query
                // and connection.
                await DataProviderUtil.FillInValuesFromForeignTables(connectionSpec, querySpec, foreignTableValues);

                // Returns the same instance that was passed to FillInValuesFromForeignTables, not
                // a new object.
                return Ok(foreignTableValues);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(FillInValuesFromForeignTables), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Builder-only. Describes the shape of an unsaved query sent in the body against a stored
        /// connection, without running it through QueryExecutor.
        /// </summary>
        [Authorize(Roles = nameof(Role.Builder))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QuerySchema))]
        public async Task<ActionResult> GetQuerySchema(
            [FromRoute] string appId, [FromBody] Query querySpec)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} fetched query schema in app {AppId}", nameof(GetQuerySchema), this.UserEmail, appId);
            try
            {
                // Rejects a null or empty statement before any storage access. Only the connection
                // name is looked up.
                if (string.IsNullOrEmpty(querySpec.Statement))
                {
                    return BadRequest(new { error = "SQL query must be specified." });
                }

                var connection = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connection is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }

                var querySchema = await DataProviderUtil.GetQuerySchema(connection, querySpec);

                return Ok(querySchema);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetQuerySchema), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Builder-only test run of an ad-hoc query and its parameter values from the body. The
        /// caller's maxRows goes to ReadValues as given.
        /// </summary>
        [Authorize(Roles = nameof(Role.Builder))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryResult))]
        public async Task<ActionResult> ExecuteQuery(
            [FromRoute] string appId, [FromBody] QueryPlusParameters queryAndParams, int maxRows)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} tested a query in app {AppId}", nameof(ExecuteQuery), this.UserEmail, appId);
            try
            {
                // The null-conditional means a missing Query object and a missing statement both
                // produce this 400.
                if (string.IsNullOrEmpty(queryAndParams.Query?.Statement))
                {
                    return BadRequest(new { error = "Supply a query statement." });
                }
                var connection = await StorageUtils.GetConnection(this.storage, appId, queryAndParams.Query?.ConnectionName);
                // The request's parameter values are used as sent. No default values are filled
                // in, unlike in RunQuery.
                var readResult = await QueryExecutor.ReadValues(connection, queryAndParams.Query, queryAndParams.ParameterValues, maxRows);
                var json = JsonConvert.SerializeObject(readResult, SpecificationSerializer.serializerSettings);
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(ExecuteQuery), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }
        
        // Run a query
        [Authorize(Roles = nameof(Role.Builder))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryPlusData))]
        public async Task<ActionResult> RunQuery(
            [FromRoute] string appId, [FromBody] QueryNamePlusParameters queryNameAndParams, bool execFormulas, int maxRows)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} ran query in app {AppId}", nameof(RunQuery), this.UserEmail, appId);
            try
            {
                var querySpec = await this.storage.GetQuery(appId, queryNameAndParams.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{queryNameAndParams.QueryName}\" could not be found."));
                }
                
                // Delegates to RunQueryWithParameters. That method applies the MaxRows cap and
                // falls back to the query's default parameter values when the posted list does not
                // fit.
                var result = await this.RunQueryWithParameters(appId, this.storage, querySpec, queryNameAndParams.ParameterValues, execFormulas, maxRows)
                    .ConfigureAwait(false);
                var json = JsonConvert.SerializeObject(result, SpecificationSerializer.serializerSettings);
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RunQuery), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Runs a stored query for RunQuery and RunRelatedRecordQuery and returns it with its
        /// dependency-ordered queries. Data is null when the query was not run, whereas the sheet,
        /// report and form endpoints send an empty list in that case.
        /// </summary>
        private async Task<QueryPlusData> RunQueryWithParameters(
            [FromRoute] string appId, IStorage storage, Query querySpec, List<ParameterValue> parameterValues, bool execFormulas, int maxRows)
        {
            // The caller's limit is clamped to the class cap. Example: a request for 500000 rows
            // on a hosted install runs with 10000. No overflow check follows, unlike the sheet,
            // report and form endpoints.
            if (maxRows > MaxRows)
            {
                maxRows = MaxRows;
            }
            // The storage passed in is used here, not the field. Callers in this class pass
            // this.storage.
            var queryNames = await QueryGraph.GetQueryNamesInDependencyOrder(appId, querySpec, storage);
            var queries = queryNames.Select(queryName =>
                storage.GetQuery(appId, queryName));
            var queriesInDependencyOrder = await Task.WhenAll(queries);
            var connectionSpec = await StorageUtils.GetConnection(storage, appId, querySpec.ConnectionName);
            // Use default parameter values to test a query, if supplied
            var defaultParameterValues = GetDefaultParameterValues(querySpec.Parameters);
            List<object[]> data;
            // Runs when the query has no parameters, when the caller sent exactly one value per
            // parameter, or when at least one default exists. Example: two parameters, one posted
            // value and no defaults give null data.
            if (querySpec.Parameters is null || querySpec.Parameters.Count == 0 ||
                (parameterValues is not null && parameterValues.Count == querySpec.Parameters.Count) || defaultParameterValues is not null)
            {
                // A missing list or one with a wrong count is replaced by the defaults, which may
                // be null. Example: two parameters, one posted value and defaults present means
                // the posted value is dropped and the defaults are used.
                if (parameterValues is null || parameterValues.Count != (querySpec.Parameters?.Count ?? 0))
                {
                    parameterValues = defaultParameterValues;
                }
                // Row-level security is always off here, and execFormulas comes from the caller.
                // maxRows has already been clamped above.
                var result = await QueryExecutor.ReadAllValues(
                    this.UserEmail,
                    false, // rowLevelSecurityEnabled is only for sheets/forms/reports, not top-level queries
                    connectionSpec,
                    querySpec,
                    parameterValues,
                    execFormulas,
                    maxRows);
                data = result.Data;
            }
            else
            {
                // A null here tells the client the query needs parameter values before it can run.
                data = null;
            }
                
            return new QueryPlusData
            {
                Data = data,
                Query = querySpec,
                OrderedQueries = queriesInDependencyOrder
            };
        }
        
        /// <summary>
        /// Restricted to database admins. Runs arbitrary SQL from the body on a named connection,
        /// with parameter values and a row limit.
        /// </summary>
        [Authorize(Roles = nameof(Role.DatabaseAdmin))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(SqlResult))]
        public async Task<ActionResult> ExecuteSQL(
            [FromRoute] string appId,
            [FromBody] SqlPlusParameters sqlPlusParameters,
            string connectionName,
            int maxRows)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} executed sql in app {AppId}", nameof(ExecuteSQL), this.UserEmail, appId);

            // Validate
            if (string.IsNullOrEmpty(sqlPlusParameters.Sql))
            {
                return BadRequest(new { error = "Supply an SQL statement" });
            }
            // Both checks run before the try block, so they return 400 without touching storage
            // and without logging a failure.
            if (string.IsNullOrEmpty(connectionName))
            {
                return BadRequest(new { error = "A connection must be specified." });
            }

            try
            {
                var connectionSpec = await StorageUtils.GetConnection(storage, appId, connectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{connectionName}\" could not be found."));
                }
                var readResult = await SqlExecutor.ExecuteSQL(connectionSpec, sqlPlusParameters.Sql, sqlPlusParameters.ParameterValues, maxRows);
                var json = JsonConvert.SerializeObject(readResult, SpecificationSerializer.serializerSettings);
                
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                // Logged as a warning with the message only, with no exception or stack trace.
                logger.LogWarning("[{Operation}] failed for {UserEmail} in app {AppId}: {Message}", nameof(ExecuteSQL), this.UserEmail, appId, ex.Message);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Builds one ParameterValue per query parameter from its configured defaults. It returns
        /// null when the list is empty or when no parameter has a non-empty default, so callers can
        /// treat null as "nothing to run with".
        /// </summary>
        private static List<ParameterValue> GetDefaultParameterValues(List<QueryParameter> parameters)
        {
            // No parameters also gives null, so callers need a separate parameter-count check to
            // tell "no parameters" apart from "no defaults".
            if (parameters is null || parameters.Count == 0)
            {
                return null;
            }
            // Set only by a non-empty default. Parameters whose defaults are all empty still get a
            // null entry, so the list stays aligned with the parameters.
            var somethingProvided = false;
            var parameterValues = new List<ParameterValue>();
            for (var i = 0; i < parameters.Count; i++)
            {
                // Defaults count only when the wrapper, its Items list and at least one item all
                // exist. Otherwise the parameter gets a null entry in the else branch.
                if (parameters[i].DefaultValues is not null
                    && parameters[i].DefaultValues.Items is not null
                    && parameters[i].DefaultValues.Items.Count > 0)
                {
                    var values = parameters[i].DefaultValues.Items;
                    // A single item becomes a scalar value and several items become a list.
                    // Example: Items ["5"] gives a scalar "5", while ["a", "", "b"] gives the list
                    // [a, b].
                    if (values.Count == 1)
                    {
                        if (!string.IsNullOrEmpty(values[0]))
                        {
                            parameterValues.Add(new ParameterValue(parameters[i].Name, (object)values[0]));
                            somethingProvided = true;
                        }
                        else
                        {
                            // The cast picks the list overload of the ParameterValue constructor,
                            // so an empty single default is stored as a null list rather than a
                            // null scalar.
                            parameterValues.Add(new ParameterValue(parameters[i].Name, (List<object>)null));
                        }
                    }
                    else if (values.Count > 1)
                    {
                        // Empty and null entries are dropped from multi-value defaults. Only what
                        // remains is sent.
                        var listValues = new List<object>();
                        foreach (var v in values)
                        {
                            if (!string.IsNullOrEmpty(v))
                            {
                                listValues.Add(v);
                            }
                        }

                        // If every entry was empty, the parameter is treated like one without
                        // defaults.
                        if (listValues.Count > 0)
                        {
                            parameterValues.Add(new ParameterValue(parameters[i].Name, listValues));
                            somethingProvided = true;
                        }
                        else
                        {
                            parameterValues.Add(new ParameterValue(parameters[i].Name, (List<object>)null));
                        }
                    }
                }
                else
                {
                    parameterValues.Add(new ParameterValue(parameters[i].Name, (List<object>)null));
                }
            }

            // Example: parameters a with Items [""] and b with no defaults give two null entries,
            // and the method returns null, not that list.
            if (!somethingProvided)
            {
                return null;
            }

            return parameterValues;
        }

        /// <summary>
        /// Reads rows from a table chosen by the client, but only a table that the first table of
        /// the caller's sheet or form query links to through a foreign key.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryResult))]
        public async Task<ActionResult> GetRelatedTableData(
            [FromRoute] string appId,
            string formName,
            bool lineItemsQuery,
            string sheetName,
            [FromBody] SchemaObject schemaObject,
            int maxRows)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} fetched related tables in app {AppId}", nameof(GetRelatedTableData), this.UserEmail, appId);
            try
            {
                Query querySpec;
                // The query comes from the sheet when sheetName is set. Otherwise it comes from
                // formName, where a leading "@" means the rest of the name is a sheet.
                if (!string.IsNullOrEmpty(sheetName))
                {
                    var sheetSpec = await this.storage.GetSheet(appId, sheetName, this.UserId);
                    querySpec = await this.storage.GetQuery(appId, sheetSpec.QueryName);
                }
                else if (!string.IsNullOrEmpty(formName))
                {
                    // Example: formName "@Orders" reads the sheet named Orders, looked up with the
                    // caller's user id.
                    if (formName.StartsWith("@"))
                    {
                        var referencedSheetName = formName.Substring(1);
                        var sheetSpec = await this.storage.GetSheet(appId, referencedSheetName, this.UserId);
                        querySpec = await this.storage.GetQuery(appId, sheetSpec.QueryName);
                    }
                    else
                    {
                        var formSpec = await this.storage.GetForm(appId, formName);
                        // lineItemsQuery picks the query of the form's first line items table
                        // instead of the form's main query.
                        var queryName = lineItemsQuery
                            ? formSpec.LineItemsTables[0].QueryName
                            : formSpec.QueryName;
                        querySpec = await this.storage.GetQuery(appId, queryName);
                    }
                }
                else
                {
                    return BadRequest(new ErrorResult("Missing parameter: formName/sheetName"));
                }
                
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);

                // Verify that the table is related to the query
                var foreignKeys = querySpec.QueryBuilderData.Tables[0].ForeignKeys;
                // Starts false, so a query with no foreign keys on its first builder table allows
                // no related table at all.
                var tableIsRelated = false;
                if (foreignKeys is not null)
                {
                    foreach (var foreignKey in foreignKeys)
                    {
                        // Schema and table name must both match exactly, using ordinal string
                        // comparison.
                        if (schemaObject.Schema == foreignKey.ForeignSchema && schemaObject.ObjectName == foreignKey.ForeignTable)
                        {
                            tableIsRelated = true;
                            break;
                        }
                    }
                }

                // Failing the check returns 400 before any connection is opened for the table.
                if (!tableIsRelated)
                {
                    return BadRequest(new ErrorResult("Table access verification failed."));
                }
                
                // The whole table is read up to the caller's maxRows, with no MaxRows cap or
                // overflow check here.
                var result = await QueryExecutor.ReadTable(
                    connectionSpec,
                    schemaObject.Schema,
                    schemaObject.ObjectName,
                    maxRows).ConfigureAwait(false);
                
                return Ok(result);
            }
            catch (ApplicationException ex)
            {
                // ApplicationExceptions count as client errors (400). Everything else becomes a
                // 500 with ErrorResult.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetRelatedTableData), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(GetRelatedTableData), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }
        
        /// <summary>
        /// Runs a named query for a sheet or form user, but only when one of the object's columns
        /// or fields names it as a record picker query or as an available-values query.
        /// </summary>
        [Authorize(Roles = nameof(Role.User))]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(QueryPlusData))]
        public async Task<ActionResult> RunRelatedRecordQuery(
            [FromRoute] string appId, string formName, bool lineItemsQuery, string sheetName, 
            [FromBody] QueryNamePlusParameters queryNameAndParams, int maxRows)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} ran related record query in app {AppId}", nameof(RunRelatedRecordQuery), this.UserEmail, appId);
            try
            {
                var verified = false; // Ensure the query name is either a record picker or available values query for the form
                List<Value> values = null;
                // The sheetName and formName resolution follows the same rules as
                // GetRelatedTableData, including "@" for a sheet reached through formName.
                if (!string.IsNullOrEmpty(sheetName))
                {
                    var sheet = await this.storage.GetSheet(appId, sheetName, this.UserId);
                    values = sheet.Columns;
                }
                else if (!string.IsNullOrEmpty(formName))
                {
                    if (formName.StartsWith("@"))
                    {
                        var referencedSheetName = formName.Substring(1);
                        var sheet = await this.storage.GetSheet(appId, referencedSheetName, this.UserId);
                        values = sheet.Columns;
                    }
                    else
                    {
                        var form = await this.storage.GetForm(appId, formName);
                        if (lineItemsQuery)
                        {
                            values = form.LineItemsTables[0].Columns;
                        }
                        else
                        {
                            values = form.Fields;
                        }
                    }
                }

                // values stays null when neither sheetName nor formName was given, and
                // verification then fails with a 400.
                if (values is not null)
                {
                    foreach (var field in values)
                    {
                        // Both checks compare names exactly. A field whose AvailableValues or
                        // AvailableValuesQuery is null cannot match the second check.
                        if (queryNameAndParams.QueryName == field.RecordPickerQuery)
                        {
                            verified = true;
                            break;
                        }
                        if (queryNameAndParams.QueryName == field.AvailableValues?.AvailableValuesQuery?.QueryName)
                        {
                            verified = true;
                            break;
                        }
                    }
                }

                // Verification happens before the query is loaded, so an unrelated query name is
                // refused even when it exists.
                if (!verified)
                {
                    return BadRequest(new ErrorResult("Query access verification failed."));
                }
                
                var querySpec = await this.storage.GetQuery(appId, queryNameAndParams.QueryName);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{queryNameAndParams.QueryName}\" could not be found."));
                }
                
                // Formulas are not executed. Defaults fill in missing parameters and MaxRows
                // clamps maxRows, as set out in RunQueryWithParameters.
                var result = await this.RunQueryWithParameters(appId, this.storage, querySpec, queryNameAndParams.ParameterValues, false, maxRows);
                var json = JsonConvert.SerializeObject(result, SpecificationSerializer.serializerSettings);
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(RunRelatedRecordQuery), this.UserEmail, appId);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Builder-only CSV export of a stored query. Parameter values arrive as a JSON string in
        /// the query string, and the file name comes from the file argument.
        /// </summary>
        [Authorize(Roles = nameof(Role.Builder))]
        [HttpGet("[action]")]
        public async Task<ActionResult> DownloadQueryResult(
            [FromRoute] string appId,
            string query,
            string parameters,
            string file,
            int maxRows)
        {
            this.logger.LogInformation("[{Operation}] {UserEmail} downloaded query result in app {AppId}", nameof(DownloadQueryResult), this.UserEmail, appId);
            
            try
            {
                var querySpec = await this.storage.GetQuery(appId, query);
                if (querySpec is null)
                {
                    return NotFound(new ErrorResult($"Query named \"{query}\" could not be found."));
                }
                
                // Null when the parameters string is null or empty. Malformed JSON throws, which
                // ends in the generic 500 handler.
                List<ParameterValue> parameterValues = ParseQueryParameterString(parameters);
                
                var connectionSpec = await StorageUtils.GetConnection(this.storage, appId, querySpec.ConnectionName);
                if (connectionSpec is null)
                {
                    return NotFound(new ErrorResult($"Connection named \"{querySpec.ConnectionName}\" could not be found."));
                }
                // Unlike the data endpoints, formulas are executed for the export, and maxRows is
                // passed on as given.
                var csv = await QueryExecutor.GetQueryResultAsCsv(
                    connectionSpec,
                    querySpec,
                    parameterValues,
                    execFormulas: true,
                    maxRows).ConfigureAwait(false);
                // The CSV text is encoded to UTF-8 bytes without a byte-order mark, because
                // Encoding.UTF8.GetBytes does not add one.
                var fileBytes = Encoding.UTF8.GetBytes(csv);
        
                // Passing a file name makes the response an attachment download, with that name in
                // Content-Disposition.
                return File(fileBytes, "text/csv", file);
            }
            catch (ApplicationException ex)
            {
                // As in GetRelatedTableData, ApplicationExceptions give 400 and all other
                // exceptions give 500.
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DownloadQueryResult), this.UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}", nameof(DownloadQueryResult), this.UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Turns a JSON array of {name, value} or {name, values} objects into ParameterValues, one
        /// per value or values property. An empty or null input returns null rather than an empty
        /// list.
        /// </summary>
        private static List<ParameterValue> ParseQueryParameterString(string parameters)
        {
            // Stays null for empty input, so QueryExecutor receives null rather than an empty
            // list.
            List<ParameterValue> parameterValues = null;
            if (!string.IsNullOrEmpty(parameters))
            {
                parameterValues = new List<ParameterValue>();
                // Throws on text that is not a JSON array.
                var array = JArray.Parse(parameters);
                // The parameters are supplied in json in the form:
                // [
                //   {
                //     "name": "variable1",
                //     "value": "value1"
                //   },
                //   {
                //     "name": "variable2",
                //     "value": "value2"
                //   },
                //   {
                //     "name": "variable3",
                //     "values": ["value3", "value4"]
                //   }
                // ]
                foreach (var token in array)
                {
                    // The cast throws InvalidCastException for array elements that are not
                    // objects, and the exception propagates to the caller.
                    var jobject = (JObject)token;
                    string parameterName = null;
                    // Properties are read in document order and the name is captured as it is met.
                    // "name" must therefore come before "value" or "values" in each object.
                    // Example: {"value": "1", "name": "a"} adds a value with a null name.
                    foreach (var jProperty in jobject.Properties())
                    {
                        if (jProperty.Name == "name")
                        {
                            // Reset to null for each object, so a name never carries over to the
                            // next array element.
                            parameterName = jProperty.Value.ToString();
                        }
                        else if (jProperty.Name == "value")
                        {
                            // ToString on a JSON number or boolean gives its text, so every scalar
                            // value is sent as a string.
                            var parameterValue = jProperty.Value.ToString();
                            parameterValues.Add(new ParameterValue(parameterName, (object)parameterValue));
                        }
                        else if (jProperty.Name == "values")
                        {
                            // Values() yields the array's elements, and each becomes a string.
                            // Example: "values": ["3", "4"] gives the list [3, 4] as strings.
                            parameterValues.Add(new ParameterValue(parameterName, jProperty.Values().Select(x => x.ToString()).ToList<object>()));
                        }
                    }
                }
            }
            // Unknown properties are ignored, and an object with no value or values property adds
            // nothing.
            return parameterValues;
        }

        /// <summary>
        /// Shared row-count log line for the sheet, report and form endpoints. The operation and
        /// object names are passed in as text rather than through nameof.
        /// </summary>
        private void LogRowCount(string operation, string objectName, int rowCount)
        {
            this.logger.LogInformation("[{Operation}] [{Object}] {UserEmail} fetched {RowCount} rows", operation, objectName, this.UserEmail, rowCount);
        }

        /// <summary>
        /// Builds the message sent back when a result exceeds MaxRows, telling the user to filter
        /// with parameters.
        /// </summary>
        private static string GetMaxRowsExceededMessage(int maxRows)
        {
            // N0 formats with group separators and no decimals, using the current culture.
            // Example: 10000 becomes "10,000" in an English culture.
            return $"The query returned more records than the allowed maximum of {maxRows:N0}.\n" +
                   $"Use query parameters to select a desired subset of records.";
        }
    }
}
