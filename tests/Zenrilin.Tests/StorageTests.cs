/*
 * Checks apps, their settings and deletion, sharing by role, the current user and support mail
 * through the HTTP API, starting from an app and owner client made by the factory. Mail is checked
 * by reading the files in ZENRILIN_MAIL_FOLDER and matching a header line. Further users are
 * signed in with factory.SignedIn and judged by status codes.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// Apps, app management, sharing and the current user, on Azurite and Redis.
/// </summary>
public class StorageTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>
    /// A new owner sees exactly one app, the one just made, with the role string Owner.
    /// </summary>
    [Fact]
    public async Task CreatedAppIsListed()
    {
        var (owner, appId) = await factory.CreateApp("Inventory");
        var apps = await Read(await owner.GetAsync("/api/Apps/GetAuthorizedApps"));
        var app = Assert.Single(apps);
        Assert.Equal(appId, (string?)app["appId"]);
        Assert.Equal("Inventory", (string?)app["appName"]);
        Assert.Equal("Owner", (string?)app["userRoles"]);
    }

    /// <summary>
    /// A new app reports queryCount 0. ResetPublicApiKey answers the appId with a non-empty apiKey,
    /// and after DeleteApp the owner's list is empty.
    /// </summary>
    [Fact]
    public async Task OwnerManagesTheApp()
    {
        var (owner, appId) = await factory.CreateApp();
        var update = await owner.PostAsync($"/api/Apps/{appId}/AppManagement/UpdateAppSettings", Json("""{"name":"Renamed","description":"new","icon":"star","color":"red"}"""));
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);

        var info = await Read(await owner.GetAsync($"/api/Apps/{appId}/AppManagement/GetAppInfo"));
        Assert.Equal("Renamed", (string?)info["name"]);
        Assert.Equal(0, (int)info["queryCount"]!);

        var key = await Read(await owner.PostAsync($"/api/Apps/{appId}/AppManagement/ResetPublicApiKey", null));
        Assert.Equal(appId, (string?)key["appId"]);
        Assert.False(string.IsNullOrEmpty((string?)key["apiKey"]));

        Assert.Equal(HttpStatusCode.OK, (await owner.DeleteAsync($"/api/Apps/{appId}/AppManagement/DeleteApp")).StatusCode);
        Assert.Empty(await Read(await owner.GetAsync("/api/Apps/GetAuthorizedApps")));
    }

    [Fact]
    public async Task OwnerSharesTheAppAndTheInviteeIsMailed()
    {
        var (owner, appId) = await factory.CreateApp("Shared");
        string invitee = ZenrilinFactory.NewEmail();
        // The invitee's email is the JSON string body and the role is in the query string;
        // afterwards there are two authorizations, the owner's and the invitee's.
        var authorize = await owner.PostAsync($"/api/Apps/{appId}/Authorizations/AuthorizeUsers?roles=Viewer", Json($"\"{invitee}\""));
        Assert.Equal(HttpStatusCode.OK, authorize.StatusCode);

        var users = await Read(await owner.GetAsync($"/api/Apps/{appId}/Authorizations/GetAuthorizations"));
        Assert.Equal(2, users.Count());
        var one = await Read(await owner.GetAsync($"/api/Apps/{appId}/Authorizations/GetAuthorization?emailOrDomain={invitee}"));
        Assert.Equal("Viewer", (string?)one["userRoles"]);

        var mailFolder = Environment.GetEnvironmentVariable("ZENRILIN_MAIL_FOLDER")!;
        string? mail = null;
        // The invitation mail may be written after the response, so the folder is searched up to
        // 600 times, 100 ms apart, until a file addressed to the invitee appears. A folder that
        // does not yet exist counts as no mail.
        for (int i = 0; i < 600 && mail == null; i++, await Task.Delay(100))
            mail = Directory.Exists(mailFolder) ? Directory.GetFiles(mailFolder).Select(File.ReadAllText).FirstOrDefault(m => m.Contains($"To: {invitee}")) : null;
        Assert.NotNull(mail);
        // The mail names the app being shared.
        Assert.Contains("Shared", mail);

        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync($"/api/Apps/{appId}/Authorizations/UpdateUserRoles?emailOrDomain={invitee}&roles=Builder", null)).StatusCode);
        Assert.Equal("Builder", (string?)(await Read(await owner.GetAsync($"/api/Apps/{appId}/Authorizations/GetAuthorization?emailOrDomain={invitee}")))["userRoles"]);

        // After the removal only the owner's authorization is left.
        Assert.Equal(HttpStatusCode.OK, (await owner.DeleteAsync($"/api/Apps/{appId}/Authorizations/DeleteAuthorization?emailOrDomain={invitee}")).StatusCode);
        Assert.Single(await Read(await owner.GetAsync($"/api/Apps/{appId}/Authorizations/GetAuthorizations")));
    }

    /// <summary>
    /// GetUserData nests GetUser's email under user, sets isHostAdmin false for an ordinary owner,
    /// and lists the single app.
    /// </summary>
    [Fact]
    public async Task CurrentUserAndTheirApps()
    {
        var (owner, appId) = await factory.CreateApp();
        var user = await Read(await owner.GetAsync("/api/User/GetUser"));
        string email = (string)user["userEmail"]!;
        var data = await Read(await owner.GetAsync("/api/User/GetUserData"));
        Assert.Equal(email, (string?)data["user"]!["userEmail"]);
        Assert.False((bool)data["isHostAdmin"]!);
        Assert.Equal(appId, (string?)Assert.Single(data["authorizedApps"]!)["appId"]);
    }

    /// <summary>
    /// A viewer may read app info but gets 403 on the key reset, and a stranger gets 403. A User is
    /// refused a sheet write with 400 and a query schema with 403.
    /// </summary>
    [Fact]
    public async Task RolesAreEnforcedAndARoleChangeIsSeenOnTheNextRequest()
    {
        var (owner, appId) = await factory.CreateApp();
        string viewerEmail = ZenrilinFactory.NewEmail();
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync($"/api/Apps/{appId}/Authorizations/AuthorizeUsers?roles=Viewer", Json($"\"{viewerEmail}\""))).StatusCode);
        var viewer = factory.SignedIn(viewerEmail);
        // The stranger is signed in but was never authorized on the app.
        var stranger = factory.SignedIn(ZenrilinFactory.NewEmail());

        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync($"/api/Apps/{appId}/AppManagement/GetAppInfo")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync($"/api/Apps/{appId}/AppManagement/GetAppInfo")).StatusCode);
        var refused = await viewer.PostAsync($"/api/Apps/{appId}/AppManagement/ResetPublicApiKey", null);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        string userEmail = ZenrilinFactory.NewEmail();
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync($"/api/Apps/{appId}/Authorizations/AuthorizeUsers?roles=User", Json($"\"{userEmail}\""))).StatusCode);
        var user = factory.SignedIn(userEmail);
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsync($"/api/Apps/{appId}/Sheets/UpdateSheet", Json("""{"sheetName":"Made","queryName":"Q","columns":[]}"""))).StatusCode);
        // The empty list shows the refused write created no sheet.
        Assert.Empty(await Read(await owner.GetAsync($"/api/Apps/{appId}/Sheets/GetSheets")));
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync($"/api/Apps/{appId}/Data/GetQuerySchema", Json("""{"connectionName":"Pg","statement":"select 1"}"""))).StatusCode);

        // The viewer's authorization was read (and cached) above; the change must be seen.
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync($"/api/Apps/{appId}/Authorizations/UpdateUserRoles?emailOrDomain={viewerEmail}&roles=Owner", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await viewer.PostAsync($"/api/Apps/{appId}/AppManagement/ResetPublicApiKey", null)).StatusCode);
    }

    /// <summary>
    /// The support text holds a newline and a bold tag. In the mail the newline becomes &lt;br
    /// /&gt; and the tag is escaped, and the mail is found by its Reply-To line with the user's
    /// email.
    /// </summary>
    [Fact]
    public async Task SupportMailIsSentWithTheUserToReplyTo()
    {
        var (owner, appId) = await factory.CreateApp();
        string email = (string)(await Read(await owner.GetAsync("/api/User/GetUser")))["userEmail"]!;
        var response = await owner.PostAsync($"/api/Apps/{appId}/Mail/EmailSupport", Json("\"Line one\\n<b>two</b>\""));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var folder = Environment.GetEnvironmentVariable("ZENRILIN_MAIL_FOLDER")!;
        // Single also requires exactly one mail in the folder with this Reply-To line.
        var mail = Directory.GetFiles(folder).Select(File.ReadAllText).Single(m => m.Contains($"Reply-To: {email}"));
        Assert.Contains("Line one<br />&lt;b&gt;two&lt;/b&gt;", mail);
    }
}
