/*
 * Calls the Paddle billing API through one shared static HttpClient to change a subscription's
 * item quantity or to cancel it. The static constructor picks the base URL and bearer key from
 * application settings according to IsLive, and every request sends that key in its Authorization
 * header. A non-success status becomes an ApplicationException carrying Paddle's error detail, or
 * the raw body when no detail can be read.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenrilin.Models
{
    public class PaddleApiClient
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly string apiKey;
        private static readonly string baseUrl;

        private static readonly bool IsLive = true;
        
        static PaddleApiClient()
        {
            if (IsLive)
            {
                baseUrl = ApplicationSettings.PaddleApiUrl;
                apiKey = Zenrilin.ApplicationSettings.PaddleApiKeyLive;
            }
            else
            {
                baseUrl = ApplicationSettings.PaddleSandboxApiUrl;
                apiKey = Zenrilin.ApplicationSettings.PaddleApiKeySandbox;
            }
        }

        public static async Task UpdateSubscriptionQuantity(string subscriptionId, string priceId, int quantity)
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, $"{baseUrl}/subscriptions/{subscriptionId}");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            // Serializes to a body of the form {"items":[{"price_id":…,"quantity":…}]}, with one
            // item whose price gets the new quantity.
            var body = new
            {
                items = new[]
                {
                    new
                    {
                        price_id = priceId,
                        quantity = quantity
                    }
                }
            };
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                var paddleError = ExtractPaddleErrorDetail(error);
                throw new ApplicationException("Update subscription quantity failed: " + (paddleError ?? error));
            }
        }

        public static async Task CancelSubscription(string subscriptionId)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/subscriptions/{subscriptionId}/cancel");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            // The cancel request is sent with an empty JSON object as its body.
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

            var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode) {
                var error = await response.Content.ReadAsStringAsync();
                var paddleError = ExtractPaddleErrorDetail(error);
                throw new ApplicationException("Cancel subscription failed: Paddle: " + (paddleError ?? error));
            }
        }

        /// <summary>
        /// Returns error.detail from a JSON error body. It returns null when the body is not valid
        /// JSON or has no such path, and callers then fall back to the raw text.
        /// </summary>
        private static string? ExtractPaddleErrorDetail(string responseBody)
        {
            try
            {
                var json = JObject.Parse(responseBody);
                return json["error"]?["detail"]?.ToString();
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
