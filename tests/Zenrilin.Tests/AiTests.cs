using System.Net;
using Newtonsoft.Json.Linq;
using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// The AI helpers and the database chat, against the stand-in of the model APIs.
/// </summary>
public class AiTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>
    /// Base URL of the service answering the model API calls; the chat endpoints are built under
    /// it.
    /// </summary>
    private static string StandIns => Environment.GetEnvironmentVariable("ZENRILIN_STANDINS_URL")!;

    [Fact]
    public async Task TheHelpersTranslateDesignATableAndLayOutAForm()
    {
        var (owner, appId, table) = await ArtifactTests.AppWithTable(factory);
        string api = $"/api/Apps/{appId}/AI";
        // The translated SQL must select from a table whose name contains "items_".
        var translation = await Read(await owner.PostAsync($"{api}/TranslateNaturalLanguage?connectionName=Pg", Json(new { naturalLanguage = "all items", isQuery = true })));
        Assert.Matches("select \\* from .*items_", (string)translation["sql"]!);
        // An empty connection name is refused before any translation.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/TranslateNaturalLanguage?connectionName=", Json(new { naturalLanguage = "x", isQuery = true }))).StatusCode);

        var schema = await Read(await owner.PostAsync($"{api}/GenerateTableSchema", Json("\"Books with a title\"")));
        Assert.Equal("book", (string?)schema["tableName"]);
        var layout = await Read(await owner.PostAsync($"{api}/GenerateFormLayout", Json(new[] { new { field = "name", dataType = "Text" }, new { field = "price", dataType = "Real" } })));
        Assert.Equal(["name", "price"], layout["sections"]![0]!["rows"]!.Select(r => (string)r["fields"]![0]!["field"]!));
        // A 10,001-character description is refused, so the accepted length is below that.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/GenerateTableSchema", Json(new string('x', 10_001)))).StatusCode);
    }

    /// <summary>
    /// Each compatibility value is paired with the path and key of the API it speaks: 1 chat
    /// completions, 2 messages, 0 responses.
    /// </summary>
    [Theory]
    [InlineData(1, "/v1/chat/completions", "VDB_OPENAI_KEY")]
    [InlineData(2, "/v1/messages", "VDB_CLAUDE_KEY")]
    [InlineData(0, "/v1/responses", "VDB_OPENAI_KEY")]
    public async Task AChatRunsTheModelsQueryAndStreamsItsRows(int compatibility, string path, string keyVariable)
    {
        // A database of its own, so its table is the only one the model is shown.
        var (owner, appId, table) = await ArtifactTests.AppWithTable(factory, "chat_" + Guid.NewGuid().ToString("N")[..8]);
        string api = $"/api/Apps/{appId}/Chat";
        // The key goes in plain text; reading the config back shows it masked with a leading
        // "****".
        var config = new { models = new[] { new { alias = "Local", endpoint = StandIns + path, modelName = "m", apiKey = Environment.GetEnvironmentVariable(keyVariable), apiCompatibility = compatibility } } };
        await Read(await owner.PutAsync($"{api}/SaveModelConfig", Json(config)));
        var saved = (await Read(await owner.GetAsync($"{api}/GetModelConfig")))["models"]![0]!;
        Assert.StartsWith("****", (string)saved["apiKey"]!);
        string modelId = (string)saved["id"]!;

        var chat = await owner.PostAsync($"{api}/Chat?modelId={modelId}&connectionName=Pg", Json(new { userMessage = "what items are there?", history = Array.Empty<object>() }));
        // The chat answer is newline-delimited JSON, one bubble per line; blank lines are dropped
        // before parsing.
        var bubbles = (await chat.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        var rows = bubbles.Single(b => (string?)b["type"] == "table");
        // Column 1 of each row holds the item name, in table order.
        Assert.Equal(["Pen", "Ink"], rows["data"]!.Select(r => (string)r[1]!));
        // After the rows, the answer ends with a text bubble.
        Assert.Equal("text", (string?)bubbles.Last()["type"]);

        Assert.Equal(1, (int)(await Read(await owner.PostAsync($"{api}/classify-sql?modelId={modelId}", Json(new { sql = $"select * from {table}" }))))["classification"]!);
        Assert.Equal(2, (await Read(await owner.PostAsync($"{api}/explain-sql?modelId={modelId}", Json(new { sql = "select 1" }))))["steps"]!.Count());
    }

    [Fact]
    public async Task ASnapshotIsKeptAndItsPasswordGuardsIt()
    {
        var (owner, appId) = await factory.CreateApp();
        // The archive call answers with the new snapshot's id as a JSON string.
        string id = (string)(await Read(await owner.PostAsync($"/api/Apps/{appId}/Chat/archive?password=s3cret", Json(new { title = "Sales", bubbles = new[] { new { type = "text", content = "hi" } } }))))!;
        var anonymous = factory.CreateClient();
        string url = $"/api/Apps/{appId}/Chat/snapshots/{id}";
        Assert.True((bool)(await Read(await anonymous.GetAsync(url)))["passwordNeeded"]!);
        Assert.True((bool)(await Read(await anonymous.GetAsync(url + "?password=wrong")))["passwordNeeded"]!);
        var snapshot = (await Read(await anonymous.GetAsync(url + "?password=s3cret")))["snapshot"]!;
        Assert.Equal(("Sales", 1), ((string?)snapshot["title"], (int)snapshot["formatVersion"]!));

        // After ten more wrong passwords, even the right one is answered with 429.
        for (int i = 0; i < 10; i++)
            await anonymous.GetAsync(url + "?password=wrong" + i);
        Assert.Equal((HttpStatusCode)429, (await anonymous.GetAsync(url + "?password=s3cret")).StatusCode);
    }
}
