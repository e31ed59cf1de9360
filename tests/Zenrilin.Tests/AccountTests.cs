using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;

namespace Zenrilin.Tests;

/// <summary>
/// Microsoft and Google sign-in through the sign-in stand-in, and sign-out.
/// </summary>
public class AccountTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>
    /// Redirects and cookies are left to each test, so every Location and Set-Cookie can be
    /// asserted and a request carries only the cookies a test adds by hand.
    /// </summary>
    private readonly HttpClient app = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = false });
    /// <summary>
    /// Shared by all tests and never follows redirects, so the callback URL it answers with stays
    /// readable in Location.
    /// </summary>
    private static readonly HttpClient standIn = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Returns the "name=value" part of the first Set-Cookie starting with the prefix, ready for a
    /// Cookie header; a response with no such cookie throws and fails the test.
    /// </summary>
    private static string Cookie(HttpResponseMessage response, string prefix) =>
        response.Headers.GetValues("Set-Cookie").First(c => c.StartsWith(prefix)).Split(';')[0];

    /// <summary>Signin, then the stand-in's authorize page for the user: the callback's fields and the nonce cookie.</summary>
    private async Task<(Dictionary<string, string> Fields, string NonceCookie)> StartMicrosoftSignIn(string email)
    {
        var signin = await app.GetAsync("/account/Signin?provider=Microsoft");
        Assert.Equal(HttpStatusCode.Redirect, signin.StatusCode);
        // The Location from Signin already carries a query string, so the login hint and name are
        // appended with "&".
        string page = await standIn.GetStringAsync(signin.Headers.Location + $"&login_hint={Uri.EscapeDataString(email)}&name=Grace+Hopper");
        // Gathers every hidden form field on the returned page; values are HTML-decoded because
        // attribute text is escaped.
        var fields = Regex.Matches(page, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // The nonce cookie from Signin ties the callback to this browser, so it must go back with
        // the posted fields.
        return (fields, Cookie(signin, "nonce."));
    }

    private async Task<HttpResponseMessage> PostCallback(Dictionary<string, string> fields, string? nonceCookie)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/account/authcallback") { Content = new FormUrlEncodedContent(fields) };
        if (nonceCookie != null)
            request.Headers.Add("Cookie", nonceCookie);
        return await app.SendAsync(request);
    }

    private async Task<JObject> GetUser(string authCookie)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/User/GetUser");
        request.Headers.Add("Cookie", authCookie);
        return JObject.Parse(await (await app.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task MicrosoftSignInSetsTheCookieAndSignOutClearsIt()
    {
        string email = ZenrilinFactory.NewEmail();
        var (fields, nonce) = await StartMicrosoftSignIn(email);
        var callback = await PostCallback(fields, nonce);
        Assert.Contains("\"success\":true", await callback.Content.ReadAsStringAsync());
        string auth = Cookie(callback, "authtoken=");
        var user = await GetUser(auth);
        Assert.Equal(email, (string?)user["userEmail"]);
        Assert.Equal("Grace Hopper", (string?)user["userFullName"]);

        var signout = new HttpRequestMessage(HttpMethod.Get, "/account/Signout");
        signout.Headers.Add("Cookie", auth);
        var response = await app.SendAsync(signout);
        // Signout sends the browser to the logout page under the configured Microsoft login URL
        // and blanks the authtoken cookie.
        Assert.StartsWith(Environment.GetEnvironmentVariable("ZENRILIN_MICROSOFT_WINDOWS_LOGIN_URL") + "/", response.Headers.Location!.ToString());
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("authtoken=;"));
        Assert.Equal(HttpStatusCode.OK, (await standIn.GetAsync(response.Headers.Location)).StatusCode);

        Assert.Contains("/oauth2/logout", (await app.GetAsync("/account/SignoutFromAAD?tenantId=t1")).Headers.Location!.ToString());
        Assert.Equal("/goodbye", (await app.GetAsync("/account/LogoutCallback")).Headers.Location!.ToString());
        Assert.Contains("You have signed out.", await (await app.GetAsync("/goodbye")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ForgedOrReplayedMicrosoftCallbacksAreRefused()
    {
        var (fields, nonce) = await StartMicrosoftSignIn(ZenrilinFactory.NewEmail());

        // Another browser, without the nonce cookie, cannot use the token.
        Assert.Contains("Token verification failed", await (await PostCallback(fields, null)).Content.ReadAsStringAsync());

        // A token whose claims were changed no longer matches its signature.
        var parts = fields["id_token"].Split('.');
        // Base64url to plain Base64: swap the URL-safe characters and pad to a multiple of four,
        // e.g. a 10-character segment becomes 12.
        string payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '=')));
        // Back to Base64url without padding; header and signature are kept, so only the claims
        // differ from what was signed.
        string forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(Regex.Replace(payload, "\"email\":\"[^\"]+\"", "\"email\":\"boss@example.com\""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var forgedFields = new Dictionary<string, string>(fields) { ["id_token"] = $"{parts[0]}.{forged}.{parts[2]}" };
        var refused = await PostCallback(forgedFields, nonce);
        string refusedBody = await refused.Content.ReadAsStringAsync();
        Assert.True(refusedBody.Contains("Token verification failed"), refusedBody);
        // Passes when there is no Set-Cookie at all, or when none of them is authtoken.
        Assert.False(refused.Headers.TryGetValues("Set-Cookie", out var cookies) && cookies.Any(c => c.StartsWith("authtoken=")));
    }

    [Fact]
    public async Task GoogleSignInSetsTheCookieAndSignOutGoesToGoogle()
    {
        string email = ZenrilinFactory.NewEmail();
        var signin = await app.GetAsync("/account/Signin?provider=Google");
        var authorize = await standIn.GetAsync(signin.Headers.Location + $"&login_hint={Uri.EscapeDataString(email)}");
        var back = authorize.Headers.Location!;
        Assert.Equal("/account/googlecallback", back.AbsolutePath);

        var request = new HttpRequestMessage(HttpMethod.Get, back.PathAndQuery);
        // The Google callback also needs the nonce cookie that Signin set.
        request.Headers.Add("Cookie", Cookie(signin, "nonce."));
        var callback = await app.SendAsync(request);
        string auth = Cookie(callback, "authtoken=");
        Assert.Equal(email, (string?)(await GetUser(auth))["userEmail"]);

        // The code was used once: the same callback again fails at the token exchange.
        var replay = new HttpRequestMessage(HttpMethod.Get, back.PathAndQuery);
        replay.Headers.Add("Cookie", Cookie(signin, "nonce."));
        // The replay repeats the same code and nonce cookie.
        Assert.Contains("Error 100", await (await app.SendAsync(replay)).Content.ReadAsStringAsync());

        var signout = new HttpRequestMessage(HttpMethod.Get, "/account/Signout");
        signout.Headers.Add("Cookie", auth);
        Assert.Equal(Environment.GetEnvironmentVariable("ZENRILIN_GOOGLE_ACCOUNTS_URL") + "/logout", (await app.SendAsync(signout)).Headers.Location!.ToString());
    }
}
