/*
 * Creates PostgreSQL databases for app connections on a hosted-database service and hands them
 * over to the user. CreateDatabase makes a project through the service's API, builds a connection
 * from the parameters it returns and records the database in storage. StartTransfer opens a
 * transfer request and returns a claim address whose return link carries a tag naming the creator,
 * app, connection and database. CompleteTransfer reads that tag back, checks that the service no
 * longer finds the project, then drops the connection's ownership and the stored record.
 * RemoteClaimableDatabase forwards the same steps to the hosting service for a self-hosted site.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenrilin.Auth;

namespace Zenrilin.Models;

/// <summary>
/// What a new hosted PostgreSQL database hands back: its connection and the ids the connection keeps.
/// </summary>
public class DatabaseCreationResult
{
    /// <summary>
    /// Holds the host and database only, with SSL Mode=Prefer; the role and password are kept apart
    /// in UserName and Password.
    /// </summary>
    public string ConnectionString { get; set; } = null!;
    public string UserName { get; set; } = null!;
    public string Password { get; set; } = null!;
    /// <summary>
    /// The service's project id, which later calls put in their URLs.
    /// </summary>
    public string DatabaseId { get; set; } = null!;
    public string CreatedAt { get; set; } = null!;
}

/// <summary>
/// A PostgreSQL database made for an app on the hosted-database service (ZENRILIN_NEON_URL, with
/// VDB_NEON_ORG_ID and VDB_NEON_KEY), which the user may later claim (transfer) to an account of
/// their own.
/// </summary>
public static class ClaimableDatabase
{
    private static string ApiUrl => ApplicationSettings.NeonUrl + "/api/v2";
    /// <summary>
    /// Built anew from the configured key on each access.
    /// </summary>
    private static Dictionary<string, string> Headers => new() { ["Authorization"] = "Bearer " + ApplicationSettings.NeonKey };

    public static Task<bool> CanCreateDatabase(IStorage storage) => storage.CanCreateDatabase();

    public static async Task<DatabaseCreationResult> CreateDatabase(IStorage storage, string userEmail, string appId, string connectionName)
    {
        if (!await storage.CanCreateDatabase())
            throw new ApplicationException("No more databases can be created at this time.");

        // The project is named from the app and connection, e.g. app "a1" with connection "main"
        // gives "a1-main".
        string body = JsonConvert.SerializeObject(new { project = new { name = $"{appId}-{connectionName}", org_id = ApplicationSettings.NeonOrgId } });
        var created = JObject.Parse(await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, $"{ApiUrl}/projects", body, Headers));
        // Only the first connection URI's parameters are used; a missing property throws rather
        // than giving a partial result.
        var parameters = created["connection_uris"]![0]!["connection_parameters"]!;
        var result = new DatabaseCreationResult
        {
            ConnectionString = $"Host={parameters["host"]};Database={parameters["database"]};SSL Mode=Prefer",
            UserName = (string)parameters["role"]!,
            Password = (string)parameters["password"]!,
            DatabaseId = (string)created["project"]!["id"]!,
            CreatedAt = (string)created["project"]!["created_at"]!,
        };
        // The stored record keeps the creator's email, which StartTransfer later puts in the tag.
        await storage.CreateDatabase(new DatabaseEntity { Id = result.DatabaseId, CreatedBy = userEmail, CreatedAt = result.CreatedAt, ExternalId = (string)parameters["database"], AppId = appId });
        return result;
    }

    /// <summary>
    /// The address where the user claims the connection's database; after the claim the service
    /// sends them to /DatabaseTransfer with the tag.
    /// </summary>
    public static async Task<string?> StartTransfer(IStorage storage, string appId, string connectionName)
    {
        var connection = await storage.GetConnection(appId, connectionName);
        // A connection without a database id has nothing to claim and gets null.
        if (string.IsNullOrEmpty(connection.DatabaseId))
            return null;

        var database = await storage.GetDatabase(connection.DatabaseId);
        var request = JObject.Parse(await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, $"{ApiUrl}/projects/{connection.DatabaseId}/transfer_requests", "{}", Headers));
        // The tag is the JSON array [creator email, appId, connectionName, databaseId] in UTF-8,
        // base64url encoded; ReadTag reverses this.
        string tag = KeyUtils.Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new[] { database.CreatedBy, appId, connectionName, connection.DatabaseId })));
        string returnUrl = $"{ApplicationSettings.SiteUrl}/DatabaseTransfer?tag={tag}";
        // The return address is escaped as one query value so its own ?tag= stays with it.
        return $"{ApplicationSettings.NeonUrl}/app/claim?p={connection.DatabaseId}&tr={request["id"]}&ru={Uri.EscapeDataString(returnUrl)}";
    }

    /// <summary>
    /// Gives the email of the database's creator, not of whoever follows the link.
    /// </summary>
    public static string ExtractUserEmailFromTag(string tag) => ReadTag(tag)[0];

    /// <summary>
    /// Once the service no longer holds the database, the app's connection stops owning it.
    /// </summary>
    public static async Task CompleteTransfer(IStorage storage, string tag)
    {
        string[] tagParts = ReadTag(tag);
        string userEmail = tagParts[0], appId = tagParts[1], connectionName = tagParts[2], databaseId = tagParts[3];
        // A missing connection, or one now holding another database, fails here before the service
        // is asked.
        if ((await storage.GetConnection(appId, connectionName))?.DatabaseId != databaseId)
            throw new ApplicationException("The connection does not hold this database.");
        try
        {
            // A successful read means the service still has the project, so the next line throws;
            // only a 404 lets the transfer finish, and other failures propagate.
            await AjaxUtils.AjaxGet($"{ApiUrl}/projects/{databaseId}", Headers);
            throw new ApplicationException("The database has not been transferred yet.");
        }
        catch (AjaxException ex) when (ex.StatusCode == 404)
        {
        }
        // Ownership is cleared before the stored record is deleted.
        await storage.ClearDatabaseOwnership(appId, connectionName);
        await storage.DeleteDatabase(userEmail, databaseId);
    }

    /// <summary>
    /// Deletes the database the connection still owns; one already transferred is left alone.
    /// </summary>
    public static async Task DeleteDatabase(IStorage storage, string appId, ConnectionData connection, ILogger logger)
    {
        if (string.IsNullOrEmpty(connection.DatabaseId))
            return;

        // The remote project is deleted first; if that call throws, the stored record remains.
        await AjaxUtils.AjaxDelete($"{ApiUrl}/projects/{connection.DatabaseId}", Headers);
        await storage.DeleteDatabase(connection.DatabaseId);
        logger.LogInformation("[{Operation}] deleted database {DatabaseId} of app {AppId}", nameof(DeleteDatabase), connection.DatabaseId, appId);
    }

    private static string[] ReadTag(string tag) => JsonConvert.DeserializeObject<string[]>(System.Text.Encoding.UTF8.GetString(KeyUtils.Base64UrlDecode(tag)))!;
}

/// <summary>
/// The same, for a self-hosted site: the hosted service makes and keeps the database.
/// </summary>
public static class RemoteClaimableDatabase
{
    /// <summary>
    /// The action segment is the calling method's name, e.g.
    /// .../apps/a1/database/CreateDatabase?userEmail=...&amp;connectionName=main; CanCreateDatabase
    /// sends no connection name.
    /// </summary>
    private static string Url(string appId, string action, string userEmail, string? connectionName = null) =>
        $"{ApplicationSettings.HostingServiceUrl}/api/hosts/v1/{ApplicationSettings.SelfHostingHostId}/apps/{appId}/database/{action}?userEmail={Uri.EscapeDataString(userEmail)}"
        + (connectionName == null ? "" : $"&connectionName={Uri.EscapeDataString(connectionName)}");

    /// <summary>
    /// The API key is sent as the whole Authorization value, with no scheme.
    /// </summary>
    private static Dictionary<string, string> Headers => new() { ["Authorization"] = ApplicationSettings.SelfHostingApiKey };

    public static async Task<bool> CanCreateDatabase(string appId, string userEmail) =>
        JsonConvert.DeserializeObject<bool>(await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, Url(appId, nameof(CanCreateDatabase), userEmail), null, Headers));

    public static async Task<DatabaseCreationResult> CreateDatabase(string appId, string userEmail, string connectionName) =>
        JsonConvert.DeserializeObject<DatabaseCreationResult>(await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, Url(appId, nameof(CreateDatabase), userEmail, connectionName), null, Headers))!;

    /// <summary>
    /// Null comes back when the response is JSON null.
    /// </summary>
    public static async Task<string?> StartTransfer(string appId, string userEmail, string connectionName) =>
        JsonConvert.DeserializeObject<string>(await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, Url(appId, nameof(StartTransfer), userEmail, connectionName), null, Headers));

    /// <summary>
    /// The response body is ignored.
    /// </summary>
    public static Task DeleteDatabase(string appId, string userEmail, string connectionName) =>
        AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, Url(appId, nameof(DeleteDatabase), userEmail, connectionName), null, Headers);
}
