using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// Connections to MariaDB and PostgreSQL, the database-server routes and the hosted database.
/// </summary>
public class ConnectionTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    public static readonly string DbUser = Environment.GetEnvironmentVariable("ZENRILIN_DB_USER")!;
    public static readonly string DbPassword = Environment.GetEnvironmentVariable("ZENRILIN_DB_PASSWORD")!;

    public static object MariaDb(string name, string database = "mysql") => new { connectionName = name, providerName = "MYSQL", connectionString = $"Server=127.0.0.1;Port=3306;Database={database}", userName = DbUser, password = DbPassword };
    public static object Postgres(string name, string database = "postgres") => new { connectionName = name, providerName = "POSTGRES", connectionString = $"Host=127.0.0.1;Port=5432;Database={database}", userName = DbUser, password = DbPassword };

    [Fact]
    public async Task ConnectionsAreCreatedListedRenamedUpdatedAndDeleted()
    {
        var (owner, appId) = await factory.CreateApp();
        string api = $"/api/Apps/{appId}/Connections";
        await Read(await owner.PostAsync($"{api}/PostConnection", Json(MariaDb("Shop"))));
        await Read(await owner.PostAsync($"{api}/PostConnection", Json(Postgres("Ledger"))));

        var list = await Read(await owner.GetAsync($"{api}/GetConnections"));
        Assert.Equal(["Ledger", "Shop"], list.Select(c => (string)c["connectionName"]!).Order());
        Assert.Equal("MYSQL", (string?)(await Read(await owner.GetAsync($"{api}/GetConnectionHeader?name=Shop")))["providerName"]);

        var shop = await Read(await owner.GetAsync($"{api}/Shop"));
        Assert.Equal("**************", (string?)shop["password"]);

        // The masked password sent back keeps the stored one: the connection still works.
        shop["connectionString"] = "Server=127.0.0.1;Port=3306;Database=information_schema";
        await Read(await owner.PutAsync($"{api}/UpdateConnection", new StringContent(shop.ToString(), Encoding.UTF8, "application/json")));
        Assert.Contains("MariaDB", (string?)(await Read(await owner.GetAsync($"{api}/GetRdbmsInfo?connectionName=Shop")))["versionInfo"]);
        Assert.Contains("PostgreSQL", (string?)(await Read(await owner.GetAsync($"{api}/GetRdbmsInfo?connectionName=Ledger")))["versionInfo"]);

        await Read(await owner.PostAsync($"{api}/RenameConnection?oldName=Shop&newName=Store", null));
        await Read(await owner.GetAsync($"{api}/ClearCachedConnectionList"));
        Assert.Equal(["Ledger", "Store"], (await Read(await owner.GetAsync($"{api}/GetConnections"))).Select(c => (string)c["connectionName"]!).Order());

        await Read(await owner.DeleteAsync($"{api}/DeleteConnection?connectionName=Store"));
        Assert.Single(await Read(await owner.GetAsync($"{api}/GetConnections")));
        Assert.Equal("127.0.0.1", (string?)await Read(await owner.GetAsync($"{api}/GetServerIP")));
    }

    [Fact]
    public async Task SqliteIsOnlyForSelfHostedSites()
    {
        var (owner, appId) = await factory.CreateApp();
        string api = $"/api/Apps/{appId}/Connections";
        await Read(await owner.PostAsync($"{api}/PostConnection", Json(new { connectionName = "Local", providerName = "SQLITE", connectionString = "Data Source=/tmp/zenrilin-test.db" })));
        var info = await owner.GetAsync($"{api}/GetRdbmsInfo?connectionName=Local");
        Assert.Equal(HttpStatusCode.BadRequest, info.StatusCode);
        Assert.Contains("only available in self-hosted", await info.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("MySql")]
    [InlineData("Postgres")]
    public async Task DatabaseServersListCreateAndTest(string engine)
    {
        var (owner, appId) = await factory.CreateApp();
        string api = $"/api/Apps/{appId}/{engine}";
        object connection = engine == "MySql" ? MariaDb("Server") : Postgres("Server");
        string database = "zt" + Guid.NewGuid().ToString("N")[..10];

        await Read(await owner.PostAsync($"{api}/CreateDatabase?databaseName={database}", Json(connection)));
        Assert.Contains(database, (await Read(await owner.PostAsync($"{api}/GetDatabases", Json(connection)))).Select(d => (string)d!));
        await Read(await owner.PostAsync($"{api}/TestConnectionString", Json(connection)));

        var wrong = JObject.FromObject(connection);
        wrong["password"] = "wrong-password";
        var refused = await owner.PostAsync($"{api}/TestConnectionString", new StringContent(wrong.ToString(), Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains(engine == "MySql" ? "Access denied" : "password authentication failed", await refused.Content.ReadAsStringAsync());
        // A TLS mode that the connection string asks for is kept: the local server's certificate is not one it trusts.
        wrong = JObject.FromObject(connection);
        wrong["connectionString"] += ";SSL Mode=VerifyFull";
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/TestConnectionString", new StringContent(wrong.ToString(), Encoding.UTF8, "application/json"))).StatusCode);

        // A saved connection's placeholder password stands for its stored one, only for its own connection string.
        await Read(await owner.PostAsync($"/api/Apps/{appId}/Connections/PostConnection", Json(connection)));
        var saved = JObject.FromObject(connection);
        saved["password"] = "**************";
        Assert.Contains(database, (await Read(await owner.PostAsync($"{api}/GetDatabases", new StringContent(saved.ToString(), Encoding.UTF8, "application/json")))).Select(d => (string)d!));
        saved["connectionString"] += ";Timeout=5";
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync($"{api}/TestConnectionString", new StringContent(saved.ToString(), Encoding.UTF8, "application/json"))).StatusCode);
    }

    [Fact]
    public async Task AHostedDatabaseIsCreatedUsedAndTransferred()
    {
        var (owner, appId) = await factory.CreateApp();
        string api = $"/api/Apps/{appId}";
        Assert.True((bool)await Read(await owner.PostAsync($"{api}/Database/CanCreateDatabase", null)));
        await Read(await owner.PostAsync($"{api}/Database/CreateDatabase?connectionName=Hosted", null));
        // A connection name already taken: the database made for it is dropped again.
        Assert.False((await owner.PostAsync($"{api}/Database/CreateDatabase?connectionName=Hosted", null)).IsSuccessStatusCode);
        string email = (string)(await Read(await owner.GetAsync("/api/User/GetUser")))["userEmail"]!;
        Assert.Single(await factory.Services.GetRequiredService<Zenrilin.Models.IStorage>().GetDatabases(email));
        Assert.Contains("PostgreSQL", (string?)(await Read(await owner.GetAsync($"{api}/Connections/GetRdbmsInfo?connectionName=Hosted")))["versionInfo"]);

        // A tag made by hand, naming a database the connection does not hold, is refused.
        var anonymous = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        string forged = Zenrilin.Auth.KeyUtils.Base64UrlEncode(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new[] { "x@y.test", appId, "Hosted", "zdb_000000000000" })));
        Assert.DoesNotContain("Database transferred", await (await anonymous.GetAsync($"/DatabaseTransfer?tag={forged}")).Content.ReadAsStringAsync());

        string claimUrl = (string)(await Read(await owner.PostAsync($"{api}/Database/StartTransfer?connectionName=Hosted", null)))!;
        Assert.NotEmpty(claimUrl);
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var claimed = await browser.GetAsync(claimUrl);
        var back = claimed.Headers.Location!;
        Assert.Equal("/DatabaseTransfer", back.AbsolutePath);

        var page = await anonymous.GetAsync(back.PathAndQuery);
        Assert.Contains("Database transferred", await page.Content.ReadAsStringAsync());
        // The connection no longer owns the database: deleting it leaves the database alone.
        await Read(await owner.DeleteAsync($"{api}/Connections/DeleteConnection?connectionName=Hosted"));
    }
}
