// Stand-in for Paddle's billing API (the calls PaddleApiClient makes) and Docker Hub's tag list
// (DockerHub.GetCurrentTag). Paddle answers unpaid: it knows only the subscriptions a test
// registers through /standin/paddle/subscriptions/{id}, and checks the API key
// (ZENRILIN_PADDLE_API_KEY_LIVE). Docker Hub lists the tags in ZENRILIN_STANDIN_IMAGE_TAGS.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

public static class Billing
{
    private static readonly ConcurrentDictionary<string, JsonObject> Subscriptions = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/standin/paddle/subscriptions/{id}", (string id) =>
        {
            Subscriptions[id] = new JsonObject { ["id"] = id, ["status"] = "active" };
            return Results.Ok();
        });

        app.MapPost("/subscriptions/{id}/cancel", (HttpRequest request, string id) =>
        {
            if (!Authorized(request))
                return Results.Json(new { error = new { detail = "Invalid API key." } }, statusCode: 403);
            if (!Subscriptions.TryGetValue(id, out var subscription))
                return Results.Json(new { error = new { detail = $"Subscription {id} not found." } }, statusCode: 404);
            subscription["scheduled_change"] = new JsonObject { ["action"] = "cancel", ["effective_at"] = DateTime.UtcNow.AddDays(30).ToString("o") };
            return Results.Json(new { data = subscription });
        });

        app.MapMethods("/subscriptions/{id}", ["PATCH"], async (HttpRequest request, string id) =>
        {
            if (!Authorized(request))
                return Results.Json(new { error = new { detail = "Invalid API key." } }, statusCode: 403);
            if (!Subscriptions.TryGetValue(id, out var subscription))
                return Results.Json(new { error = new { detail = $"Subscription {id} not found." } }, statusCode: 404);
            subscription["items"] = (await JsonNode.ParseAsync(request.Body))?["items"]?.DeepClone();
            return Results.Json(new { data = subscription });
        });

        app.MapGet("/v2/namespaces/{space}/repositories/{repository}/tags", () =>
        {
            var tags = (Environment.GetEnvironmentVariable("ZENRILIN_STANDIN_IMAGE_TAGS") ?? "v250").Split(',', StringSplitOptions.RemoveEmptyEntries);
            return Results.Json(new { count = tags.Length, results = tags.Select(t => new { name = t.Trim() }) });
        });
    }

    private static bool Authorized(HttpRequest request) => request.Headers.Authorization == "Bearer " + Environment.GetEnvironmentVariable("ZENRILIN_PADDLE_API_KEY_LIVE");
}
