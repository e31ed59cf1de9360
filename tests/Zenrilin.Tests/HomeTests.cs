/*
 * Checks three things without signing in: the home page references the /Home/InitJS script, that
 * script is served as JavaScript carrying feature flags and the product name, and an API route
 * answers 401 with a "not-logged-in" code.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Zenrilin.Tests;

public class HomeTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    [Fact]
    public async Task HomePageAnswers()
    {
        var response = await factory.CreateClient().GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("/Home/InitJS", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task InitJSIsAScriptCarryingTheFeatures()
    {
        var response = await factory.CreateClient().GetAsync("/Home/InitJS");
        // Only the media type is compared, so a charset parameter on the header does not matter.
        Assert.Equal("application/javascript", response.Content.Headers.ContentType?.MediaType);
        string script = await response.Content.ReadAsStringAsync();
        Assert.Contains("\"isSelfHosted\": false", script);
        Assert.Contains("productName: \"Zenrilin\"", script);
    }

    [Fact]
    public async Task ApiRouteWithoutSignInAnswersNotLoggedIn()
    {
        // The body is a plain empty JSON object; the 401 comes from the missing sign-in, not from
        // the route.
        var response = await factory.CreateClient().PostAsync("/api/Test/Test", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("not-logged-in", (string?)JObject.Parse(await response.Content.ReadAsStringAsync())["code"]);
    }
}
