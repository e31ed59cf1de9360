// Stand-in for the hosting service a self-hosted site calls (/api/hosts/v1/{hostId}/...): apps,
// authorizations, artifacts, app properties, host owners, the host secret, sign-in, email codes, AI,
// hosted databases and the site message.
// It serves the one host named by VDB_HOST_ID / VDB_API_KEY, owned by ZENRILIN_HOST_OWNER, and
// keeps everything in memory.
// Sign-in asks for the user's email and name in a form; email codes are written to
// hosting-mail.log in the machine's temp folder (zenrilin-standins, shared by every checkout's run, like
// this program) instead of being sent.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static SignIn;

public static class HostedService
{
    private static readonly object Lock = new();
    private static readonly Dictionary<string, JsonObject> Authorizations = new(); // appId|email
    private static readonly Dictionary<string, Dictionary<string, JsonObject>> Artifacts = new(); // appId|kind -> name -> item
    private static readonly Dictionary<string, string> Properties = new(); // appId|name
    private static readonly Dictionary<string, string> ApiKeys = new(); // appId
    private static readonly Dictionary<string, string> Databases = new(); // appId|connectionName -> database id
    private static string SiteMessage = "";
    // The host's first owner is the user who registered the host: ZENRILIN_HOST_OWNER.
    private static readonly HashSet<string> Owners = new(new[] { Environment.GetEnvironmentVariable("ZENRILIN_HOST_OWNER") ?? "" }, StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (string Code, int Attempts)> Codes = new();
    private static readonly Dictionary<string, string> ProfileTokens = new(); // token -> email
    private static readonly Dictionary<string, string> UserIds = new(); // email -> id
    private static readonly string SecretId = Guid.NewGuid().ToString("N");
    private static readonly byte[] SecretKeyBytes = RandomNumberGenerator.GetBytes(32);
    private static readonly string SecretKey = Base64Url(SecretKeyBytes);

    // Artifact kind -> the name field of its items and query string.
    private static readonly Dictionary<string, string> NameFields = new()
    {
        ["connections"] = "name", ["dashboards"] = "dashboardName", ["forms"] = "formName", ["queries"] = "queryName",
        ["reports"] = "reportName", ["sheets"] = "sheetName", ["semanticlayers"] = "semanticLayerName",
    };

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/hosts/v1/{hostId}").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.RouteValues["hostId"] as string == Environment.GetEnvironmentVariable("VDB_HOST_ID")
            && context.HttpContext.Request.Headers.Authorization == Environment.GetEnvironmentVariable("VDB_API_KEY")
                ? await next(context) : Results.Unauthorized());

        api.MapPost("/home/CreateApp", async (HttpRequest r) =>
        {
            var auth = await Body(r);
            // 8 letters or digits, the form the program's IdUtils makes and checks.
            string appId = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 8);
            auth["appId"] = appId;
            lock (Lock) Authorizations[$"{appId}|{auth["emailOrDomain"]}"] = auth;
            return Results.Json(new { appId });
        });
        api.MapGet("/home/GetAuthorizedApps", (string email) => Json(Where(a => Matches(a, email))));
        api.MapPost("/apps/{appId}/CreateAuthorization", async (string appId, HttpRequest r) =>
        {
            var auth = await Body(r);
            lock (Lock) Authorizations[$"{appId}|{auth["emailOrDomain"]}"] = auth;
        });
        api.MapGet("/apps/{appId}/GetAuthorizedUsers", (string appId) => Json(Where(a => (string?)a["appId"] == appId)));
        // A user with no access gets 404, which the site reads as no role.
        api.MapGet("/apps/{appId}/GetAuthorization", (string appId, string email) =>
            Where(a => (string?)a["appId"] == appId && Matches(a, email)).FirstOrDefault() is { } auth ? Json(auth) : Results.NotFound());
        api.MapDelete("/apps/{appId}/DeleteAuthorization", (string appId, string email) =>
        {
            lock (Lock) Authorizations.Remove($"{appId}|{email.ToLowerInvariant()}");
        });
        api.MapPut("/apps/{appId}/UpdateUserRoles", async (string appId, string email, HttpRequest r) =>
        {
            var roles = (await JsonNode.ParseAsync(r.Body))!.GetValue<string>();
            lock (Lock)
                if (Authorizations.TryGetValue($"{appId}|{email.ToLowerInvariant()}", out var auth)) auth["userRoles"] = roles;
        });
        api.MapPatch("/apps/{appId}/UpdateAppSettings", async (string appId, HttpRequest r) =>
        {
            var settings = await Body(r);
            foreach (var auth in Where(a => (string?)a["appId"] == appId))
            {
                auth["appName"] = settings["name"]?.DeepClone();
                auth["description"] = settings["description"]?.DeepClone();
                auth["icon"] = settings["icon"]?.DeepClone();
                auth["color"] = settings["color"]?.DeepClone();
            }
        });
        api.MapDelete("/apps/{appId}/DeleteApp", (string appId) =>
        {
            lock (Lock)
            {
                foreach (var key in Authorizations.Keys.Where(k => k.StartsWith(appId + "|")).ToList()) Authorizations.Remove(key);
                foreach (var key in Artifacts.Keys.Where(k => k.StartsWith(appId + "|")).ToList()) Artifacts.Remove(key);
            }
        });
        api.MapPatch("/apps/{appId}/ResetAppApiKey", (string appId) =>
        {
            string apiKey = Base64Url(RandomNumberGenerator.GetBytes(24));
            lock (Lock) ApiKeys[appId] = apiKey;
            return Results.Json(new { apiKey });
        });
        api.MapPost("/apps/{appId}/VerifyAppApiKey", async (string appId, HttpRequest r) =>
        {
            var key = (await JsonNode.ParseAsync(r.Body))?.GetValue<string>();
            lock (Lock) return Results.Content(ApiKeys.TryGetValue(appId, out var k) && k == key ? "true" : "false");
        });
        api.MapPost("/apps/{appId}/SetupDemoArtifacts", (string appId) =>
        {
            string source = Environment.GetEnvironmentVariable("ZENRILIN_DEMO_SOURCE_APP_ID") ?? "";
            lock (Lock)
                foreach (var (key, items) in Artifacts.Where(e => e.Key.StartsWith(source + "|")).ToList())
                    Artifacts[appId + key[source.Length..]] = items.ToDictionary(e => e.Key, e => (JsonObject)e.Value.DeepClone());
        });

        api.MapPost("/apps/{appId}/properties/SetProperty", async (string appId, HttpRequest r) =>
        {
            var property = await Body(r);
            lock (Lock) Properties[$"{appId}|{property["name"]}"] = (string?)property["value"] ?? "";
        });
        api.MapGet("/apps/{appId}/properties/GetProperty", (string appId, string propertyName) =>
        {
            lock (Lock) return Results.Content(Properties.GetValueOrDefault($"{appId}|{propertyName}") ?? "");
        });
        api.MapDelete("/apps/{appId}/properties/DeleteProperty", (string appId, string propertyName) =>
        {
            lock (Lock) Properties.Remove($"{appId}|{propertyName}");
        });

        // Create{Kind}, Update{Kind}, Get{Kind}s, Get{Kind}, Rename{Kind}, Delete{Kind} and UpdateDashboardSettings.
        api.Map("/apps/{appId}/{kind}/{action}", async (string appId, string kind, string action, HttpRequest r) =>
        {
            if (!NameFields.TryGetValue(kind, out var nameField)) return Results.NotFound();
            string name = r.Query[kind == "connections" ? "connectionName" : nameField].ToString();
            JsonObject? body = r.ContentLength > 0 && !action.StartsWith("Rename") ? await Body(r) : null;
            lock (Lock)
            {
                var items = Artifacts.TryGetValue($"{appId}|{kind}", out var found) ? found : Artifacts[$"{appId}|{kind}"] = new();
                if (action.StartsWith("Create") && body != null)
                {
                    if (items.ContainsKey((string)body[nameField]!)) return Results.Conflict();
                    items[(string)body[nameField]!] = body;
                }
                else if (action.StartsWith("Update") && body != null && items.TryGetValue(name, out var item))
                {
                    if (action == "UpdateDashboardSettings") item["description"] = body["description"]?.DeepClone();
                    else items[name] = body;
                }
                else if (action.StartsWith("Rename") && items.TryGetValue(name, out var renamed))
                {
                    string newName = r.Query["newName"].ToString();
                    if (items.ContainsKey(newName)) return Results.Conflict();
                    items.Remove(name);
                    renamed[nameField] = newName;
                    items[newName] = renamed;
                }
                else if (action.StartsWith("Delete")) items.Remove(name);
                else if (action.StartsWith("Get") && action.EndsWith("s")) return Json(items.Values.ToList());
                else if (action.StartsWith("Get")) return Json(items.GetValueOrDefault(name));
                else if (action != "ClearCachedConnectionList") return Results.NotFound();
            }
            return Results.Ok();
        });

        // The hosted database: a real database on the local PostgreSQL, made as HostedDatabase makes its projects.
        api.MapPost("/apps/{appId}/database/CanCreateDatabase", () => Json(true));
        api.MapPost("/apps/{appId}/database/CreateDatabase", async (string appId, string connectionName) =>
        {
            var (id, password) = await HostedDatabase.CreateProject();
            lock (Lock) Databases[$"{appId}|{connectionName}"] = id;
            return Json(new { connectionString = $"Host=127.0.0.1;Database={id}", userName = id, password, databaseId = id, createdAt = DateTime.UtcNow.ToString("o") });
        });
        api.MapPost("/apps/{appId}/database/StartTransfer", (string appId, string connectionName, HttpRequest r) =>
        {
            lock (Lock) return Json(Databases.TryGetValue($"{appId}|{connectionName}", out var id) ? $"{r.Scheme}://{r.Host}/app/claim?p={id}&tr={Guid.NewGuid()}" : null);
        });
        api.MapPost("/apps/{appId}/database/DeleteDatabase", async (string appId, string connectionName) =>
        {
            string? id;
            lock (Lock) Databases.Remove($"{appId}|{connectionName}", out id);
            if (id != null) await HostedDatabase.DropProject(id);
        });

        api.MapGet("/owners/IsHostOwner", (string owner) => { lock (Lock) return Json(Owners.Contains(owner)); });
        api.MapPut("/owners/AddHostOwner", (string owner) => { lock (Lock) Owners.Add(owner); });
        api.MapDelete("/owners/DeleteHostOwner", (string owner) => { lock (Lock) Owners.Remove(owner); });
        api.MapGet("/owners/GetHostOwners", () => { lock (Lock) return Json(Owners.ToList()); });
        api.MapGet("/site/GetMessage", () => Results.Content(SiteMessage, "application/json"));
        // The site message (SiteMessage JSON) is "" until a test sets it.
        app.MapPost("/standin/hosting/site-message", async (HttpRequest r) => SiteMessage = await new StreamReader(r.Body).ReadToEndAsync());
        api.MapPost("/site/RegisterSite", () => Results.Ok());
        api.MapGet("/secret/GetSecret", () => Results.Json(new { id = SecretId, key = SecretKey, expirationDateTime = DateTime.UtcNow.AddDays(1).ToString("o") }));

        api.MapPost("/otp/SendOtpEmail", (string email) =>
        {
            string code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            lock (Lock) Codes[email.ToLowerInvariant()] = (code, 5);
            File.AppendAllText(MailLog, $"To: {email}\nYour sign-in code is {code}\n\n");
        });
        api.MapPost("/otp/VerifyOtpCode", (string email, string otpCode) =>
        {
            lock (Lock)
            {
                email = email.ToLowerInvariant();
                if (!Codes.TryGetValue(email, out var sent)) return Results.Json(new { status = "Expired" });
                if (sent.Code != otpCode)
                {
                    Codes[email] = (sent.Code, sent.Attempts - 1);
                    if (sent.Attempts <= 1) Codes.Remove(email);
                    return Results.Json(new { status = sent.Attempts <= 1 ? "TooManyAttempts" : "InvalidCode", remainingAttempts = sent.Attempts - 1 });
                }
                Codes.Remove(email);
                if (UserIds.ContainsKey(email)) return Results.Json(new { status = "Verified", authTokenPayload = Payload(email, email) });
                string token = Base64Url(RandomNumberGenerator.GetBytes(32));
                ProfileTokens[token] = email;
                return Results.Json(new { status = "Verified", profileToken = token });
            }
        });
        api.MapPost("/otp/SubmitOtpProfile", async (string otpToken, HttpRequest r) =>
        {
            var profile = await Body(r);
            lock (Lock)
            {
                if (!ProfileTokens.Remove(otpToken, out var email)) return Results.BadRequest(new { error = "The sign-in code has expired. Please request a new one." });
                return Results.Json(new { tokenPayload = Payload(email, (string?)profile["fullName"] ?? email) });
            }
        });
        // The hosting service's AI, answered as the model stand-in (ModelApis.cs) answers.
        api.MapPost("/ai/TranslateNaturalLanguage", async (HttpRequest r) =>
            Results.Json(new { sql = $"select * from {ModelApis.FirstTable((string?)(await Body(r))["Ddl"] ?? "")}" }));
        api.MapPost("/ai/GenerateTableSchema", async (HttpRequest r) =>
            Results.Content(ModelApis.Answer("relational table schema", (string?)(await Body(r))["NaturalLanguageDescription"] ?? "", false), "application/json"));
        api.MapPost("/ai/LayoutForm", async (HttpRequest r) =>
            Results.Content(ModelApis.Answer("", "fields to arrange " + await new StreamReader(r.Body).ReadToEndAsync(), false), "application/json"));
        api.MapPost("/mail/EmailSupport", async (string userEmail, HttpRequest r) =>
            File.AppendAllText(MailLog, $"To: support\nFrom: {userEmail}\n{await new StreamReader(r.Body).ReadToEndAsync()}\n\n"));

        // The sign-in page the site redirects to: checks the site's HMAC of tokenUrl, asks for the
        // user, and sends a token signed with the host secret back to tokenUrl.
        app.MapGet("/hosting/account/signin", (string secretId, string tokenUrl, string hmac, string? email, string? name, HttpRequest r) =>
        {
            if (secretId != SecretId || hmac != Base64Url(HMACSHA256.HashData(SecretKeyBytes, Encoding.UTF8.GetBytes(tokenUrl))))
                return Results.Redirect($"{tokenUrl}?error=invalid_request&error_description={Uri.EscapeDataString("The sign-in request could not be verified.")}");
            if (string.IsNullOrEmpty(email))
                return UserForm(r.Query, "email");
            string encoded = Uri.EscapeDataString(Payload(email, name ?? email));
            string created = DateTime.UtcNow.ToString("o"), expires = DateTime.UtcNow.AddMinutes(5).ToString("o");
            string hash = Base64Url(HMACSHA256.HashData(SecretKeyBytes, Encoding.UTF8.GetBytes($"{encoded}${created}${expires}")));
            return Results.Redirect($"{tokenUrl}?id_token={Uri.EscapeDataString($"{encoded}${created}${expires}${hash}")}");
        });
        app.MapGet("/account/SignoutFromAAD", () => SignedOut());
    }

    private static string MailLog => Path.Combine(Folder, "hosting-mail.log");

    // The user identity the site keeps in its cookie: Base64Url of camel-cased JSON.
    private static string Payload(string email, string name)
    {
        string userId;
        lock (Lock) userId = UserIds.TryGetValue(email.ToLowerInvariant(), out var id) ? id : UserIds[email.ToLowerInvariant()] = Guid.NewGuid().ToString();
        return Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { userId, objectId = userId, userFullName = name, userEmail = email, licensed = false, tenantId = "Hosting" }));
    }

    private static bool Matches(JsonObject auth, string email)
    {
        string who = ((string?)auth["emailOrDomain"] ?? "").ToLowerInvariant();
        email = email.ToLowerInvariant();
        return who == email || email.EndsWith("@" + who);
    }

    private static List<JsonObject> Where(Func<JsonObject, bool> match)
    {
        lock (Lock) return Authorizations.Values.Where(match).ToList();
    }

    private static async Task<JsonObject> Body(HttpRequest r) => (JsonObject)(await JsonNode.ParseAsync(r.Body))!;
    private static IResult Json(object? value) => Results.Content(JsonSerializer.Serialize(value), "application/json");
}
