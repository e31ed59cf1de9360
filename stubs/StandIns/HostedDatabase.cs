// Stand-in for the hosted-database service (its projects API under /api/v2 and the claim page) that
// ClaimableDatabase calls. A project is a real database with a role of the same name on the local
// PostgreSQL (ZENRILIN_DB_USER / ZENRILIN_DB_PASSWORD); a claimed project is marked by a comment on
// its database and no longer belongs to the organization.
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

public static class HostedDatabase
{
    private static string Admin => $"Host=127.0.0.1;Database=postgres;Username={Environment.GetEnvironmentVariable("ZENRILIN_DB_USER")};Password={Environment.GetEnvironmentVariable("ZENRILIN_DB_PASSWORD")}";

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v2/projects", async (HttpRequest request) =>
        {
            if (!Authorized(request))
                return Results.Unauthorized();
            using var body = await JsonDocument.ParseAsync(request.Body);
            if (body.RootElement.GetProperty("project").GetProperty("org_id").GetString() != Environment.GetEnvironmentVariable("VDB_NEON_ORG_ID"))
                return Results.Json(new { message = "unknown organization" }, statusCode: 403);

            var (id, password) = await CreateProject();
            return Results.Json(new
            {
                project = new { id, created_at = DateTime.UtcNow.ToString("o") },
                connection_uris = new[]
                {
                    new
                    {
                        connection_uri = $"postgresql://{id}:{password}@127.0.0.1/{id}",
                        connection_parameters = new { database = id, role = id, password, host = "127.0.0.1" }
                    }
                }
            });
        });

        app.MapGet("/api/v2/projects/{id}", async (HttpRequest request, string id) =>
            !Authorized(request) ? Results.Unauthorized() : await State(id) == "ours" ? Results.Json(new { project = new { id } }) : Results.NotFound());

        app.MapPost("/api/v2/projects/{id}/transfer_requests", async (HttpRequest request, string id) =>
            !Authorized(request) ? Results.Unauthorized() : await State(id) == "ours" ? Results.Json(new { id = Guid.NewGuid().ToString(), project_id = id }) : Results.NotFound());

        app.MapDelete("/api/v2/projects/{id}", async (HttpRequest request, string id) =>
        {
            if (!Authorized(request))
                return Results.Unauthorized();
            if (await State(id) != "ours")
                return Results.NotFound();
            await DropProject(id);
            return Results.Ok();
        });

        // The user claims the project: it leaves the organization, and the browser goes back.
        app.MapGet("/app/claim", async (string p, string tr, string? ru) =>
        {
            if (await State(p) != "ours")
                return Results.NotFound();
            await Execute($"COMMENT ON DATABASE {p} IS 'claimed'");
            return ru == null ? Results.Content("Claimed.") : Results.Redirect(ru);
        });
    }

    /// <summary>A new database and its owner role, both named by the project id.</summary>
    public static async Task<(string Id, string Password)> CreateProject()
    {
        string id = "zdb_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        await Execute($"CREATE ROLE {id} LOGIN PASSWORD '{password}'");
        await Execute($"CREATE DATABASE {id} OWNER {id}");
        return (id, password);
    }

    public static async Task DropProject(string id)
    {
        await Execute($"DROP DATABASE {id} WITH (FORCE)");
        await Execute($"DROP ROLE {id}");
    }

    private static bool Authorized(HttpRequest request) => request.Headers.Authorization == "Bearer " + Environment.GetEnvironmentVariable("VDB_NEON_KEY");

    /// <summary>"ours", "claimed" or "none".</summary>
    private static async Task<string> State(string id)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^zdb_[0-9a-f]{12}$"))
            return "none";
        await using var connection = new NpgsqlConnection(Admin);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("select coalesce(shobj_description(oid, 'pg_database'), '') from pg_database where datname = @id", connection);
        command.Parameters.AddWithValue("id", id);
        var comment = await command.ExecuteScalarAsync();
        return comment == null ? "none" : (string)comment == "claimed" ? "claimed" : "ours";
    }

    private static async Task Execute(string sql)
    {
        await using var connection = new NpgsqlConnection(Admin);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
