/*
 * Serves an API-key protected HTTP interface for one workspace's artifacts and user
 * authorizations, all under public/api/apps/{appId}. Every action opts out of framework
 * authentication with AllowAnonymous and calls Authenticate itself; Authenticate reads a Bearer
 * key from the Authorization header and asks storage whether the key is valid for that appId.
 * Where an action validates its input, it does so before authenticating. Each action then runs its
 * storage calls inside a try block that logs any exception and returns a 400 wrapping it in
 * ErrorResult. Updates and deletes load their target first, so a missing item yields 404, and
 * deleting a connection or a query is refused while other artifacts still reference it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenrilin.Attributes;
using Zenrilin.Models;
using Zenrilin.DataProviders;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// Public APIs over artifacts (connections, queries, reports, forms, sheets)
    /// </summary>
    [ClientLibHidden]
    [Route("public/api/apps/{appId}")]
    [ApiController]
    public class PublicArtifactsController : ControllerBase
    {
        /// <summary>
        /// Backing store for every artifact and authorization this controller reads or writes.
        /// Authenticate also uses it to check API keys, so a single injected instance serves both
        /// data access and key verification.
        /// </summary>
        private readonly IStorage storage;
        /// <summary>
        /// Receives the informational line each action writes on entry and the errors each action's
        /// catch block records, including failed key checks reported by Authenticate.
        /// </summary>
        private readonly ILogger<AppManagementController> logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="storage"></param>
        /// <param name="logger"></param>
        public PublicArtifactsController(IStorage storage, ILogger<AppManagementController> logger)
        {
            // Both dependencies come from dependency injection. The controller keeps no other
            // state, so each action depends only on these two objects and the current request.
            this.storage = storage;
            this.logger = logger;
        }

        /// <summary>
        /// Returns true only when the Authorization header holds a Bearer key that storage accepts
        /// for appId. Callers turn false into 401, so a missing header, a wrong scheme, a rejected
        /// key and a storage failure all look the same to the client; only the log tells them
        /// apart.
        /// </summary>
        private async Task<bool> Authenticate(string appId)
        {
            string? authHeaderValue = Request.Headers.Authorization;
            // The prefix test is case-sensitive and requires the trailing space, so "bearer abc"
            // or a bare "Bearer" returns false without any call to storage.
            if (string.IsNullOrEmpty(authHeaderValue) || !authHeaderValue.StartsWith("Bearer "))
                return false;
            
            // Removes the seven-character prefix and trims the remainder: "Bearer   k1 " yields
            // "k1". A header of "Bearer " followed only by spaces yields an empty key, which is
            // still passed to storage for the decision.
            string apiKey = authHeaderValue.Substring("Bearer ".Length).Trim();
            try
            {
                // The key is checked against the appId from the route, which is the same value
                // each action later passes to its storage calls.
                bool isValid = await storage.VerifyPublicApiKey(appId, apiKey);
                if (!isValid)
                    logger.LogWarning("Public API authentication failed for {AppId}", appId);
                return isValid;
            }
            catch (Exception e)
            {
                // Storage exceptions are caught here and reported as failed authentication, so the
                // calling action answers 401 rather than the 400 its own catch block would give.
                logger.LogError(e, "Public API authentication failed: {Error}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Create a new connection
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="connectionName">Name of the connection to be created</param>
        /// <param name="connection">The connection</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost("artifacts/connections/{connectionName}")]
        public async Task<ActionResult> CreateConnection(string appId, string connectionName, [FromBody] Specification.Connection connection)
        {
            logger.LogInformation("[{Operation}] public API creating connection [{ConnectionName}] in app {AppId}", 
                nameof(CreateArtifact), connection.ConnectionName, appId);
            
            // These checks run before Authenticate, so a caller sending bad input gets the
            // specific 400 message even without a valid key.
            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (connection == null)
                return BadRequest("connection is not supplied");

            // ProviderName must be a provider that ProviderConfig recognises. GetConnection later
            // reports the stored Type back under the same ProviderName property.
            if (!ProviderConfig.IsValidProvider(connection.ProviderName))
                return BadRequest("ProviderName is not valid");

            // The connection string must be non-empty and at most 1024 characters. A string of
            // exactly 1024 characters passes and one of 1025 is rejected.
            if (string.IsNullOrEmpty(connection.ConnectionString) || connection.ConnectionString.Length > 1024)
                return BadRequest("ConnectionString is not valid");

            // This is a case-insensitive substring search over the whole string, so
            // "Server=db;PASSWORD=x" is rejected. The error message points the secret to the
            // separate Password field.
            if (connection.ConnectionString.Contains("password", StringComparison.OrdinalIgnoreCase))
                return BadRequest("ConnectionString should not contain password");

            // UserName is required and capped at 128 characters. Password is different: it may be
            // null and is length-checked only when present.
            if (string.IsNullOrEmpty(connection.UserName) || connection.UserName.Length > 128)
                return BadRequest("UserName is not valid");

            if (connection.Password != null && connection.Password.Length > 128)
                return BadRequest("Password is not valid");

            // The path name takes precedence. A name in the body is accepted only when it is empty
            // or matches the path name exactly, with case counting, and the next line overwrites
            // it with the path value either way.
            if (!string.IsNullOrEmpty(connection.ConnectionName) && connection.ConnectionName != connectionName)
                return BadRequest("If connection name is specified in the body it must match the one supplied in the path.");

            connection.ConnectionName = connectionName;
            // Checked after the overwrite so it tests the value that will actually be stored.
            if (string.IsNullOrEmpty(connection.ConnectionName))
                return BadRequest("ConnectionName is not specified.");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // Creation goes through StorageUtils rather than straight to storage. Any
                // exception it throws is logged and returned as a 400 carrying an ErrorResult.
                await StorageUtils.CreateConnection(storage, appId, connection);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed in app {AppId}", nameof(CreateConnection), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Get all connections
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/connections")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<ConnectionData>))]
        public async Task<ActionResult> GetConnections([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] public API fetched connections in app {AppId}", nameof(GetConnections), appId);

            // No input validation comes first here, so an empty appId goes straight to
            // Authenticate and then to storage.
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var connectionList = await storage.GetConnections(appId);
                // Reduces each stored connection to its name and type, so connection strings and
                // credentials are not part of the listing. The anonymous objects serialize with
                // just those two properties.
                var connections = connectionList.Select(c =>
                {
                    return new { c.Name, c.Type };
                });

                return Ok(connections);
            }
            catch (ItemNotFoundException)
            {
                // A missing collection is treated as an empty workspace: the client gets 200 with
                // an empty array instead of an error.
                return Ok(Array.Empty<ConnectionData>());
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to fetch connections in app {AppId}", nameof(GetConnections), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Gets the connection definition
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="connectionName">Connection name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/connections/{connectionName}")]
        [ProducesResponseType(200, Type = typeof(Specification.Connection))]
        public async Task<ActionResult> GetConnection([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] public API fetched connection [{ConnectionName}] in app {AppId}", nameof(GetConnection), connectionName, appId);
            
            // GetConnection does no input check of its own before authenticating, unlike
            // DeleteConnection.
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // A null result and an ItemNotFoundException take different paths. Null gives 404,
                // while the exception falls to the general catch below and gives 400.
                var connection = await storage.GetConnection(appId, connectionName);
                if (connection == null)
                    return NotFound(new ErrorResult("Connection not found."));

                // Echoes the stored connection string and user name but replaces the password with
                // the fixed text "<redacted>", so the secret is never returned. The response has
                // the same shape that CreateConnection accepts.
                var definition = new Specification.Connection()
                {
                    ConnectionName = connection.Name,
                    ProviderName = connection.Type,
                    ConnectionString = connection.ConnectionString,
                    UserName = connection.UserName,
                    Password = "<redacted>",
                };
                return Ok(definition);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed for [{ConnectionName}] in app {AppId}", nameof(GetConnection), connectionName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Delete a connection
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="connectionName">Name of the connection to delete</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpDelete("artifacts/connections/{connectionName}")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DeleteConnection([FromRoute] string appId, string connectionName)
        {
            logger.LogInformation("[{Operation}] public API deleting connection [{ConnectionName}] in app {AppId}", 
                nameof(DeleteConnection), connectionName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            // An empty name is rejected here, before authentication, so no storage lookup runs
            // with an empty key.
            if (string.IsNullOrEmpty(connectionName))
                return BadRequest("connectionName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // The existence check comes first, so a missing connection yields 404 before the
                // query scan runs.
                var connection = await storage.GetConnection(appId, connectionName);
                if (connection == null)
                    return NotFound(new ErrorResult("Connection not found."));

                // All queries in the workspace are loaded and filtered in memory. The name
                // comparison is ordinal and case-sensitive, so a query pointing at "Sales" does
                // not block deleting "sales".
                var allQueries = await storage.GetQueries(appId);
                var dependentQueries = allQueries.Where(q => q.ConnectionName == connectionName).ToList();

                if (dependentQueries.Any())
                {
                    // For example, if queries q1 and q2 use the connection, the 400 message ends
                    // with "q1, q2" and nothing is deleted.
                    var queryNames = string.Join(", ", dependentQueries.Select(q => q.QueryName));
                    return BadRequest(new ErrorResult($"Cannot delete connection. It is used by the following queries: {queryNames}"));
                }

                // Reached only when no query references the connection.
                await storage.DeleteConnection(appId, connectionName);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to delete connection [{ConnectionName}] in app {AppId}", 
                    nameof(DeleteConnection), connectionName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Get all queries
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/queries")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<Specification.Query>))]
        public async Task<ActionResult> GetQueries([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] public API fetched queries in app {AppId}", nameof(GetQueries), appId);

            // Like the other list actions, this one authenticates before any validation and relies
            // on Authenticate and storage to handle the route value.
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var queryList = await storage.GetQueries(appId);
                // Returns only each query's name and connection name. The full definition is
                // fetched one query at a time through GetQuery.
                var queries = queryList.Select(q =>
                {
                    return new { q.QueryName, q.ConnectionName };
                });

                return Ok(queries);
            }
            catch (ItemNotFoundException)
            {
                // As with connections, a missing collection becomes 200 with an empty array.
                return Ok(Array.Empty<Specification.Query>());
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to fetch queries in app {AppId}", nameof(GetQueries), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Gets the query definition
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="queryName">Query name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/queries/{queryName}")]
        [ProducesResponseType(200, Type = typeof(Artifact))]
        public async Task<ActionResult> GetQuery([FromRoute] string appId, string queryName)
        {
            logger.LogInformation("[{Operation}] public API fetched query [{QueryName}] in app {AppId}", nameof(GetQuery), queryName, appId);
            
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var query = await storage.GetQuery(appId, queryName);
                // Null gives 404. An ItemNotFoundException is not caught separately here and would
                // surface as 400.
                if (query == null)
                    return NotFound(new ErrorResult("Query not found."));

                // Serializes the stored query into a string with the shared specification settings
                // and wraps it in an Artifact tagged as a query. CreateArtifact deserializes
                // incoming specifications with those same settings.
                string specification = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings);
                var artifact = new Artifact(query.QueryName, ArtifactType.Query, specification);
                return Ok(artifact);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed for [{QueryName}] in app {AppId}", nameof(GetQuery), queryName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Update query's connection
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="queryName">Name of the query to update</param>
        /// <param name="connectionName">Connection name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPatch("artifacts/queries/{queryName}/connection")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> UpdateQueryConnection([FromRoute] string appId, string queryName, [FromBody] string connectionName)
        {
            logger.LogInformation("[{Operation}] public API updating connection for query [{QueryName}] in app {AppId}", 
                nameof(UpdateQueryConnection), queryName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(queryName))
                return BadRequest("queryName is not supplied");

            // The connection name is the whole request body, so clients send a JSON string literal
            // such as "Sales". An empty string is rejected here.
            if (string.IsNullOrEmpty(connectionName))
                return BadRequest("connectionName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // The query is looked up before the connection, so when both are missing the
                // client sees "Query not found.".
                var query = await storage.GetQuery(appId, queryName);
                if (query == null)
                    return NotFound(new ErrorResult("Query not found."));

                var connection = await storage.GetConnection(appId, connectionName);
                if (connection == null)
                    return NotFound(new ErrorResult("Connection not found."));

                // Only ConnectionName changes; the rest of the loaded query is written back as it
                // was read.
                query.ConnectionName = connectionName;
                await storage.UpdateQuery(appId, query);

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to update connection for query [{QueryName}] in app {AppId}", 
                    nameof(UpdateQueryConnection), queryName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Delete a query
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="queryName">Name of the query to delete</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpDelete("artifacts/queries/{queryName}")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DeleteQuery([FromRoute] string appId, string queryName)
        {
            logger.LogInformation("[{Operation}] public API deleting query [{QueryName}] in app {AppId}", 
                nameof(DeleteQuery), queryName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(queryName))
                return BadRequest("queryName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // A missing query gives 404 before any of the three dependency scans run.
                var query = await storage.GetQuery(appId, queryName);
                if (query == null)
                    return NotFound(new ErrorResult("Query not found."));

                // Forms, sheets and reports are each loaded in full and filtered by exact
                // QueryName. All three scans finish before the decision, so a refusal lists every
                // kind of dependent at once.
                var allForms = await storage.GetForms(appId);
                var dependentForms = allForms.Where(f => f.QueryName == queryName).ToList();

                var allSheets = await storage.GetSheets(appId);
                var dependentSheets = allSheets.Where(s => s.QueryName == queryName).ToList();

                var allReports = await storage.GetReports(appId);
                var dependentReports = allReports.Where(r => r.QueryName == queryName).ToList();

                if (dependentForms.Any() || dependentSheets.Any() || dependentReports.Any())
                {
                    // Builds one group per dependent kind. Groups are joined by "; " and the names
                    // inside a group by ", ". For example, form F1 and reports R1 and R2 give
                    // "Forms: F1; Reports: R1, R2".
                    var dependencies = new List<string>();
                    if (dependentForms.Any())
                        dependencies.Add($"Forms: {string.Join(", ", dependentForms.Select(f => f.FormName))}");
                    if (dependentSheets.Any())
                        dependencies.Add($"Sheets: {string.Join(", ", dependentSheets.Select(s => s.SheetName))}");
                    if (dependentReports.Any())
                        dependencies.Add($"Reports: {string.Join(", ", dependentReports.Select(r => r.ReportName))}");

                    return BadRequest(new ErrorResult($"Cannot delete query. It is used by the following artifacts: {string.Join("; ", dependencies)}"));
                }

                // Reached only when no form, sheet or report references the query.
                await storage.DeleteQuery(appId, queryName);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to delete query [{QueryName}] in app {AppId}", 
                    nameof(DeleteQuery), queryName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Get all forms
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/forms")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<Specification.Form>))]
        public async Task<ActionResult> GetForms([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] public API fetched forms in app {AppId}", nameof(GetForms), appId);

            // Authenticates before anything else; there is no appId check in this action.
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var formList = await storage.GetForms(appId);
                // Lists each form by name together with the query it draws from, leaving the rest
                // of the definition out.
                var forms = formList.Select(f =>
                {
                    return new { f.FormName, f.QueryName };
                });

                return Ok(forms);
            }
            catch (ItemNotFoundException)
            {
                // A missing collection yields 200 with an empty array.
                return Ok(Array.Empty<Specification.Form>());
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to fetch forms in app {AppId}", nameof(GetForms), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Gets the form definition
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="formName">Form name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/forms/{formName}")]
        [ProducesResponseType(200, Type = typeof(Artifact))]
        public async Task<ActionResult> GetForm([FromRoute] string appId, string formName)
        {
            logger.LogInformation("[{Operation}] public API fetched form [{FormName}] in app {AppId}", nameof(GetQuery), formName, appId);
            
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // Null gives 404. A form that is found is then serialized and wrapped exactly like
                // a query in GetQuery, tagged as ArtifactType.Form.
                var form = await storage.GetForm(appId, formName);
                if (form == null)
                    return NotFound(new ErrorResult("Form not found."));

                string specification = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings);
                var artifact = new Artifact(form.FormName, ArtifactType.Form, specification);
                return Ok(artifact);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed for [{FormName}] in app {AppId}", nameof(GetForm), formName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Update form query
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="formName">Name of the form to update</param>
        /// <param name="queryName">Query name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPatch("artifacts/forms/{formName}/query")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> UpdateFormQuery([FromRoute] string appId, string formName, [FromBody] string queryName)
        {
            logger.LogInformation("[{Operation}] public API updating query for form [{FormName}] in app {AppId}", 
                nameof(UpdateFormQuery), formName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(formName))
                return BadRequest("formName is not supplied");

            // The query name arrives as a raw JSON string body, the same way UpdateQueryConnection
            // receives its connection name.
            if (string.IsNullOrEmpty(queryName))
                return BadRequest("queryName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // Follows the same order as UpdateQueryConnection: form first, then query, with
                // each absence giving 404. Only QueryName changes before the write.
                var form = await storage.GetForm(appId, formName);
                if (form == null)
                    return NotFound(new ErrorResult("Form not found."));

                var query = await storage.GetQuery(appId, queryName);
                if (query == null)
                    return NotFound(new ErrorResult("Query not found."));

                form.QueryName = queryName;
                await storage.UpdateForm(appId, form);

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to update query for form [{FormName}] in app {AppId}", 
                    nameof(UpdateFormQuery), formName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Delete a form
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="formName">Name of the form to delete</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpDelete("artifacts/forms/{formName}")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DeleteForm([FromRoute] string appId, string formName)
        {
            logger.LogInformation("[{Operation}] public API deleting form [{FormName}] in app {AppId}", 
                nameof(DeleteForm), formName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(formName))
                return BadRequest("formName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // The existence check gives 404 for a missing form. No scan for dependents runs
                // before removal, unlike query and connection deletion.
                var form = await storage.GetForm(appId, formName);
                if (form == null)
                    return NotFound(new ErrorResult("Form not found."));

                await storage.DeleteForm(appId, formName);

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to delete form [{FormName}] in app {AppId}", 
                    nameof(DeleteForm), formName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Get all sheets
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/sheets")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<Specification.Sheet>))]
        public async Task<ActionResult> GetSheets([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] public API fetched sheets in app {AppId}", nameof(GetSheets), appId);

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var sheetList = await storage.GetSheets(appId);
                // Lists each sheet by name together with its query name only.
                var sheets = sheetList.Select(s =>
                {
                    return new { s.SheetName, s.QueryName };
                });

                return Ok(sheets);
            }
            catch (ItemNotFoundException)
            {
                // A missing collection yields 200 with an empty array.
                return Ok(Array.Empty<Specification.Sheet>());
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to fetch sheets in app {AppId}", nameof(GetSheets), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Gets the sheet definition
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="sheetName">Sheet name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/sheets/{sheetName}")]
        [ProducesResponseType(200, Type = typeof(Artifact))]
        public async Task<ActionResult> GetSheet([FromRoute] string appId, string sheetName)
        {
            logger.LogInformation("[{Operation}] public API fetched sheet [{SheetName}] in app {AppId}", nameof(GetSheet), sheetName, appId);
            
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // Every sheet storage call in this controller passes null as its last argument;
                // reads, creates, updates and deletes all do the same.
                var sheet = await storage.GetSheet(appId, sheetName, null);
                if (sheet == null)
                    return NotFound(new ErrorResult("Sheet not found."));

                // The sheet is serialized with the shared settings and wrapped as an Artifact of
                // type Sheet, mirroring GetQuery and GetForm.
                string specification = JsonConvert.SerializeObject(sheet, SpecificationSerializer.serializerSettings);
                var artifact = new Artifact(sheet.SheetName, ArtifactType.Sheet, specification);
                return Ok(artifact);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed for [{SheetName}] in app {AppId}", nameof(GetSheet), sheetName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Update sheet query
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="sheetName">Name of the sheet to update</param>
        /// <param name="queryName">Query name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPatch("artifacts/sheets/{sheetName}/query")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> UpdateSheetQuery([FromRoute] string appId, string sheetName, [FromBody] string queryName)
        {
            logger.LogInformation("[{Operation}] public API updating query for sheet [{SheetName}] in app {AppId}", 
                nameof(UpdateSheetQuery), sheetName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(sheetName))
                return BadRequest("sheetName is not supplied");

            if (string.IsNullOrEmpty(queryName))
                return BadRequest("queryName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // The sheet is checked before the query, so a missing sheet reports 404 even when
                // the query is also absent.
                var sheet = await storage.GetSheet(appId, sheetName, null);
                if (sheet == null)
                    return NotFound(new ErrorResult("Sheet not found."));

                var query = await storage.GetQuery(appId, queryName);
                if (query == null)
                    return NotFound(new ErrorResult("Query not found."));

                // Only QueryName changes, and the write passes the same null final argument that
                // the read used.
                sheet.QueryName = queryName;
                await storage.UpdateSheet(appId, sheet, null);

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to update query for sheet [{SheetName}] in app {AppId}", 
                    nameof(UpdateSheetQuery), sheetName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Delete a sheet
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="sheetName">Name of the sheet to delete</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpDelete("artifacts/sheets/{sheetName}")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DeleteSheet([FromRoute] string appId, string sheetName)
        {
            logger.LogInformation("[{Operation}] public API deleting sheet [{SheetName}] in app {AppId}", 
                nameof(DeleteSheet), sheetName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(sheetName))
                return BadRequest("sheetName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // A missing sheet yields 404. Otherwise the sheet is removed without any
                // dependency check.
                var sheet = await storage.GetSheet(appId, sheetName, null);
                if (sheet == null)
                    return NotFound(new ErrorResult("Sheet not found."));

                await storage.DeleteSheet(appId, sheetName, null);
                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to delete sheet [{SheetName}] in app {AppId}", 
                    nameof(DeleteSheet), sheetName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Get all reports
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/reports")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<Specification.Report>))]
        public async Task<ActionResult> GetReports([FromRoute] string appId)
        {
            logger.LogInformation("[{Operation}] public API fetched reports in app {AppId}", nameof(GetReports), appId);

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var reportList = await storage.GetReports(appId);
                // Lists each report by name together with its query name only.
                var reports = reportList.Select(r =>
                {
                    return new { r.ReportName, r.QueryName };
                });

                return Ok(reports);
            }
            catch (ItemNotFoundException)
            {
                // A missing collection yields 200 with an empty array.
                return Ok(Array.Empty<Specification.Report>());
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to fetch reports in app {AppId}", nameof(GetReports), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Gets the report definition
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="reportName">Report name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("artifacts/reports/{reportName}")]
        [ProducesResponseType(200, Type = typeof(Artifact))]
        public async Task<ActionResult> GetReport([FromRoute] string appId, string reportName)
        {
            logger.LogInformation("[{Operation}] public API fetched report [{ReportName}] in app {AppId}", nameof(GetReport), reportName, appId);
            
            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var report = await storage.GetReport(appId, reportName);
                if (report == null)
                    return NotFound(new ErrorResult("Report not found."));

                // Reports are serialized and wrapped like the other artifact types, tagged as
                // ArtifactType.Report.
                string specification = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings);
                var artifact = new Artifact(report.ReportName, ArtifactType.Report, specification);
                return Ok(artifact);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed for [{ReportName}] in app {AppId}", nameof(GetReport), reportName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Update report query
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="reportName">Name of the report to update</param>
        /// <param name="queryName">Query name</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPatch("artifacts/reports/{reportName}/query")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> UpdateReportQuery([FromRoute] string appId, string reportName, [FromBody] string queryName)
        {
            logger.LogInformation("[{Operation}] public API updating query for report [{ReportName}] in app {AppId}", 
                nameof(UpdateReportQuery), reportName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(reportName))
                return BadRequest("reportName is not supplied");

            if (string.IsNullOrEmpty(queryName))
                return BadRequest("queryName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // Same order as the other query reassignments: report first, then query, each
                // absence a 404, and only QueryName is written back.
                var report = await storage.GetReport(appId, reportName);
                if (report == null)
                    return NotFound(new ErrorResult("Report not found."));

                var query = await storage.GetQuery(appId, queryName);
                if (query == null)
                    return NotFound(new ErrorResult("Query not found."));

                report.QueryName = queryName;
                await storage.UpdateReport(appId, report);

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to update query for report [{ReportName}] in app {AppId}", 
                    nameof(UpdateReportQuery), reportName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Delete a report
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="reportName">Name of the report to delete</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpDelete("artifacts/reports/{reportName}")]
        [ProducesResponseType(200)]
        public async Task<ActionResult> DeleteReport([FromRoute] string appId, string reportName)
        {
            logger.LogInformation("[{Operation}] public API deleting report [{ReportName}] in app {AppId}", 
                nameof(DeleteReport), reportName, appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (string.IsNullOrEmpty(reportName))
                return BadRequest("reportName is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var report = await storage.GetReport(appId, reportName);
                // A missing report yields 404. Otherwise deletion follows without any dependency
                // scan.
                if (report == null)
                    return NotFound(new ErrorResult("Report not found."));

                await storage.DeleteReport(appId, reportName);

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed to delete report [{ReportName}] in app {AppId}", 
                    nameof(DeleteReport), reportName, appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Creates a new artifact
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="artifact">The artifact to be created</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost("artifacts")]
        public async Task<ActionResult> CreateArtifact(string appId, [FromBody] Artifact artifact)
        {
            logger.LogInformation("[{Operation}] public API creating {ArtifactType} [{ArtifactName}] in app {AppId}", 
                nameof(CreateArtifact), artifact.ArtifactType, artifact.Name, appId);

            // Validation runs before authentication. An unknown artifact type is not detected
            // here; that happens inside the switch after authentication.
            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (artifact == null)
                return BadRequest("artifact is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var artifactName = artifact.Name;
                // Obtains the specification text through the artifact's own accessor; this is the
                // string each case below deserializes.
                var plainTextSpecification = artifact.GetPlainTextSpecification();

                // Deserialize and insert the specification of appropriate type
                switch (artifact.ArtifactType)
                {
                    // Each case deserializes into its own type with the shared settings,
                    // overwrites the embedded name with artifact.Name, and creates the item. A
                    // specification carrying a different name is therefore stored under the
                    // envelope's name.
                    case ArtifactType.Report:
                        // If the text is the JSON literal null, DeserializeObject returns null and
                        // the next line throws; the catch turns that into a 400.
                        var report = JsonConvert.DeserializeObject<Specification.Report>(plainTextSpecification, SpecificationSerializer.serializerSettings);
                        report.ReportName = artifactName;
                        await storage.CreateReport(appId, report);
                        break;

                    case ArtifactType.Form:
                        var form = JsonConvert.DeserializeObject<Specification.Form>(plainTextSpecification, SpecificationSerializer.serializerSettings);
                        form.FormName = artifactName;
                        await storage.CreateForm(appId, form);
                        break;

                    case ArtifactType.Sheet:
                        var sheet = JsonConvert.DeserializeObject<Specification.Sheet>(plainTextSpecification, SpecificationSerializer.serializerSettings);
                        sheet.SheetName = artifactName;
                        // Sheet creation passes the same null final argument used by every other
                        // sheet call.
                        await storage.CreateSheet(appId, sheet, null);
                        break;

                    case ArtifactType.Query:
                        var query = JsonConvert.DeserializeObject<Specification.Query>(plainTextSpecification, SpecificationSerializer.serializerSettings);
                        query.QueryName = artifactName;
                        await storage.CreateQuery(appId, query);
                        break;

                    // Any other type value gets a 400 without touching storage.
                    default:
                        return BadRequest(new ErrorResult("Invalid artifact type."));
                }

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed in app {AppId}", nameof(CreateArtifact), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Get users.
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet("users")]
        [ProducesResponseType(200, Type = typeof(List<AppUser>))]
        public async Task<ActionResult> GetUsers(string appId)
        {
            logger.LogInformation("[{Operation}] public API getting users in app {AppId}", nameof(GetUsers), appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // The list starts empty, so a null result from storage still produces 200 with an
                // empty array.
                var users = new List<AppUser>();
                var allAuths = await storage.GetAuthorizedUsers(appId);
                if (allAuths != null)
                {
                    foreach (var auth in allAuths)
                    {
                        // Each authorization maps to an AppUser carrying its EmailOrDomain and
                        // UserRoles unchanged, so domain entries also appear in the Email field.
                        users.Add(new AppUser(){ Email = auth.EmailOrDomain, Role = auth.UserRoles });
                    }
                }

                return Ok(users);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed in app {AppId}", nameof(GetUsers), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Add new users.
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="users">Users to be added, with roles to be assigned <see cref="UserRoles"/></param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost("users")]
        public async Task<ActionResult> AddUsers(string appId, [FromBody] List<AppUser> users)
        {
            logger.LogInformation("[{Operation}] public API adding users in app {AppId}", nameof(AddUsers), appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (users == null || users.Count == 0)
                return BadRequest("users not supplied");

            // The whole list is checked before authentication and before any write, so one bad
            // entry rejects the batch with nothing created. The message names the first offending
            // value.
            foreach (var user in users)
            {
                if (!Validations.IsValidEmail(user.Email))
                    return BadRequest($"Invalid email address \"{user.Email}\"");

                if (!Roles.IsValidRole(user.Role))
                    return BadRequest($"Invalid role \"{user.Role}\"");

                // After IsValidRole passes, an exact, case-sensitive "Owner" is refused, so this
                // API cannot grant the owner role.
                if (user.Role == "Owner")
                    return BadRequest($"The Owner role cannot be granted using the API");
            }

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                // make a copy of existing authorization
                var anyUser = (await storage.GetAuthorizedUsers(appId)).FirstOrDefault();
                // With no existing authorization there is nothing to copy app properties from, so
                // the request is refused before any write.
                if (anyUser == null)
                    return BadRequest("Invalid workspace or workspace has no existing users");

                // The first listed user's full authorization is reloaded and used only as a
                // template. Its app properties are copied onto each new entry before the email and
                // role are set.
                var protoUser = await storage.GetAuthorization(appId, anyUser.EmailOrDomain);

                // add new authorizations
                foreach (var user in users)
                {
                    // Entries are written one at a time in list order. The email is stored exactly
                    // as the client supplied it, with no case normalisation.
                    var auth = new AuthorizationEntity();
                    auth.CopyAppPropertiesFrom(protoUser);
                    auth.EmailOrDomain = user.Email;
                    auth.UserRoles = user.Role;
                    await storage.CreateAuthorization(auth);
                }

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed in app {AppId}", nameof(AddUsers), appId);
                return BadRequest(new ErrorResult(e));
            }
        }

        /// <summary>
        /// Delete existing users.
        /// </summary>
        /// <param name="appId">Workspace ID</param>
        /// <param name="userEmails">Users to be removed</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpDelete("users")]
        public async Task<ActionResult> RemoveUsers(string appId, [FromBody] List<string> userEmails)
        {
            logger.LogInformation("[{Operation}] public API removing users in app {AppId}", nameof(RemoveUsers), appId);

            if (string.IsNullOrEmpty(appId))
                return BadRequest("appId is not supplied");

            if (userEmails == null || userEmails.Count == 0)
                return BadRequest("userEmails not supplied");

            if (!await Authenticate(appId))
                return Unauthorized();

            try
            {
                var userDict = new Dictionary<string, AuthorizationEntity>();
                var allAuths = await storage.GetAuthorizedUsers(appId);
                foreach (var auth in allAuths)
                {
                    userDict.Add(auth.EmailOrDomain.ToLowerInvariant(), auth);
                }

                foreach (var email in userEmails)
                {
                    // An email with no stored authorization is skipped without error, so asking to
                    // remove an absent user still returns 200.
                    var auth = userDict.GetValueOrDefault(email.ToLowerInvariant());
                    if (auth != null)
                    {
                        // The role test is a substring match on the UserRoles text, so any role
                        // value containing "Owner" blocks removal. The request then ends with 400,
                        // and the remaining emails in the list are not processed.
                        if (auth.UserRoles.Contains("Owner"))
                            return BadRequest($"{auth.EmailOrDomain} has owner role and cannot be removed using the API");

                        await storage.DeleteAuthorization(appId, email);
                    }
                }

                return Ok();
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{Operation}] public API failed in app {AppId}", nameof(RemoveUsers), appId);
                return BadRequest(new ErrorResult(e));
            }
        }
    }
}
