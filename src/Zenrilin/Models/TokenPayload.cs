using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Text;
using Zenrilin.Attributes;
using Zenrilin.Auth;

namespace Zenrilin.Models
{
	/// <summary>
	/// User identity carried inside the auth cookie as Base64Url-encoded JSON.
	/// </summary>
	public class TokenPayload
	{
		public string UserId { get; private set; }
		public string ObjectId { get; private set; }
		public string UserFullName { get; private set; }
		public string UserEmail { get; private set; }
		public string TenantId { get; private set; }
		public bool Licensed { get; private set; }


		public TokenPayload(string userId, string objectId, string userFullName, string userEmail, bool licensed, string tenantId )
		{
			UserId = userId;
			ObjectId = objectId;
			UserFullName = userFullName;
			UserEmail = userEmail;
			Licensed = licensed;
			TenantId = tenantId;
		}


		public static TokenPayload Parse(string stringifiedPayload)
		{
			byte[] payloadBytes = KeyUtils.Base64UrlDecode(stringifiedPayload);
			// Private setters must be populatable by Newtonsoft; here it binds through the
			// constructor parameters by name.
			return JsonConvert.DeserializeObject<TokenPayload>(Encoding.UTF8.GetString(payloadBytes));
		}


		public string BuildPayload()
		{
			// SerializerSettings must produce names that Parse can bind back through the
			// constructor.
			string s = JsonConvert.SerializeObject(this, SerializerSettings.Settings);
			byte[] rawPayload = Encoding.UTF8.GetBytes(s);
			return KeyUtils.Base64UrlEncode(rawPayload);
		}


		public string BuildToken( TokenGenerator tokenGenerator )
		{
			string encodedPayload = BuildPayload();
			return tokenGenerator.CreateAuthToken( encodedPayload, DateTime.UtcNow, DateTime.UtcNow + TokenInitialLifeSpan );
		}


		private static readonly string AuthTokenCookieName = "authtoken";     // http-only, secure, encodes the user payload in an hashed, encoded, timestamped string.
		private static readonly string TokenInfoCookieName = "tokeninfo"; // Not http-only, encodes various information about the token (such as encoded user payload and the token lifetime) in a plain encoded string (no encryption)
		/// <summary>
		/// A new sign-in lasts 9 hours. Renewals add up to 2 hours each, only within the last hour,
		/// and never beyond 12 hours from creation.
		/// </summary>
		private static readonly TimeSpan TokenInitialLifeSpan = new TimeSpan( hours: 9, minutes: 0, seconds: 0 );
		private static readonly TimeSpan TokenExtensionLifeSpan = new TimeSpan( hours: 2, minutes: 0, seconds: 0 );
		private static readonly TimeSpan TokenRenewalWindow = new TimeSpan( hours: 1, minutes: 0, seconds: 0 );
		private static readonly TimeSpan MaxTimeSpan = new TimeSpan( hours: 12, minutes: 0, seconds: 0 );

		public void SetTokenCookie(HttpContext httpContext, TokenGenerator tokenGenerator, DateTime? originalCreationTime = null)
		{
			DateTime creationTime;
			TimeSpan tokenDuration;
			if (originalCreationTime == null)
			{
				creationTime = DateTime.UtcNow;
				tokenDuration = TokenInitialLifeSpan;
			}
			else
			{
				// prevent always-on abuse
				creationTime = (DateTime)originalCreationTime;
				// Example: created 10:00 and now 21:30 leaves 30 minutes, so the renewal lasts 30
				// minutes rather than 2 hours.
				var timeRemainingUntilMaximumTimeSpan = creationTime + MaxTimeSpan - DateTime.UtcNow;
				// Less than a minute before the 12-hour cap, no cookie is written, so the existing
				// cookie expires and sign-in is required.
				if (timeRemainingUntilMaximumTimeSpan.TotalMinutes < 1)
				{
					// cookie has expired - it will be handled as a login redirect
					return;
				}
				tokenDuration = TokenExtensionLifeSpan < timeRemainingUntilMaximumTimeSpan ? TokenExtensionLifeSpan : timeRemainingUntilMaximumTimeSpan;
			}

			string base64Payload = BuildPayload();
			DateTime expirationTime = DateTime.UtcNow + tokenDuration;

			// Readable by script and unsigned; it mirrors the payload and times of the auth
			// cookie.
			string tokenInfoCookieValue = tokenGenerator.CreateTokenInfo(base64Payload, creationTime, expirationTime);
			// Appended with default options, so it is not HttpOnly and not Secure.
			httpContext.Response.Cookies.Append(TokenInfoCookieName, tokenInfoCookieValue);

			// The creation time is carried forward on renewal, so the 12-hour cap counts from the
			// first sign-in.
			string cookieValue = tokenGenerator.CreateAuthToken(base64Payload, creationTime, expirationTime);

			var authTokenCookieOptions = new CookieOptions {HttpOnly = true, Secure = ApplicationSettings.UseSecureCookie, SameSite = SameSiteMode.Lax};
			httpContext.Response.Cookies.Append(AuthTokenCookieName, cookieValue, authTokenCookieOptions);
        }


		public static void RemoveTokenCookie(HttpContext httpContext)
		{
			httpContext.Response.Cookies.Delete(AuthTokenCookieName);
			httpContext.Response.Cookies.Delete(TokenInfoCookieName);
		}


		public static bool GetPayloadFromToken( string token, TokenGenerator tokenGenerator, out TokenPayload tokenPayload, out DateTime creationTime, out DateTime expirationTime )
		{
			if( !tokenGenerator.VerifyToken( token, out string base64Payload, out creationTime, out expirationTime ) )
			{
				tokenPayload = null;
				return false;
			}

			// Parse throws on a payload that is not Base64Url JSON, even though the signature
			// matched.
			tokenPayload = TokenPayload.Parse( base64Payload );
			return true;
		}


		//============================
		// Retrieves the TokenPayload from the authtoken cookie and confirms the signatures and time stamps are valid.
		//============================
		public static TokenPayload GetTokenPayload(HttpContext httpContext, TokenGenerator tokenGenerator, bool extendExpirationIfNeeded)
		{
			string authTokenCookie = httpContext.Request.Cookies[AuthTokenCookieName];
			if (string.IsNullOrEmpty(authTokenCookie))
			{
				return null;
			}

			// The signature is checked here; expiry is checked separately below so the remaining
			// lifetime can drive renewal.
			if (!tokenGenerator.VerifyToken(authTokenCookie, out var encodedPayload, out DateTime creationTime, out DateTime expirationTime))
			{
				return null;
			}

			// Check if expired
			var lifetimeRemaining = expirationTime - DateTime.UtcNow;
			if (lifetimeRemaining.TotalSeconds < 0)
			{
				return null;
			}

			var payload = TokenPayload.Parse(encodedPayload);

			// Extend expiration
			if (extendExpirationIfNeeded)
			{
				// Allow for modified (say "always-on") pages, using a client-side scheduled task that calls the server periodically.
				// Otherwise, tokens would be good for 9 hours, forcing the user to relogin even if he was never inactive.
				if (lifetimeRemaining < TokenRenewalWindow)
				{
					payload.SetTokenCookie(httpContext, tokenGenerator, creationTime);
				}
			}

			return payload;
		}


		public static string GetTokenFromCookie( HttpContext httpContext )
		{
			return httpContext.Request.Cookies[ TokenPayload.AuthTokenCookieName ];
		}
	}
}
