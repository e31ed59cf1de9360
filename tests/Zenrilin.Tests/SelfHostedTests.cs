/*
 * Covers the self-hosted mode, where sign-in, email codes, apps and artifacts go through the
 * hosting service. SignIn walks the redirects by hand. The app's sign-in route points at the
 * hosting service, and a second client asks that service for a callback for the given email. The
 * callback path is handed back unvisited so a test can replay or alter it. The last test drives
 * RemoteStorage directly, with its own memory cache, to check reads after writes.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Zenrilin.Models;
using Zenrilin.Specification;

using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// The self-hosted mode (ZENRILIN_SAAS_MODE unset; test.sh runs these in a process of their own):
/// sign-in, apps and artifacts through the hosting service.
/// </summary>
[Trait("Category", "SelfHosted")]
public class SelfHostedTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>Signs in through the hosting service's page; returns the client and the id_token it was given.</summary>
    private async Task<(HttpClient Client, string Callback)> SignIn(string email)
    {
        // Redirects are off so each hop's Location header can be read instead of followed.
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var toHosting = (await client.GetAsync("/accountself/Signin?provider=Google")).Headers.Location!;
        using var hosting = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The hop to the hosting service leaves the in-process server, so it goes through a plain
        // HttpClient.
        var back = (await hosting.GetAsync($"{toHosting}&email={Uri.EscapeDataString(email)}&name=Someone")).Headers.Location!;
        return (client, back.PathAndQuery);
    }

    [Fact]
    public async Task TheHostOwnerSignsInAndBuildsAnAppOnTheHostingService()
    {
        var (owner, callback) = await SignIn(Environment.GetEnvironmentVariable("ZENRILIN_HOST_OWNER")!);
        // Keeps the callback up to and including its last %24 and swaps what follows, so only the
        // token's final part differs; that callback must fail.
        string forged = callback[..(callback.LastIndexOf("%24") + 3)] + "Zm9yZ2Vk";
        Assert.Contains("\"success\":false", await (await owner.GetAsync(forged)).Content.ReadAsStringAsync());
        // The forged attempt did not use up the genuine callback.
        Assert.Contains("\"success\":true", await (await owner.GetAsync(callback)).Content.ReadAsStringAsync());
        string appId = (string)(await Read(await owner.PostAsync("/api/Apps/CreateApp?appName=Local&description=d&icon=i&color=c", null)))!;
        string api = $"/api/Apps/{appId}";

        // A fresh SQLite file in the temp folder is filled and closed before the app is given its
        // path as a connection.
        string file = Path.Combine(Path.GetTempPath(), $"zenrilin-{Guid.NewGuid():N}.db");
        await using (var db = new SqliteConnection($"Data Source={file}"))
        {
            await db.OpenAsync();
            await new SqliteCommand("create table items (id integer primary key, name text); insert into items (name) values ('Pen'), ('Ink')", db).ExecuteNonQueryAsync();
        }
        await Read(await owner.PostAsync($"{api}/Connections/PostConnection", Json(new { connectionName = "Local", providerName = "SQLITE", connectionString = $"Data Source={file}" })));
        await Read(await owner.PostAsync($"{api}/Queries/CreateQuery", Json("""{"queryName":"Items","connectionName":"Local","isCustomQuery":true,"statement":"select * from items"}""")));
        await Read(await owner.PostAsync($"{api}/Forms/CreateForm", Json("""{"formName":"Item form","queryName":"Items"}""")));
        Assert.Equal(2, (await Read(await owner.GetAsync($"{api}/Data/GetForm?formName=Item%20form&includeData=true")))["data"]!.Count());
        var sql = await Read(await owner.PostAsync($"{api}/AI/TranslateNaturalLanguage?connectionName=Local", Json(new { naturalLanguage = "all items", isQuery = true })));
        // The returned SQL qualifies the table with the main schema and double-quotes each name.
        Assert.Equal("select * from \"main\".\"items\"", (string?)sql["sql"]);
        var upload = new MultipartFormDataContent { { new StringContent("local attachment"), "file", "note.txt" } };
        string attachmentId = (string)(await Read(await owner.PostAsync($"{api}/Attachment/UploadAttachment", upload)))["id"]!;
        Assert.Equal("local attachment", await (await owner.GetAsync($"{api}/Attachment/DownloadAttachment?attachmentId={attachmentId}&fileName=note.txt&mimeType=text/plain")).Content.ReadAsStringAsync());

        // A token is good once, and only the host's owners create apps.
        var (again, _) = await SignIn("someone@example.com");
        Assert.Contains("\"success\":false", await (await again.GetAsync(callback)).Content.ReadAsStringAsync());
        var (other, otherCallback) = await SignIn("someone@example.com");
        await other.GetAsync(otherCallback);
        // The second user, signed in but not a host owner, gets 400 from CreateApp and no access
        // to the owner's app.
        Assert.Equal(HttpStatusCode.BadRequest, (await other.PostAsync("/api/Apps/CreateApp?appName=X&description=d&icon=i&color=c", null)).StatusCode);
        Assert.False((await other.GetAsync($"{api}/Queries/GetQueries")).IsSuccessStatusCode);
    }

    /// <summary>
    /// Reads the code from the hosting service's mail log and proves another six-digit code is
    /// refused. It then logs in and completes the profile; a new user has no apps.
    /// </summary>
    [Fact]
    public async Task AnEmailCodeFromTheHostingServiceSignsANewUserIn()
    {
        var client = factory.CreateClient();
        string email = ZenrilinFactory.NewEmail();
        await Read(await client.PostAsync($"/api/Otp/SendOtpEmail?email={email}", null));
        string mail = await File.ReadAllTextAsync(Path.Combine(Path.GetTempPath(), "zenrilin-standins", "hosting-mail.log"));
        // Searching from the last To: line for this address takes the newest mail, and the six
        // digits after "code is" are the code.
        string code = System.Text.RegularExpressions.Regex.Match(mail[mail.LastIndexOf($"To: {email}")..], @"code is (\d{6})").Groups[1].Value;
        // The wrong code is 000000, or 000001 when the real code is 000000, so it never matches.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/Otp/LoginUsingOtpCode?email={email}&otpCode={(code == "000000" ? "000001" : "000000")}", null)).StatusCode);
        var login = await Read(await client.PostAsync($"/api/Otp/LoginUsingOtpCode?email={email}&otpCode={code}", null));
        await Read(await client.PostAsync($"/api/Otp/LoginUsingProfileToken?profileToken={login["profileToken"]}", Json("""{"fullName":"New User"}""")));
        Assert.Empty(await Read(await client.GetAsync("/api/Apps/GetAuthorizedApps")));
    }

    /// <summary>
    /// Each read follows a write and must show it, so creating, updating and renaming a query each
    /// have to drop what GetQuery and GetQueries cached; the first GetQuery runs before Q exists.
    /// </summary>
    [Fact]
    public async Task AChangeDropsTheCachedRead()
    {
        var storage = new RemoteStorage(new MemoryCache(new MemoryCacheOptions()));
        string appId = await storage.CreateApp(new AuthorizationEntity { AppName = "Cache", EmailOrDomain = ZenrilinFactory.NewEmail(), UserRoles = "Owner" });
        Assert.Null(await storage.GetQuery(appId, "Q"));
        await storage.CreateQuery(appId, new Query { QueryName = "Q", ConnectionName = "Pg", Statement = "select 1" });
        Assert.Single(await storage.GetQueries(appId));
        await storage.UpdateQuery(appId, new Query { QueryName = "Q", ConnectionName = "Pg", Statement = "select 2" });
        Assert.Equal("select 2", (await storage.GetQuery(appId, "Q")).Statement);
        await storage.RenameQuery(appId, "Q", "R");
        Assert.Equal("R", (await storage.GetQueries(appId)).Single().QueryName);
    }
}
