/*
 * Exercises the public API, reached with an app's bearer key, and the anonymous embed routes that
 * open one form by its token. Each test first has the app's owner client reset the key or enable
 * embedding. It then builds a second client that carries only that key, or no credentials at all,
 * and checks what that client may reach. Artifact specifications returned by the API are decoded
 * through Spec before their fields are compared.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Zenrilin.Models;
using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// The public API with an app's API key, and embedded forms with their token.
/// </summary>
public class PublicApiTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>
    /// Each call makes a new client, so the Bearer header set here goes on that client alone, and
    /// the owner's client keeps its own sign-in.
    /// </summary>
    private HttpClient WithKey(string key)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return client;
    }

    /// <summary>The specification an answered artifact carries, decrypted as a client would.</summary>
    private static JObject Spec(JToken artifact) => JObject.Parse(artifact.ToObject<Artifact>()!.GetPlainTextSpecification());

    /// <summary>
    /// The key comes back in apiKey from the owner's ResetPublicApiKey call; from then on every
    /// request goes under root with that key only.
    /// </summary>
    [Fact]
    public async Task AnOutsideCallerManagesTheAppWithItsKey()
    {
        var (owner, appId) = await factory.CreateApp();
        string key = (string)(await Read(await owner.PostAsync($"/api/Apps/{appId}/AppManagement/ResetPublicApiKey", null)))["apiKey"]!;
        var api = WithKey(key);
        string root = $"/public/api/apps/{appId}";

        // The connection's name is taken from the path; after both posts the list holds two, and
        // Pg reads back with provider POSTGRES.
        await Read(await api.PostAsync($"{root}/artifacts/connections/Pg", Json(ConnectionTests.Postgres("Pg"))));
        await Read(await api.PostAsync($"{root}/artifacts/connections/Other", Json(ConnectionTests.MariaDb("Other"))));
        Assert.Equal(2, (await Read(await api.GetAsync($"{root}/artifacts/connections"))).Count());
        Assert.Equal("POSTGRES", (string?)(await Read(await api.GetAsync($"{root}/artifacts/connections/Pg")))["providerName"]);

        // The queryName inside the specification says ignored, yet every later call finds the
        // artifact as Qry, its artifact name.
        var spec = new Artifact("Qry", ArtifactType.Query, """{"queryName":"ignored","connectionName":"Pg","statement":"select 1 as one"}""");
        await Read(await api.PostAsync($"{root}/artifacts", Json(spec)));
        await Read(await api.PatchAsync($"{root}/artifacts/queries/Qry/connection", Json("\"Other\"")));
        Assert.Equal("Other", (string?)Spec(await Read(await api.GetAsync($"{root}/artifacts/queries/Qry")))["connectionName"]);

        // Forms, sheets and reports share one route shape, so each kind is made as Art, pointed at
        // Qry through a PATCH, read back, counted and deleted before the next kind starts.
        foreach (var (kind, type, json) in new[] { ("forms", ArtifactType.Form, """{"fields":[]}"""), ("sheets", ArtifactType.Sheet, """{"columns":[]}"""), ("reports", ArtifactType.Report, "{}") })
        {
            await Read(await api.PostAsync($"{root}/artifacts", Json(new Artifact("Art", type, json))));
            await Read(await api.PatchAsync($"{root}/artifacts/{kind}/Art/query", Json("\"Qry\"")));
            Assert.Equal("Qry", (string?)Spec(await Read(await api.GetAsync($"{root}/artifacts/{kind}/Art")))["queryName"]);
            Assert.Single(await Read(await api.GetAsync($"{root}/artifacts/{kind}")));
            await Read(await api.DeleteAsync($"{root}/artifacts/{kind}/Art"));
        }
        // Clean-up runs from the users to the used: Qry goes only after every artifact that named
        // it, and Other goes after Qry, which last named it.
        await Read(await api.DeleteAsync($"{root}/artifacts/queries/Qry"));
        await Read(await api.DeleteAsync($"{root}/artifacts/connections/Other"));

        string member = ZenrilinFactory.NewEmail();
        await Read(await api.PostAsync($"{root}/users", Json(new[] { new { email = member, role = "Viewer" } })));
        Assert.Contains(await Read(await api.GetAsync($"{root}/users")), u => (string)u["email"]! == member && (string)u["role"]! == "Viewer");
        // A DELETE with a body needs a hand-built HttpRequestMessage, since DeleteAsync takes no
        // content; the body is the list of emails to remove.
        await Read(await api.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"{root}/users") { Content = Json(new[] { member }) }));
        Assert.DoesNotContain(await Read(await api.GetAsync($"{root}/users")), u => (string)u["email"]! == member);
    }

    /// <summary>
    /// Only the newest key works, and only for its own app. After two resets, the first key, the
    /// second key on another app, a request with no header, and the current key after DeleteApp all
    /// get 401.
    /// </summary>
    [Fact]
    public async Task AWrongMissingOrReplacedKeyIsRefused()
    {
        var (owner, appId) = await factory.CreateApp();
        var (_, otherAppId) = await factory.CreateApp();
        string first = (string)(await Read(await owner.PostAsync($"/api/Apps/{appId}/AppManagement/ResetPublicApiKey", null)))["apiKey"]!;
        string second = (string)(await Read(await owner.PostAsync($"/api/Apps/{appId}/AppManagement/ResetPublicApiKey", null)))["apiKey"]!;
        Assert.Equal(HttpStatusCode.OK, (await WithKey(second).GetAsync($"/public/api/apps/{appId}/artifacts/queries")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await WithKey(first).GetAsync($"/public/api/apps/{appId}/artifacts/queries")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await WithKey(second).GetAsync($"/public/api/apps/{otherAppId}/artifacts/queries")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync($"/public/api/apps/{appId}/artifacts/queries")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.DeleteAsync($"/api/Apps/{appId}/AppManagement/DeleteApp")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await WithKey(second).GetAsync($"/public/api/apps/{appId}/artifacts/queries")).StatusCode);
    }

    /// <summary>
    /// Two forms are embedded, but the token returned for Order opens only Order, and a wrong token
    /// opens nothing. The record it posts is checked through the owner's table read, where column 1
    /// is name.
    /// </summary>
    [Fact]
    public async Task AnEmbeddedFormOpensWithItsTokenAndAddsARecord()
    {
        var (owner, appId, table) = await ArtifactTests.AppWithTable(factory);
        string api = $"/api/Apps/{appId}";
        await Read(await owner.PostAsync($"{api}/Queries/CreateSimpleQuery?queryName=Items&connectionName=Pg&schema=public&table={table}", null));
        await Read(await owner.PostAsync($"{api}/Forms/CreateForm", Json("""{"formName":"Order","queryName":"Items","fields":[]}""")));
        await Read(await owner.PostAsync($"{api}/Forms/CreateForm", Json("""{"formName":"Other","queryName":"Items","fields":[]}""")));
        await Read(await owner.PostAsync($"{api}/Forms/EnableEmbed?formName=Other", null));
        // EnableEmbed answers with the token itself as the JSON value, hence the cast of the whole
        // result.
        string token = (string)(await Read(await owner.PostAsync($"{api}/Forms/EnableEmbed?formName=Order", null)))!;

        var anonymous = factory.CreateClient();
        var form = await Read(await anonymous.GetAsync($"/api/Embed/{token}/Apps/{appId}/Forms/Order"));
        Assert.Equal("Order", (string?)form["spec"]!["formName"]);
        // The spec served to the anonymous caller carries no embedToken value.
        Assert.True(string.IsNullOrEmpty((string?)form["spec"]!["embedToken"]));
        Assert.False((await anonymous.GetAsync($"/api/Embed/{token}/Apps/{appId}/Forms/Other")).IsSuccessStatusCode);
        Assert.False((await anonymous.GetAsync($"/api/Embed/wrongtoken/Apps/{appId}/Forms/Order")).IsSuccessStatusCode);

        await Read(await anonymous.PostAsync($"/api/Embed/{token}/Apps/{appId}/CreateRecord", Json(new
        {
            formName = "Order",
            fields = new[] { new { name = "name", alias = "name", dataType = "Text" } },
            values = new object[] { "Stamp" }
        })));
        var data = await Read(await owner.PostAsync($"{api}/Schema/GetTableData?connectionName=Pg&maxRows=10", Json($$"""{"schema":"public","objectName":"{{table}}"}""")));
        Assert.Contains(data["data"]!, r => (string)r[1]! == "Stamp");
    }
}
