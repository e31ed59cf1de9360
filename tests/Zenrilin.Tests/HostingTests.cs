/*
 * Tests self-host setup, the site routes, billing with the Paddle webhook, and demo app
 * provisioning through the HTTP API. Host scripts must name the host and the container image, and
 * only the user who created the host can see it. Billing goes through these steps: create an org,
 * set its members, then post a Paddle-style webhook event that counts only with a valid HMAC
 * signature. Demo provisioning copies the app named by an environment variable, which this test
 * sets.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using static Zenrilin.Tests.Api;

namespace Zenrilin.Tests;

/// <summary>
/// Self-hosting setup, the site routes, billing and the Paddle webhook, and the demo app.
/// </summary>
public class HostingTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    [Fact]
    public async Task AHostIsCreatedAndItsScriptsNameItAndTheCurrentImage()
    {
        var user = factory.SignedIn(ZenrilinFactory.NewEmail());
        string hostId = (string)(await Read(await user.PostAsync("/api/HostSetup/CreateHost", null)))!;
        // A second CreateHost for the same user returns the same host id instead of making
        // another.
        Assert.Equal(hostId, (string?)await Read(await user.PostAsync("/api/HostSetup/CreateHost", null)));

        var scripts = await Read(await user.PostAsync($"/api/HostSetup/GetDeploymentScripts?hostId={hostId}", null));
        // Each of the four script texts contains the host id.
        Assert.All(new[] { "bashDockerScript", "windowsDockerScript", "windowsScript", "cloudScript" }, s => Assert.Contains(hostId, (string)scripts[s]!));
        string bash = await (await user.GetAsync($"/api/HostSetup/DownloadScript?hostId={hostId}&scriptType=bash-docker")).Content.ReadAsStringAsync();
        Assert.Contains("zentetia/zentetia-x64:v262", bash);
        // Another signed-in user gets 404 for this host.
        Assert.Equal(HttpStatusCode.NotFound, (await factory.SignedIn(ZenrilinFactory.NewEmail()).PostAsync($"/api/HostSetup/GetDeploymentScripts?hostId={hostId}", null)).StatusCode);

        Assert.Equal("", (string?)(await Read(await user.GetAsync("/api/Site/GetSiteMessage")))["message"]);
        // GetSystemInfo answers 400 here.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync("/api/Site/GetSystemInfo")).StatusCode);
    }

    /// <summary>
    /// Builds a body with a Paddle-Signature header, "ts=&lt;unix seconds&gt;;h1=&lt;hex&gt;". The
    /// hex is the lower-case HMAC-SHA256 of "ts:body" keyed by the secret, so the webhook refuses
    /// it whenever the secret differs.
    /// </summary>
    private static StringContent Signed(string body, string secret)
    {
        string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        string h1 = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{ts}:{body}"))).ToLowerInvariant();
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        content.Headers.Add("Paddle-Signature", $"ts={ts};h1={h1}");
        return content;
    }

    [Fact]
    public async Task AnOrgIsUnpaidUntilASignedSubscriptionEventRecordsItsSubscription()
    {
        string email = ZenrilinFactory.NewEmail();
        var admin = factory.SignedIn(email);
        Assert.Equal("pri_zenrilin_team_monthly", (string?)(await Read(await admin.GetAsync("/api/Billing/GetPriceList")))[0]!["priceId"]);
        // A new user belongs to no org yet.
        Assert.Null((await Read(await admin.GetAsync("/api/Billing/GetBillingInfo")))["org"]);

        var org = await Read(await admin.PostAsync("/api/Billing/CreateOrg", Json("""{"name":"Acme"}""")));
        string orgId = (string)org["orgId"]!;
        string member = ZenrilinFactory.NewEmail();
        // The second member's unknown role "anything" is stored as "user".
        await Read(await admin.PostAsync("/api/Billing/SetOrgMembers", Json(new[] { new { email, role = "admin" }, new { email = member, role = "anything" } })));
        var info = await Read(await admin.GetAsync("/api/Billing/GetBillingInfo"));
        Assert.Equal("user", (string?)info["members"]!.Single(m => (string)m["email"]! == member)["role"]);
        // Cancelling a subscription the org does not have fails.
        Assert.False((await admin.PostAsync("/api/Billing/CancelSubscription?subscriptionId=sub_none", null)).IsSuccessStatusCode);

        // A unique id keeps parallel runs from sharing a subscription.
        string subscriptionId = "sub_" + Guid.NewGuid().ToString("N")[..12];
        string created = Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            event_type = "subscription.created",
            data = new
            {
                id = subscriptionId, status = "active", custom_data = new { orgId },
                items = new[] { new { quantity = 2, price = new { id = "pri_zenrilin_team_monthly" } } },
                current_billing_period = new { ends_at = DateTime.UtcNow.AddDays(30).ToString("o") }
            }
        });
        var anonymous = factory.CreateClient();
        // With no signature, or with one made from the wrong secret, the event is refused with
        // 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/webhooks/paddle", new StringContent(created, Encoding.UTF8, "application/json"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/webhooks/paddle", Signed(created, "not-the-secret"))).StatusCode);
        // Refused events record nothing.
        Assert.Empty((await Read(await admin.GetAsync("/api/Billing/GetBillingInfo")))["subscriptions"]!);
        await Read(await anonymous.PostAsync("/webhooks/paddle", Signed(created, Environment.GetEnvironmentVariable("ZENRILIN_PADDLE_WEBHOOK_SECRET")!)));
        var subscription = Assert.Single((await Read(await admin.GetAsync("/api/Billing/GetBillingInfo")))["subscriptions"]!);
        // The item's quantity 2 and its price id become product Team with a count of 2.
        Assert.Equal(("Team", 2), ((string?)subscription["product"], (int)subscription["count"]!));

        // The stand-in of Paddle holds the subscription only because this test's own call made it.
        await new HttpClient().PostAsync($"{Environment.GetEnvironmentVariable("ZENRILIN_STANDINS_URL")}/standin/paddle/subscriptions/{subscriptionId}", null);
        await Read(await admin.PostAsync($"/api/Billing/CancelSubscription?subscriptionId={subscriptionId}", null));
    }

    [Fact]
    public async Task ADemoAppIsProvisionedWithItsDatabaseAndTheDemoArtifacts()
    {
        var (owner, sourceAppId) = await factory.CreateApp("Demo source");
        await Read(await owner.PostAsync($"/api/Apps/{sourceAppId}/Queries/CreateQuery", Json("""{"queryName":"Tracks","connectionName":"Demo","isCustomQuery":true,"statement":"select name, unit_price from track order by track_id","fields":[{"fieldName":"name","dataType":"Text"},{"fieldName":"unit_price","dataType":"Real"}]}""")));
        // The environment variable tells ProvisionDemoApp which app to copy, so it must be set
        // before that call.
        Environment.SetEnvironmentVariable("ZENRILIN_DEMO_SOURCE_APP_ID", sourceAppId);

        var user = factory.SignedIn(ZenrilinFactory.NewEmail());
        string demoAppId = (string)(await Read(await user.PostAsync("/api/Demo/ProvisionDemoApp", null)))!;
        // The new user's only app is the provisioned one, named "Demo".
        Assert.Equal("Demo", (string?)Assert.Single(await Read(await user.GetAsync("/api/Apps/GetAuthorizedApps")))["appName"]);
        var tracks = await Read(await user.PostAsync($"/api/Apps/{demoAppId}/Data/RunQuery?maxRows=100", Json("""{"queryName":"Tracks","parameterValues":[]}""")));
        // The Tracks query came over from the source app, and its first row is read from the demo
        // database.
        Assert.Equal("Harbour Song", (string?)tracks["data"]![0]![0]);
    }
}
