using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;

using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// An app's queries, reports, forms, dashboards and semantic layers, over a PostgreSQL connection.
/// </summary>
public class ArtifactTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>An app with a PostgreSQL connection "Pg" and a table of its own in the postgres database.</summary>
    public static async Task<(HttpClient Owner, string AppId, string Table)> AppWithTable(ZenrilinFactory factory)
    {
        var (owner, appId) = await factory.CreateApp();
        string table = "items_" + Guid.NewGuid().ToString("N")[..8];
        await using (var db = new NpgsqlConnection($"Host=127.0.0.1;Database=postgres;Username={ConnectionTests.DbUser};Password={ConnectionTests.DbPassword}"))
        {
            await db.OpenAsync();
            await new NpgsqlCommand($"create table public.{table} (id serial primary key, name varchar(50) not null, price numeric(10,2), added date); insert into public.{table} (name, price, added) values ('Pen', 1.50, '2026-01-02'), ('Ink', 7.25, null)", db).ExecuteNonQueryAsync();
        }
        await Read(await owner.PostAsync($"/api/Apps/{appId}/Connections/PostConnection", Json(ConnectionTests.Postgres("Pg"))));
        return (owner, appId, table);
    }

    [Fact]
    public async Task QueriesAreDefinedAndARenameFollowsIntoFormsAndReports()
    {
        var (owner, appId, table) = await AppWithTable(factory);
        string api = $"/api/Apps/{appId}";
        await Read(await owner.PostAsync($"{api}/Queries/CreateSimpleQuery?queryName=Items&connectionName=Pg&schema=public&table={table}", null));
        var items = await Read(await owner.GetAsync($"{api}/Queries/GetQuery?name=Items"));
        Assert.Equal(["id", "name", "price", "added"], items["fields"]!.Select(f => (string)f["fieldName"]!));
        Assert.True((bool)items["queryBuilderData"]!["tables"]![0]!["columns"]![0]!["isPrimaryKey"]!);

        await Read(await owner.PostAsync($"{api}/Queries/CreateQuery", Json($$"""{"queryName":"Cheap","connectionName":"Pg","isCustomQuery":true,"statement":"select * from public.{{table}} where price < 5"}""")));
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/Queries/CreateQuery", Json("""{"queryName":"Cheap","connectionName":"Pg"}"""))).StatusCode);
        Assert.Equal(2, (await Read(await owner.GetAsync($"{api}/Queries/GetQueries"))).Count());

        await Read(await owner.PostAsync($"{api}/Forms/CreateForm", Json("""{"formName":"Item form","queryName":"Items"}""")));
        await Read(await owner.PostAsync($"{api}/Reports/CreateReport", Json("""{"reportName":"Item list","queryName":"Items","type":"Table"}""")));
        await Read(await owner.PostAsync($"{api}/Queries/RenameQuery?oldName=Items&newName=Products", null));
        Assert.Equal("Products", (string?)(await Read(await owner.GetAsync($"{api}/Forms/GetForm?name=Item%20form")))["queryName"]);
        Assert.Equal("Products", (string?)(await Read(await owner.GetAsync($"{api}/Reports/GetReport?name=Item%20list")))["queryName"]);

        items = await Read(await owner.GetAsync($"{api}/Queries/GetQuery?name=Products"));
        items["naturalLanguagePrompt"] = "all products";
        await Read(await owner.PostAsync($"{api}/Queries/UpdateQuery", Json(items.ToString())));
        Assert.Equal("all products", (string?)(await Read(await owner.GetAsync($"{api}/Queries/GetQuery?name=Products")))["naturalLanguagePrompt"]);
        await Read(await owner.DeleteAsync($"{api}/Queries/DeleteQuery?queryName=Cheap"));
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.GetAsync($"{api}/Queries/GetQuery?name=Cheap")).StatusCode);
    }

    [Theory]
    [InlineData("Forms", "Form", "formName", "description", """{"formName":"%","queryName":"Q","title":"t"}""")]
    [InlineData("Reports", "Report", "reportName", "description", """{"reportName":"%","queryName":"Q","type":"Table"}""")]
    [InlineData("SemanticLayers", "SemanticLayer", "semanticLayerName", "notes", """{"semanticLayerName":"%","connectionName":"Pg","notes":"n"}""")]
    public async Task ArtifactsAreCreatedListedUpdatedRenamedAndDeleted(string controller, string kind, string nameField, string changedField, string template)
    {
        var (owner, appId) = await factory.CreateApp();
        string api = $"/api/Apps/{appId}/{controller}";
        await Read(await owner.PostAsync($"{api}/Create{kind}", Json(template.Replace("%", "First"))));
        await Read(await owner.PostAsync($"{api}/Create{kind}", Json(template.Replace("%", "Second"))));
        Assert.Equal(["First", "Second"], (await Read(await owner.GetAsync($"{api}/Get{kind}s"))).Select(a => (string)a[nameField]!).Order());

        var first = (JObject)await Read(await owner.GetAsync($"{api}/Get{kind}?name=First"));
        first[changedField] = "changed";
        await Read(await owner.PostAsync($"{api}/Update{kind}", Json(first.ToString())));
        Assert.Equal("changed", (string?)(await Read(await owner.GetAsync($"{api}/Get{kind}?name=First")))[changedField]);

        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/Rename{kind}?oldName=First&newName=Second", null)).StatusCode);
        await Read(await owner.PostAsync($"{api}/Rename{kind}?oldName=First&newName=Third", null));
        var gone = await owner.GetAsync($"{api}/Get{kind}?name=First");
        Assert.False(gone.IsSuccessStatusCode);
        Assert.Contains("could not be found", (string?)JObject.Parse(await gone.Content.ReadAsStringAsync())["error"]);
        await Read(await owner.DeleteAsync($"{api}/Delete{kind}?{char.ToLower(kind[0])}{kind[1..]}Name=Third"));
        Assert.Equal(["Second"], (await Read(await owner.GetAsync($"{api}/Get{kind}s"))).Select(a => (string)a[nameField]!));
    }

    [Fact]
    public async Task DashboardsAndTheirSettingsAndAFormsEmbedToken()
    {
        var (owner, appId) = await factory.CreateApp();
        string api = $"/api/Apps/{appId}";
        await Read(await owner.PostAsync($"{api}/Dashboards/CreateDashboard", Json("""{"dashboardName":"Sales","items":[]}""")));
        await Read(await owner.PostAsync($"{api}/Dashboards/UpdateDashboardSettings?dashboardName=Sales", Json("""{"description":"Monthly"}""")));
        Assert.Equal("Monthly", (string?)Assert.Single(await Read(await owner.GetAsync($"{api}/Dashboards/GetDashboards")))["description"]);
        await Read(await owner.PatchAsync($"{api}/Dashboards/RenameDashboard?oldName=Sales&newName=Revenue", null));
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"{api}/Dashboards/GetDashboard?name=Sales")).StatusCode);
        await Read(await owner.DeleteAsync($"{api}/Dashboards/DeleteDashboard?dashboardName=Revenue"));

        await Read(await owner.PostAsync($"{api}/Forms/CreateForm", Json("""{"formName":"Signup","queryName":"Q"}""")));
        string token = (string)(await Read(await owner.PostAsync($"{api}/Forms/EnableEmbed?formName=Signup", null)))!;
        Assert.Equal(token, (string?)(await Read(await owner.GetAsync($"{api}/Forms/GetForm?name=Signup")))["embedToken"]);
    }

    [Fact]
    public async Task AViewerMayReadButNotChange()
    {
        var (owner, appId) = await factory.CreateApp();
        string viewerEmail = ZenrilinFactory.NewEmail();
        await owner.PostAsync($"/api/Apps/{appId}/Authorizations/AuthorizeUsers?roles=Viewer", Json($"\"{viewerEmail}\""));
        var viewer = factory.SignedIn(viewerEmail);
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync($"/api/Apps/{appId}/Reports/GetReports")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsync($"/api/Apps/{appId}/Reports/CreateReport", Json("""{"reportName":"R","queryName":"Q"}"""))).StatusCode);
    }
}
