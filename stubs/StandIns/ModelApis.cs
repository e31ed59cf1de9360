// Stand-in for the AI model APIs the program calls: OpenAI Chat Completions (/v1/chat/completions)
// and Responses (/v1/responses), and Anthropic Messages (/v1/messages). It answers in the shape the
// program reads, from the request it got: SQL over the first table of the schema it was sent, a
// form layout of the fields it was sent, a table schema named after the description; in a chat
// that offers tools, first a call of query_database, then a reply once the tool's result is back.
// The key must be the one in VDB_OPENAI_KEY or VDB_CLAUDE_KEY.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class ModelApis
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            if (!Authorized(request.Headers.Authorization, "VDB_OPENAI_KEY"))
                return Results.Json(new { error = new { message = "Incorrect API key provided." } }, statusCode: 401);
            var body = (await JsonNode.ParseAsync(request.Body))!;
            var messages = body["messages"]!.AsArray();
            string system = Text(messages.FirstOrDefault(m => (string?)m?["role"] == "system")?["content"]);
            string user = Text(messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]);
            bool toolAnswered = messages.Any(m => (string?)m?["role"] == "tool");

            object message = body["tools"] != null && !toolAnswered
                ? new { role = "assistant", content = (string?)null, tool_calls = new[] { new { id = "call_" + Guid.NewGuid().ToString("N")[..12], type = "function", function = new { name = "query_database", arguments = QueryArguments(system) } } } }
                : new { role = "assistant", content = Answer(system, user, toolAnswered), tool_calls = (object[]?)null };
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12], @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model = (string?)body["model"],
                choices = new[] { new { index = 0, finish_reason = message.GetType().GetProperty("tool_calls")!.GetValue(message) == null ? "stop" : "tool_calls", message } }
            });
        });

        app.MapPost("/v1/responses", async (HttpRequest request) =>
        {
            if (!Authorized(request.Headers.Authorization, "VDB_OPENAI_KEY"))
                return Results.Json(new { error = new { message = "Incorrect API key provided." } }, statusCode: 401);
            var body = (await JsonNode.ParseAsync(request.Body))!;
            var input = body["input"]!.AsArray();
            string system = Text(input.FirstOrDefault(m => (string?)m?["role"] == "system")?["content"]);
            string user = Text(input.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]);
            bool toolAnswered = input.Any(m => (string?)m?["type"] == "function_call_output");

            object output = body["tools"] != null && !toolAnswered
                ? new { type = "function_call", id = "fc_" + Guid.NewGuid().ToString("N")[..12], call_id = "call_" + Guid.NewGuid().ToString("N")[..12], name = "query_database", arguments = QueryArguments(system) }
                : new { type = "message", id = "msg_" + Guid.NewGuid().ToString("N")[..12], role = "assistant", content = new[] { new { type = "output_text", text = Answer(system, user, toolAnswered) } } };
            return Results.Json(new { id = "resp_" + Guid.NewGuid().ToString("N")[..12], status = "completed", output = new[] { output } });
        });

        app.MapPost("/v1/messages", async (HttpRequest request) =>
        {
            if (!Authorized(request.Headers["x-api-key"], "VDB_CLAUDE_KEY", bearer: false))
                return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } }, statusCode: 401);
            var body = (await JsonNode.ParseAsync(request.Body))!;
            string system = Text(body["system"]?[0]?["text"]);
            var messages = body["messages"]!.AsArray();
            bool toolAnswered = messages.Any(m => m?["content"] is JsonArray blocks && blocks.Any(b => (string?)b?["type"] == "tool_result"));
            string user = Text(messages.LastOrDefault(m => (string?)m?["role"] == "user" && m?["content"] is JsonValue)?["content"]);

            if (body["tools"] != null && !toolAnswered)
                return Results.Json(new
                {
                    id = "msg_" + Guid.NewGuid().ToString("N")[..12], type = "message", role = "assistant", stop_reason = "tool_use",
                    content = new object[] { new { type = "tool_use", id = "toolu_" + Guid.NewGuid().ToString("N")[..12], name = "query_database", input = JsonNode.Parse(QueryArguments(system)) } }
                });
            return Results.Json(new
            {
                id = "msg_" + Guid.NewGuid().ToString("N")[..12], type = "message", role = "assistant", stop_reason = "end_turn",
                content = new object[] { new { type = "text", text = Answer(system, user, toolAnswered) } }
            });
        });
    }

    private static bool Authorized(string? header, string keyVariable, bool bearer = true)
    {
        string? key = Environment.GetEnvironmentVariable(keyVariable);
        return !string.IsNullOrEmpty(key) && header == (bearer ? "Bearer " + key : key);
    }

    private static string Text(JsonNode? node) => node is JsonValue ? (string?)node ?? "" : node?.ToJsonString() ?? "";

    /// <summary>The first table the schema in the prompt creates, as written there.</summary>
    internal static string FirstTable(string prompt) =>
        Regex.Match(prompt, @"create\s+table\s+(?:if\s+not\s+exists\s+)?([^\s(]+)", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value : "information_schema.tables";

    private static string QueryArguments(string system) =>
        new JsonObject { ["sql"] = $"select * from {FirstTable(system)}", ["title"] = "Rows of " + FirstTable(system) }.ToJsonString();

    internal static string Answer(string system, string user, bool toolAnswered)
    {
        if (toolAnswered)
            return "Here are the rows you asked about.";
        if (user.Contains("fields to arrange"))
        {
            var fields = JsonNode.Parse(user[user.IndexOf('[')..])!.AsArray().Select(f => (string?)f?["field"]);
            return new JsonObject { ["sections"] = new JsonArray(new JsonObject { ["title"] = "Details", ["rows"] = new JsonArray(fields.Select(f => (JsonNode)new JsonObject { ["fields"] = new JsonArray(new JsonObject { ["field"] = f, ["width"] = 12 }) }).ToArray()) }) }.ToJsonString();
        }
        if (system.Contains("Given the following SQL tables"))
            return $"```sql\nselect * from {FirstTable(system)};\n```";
        if (system.Contains("relational table schema"))
        {
            string name = Regex.Replace(Regex.Match(user, @"[A-Za-z]+").Value.ToLowerInvariant(), "s$", "");
            return new JsonObject
            {
                ["status"] = "ok", ["tableName"] = name, ["description"] = user,
                ["columns"] = new JsonArray(
                    new JsonObject { ["name"] = "id", ["type"] = "identity", ["nullable"] = false, ["description"] = "Identifier", ["sizeCategory"] = null },
                    new JsonObject { ["name"] = "name", ["type"] = "string", ["nullable"] = false, ["description"] = "Name", ["sizeCategory"] = "short" }),
                ["warnings"] = new JsonArray()
            }.ToJsonString();
        }
        if (user.Contains("Answer with exactly one word"))
            return Regex.IsMatch(user, @"\bfrom\s+[A-Za-z_]", RegexOptions.IgnoreCase) ? "tables_only" : "inline_only";
        if (user.Contains("Explain what this SQL statement does"))
            return new JsonObject { ["summary"] = "It reads rows from the database.", ["steps"] = new JsonArray("Reads the table.", "Returns the rows.") }.ToJsonString();
        return "I can answer questions about the data.";
    }
}
