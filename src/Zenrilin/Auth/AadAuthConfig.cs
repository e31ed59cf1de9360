/*
 * Builds Microsoft identity platform login and logout URLs and supplies the token endpoint and
 * signing keys that AadAuth uses. The OpenID discovery document is downloaded once into a static
 * field shared by all instances. Signing keys come from that document's jwks_uri and are cached as
 * raw JSON in the distributed cache for 24 hours. FetchAndCachePublicKeys fills that cache,
 * GetCachedPublicKeys only reads it, and GetPublicKey picks one key by kid.
 */
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zenrilin.Auth
{
	public class AadAuthConfig
	{
		private const string Tenant = "common";

		internal const string ConsumerTenantId = "9188040d-6c67-4c5b-b112-36a304b66dad";
		public static readonly string ConsumerLogoutUrlTemplate = ApplicationSettings.MicrosoftLiveLoginUrl + "/oauth20_logout.srf?client_id={0}&redirect_uri={1}";

		public static readonly string OrganizationsLogoutUrlTemplate = ApplicationSettings.MicrosoftWindowsLoginUrl + "/{0}/oauth2/logout?post_logout_redirect_uri={1}";

		/// <summary>
		/// Null until the first GetTokenEndpoint or FetchAndCachePublicKeys call, and never
		/// refreshed after that.
		/// </summary>
		static OpenIdConfig openIdConfig;

		//============================
		// Download the AAD OpenID config to get the public keys url
		// https://login.microsoftonline.com/common/.well-known/openid-configuration
		//============================
		public readonly string AuthorizationUrl = ApplicationSettings.MicrosoftLoginUrl + "/common/oauth2/v2.0/authorize";

		private static readonly string AadOpenIdConfigUrl = ApplicationSettings.MicrosoftLoginUrl + "/common/v2.0/.well-known/openid-configuration";
		
		public AadAuthConfig()
		{
		}


		public string GetLogoutUrl( string tenantId, string clientId, string redirectUri )
		{
			// A consumer tenant id selects the consumer template and fills it with the client id.
			// Any other tenant id goes into the path, and clientId is then unused. The redirect is
			// URL-encoded in both cases, so ':' becomes %3A and '/' becomes %2F.
			if( tenantId == ConsumerTenantId )
			{
				return string.Format( ConsumerLogoutUrlTemplate, clientId, WebUtility.UrlEncode( redirectUri ) );
			}
			else
			{
				return string.Format( OrganizationsLogoutUrlTemplate, tenantId, WebUtility.UrlEncode( redirectUri ) );
			}

		}


		public async Task<string> GetTokenEndpoint()
		{
			if (openIdConfig == null)
			{
				openIdConfig = await ConfigCommon.GetOpenIdConfig(AadAuthConfig.AadOpenIdConfigUrl).ConfigureAwait(false);
			}
			return openIdConfig.token_endpoint;
		}


		public static AadKey GetPublicKey(AadPublicKeys keys, string kid)
		{
			if (keys.keys == null)
			{
				return null;
			}

			// No match gives null, and AadAuth.VerifyToken then rejects the token. If several keys
			// share a kid, the first one wins.
			return keys.keys.Where(k => k.kid == kid).FirstOrDefault();
		}


		private const string AadPublicKeysCacheKey = "AadOpenIdKeys";

		public static async Task<AadPublicKeys> FetchAndCachePublicKeys(IDistributedCache cache)
		{
			AadPublicKeys publicKeys = await GetCachedPublicKeys(cache);
			if (publicKeys != null)
			{
				return publicKeys;
			}

			if( openIdConfig == null )
			{
				openIdConfig = await ConfigCommon.GetOpenIdConfig(AadAuthConfig.AadOpenIdConfigUrl).ConfigureAwait(false);
			}

			string publicKeysJson = await ConfigCommon.FetchJson(openIdConfig.jwks_uri).ConfigureAwait(false);

			// The raw JSON is stored, so each GetCachedPublicKeys call deserializes it again.
			await cache.SetStringAsync(AadPublicKeysCacheKey, publicKeysJson, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(24) });

			publicKeys = JsonConvert.DeserializeObject<AadPublicKeys>(publicKeysJson);

			return publicKeys;
		}


		public static async Task<AadPublicKeys> GetCachedPublicKeys(IDistributedCache cache)
		{
			string json = await cache.GetStringAsync(AadPublicKeysCacheKey);
			if (json == null)
			{
				return null;
			}

			return JsonConvert.DeserializeObject<AadPublicKeys>(json);
		}
	}
}
