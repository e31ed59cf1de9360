using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Zenrilin.Auth
{
	/// <summary>
	/// Builds Microsoft sign-in and sign-out redirects, validates id tokens and exchanges
	/// authorization codes for tokens.
	/// </summary>
	public class AadAuth
	{
		//============================
		/// <summary>
		/// A challenge is when we must send the user an HTML page (usually a login redirect), instead of serving the requested API/data.
		/// This call sets the response HttpStatusCode to a 302 Redirect to Azure AD for login.
		/// 
		/// Reference: https://docs.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-implicit-grant-flow
		/// </summary>
		//============================
		public static void RedirectToLogin(HttpContext httpContext, string state, string redirectUri, string aadApplicationId)
		{
			var aadAuthConfig = (AadAuthConfig)httpContext.RequestServices.GetService(typeof(AadAuthConfig));
			IConfiguration configuration = (IConfiguration)httpContext.RequestServices.GetService(typeof(IConfiguration));

			var request = httpContext.Request;
			var response = httpContext.Response;

			// Although we don't use id_tokens on the server, we should request both types of tokens in order to render web pages in the client.
			// For instance, after receiving an access_token the client does get the user name by calling the server, 
			// while after receiving the id_token requires no network access (it just needs to deserialize the given JWT): useful when the server is inaccessible

			// Setup OpenID nonce to avoid replay attacks
			AuthUtils.SetNonceCookie(request, response, out string nonce);

			// State is escaped so it survives as one query value; null or empty becomes an empty
			// state parameter.
			string requestedState = string.IsNullOrEmpty(state) ? string.Empty : Uri.EscapeDataString(state);
			string url = aadAuthConfig.AuthorizationUrl;
			// The redirect URI is inserted unescaped, while scope was URL-encoded when the static
			// field was initialised.
			var redirectUrl = $"{url}" +
				$"?client_id={aadApplicationId}" +
				$"&prompt=select_account" +
				$"&redirect_uri={redirectUri}" +
				$"&response_mode=form_post" +
				$"&response_type=id_token+code" +
				$"&scope={scope}" +
				$"&nonce={nonce}" +
				$"&state={requestedState}";

			// The nonce cookie was appended before the redirect, so the browser stores it with the
			// 302 response.
			response.Redirect(redirectUrl);
		}
		//============================
		/// <summary>
		/// Used for implicit flow.
		/// 
		/// See:
		/// https://docs.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-implicit-grant-flow#send-the-id_token-to-the-api
		/// </summary>
		//============================
		public static ClaimsPrincipal VerifyToken(string tokenString, AadPublicKeys publicKeys, HttpContext httpContext, string aadApplicationId)
		{
			// Empty tokens and missing keys return null rather than throwing, so callers treat
			// them as signed out.
			if (string.IsNullOrEmpty(tokenString))
			{
				return null;
			}

			if (publicKeys == null)
			{
				return null;
			}

			AadAuthConfig aadAuthConfig = (AadAuthConfig)httpContext.RequestServices.GetService(typeof(AadAuthConfig));
			IConfiguration configuration = (IConfiguration)httpContext.RequestServices.GetService(typeof(IConfiguration));

			try
			{
				var handler = new JwtSecurityTokenHandler();
				// ReadToken only parses the token; the signature is checked later by
				// ValidateToken.
				var jwtToken = (JwtSecurityToken)handler.ReadToken(tokenString);

				// Only RS256 is accepted, because the key built below is an RSA key.
				if (jwtToken.Header.Alg != "RS256")
				{
					return null; // Algorithm mismatch
				}

				// Validate the nonce
				if (!AuthUtils.VerifyNonceUsingCookie(jwtToken, httpContext.Request))
				{
					return null;
				}

				// Without a key id there is no way to pick a key from the published set.
				if (jwtToken.Header.Kid == null)
				{
					return null; // Public key ID is missing
				}

				var keyIdentifier = jwtToken.Header.Kid;

				// Get public key
				AadKey publicKey = AadAuthConfig.GetPublicKey(publicKeys, keyIdentifier);
				if (publicKey == null)
				{
					return null; // Public Key not found on server
				}

				// Create RSA provider
				var rsa = VerificationUtils.CreateRsaProvider(publicKey.n, publicKey.e);

				// Specify details of the token to be verified
				var validationParameters = new TokenValidationParameters
				{
					RequireExpirationTime = true,
					RequireSignedTokens = true,
					ValidateLifetime = true,
					ValidateAudience = true,
					ValidateIssuer = false,
					ValidAudience = aadApplicationId,
					ClockSkew = ClockSkewTimeSpan,
					IssuerSigningKeyResolver = (token, securityToken, keyIdentifier, validationParameters) =>
					{
								// The resolver ignores its arguments and always returns the single
								// key chosen by kid above.
								return new List<SecurityKey> { new RsaSecurityKey(rsa) };
							}
				};

				// ValidateToken checks signature, lifetime and audience; issuer is not checked
				// because ValidateIssuer is false.
				return handler.ValidateToken(tokenString, validationParameters, out var validatedToken);
			}
			catch( SecurityTokenExpiredException )
			{
				// expired tokens are not an error condition
			}
			catch( Exception e )
			{
				// Any other failure is traced and the method returns null.
				System.Diagnostics.Trace.TraceError( e.Message );
			}
			return null;
		}


		public static string GetCallbackUriLeftPart( Uri requestUri )
		{
			string callbackUri = requestUri.GetLeftPart(UriPartial.Authority);

			// If the user traveled through a non https URL, then we must redirect the callback to a https URI
			if (callbackUri == "http://app.sample-one.example")
			{
				callbackUri = "https://app.sample-one.example";
			}
			else if (callbackUri == "http://app.sample-two.example")
			{
				callbackUri = "https://app.sample-two.example";
			}

			return callbackUri;
		}


		public static string GetCallbackUri( Uri requestUri )
		{
			// This result must equal the redirect_uri sent at sign-in, because the token endpoint
			// compares the two during code exchange.
			return GetCallbackUriLeftPart(requestUri) + "/account/authcallback";
		}


		public static void RedirectToLogout( HttpContext httpContext, string tenantId, string aadApplicationId )
		{
			var aadAuthConfig = (AadAuthConfig)httpContext.RequestServices.GetService(typeof(AadAuthConfig));
			IConfiguration configuration = (IConfiguration)httpContext.RequestServices.GetService(typeof(IConfiguration));

			// The sign-out callback is fixed and does not depend on the incoming request host.
			string callbackUri = "https://app.sample-one.example/account/logoutcallback";

			string url = aadAuthConfig.GetLogoutUrl(tenantId, aadApplicationId, callbackUri);
			httpContext.Response.Redirect(url);
		}


		//============================
		static string scope = WebUtility.UrlEncode("openid profile email https://graph.microsoft.com/User.Read");

		public static readonly string EmailClaim = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
		public static readonly string ObjectIdClaim = "http://schemas.microsoft.com/identity/claims/objectidentifier";
		public static readonly string TenantIdClaim = "http://schemas.microsoft.com/identity/claims/tenantid";

		public static readonly string UnverifiedEmailMessage = "Unable to sign you in because your organization has not verified your email address. Use another sign in method.";

		/// <summary>
		/// True when the tenant vouches for the email: a personal Microsoft account (consumer
		/// tenant), the domain-owner-verified claim xms_edov, or the email listed among the
		/// verified primary or secondary emails.
		/// </summary>
		public static bool IsEmailVerifiedByTenant(ClaimsPrincipal principal, string email)
		{
			if (principal.FindFirst(TenantIdClaim)?.Value == AadAuthConfig.ConsumerTenantId)
				return true;
			string edov = principal.FindFirst("xms_edov")?.Value;
			if (edov == "1" || string.Equals(edov, "true", StringComparison.OrdinalIgnoreCase))
				return true;
			return principal.Claims.Any(c => (c.Type == "verified_primary_email" || c.Type == "verified_secondary_email")
				&& string.Equals(c.Value, email, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Allows five minutes of clock difference when checking token lifetime.
		/// </summary>
		private static readonly TimeSpan ClockSkewTimeSpan = TimeSpan.FromMinutes(5);

		public static async Task<AadTokenResult> ExchangeAuthorizationCodeForTokens(AadAuthConfig aadAuthConfig, IConfiguration configuration, Uri requestUri, string authorizationCode, string scope, string aadApplicationId, string aadApplicationSecret )
		{
			// Built from the request URI, so it must match the redirect_uri used when sign-in
			// started.
			string redirectUri = GetCallbackUri(requestUri);

			string url = await aadAuthConfig.GetTokenEndpoint();

			var content = new FormUrlEncodedContent(new[]
			{
				new KeyValuePair<string, string>("client_id", aadApplicationId),
				new KeyValuePair<string, string>("client_secret", aadApplicationSecret),
				new KeyValuePair<string, string>("code", authorizationCode),
				new KeyValuePair<string, string>("redirect_uri", redirectUri),
				new KeyValuePair<string, string>("grant_type", "authorization_code"),
				new KeyValuePair<string, string>("scope", scope)
			});

			using HttpClient client = new();
			var response = await client.PostAsync(url, content);
			var responseString = await response.Content.ReadAsStringAsync();

			if( response.StatusCode == HttpStatusCode.OK )
			{
				// Only a 200 response is deserialized; every other status returns null.
				return JsonConvert.DeserializeObject<AadTokenResult>(responseString);
			}
			else if (response.StatusCode == HttpStatusCode.Unauthorized) // 401
			{
				Console.WriteLine("Error: AAD replied with 'Unauthorized' when exchanging auth code for tokens");
				Console.WriteLine(responseString);
				return null;
			}
			else
			{
				return null;
			}
		}
	}
}
