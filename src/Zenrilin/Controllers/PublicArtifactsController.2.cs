/*
 * Exposes per-app HTTP endpoints that list, read, create, relink and delete connections, queries,
 * forms, sheets and reports, all read from and written to the injected IStorage. Each action logs
 * the call, validates its inputs where it has checks, then calls Authenticate, which takes a
 * Bearer key from the Authorization header and has storage verify it for the appId; a failure
 * returns 401. Storage work runs inside a try block: null lookups become 404, and any exception is
 * logged and returned as 400 with an ErrorResult. Artifacts link by name from connection to query
 * to form, sheet or report, so deleting a connection or query is refused while anything still
 * names it, and relink endpoints require the new target to exist. Single-item reads return an
 * Artifact holding JSON made with SpecificationSerializer settings, and CreateArtifact parses that
 * same format back.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Zenrilin.Attributes;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Zenrilin.Specification;
using Zenrilin.Storage;

namespace Zenrilin.Controllers;

/// <summary>
/// Public API for platform artifacts (connections, queries, forms, sheets, reports).
/// Authenticates via a Bearer token in the Authorization header, validated against the app's public API key.
/// </summary>
[ClientLibHidden]
[Route("public/api/apps/{appId}/artifacts")]
[ApiController]
public class PublicArtifactsController : ControllerBase
{
    /// <summary>
    /// Every artifact read and write, and the API key check, goes through this one storage
    /// instance.
    /// </summary>
    private readonly IStorage storage;
    /// <summary>
    /// Typed with AppManagementController's category, so entries from this controller appear under
    /// that logger name.
    /// </summary>
    private readonly ILogger<AppManagementController> logger;

    /// <summary>
    /// Both dependencies are injected per controller instance; neither is checked for null here.
    /// </summary>
    public PublicArtifactsController(IStorage storage, ILogger<AppManagementController> logger)
    {
        this.storage = storage;
        this.logger = logger;
    }

    /// <summary>
    /// Returns true only when the header starts with exactly "Bearer " (case-sensitive, so "bearer
    /// x" fails) and storage accepts the remaining key for this appId. Exceptions thrown by
    /// verification are logged and turned into false, so callers answer 401 rather than 400 when
    /// the key store itself fails.
    /// </summary>
    private async Task<bool> Authenticate(string appId)
    {
        // An absent header converts to an empty string, which the next check rejects.
        var header = Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ")) return false;
        // The range slice drops the seven-character prefix and Trim strips padding, e.g. "Bearer
        // k1 " yields "k1".
        var apiKey = header["Bearer ".Length..].Trim();
        try
        {
            var ok = await storage.VerifyPublicApiKey(appId, apiKey);
            // Only the appId is logged on a rejected key; the key itself never reaches the log.
            if (!ok) logger.LogWarning("Public API authentication failed for {AppId}", appId);
            return ok;
        }
        catch (Exception ex)
        {
            // Catching here keeps storage errors from escaping into the caller's own try block,
            // which would otherwise map them to 400.
            logger.LogError(ex, "Public API authentication failed: {Error}", ex.Message);
            return false;
        }
    }

    // ── Connections ───────────────────────────────────────────────────────────

    [HttpPost]
    [Route("connections/{connectionName}")]
    public async Task<ActionResult> CreateConnection(string appId, string connectionName, [FromBody] Zenrilin.Specification.Connection connection)
    {
        // Logging comes before every check, so the body may still be null; the null-conditional
        // keeps the log call from throwing, and the name logged is the body's, not the path's.
        logger.LogInformation("[{Operation}] public API creating connection [{ConnectionName}] in app {AppId}",
            nameof(CreateConnection), connection?.ConnectionName, appId);
        // All validation below runs before Authenticate, so malformed requests receive 400 even
        // without a valid key.
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (connection == null) return BadRequest("connection is not supplied");
        // ProviderName must be one that ProviderConfig recognises.
        if (!ProviderConfig.IsValidProvider(connection.ProviderName)) return BadRequest("ProviderName is not valid");
        // The connection string must hold 1 to 1024 characters.
        if (string.IsNullOrEmpty(connection.ConnectionString) || connection.ConnectionString.Length > 1024) return BadRequest("ConnectionString is not valid");
        // Any occurrence of "password" in any letter case is rejected, e.g. "Server=a;PASSWORD=b"
        // fails; the secret belongs in the separate Password property.
        if (connection.ConnectionString.Contains("password", StringComparison.OrdinalIgnoreCase)) return BadRequest("ConnectionString should not contain password");
        // UserName is required, 1 to 128 characters.
        if (string.IsNullOrEmpty(connection.UserName) || connection.UserName.Length > 128) return BadRequest("UserName is not valid");
        // Password is optional; null passes, otherwise at most 128 characters.
        if (connection.Password != null && connection.Password.Length > 128) return BadRequest("Password is not valid");
        // A name in the body is optional, but when present it must equal the path name exactly
        // (ordinal, case-sensitive).
        if (!string.IsNullOrEmpty(connection.ConnectionName) && connection.ConnectionName != connectionName)
            return BadRequest("If connection name is specified in the body it must match the one supplied in the path.");
        // The path value always wins, so the stored name is the one in the URL.
        connection.ConnectionName = connectionName;
        // Checked after the copy so the value validated is the path value that will be stored.
        if (string.IsNullOrEmpty(connection.ConnectionName)) return BadRequest("ConnectionName is not specified.");
        // Authentication is deferred until the request is known to be well formed.
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // Creation is delegated to StorageUtils; whatever it throws is returned as a 400
            // carrying the exception in an ErrorResult.
            await StorageUtils.CreateConnection(storage, appId, connection);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed in app {AppId}", nameof(CreateConnection), appId);
            // The response carries ErrorResult built from the exception, not just a plain message.
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Lists connections as name and provider type only, so connection strings and credentials are
    /// never sent. When storage throws ItemNotFoundException the answer is 200 with an empty array,
    /// not 404; other exceptions give 400.
    /// </summary>
    [HttpGet]
    [Route("connections")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<ConnectionData>))]
    public async Task<ActionResult> GetConnections([FromRoute] string appId)
    {
        logger.LogInformation("[{Operation}] public API fetched connections in app {AppId}",
            nameof(GetConnections), appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // Name maps to ConnectionName and Type to ProviderName; the anonymous objects
            // serialise with exactly those two property names.
            var items = (await storage.GetConnections(appId))
                .Select(c => new { ConnectionName = c.Name, ProviderName = c.Type });
            return Ok(items);
        }
        catch (ItemNotFoundException) { return Ok(Array.Empty<ConnectionData>()); }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to fetch connections in app {AppId}",
                nameof(GetConnections), appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Returns the full connection spec, but Password is always the literal "&lt;redacted&gt;"
    /// whatever is stored. This action has no ItemNotFoundException handler, so if storage throws
    /// rather than returning null the client gets 400 instead of 404.
    /// </summary>
    [HttpGet]
    [Route("connections/{connectionName}")]
    [ProducesResponseType(200, Type = typeof(Zenrilin.Specification.Connection))]
    public async Task<ActionResult> GetConnection([FromRoute] string appId, string connectionName)
    {
        logger.LogInformation("[{Operation}] public API fetched connection [{ConnectionName}] in app {AppId}",
            nameof(GetConnection), connectionName, appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var c = await storage.GetConnection(appId, connectionName);
            // A null lookup is the only path to 404 here.
            if (c == null) return NotFound(new ErrorResult("Connection not found."));
            // A new object is built rather than returning the stored one, so only these five
            // fields reach the client.
            var result = new Zenrilin.Specification.Connection
            {
                ConnectionName = c.Name,
                ProviderName = c.Type,
                ConnectionString = c.ConnectionString,
                UserName = c.UserName,
                Password = "<redacted>"
            };
            return Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed for [{ConnectionName}] in app {AppId}",
                nameof(GetConnection), connectionName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Deletes only after two checks pass, in order: the connection exists (else 404) and no query
    /// refers to it (else 400).
    /// </summary>
    [HttpDelete]
    [Route("connections/{connectionName}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> DeleteConnection([FromRoute] string appId, string connectionName)
    {
        logger.LogInformation("[{Operation}] public API deleting connection [{ConnectionName}] in app {AppId}",
            nameof(DeleteConnection), connectionName, appId);
        // Empty path values are rejected before authenticating.
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(connectionName)) return BadRequest("connectionName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // The existence check comes first so a missing connection gives 404 even if queries
            // still name it.
            var conn = await storage.GetConnection(appId, connectionName);
            if (conn == null) return NotFound(new ErrorResult("Connection not found."));
            // Block deletion if any query depends on this connection
            var dependents = (await storage.GetQueries(appId)).Where(q => q.ConnectionName == connectionName).ToList();
            // Matching is exact string equality on ConnectionName. Example: queries q1 and q2 both
            // using "main" yield "Cannot delete connection. It is used by the following queries:
            // q1, q2".
            if (dependents.Any())
            {
                var names = string.Join(", ", dependents.Select(q => q.QueryName));
                return BadRequest(new ErrorResult($"Cannot delete connection. It is used by the following queries: {names}"));
            }
            // Reached only when no query in the app names this connection.
            await storage.DeleteConnection(appId, connectionName);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to delete connection [{ConnectionName}] in app {AppId}",
                nameof(DeleteConnection), connectionName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    // ── Queries ───────────────────────────────────────────────────────────────

    [HttpGet]
    [Route("queries")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<Query>))]
    public async Task<ActionResult> GetQueries([FromRoute] string appId)
    {
        // Same pattern as the connection list: name summaries only, empty array on
        // ItemNotFoundException.
        logger.LogInformation("[{Operation}] public API fetched queries in app {AppId}",
            nameof(GetQueries), appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // Each entry carries the query's name and the name of the connection it uses, not the
            // query body.
            var items = (await storage.GetQueries(appId))
                .Select(q => new { QueryName = q.QueryName, ConnectionName = q.ConnectionName });
            return Ok(items);
        }
        catch (ItemNotFoundException) { return Ok(Array.Empty<Query>()); }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to fetch queries in app {AppId}",
                nameof(GetQueries), appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Returns the whole query wrapped in an Artifact of type Query whose content is JSON text, the
    /// format CreateArtifact accepts back.
    /// </summary>
    [HttpGet]
    [Route("queries/{queryName}")]
    [ProducesResponseType(200, Type = typeof(Artifact))]
    public async Task<ActionResult> GetQuery([FromRoute] string appId, string queryName)
    {
        logger.LogInformation("[{Operation}] public API fetched query [{QueryName}] in app {AppId}",
            nameof(GetQuery), queryName, appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var query = await storage.GetQuery(appId, queryName);
            if (query == null) return NotFound(new ErrorResult("Query not found."));
            // The shared serializer settings keep this output readable by the DeserializeObject
            // calls in CreateArtifact.
            string content = JsonConvert.SerializeObject(query, SpecificationSerializer.serializerSettings);
            // The artifact's name comes from the stored query, not from the path parameter.
            return Ok(new Artifact(query.QueryName, ArtifactType.Query, content));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed for [{QueryName}] in app {AppId}",
                nameof(GetQuery), queryName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Repoints one query at another connection; the body is bound as a single string value holding
    /// the new connection name.
    /// </summary>
    [HttpPatch]
    [Route("queries/{queryName}/connection")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> UpdateQueryConnection([FromRoute] string appId, string queryName, [FromBody] string connectionName)
    {
        logger.LogInformation("[{Operation}] public API updating connection for query [{QueryName}] in app {AppId}",
            nameof(UpdateQueryConnection), queryName, appId);
        // All three values must be non-empty before authentication is attempted.
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(queryName)) return BadRequest("queryName is not supplied");
        if (string.IsNullOrEmpty(connectionName)) return BadRequest("connectionName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // The query is looked up first, so when both are missing the response says the query
            // was not found.
            var query = await storage.GetQuery(appId, queryName);
            if (query == null) return NotFound(new ErrorResult("Query not found."));
            // The target connection must already exist; this keeps every query pointing at a real
            // connection.
            var connection = await storage.GetConnection(appId, connectionName);
            if (connection == null) return NotFound(new ErrorResult("Connection not found."));
            // Only ConnectionName changes; the rest of the query is written back exactly as it was
            // read.
            query.ConnectionName = connectionName;
            await storage.UpdateQuery(appId, query);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to update connection for query [{QueryName}] in app {AppId}",
                nameof(UpdateQueryConnection), queryName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Deletes a query only after confirming it exists and that no form, sheet or report names it;
    /// otherwise 404 or 400 respectively.
    /// </summary>
    [HttpDelete]
    [Route("queries/{queryName}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> DeleteQuery([FromRoute] string appId, string queryName)
    {
        logger.LogInformation("[{Operation}] public API deleting query [{QueryName}] in app {AppId}",
            nameof(DeleteQuery), queryName, appId);
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(queryName)) return BadRequest("queryName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // The existence check runs before the dependency scan, so a missing query never
            // triggers the three list reads.
            var query = await storage.GetQuery(appId, queryName);
            if (query == null) return NotFound(new ErrorResult("Query not found."));
            // Block deletion if any form, sheet, or report depends on this query
            var dependentForms = (await storage.GetForms(appId)).Where(f => f.QueryName == queryName).ToList();
            var dependentSheets = (await storage.GetSheets(appId)).Where(s => s.QueryName == queryName).ToList();
            var dependentReports = (await storage.GetReports(appId)).Where(r => r.QueryName == queryName).ToList();
            // All three lists are fetched before deciding, so the error can name every dependent
            // at once.
            if (dependentForms.Any() || dependentSheets.Any() || dependentReports.Any())
            {
                // Only non-empty groups are added, keeping empty categories out of the message.
                var parts = new List<string>();
                // Example: forms F1 and F2 plus report R1 give "Cannot delete query. It is used by
                // the following artifacts: Forms: F1, F2; Reports: R1".
                if (dependentForms.Any()) parts.Add($"Forms: {string.Join(", ", dependentForms.Select(f => f.FormName))}");
                if (dependentSheets.Any()) parts.Add($"Sheets: {string.Join(", ", dependentSheets.Select(s => s.SheetName))}");
                if (dependentReports.Any()) parts.Add($"Reports: {string.Join(", ", dependentReports.Select(r => r.ReportName))}");
                // Groups are separated by "; " and names within a group by ", ".
                return BadRequest(new ErrorResult($"Cannot delete query. It is used by the following artifacts: {string.Join("; ", parts)}"));
            }
            // Reached only when nothing in forms, sheets or reports names this query.
            await storage.DeleteQuery(appId, queryName);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to delete query [{QueryName}] in app {AppId}",
                nameof(DeleteQuery), queryName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    // ── Forms ─────────────────────────────────────────────────────────────────

    [HttpGet]
    [Route("forms")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<Form>))]
    public async Task<ActionResult> GetForms([FromRoute] string appId)
    {
        // Lists forms as name plus query name; ItemNotFoundException yields an empty 200 list.
        logger.LogInformation("[{Operation}] public API fetched forms in app {AppId}",
            nameof(GetForms), appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var items = (await storage.GetForms(appId))
                .Select(f => new { FormName = f.FormName, QueryName = f.QueryName });
            return Ok(items);
        }
        catch (ItemNotFoundException) { return Ok(Array.Empty<Form>()); }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to fetch forms in app {AppId}",
                nameof(GetForms), appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Returns the form serialised into an Artifact of type Form, using the same settings
    /// CreateArtifact parses with.
    /// </summary>
    [HttpGet]
    [Route("forms/{formName}")]
    [ProducesResponseType(200, Type = typeof(Artifact))]
    public async Task<ActionResult> GetForm([FromRoute] string appId, string formName)
    {
        logger.LogInformation("[{Operation}] public API fetched form [{FormName}] in app {AppId}",
            nameof(GetForm), formName, appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var form = await storage.GetForm(appId, formName);
            if (form == null) return NotFound(new ErrorResult("Form not found."));
            // The serializer settings are shared so a fetched form can be posted back unchanged
            // through CreateArtifact.
            string content = JsonConvert.SerializeObject(form, SpecificationSerializer.serializerSettings);
            return Ok(new Artifact(form.FormName, ArtifactType.Form, content));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed for [{FormName}] in app {AppId}",
                nameof(GetForm), formName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Relinks a form to another query; the body is bound as a single string holding the query
    /// name.
    /// </summary>
    [HttpPatch]
    [Route("forms/{formName}/query")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> UpdateFormQuery([FromRoute] string appId, string formName, [FromBody] string queryName)
    {
        logger.LogInformation("[{Operation}] public API updating query for form [{FormName}] in app {AppId}",
            nameof(UpdateFormQuery), formName, appId);
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(formName)) return BadRequest("formName is not supplied");
        if (string.IsNullOrEmpty(queryName)) return BadRequest("queryName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // The form is checked before the query, so a missing form is the error reported first.
            var form = await storage.GetForm(appId, formName);
            if (form == null) return NotFound(new ErrorResult("Form not found."));
            // The new query must exist, so a form cannot be pointed at a name with no query behind
            // it.
            var query = await storage.GetQuery(appId, queryName);
            if (query == null) return NotFound(new ErrorResult("Query not found."));
            // Only QueryName changes before the form is written back.
            form.QueryName = queryName;
            await storage.UpdateForm(appId, form);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to update query for form [{FormName}] in app {AppId}",
                nameof(UpdateFormQuery), formName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Forms have no dependency check: nothing in this controller refers to a form by name.
    /// </summary>
    [HttpDelete]
    [Route("forms/{formName}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> DeleteForm([FromRoute] string appId, string formName)
    {
        logger.LogInformation("[{Operation}] public API deleting form [{FormName}] in app {AppId}",
            nameof(DeleteForm), formName, appId);
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(formName)) return BadRequest("formName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // Existence is checked so a missing form returns 404 rather than whatever the delete
            // call would do.
            var form = await storage.GetForm(appId, formName);
            if (form == null) return NotFound(new ErrorResult("Form not found."));
            // Only reached once the form is known to exist.
            await storage.DeleteForm(appId, formName);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to delete form [{FormName}] in app {AppId}",
                nameof(DeleteForm), formName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    // ── Sheets ────────────────────────────────────────────────────────────────

    [HttpGet]
    [Route("sheets")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<Sheet>))]
    public async Task<ActionResult> GetSheets([FromRoute] string appId)
    {
        // Lists sheets as name plus query name; ItemNotFoundException yields an empty 200 list.
        logger.LogInformation("[{Operation}] public API fetched sheets in app {AppId}",
            nameof(GetSheets), appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var items = (await storage.GetSheets(appId))
                .Select(s => new { SheetName = s.SheetName, QueryName = s.QueryName });
            return Ok(items);
        }
        catch (ItemNotFoundException) { return Ok(Array.Empty<Sheet>()); }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to fetch sheets in app {AppId}",
                nameof(GetSheets), appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Returns the sheet serialised into an Artifact of type Sheet.
    /// </summary>
    [HttpGet]
    [Route("sheets/{sheetName}")]
    [ProducesResponseType(200, Type = typeof(Artifact))]
    public async Task<ActionResult> GetSheet([FromRoute] string appId, string sheetName)
    {
        logger.LogInformation("[{Operation}] public API fetched sheet [{SheetName}] in app {AppId}",
            nameof(GetSheet), sheetName, appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var sheet = await storage.GetSheet(appId, sheetName);
            if (sheet == null) return NotFound(new ErrorResult("Sheet not found."));
            // Same serializer settings as the other reads, so the content round-trips through
            // CreateArtifact.
            string content = JsonConvert.SerializeObject(sheet, SpecificationSerializer.serializerSettings);
            return Ok(new Artifact(sheet.SheetName, ArtifactType.Sheet, content));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed for [{SheetName}] in app {AppId}",
                nameof(GetSheet), sheetName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Relinks a sheet to another query, following the same steps as the form version.
    /// </summary>
    [HttpPatch]
    [Route("sheets/{sheetName}/query")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> UpdateSheetQuery([FromRoute] string appId, string sheetName, [FromBody] string queryName)
    {
        logger.LogInformation("[{Operation}] public API updating query for sheet [{SheetName}] in app {AppId}",
            nameof(UpdateSheetQuery), sheetName, appId);
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(sheetName)) return BadRequest("sheetName is not supplied");
        if (string.IsNullOrEmpty(queryName)) return BadRequest("queryName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // The sheet is looked up first, then the target query, each giving its own 404.
            var sheet = await storage.GetSheet(appId, sheetName);
            if (sheet == null) return NotFound(new ErrorResult("Sheet not found."));
            var query = await storage.GetQuery(appId, queryName);
            if (query == null) return NotFound(new ErrorResult("Query not found."));
            // Only QueryName changes before the sheet is written back.
            sheet.QueryName = queryName;
            await storage.UpdateSheet(appId, sheet);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to update query for sheet [{SheetName}] in app {AppId}",
                nameof(UpdateSheetQuery), sheetName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Sheets, like forms, are leaves here, so deletion only requires that the sheet exists.
    /// </summary>
    [HttpDelete]
    [Route("sheets/{sheetName}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> DeleteSheet([FromRoute] string appId, string sheetName)
    {
        logger.LogInformation("[{Operation}] public API deleting sheet [{SheetName}] in app {AppId}",
            nameof(DeleteSheet), sheetName, appId);
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(sheetName)) return BadRequest("sheetName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // A missing sheet gives 404 before any delete is attempted.
            var sheet = await storage.GetSheet(appId, sheetName);
            if (sheet == null) return NotFound(new ErrorResult("Sheet not found."));
            await storage.DeleteSheet(appId, sheetName);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to delete sheet [{SheetName}] in app {AppId}",
                nameof(DeleteSheet), sheetName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    // ── Reports ───────────────────────────────────────────────────────────────

    [HttpGet]
    [Route("reports")]
    [ProducesResponseType(200, Type = typeof(IEnumerable<Report>))]
    public async Task<ActionResult> GetReports([FromRoute] string appId)
    {
        // Lists reports as name plus query name; ItemNotFoundException yields an empty 200 list.
        logger.LogInformation("[{Operation}] public API fetched reports in app {AppId}",
            nameof(GetReports), appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var items = (await storage.GetReports(appId))
                .Select(r => new { ReportName = r.ReportName, QueryName = r.QueryName });
            return Ok(items);
        }
        catch (ItemNotFoundException) { return Ok(Array.Empty<Report>()); }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to fetch reports in app {AppId}",
                nameof(GetReports), appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Returns the report serialised into an Artifact of type Report.
    /// </summary>
    [HttpGet]
    [Route("reports/{reportName}")]
    [ProducesResponseType(200, Type = typeof(Artifact))]
    public async Task<ActionResult> GetReport([FromRoute] string appId, string reportName)
    {
        logger.LogInformation("[{Operation}] public API fetched report [{ReportName}] in app {AppId}",
            nameof(GetReport), reportName, appId);
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            var report = await storage.GetReport(appId, reportName);
            if (report == null) return NotFound(new ErrorResult("Report not found."));
            // Uses the shared settings so the JSON matches what CreateArtifact expects.
            string content = JsonConvert.SerializeObject(report, SpecificationSerializer.serializerSettings);
            return Ok(new Artifact(report.ReportName, ArtifactType.Report, content));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed for [{ReportName}] in app {AppId}",
                nameof(GetReport), reportName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Relinks a report to another query, using the same checks as forms and sheets.
    /// </summary>
    [HttpPatch]
    [Route("reports/{reportName}/query")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> UpdateReportQuery([FromRoute] string appId, string reportName, [FromBody] string queryName)
    {
        logger.LogInformation("[{Operation}] public API updating query for report [{ReportName}] in app {AppId}",
            nameof(UpdateReportQuery), reportName, appId);
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(reportName)) return BadRequest("reportName is not supplied");
        if (string.IsNullOrEmpty(queryName)) return BadRequest("queryName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // The report is looked up first, then the target query, each giving its own 404.
            var report = await storage.GetReport(appId, reportName);
            if (report == null) return NotFound(new ErrorResult("Report not found."));
            var query = await storage.GetQuery(appId, queryName);
            if (query == null) return NotFound(new ErrorResult("Query not found."));
            // Only QueryName changes before the report is written back.
            report.QueryName = queryName;
            await storage.UpdateReport(appId, report);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to update query for report [{ReportName}] in app {AppId}",
                nameof(UpdateReportQuery), reportName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    /// <summary>
    /// Reports are leaves, so deletion needs only an existence check.
    /// </summary>
    [HttpDelete]
    [Route("reports/{reportName}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult> DeleteReport([FromRoute] string appId, string reportName)
    {
        logger.LogInformation("[{Operation}] public API deleting report [{ReportName}] in app {AppId}",
            nameof(DeleteReport), reportName, appId);
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (string.IsNullOrEmpty(reportName)) return BadRequest("reportName is not supplied");
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // A missing report gives 404 before any delete is attempted.
            var report = await storage.GetReport(appId, reportName);
            if (report == null) return NotFound(new ErrorResult("Report not found."));
            await storage.DeleteReport(appId, reportName);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] public API failed to delete report [{ReportName}] in app {AppId}",
                nameof(DeleteReport), reportName, appId);
            return BadRequest(new ErrorResult(ex));
        }
    }

    // ── Generic artifact create ───────────────────────────────────────────────

    [HttpPost]
    public async Task<ActionResult> CreateArtifact(string appId, [FromBody] Artifact artifact)
    {
        // The route is the controller's base path, so a POST there creates a report, form, sheet
        // or query. Logging uses null-conditional access because the body has not been checked
        // yet.
        logger.LogInformation("[{Operation}] public API creating {ArtifactType} [{ArtifactName}] in app {AppId}",
            nameof(CreateArtifact), artifact?.ArtifactType, artifact?.Name, appId);
        // Missing inputs get 400 before the key is checked.
        if (string.IsNullOrEmpty(appId)) return BadRequest("appId is not supplied");
        if (artifact == null) return BadRequest("artifact is not supplied");
        // Unlike CreateConnection, no fields are validated before authentication; the spec is
        // checked only when it is parsed.
        if (!await Authenticate(appId)) return Unauthorized();
        try
        {
            // The artifact's Name overrides any name inside the spec, in the same way the path
            // name wins in CreateConnection.
            string name = artifact.Name;
            // The JSON spec text comes from the artifact itself; it must match the format the
            // single-item GET actions produce.
            string spec = artifact.GetPlainTextSpecification();
            // Only Report, Form, Sheet and Query are handled; connections are created through the
            // dedicated endpoint instead.
            switch (artifact.ArtifactType)
            {
                case ArtifactType.Report:
                    // If the text is not valid JSON or deserialises to null, the exception thrown
                    // here or on the next line is caught below and returned as 400.
                    var report = JsonConvert.DeserializeObject<Report>(spec, SpecificationSerializer.serializerSettings);
                    report.ReportName = name;
                    await storage.CreateReport(appId, report);
                    break;
                case ArtifactType.Form:
                    // Forms are parsed with the same settings, then renamed to the artifact's Name
                    // before storing.
                    var form = JsonConvert.DeserializeObject<Form>(spec, SpecificationSerializer.serializerSettings);
                    form.FormName = name;
                    await storage.CreateForm(appId, form);
                    break;
                case ArtifactType.Sheet:
                    // Sheets follow the same parse, rename and create sequence.
                    var sheet = JsonConvert.DeserializeObject<Sheet>(spec, SpecificationSerializer.serializerSettings);
                    sheet.SheetName = name;
                    await storage.CreateSheet(appId, sheet);
                    break;
                case ArtifactType.Query:
                    // Queries follow the same sequence, so a query is stored under the artifact's
                    // Name.
                    var query = JsonConvert.DeserializeObject<Query>(spec, SpecificationSerializer.serializerSettings);
                    query.QueryName = name;
                    await storage.CreateQuery(appId, query);
                    break;
                // Any other ArtifactType value returns 400 here without touching storage.
                default:
                    return BadRequest(new ErrorResult("Invalid artifact type."));
            }
            // Reached only after one of the four create calls has completed without throwing.
            return Ok();
        }
        catch (Exception ex)
        {
            // Parse and storage failures share this handler, so both reach the client as a 400
            // carrying the exception details.
            logger.LogError(ex, "[{Operation}] public API failed in app {AppId}",
                nameof(CreateArtifact), appId);
            return BadRequest(new ErrorResult(ex));
        }
    }
}
