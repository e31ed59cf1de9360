using System.Text;
using Newtonsoft.Json.Linq;

namespace Zenrilin.Tests;

/// <summary>
/// Request bodies and checked responses for the endpoint tests.
/// </summary>
public static class Api
{
    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    public static StringContent Json(object value) => Json(Newtonsoft.Json.JsonConvert.SerializeObject(value));

    /// <summary>The body of a successful response: JSON, or plain text as a string value.</summary>
    public static async Task<JToken> Read(HttpResponseMessage response)
    {
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return body.Length == 0 ? JValue.CreateNull() : response.Content.Headers.ContentType?.MediaType is "text/plain" or "text/csv" or "application/javascript" ? new JValue(body) : JToken.Parse(body);
    }
}
