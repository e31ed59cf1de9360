/*
 * Tests email one-time-code sign-in against a running server, Redis and a mail folder.
 * CodeMailedTo reads codes from the mail files, and EndCooldowns deletes the Redis cooldown keys
 * so a second send is accepted at once. The tests cover a new user's path through the profile
 * token to the auth cookie, a returning user's direct sign-in, the countdown of wrong tries, and
 * refusal of a bad address.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;

namespace Zenrilin.Tests;

/// <summary>
/// Email one-time-code sign-in, with the codes in Redis and the mail as files.
/// </summary>
public class OtpTests(ZenrilinFactory factory) : IClassFixture<ZenrilinFactory>
{
    /// <summary>
    /// Polls the mail folder up to 600 times at 100 ms, about a minute, and takes the first file
    /// addressed to the email. It returns the six digits inside &lt;b&gt; tags.
    /// </summary>
    private static async Task<string> CodeMailedTo(string email)
    {
        var folder = Environment.GetEnvironmentVariable("ZENRILIN_MAIL_FOLDER")!;
        for (int i = 0; i < 600; i++, await Task.Delay(100))
        {
            var mail = Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).FirstOrDefault(m => m.Contains($"To: {email}")) : null;
            if (mail != null)
                return Regex.Match(mail, @"<b>(\d{6})</b>").Groups[1].Value;
        }
        throw new TimeoutException($"No mail for {email}");
    }

    /// <summary>The cooldown between two codes for one address ends, as a minute passing would.</summary>
    private static async Task EndCooldowns()
    {
        using var redis = await ConnectionMultiplexer.ConnectAsync(Environment.GetEnvironmentVariable("ZENRILIN_REDIS")! + ",allowAdmin=true");
        // Only the first server's keys are scanned and deleted.
        foreach (var key in redis.GetServers()[0].Keys(pattern: "otp:*:cooldown"))
            await redis.GetDatabase().KeyDeleteAsync(key);
    }

    [Fact]
    public async Task NewUserSignsInWithACodeAndAProfileThenAgainStraightIn()
    {
        var client = factory.CreateClient();
        string email = ZenrilinFactory.NewEmail();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/Otp/SendOtpEmail?email={email}", null)).StatusCode);
        var login = JObject.Parse(await (await client.PostAsync($"/api/Otp/LoginUsingOtpCode?email={email}&otpCode={await CodeMailedTo(email)}", null)).Content.ReadAsStringAsync());
        // A first sign-in needs a profile, so it returns a profile token instead of a cookie.
        Assert.Equal(0, (int)login["loginStatus"]!); // NeedProfileInfo
        string profileToken = (string)login["profileToken"]!;

        // A full name of only whitespace is refused.
        var empty = await client.PostAsync($"/api/Otp/LoginUsingProfileToken?profileToken={profileToken}", new StringContent("""{"fullName":" "}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        var profile = await client.PostAsync($"/api/Otp/LoginUsingProfileToken?profileToken={profileToken}", new StringContent("""{"fullName":"Ada Lovelace"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, profile.StatusCode);
        // Keeps just "authtoken=value", dropping cookie attributes such as the path.
        string cookie = profile.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("authtoken=")).Split(';')[0];

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/User/GetUser");
        request.Headers.Add("Cookie", cookie);
        var user = JObject.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync());
        Assert.Equal("Ada Lovelace", (string?)user["userFullName"]);
        Assert.Equal(email, (string?)user["userEmail"]);
        Assert.False((bool)user["licensed"]!);

        // Deleting the first mail stops CodeMailedTo from returning the old code for the second
        // send.
        File.Delete(Directory.GetFiles(Environment.GetEnvironmentVariable("ZENRILIN_MAIL_FOLDER")!).Single(f => File.ReadAllText(f).Contains($"To: {email}")));
        await EndCooldowns();
        await client.PostAsync($"/api/Otp/SendOtpEmail?email={email}", null);
        var again = await client.PostAsync($"/api/Otp/LoginUsingOtpCode?email={email}&otpCode={await CodeMailedTo(email)}", null);
        // A known user with a profile signs in directly and gets the cookie.
        Assert.Equal(1, (int)JObject.Parse(await again.Content.ReadAsStringAsync())["loginStatus"]!); // LoginSuccessful
        Assert.Contains(again.Headers.GetValues("Set-Cookie"), c => c.StartsWith("authtoken="));
    }

    [Fact]
    public async Task WrongCodesCountDownThenTheCodeIsGoneAndASecondSendWaitsForTheCooldown()
    {
        var client = factory.CreateClient();
        string email = ZenrilinFactory.NewEmail();
        await client.PostAsync($"/api/Otp/SendOtpEmail?email={email}", null);
        string code = await CodeMailedTo(email);
        // Picks a wrong code that surely differs from the real one.
        string wrong = code == "000000" ? "111111" : "000000";

        // A second send before the cooldown ends is refused.
        var cooldown = await client.PostAsync($"/api/Otp/SendOtpEmail?email={email}", null);
        Assert.Equal(HttpStatusCode.BadRequest, cooldown.StatusCode);

        // The first four wrong tries report 4, 3, 2 and 1 attempts remaining.
        for (int remaining = 4; remaining >= 1; remaining--)
        {
            var response = await client.PostAsync($"/api/Otp/LoginUsingOtpCode?email={email}&otpCode={wrong}", null);
            Assert.Contains($"{remaining} attempt(s) remaining", await response.Content.ReadAsStringAsync());
        }
        Assert.Contains("Too many failed attempts", await (await client.PostAsync($"/api/Otp/LoginUsingOtpCode?email={email}&otpCode={wrong}", null)).Content.ReadAsStringAsync());
        // The fifth wrong try removed the code: the right one no longer works.
        Assert.Contains("expired", await (await client.PostAsync($"/api/Otp/LoginUsingOtpCode?email={email}&otpCode={code}", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnInvalidAddressIsRefused()
    {
        // An address with no "@" is refused before any mail is sent.
        var response = await factory.CreateClient().PostAsync("/api/Otp/SendOtpEmail?email=not-an-address", null);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
