using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zenrilin.Auth
{
    /// <summary>
    /// Shared fetch helpers for the OpenID metadata and key set.
    /// </summary>
    public class ConfigCommon
    {
        // SocketsHttpHandler is the fix for long-lived instances that still respect DNS changes.
        // It creates and disposes connections periodically.
        private static readonly HttpClient SharedHttpClient = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        });

        public static async Task<string> FetchJson( string url )
        {
			// GetStringAsync throws on a non-success status, so callers see an exception rather
			// than empty JSON.
			return await SharedHttpClient.GetStringAsync(url).ConfigureAwait(false);
		}

		public static async Task<OpenIdConfig> GetOpenIdConfig( string url )
		{
			string jsonResponse = await FetchJson(url).ConfigureAwait(false);
			var config = JsonConvert.DeserializeObject<OpenIdConfig>(jsonResponse);

			return config;
		}
	}
}
