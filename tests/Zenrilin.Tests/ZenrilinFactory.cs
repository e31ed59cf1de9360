using Microsoft.AspNetCore.Mvc.Testing;
using Zenrilin.Models;

namespace Zenrilin.Tests;

/// <summary>
/// Starts the program through its own Program.cs, with the settings and services test.sh starts.
/// </summary>
public class ZenrilinFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A client signed in as the given user, through the token cookie the program's own
    /// TokenGenerator makes from VDB_TOKEN_SECRET.
    /// </summary>
    public HttpClient SignedIn(string email)
    {
        var client = CreateClient();
        var token = new TokenPayload(Guid.NewGuid().ToString("N"), email, email.Split('@')[0], email, false, "Email")
            .BuildToken(new TokenGenerator(ApplicationSettings.TokenSecret));
        client.DefaultRequestHeaders.Add("Cookie", $"authtoken={token}");
        return client;
    }

    public static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Creates an app owned by a new user; returns that user's client and the app's id.
    /// </summary>
    public async Task<(HttpClient Owner, string AppId)> CreateApp(string name = "Test app")
    {
        var owner = SignedIn(NewEmail());
        var response = await owner.PostAsync($"/api/Apps/CreateApp?appName={Uri.EscapeDataString(name)}&description=d&icon=i&color=c", null);
        response.EnsureSuccessStatusCode();
        return (owner, await response.Content.ReadAsStringAsync());
    }
}
