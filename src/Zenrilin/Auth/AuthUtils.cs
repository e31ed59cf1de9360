using Microsoft.AspNetCore.Http;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zenrilin.Auth
{
	/// <summary>
	/// HMAC helpers and the nonce cookie pair used to bind an id token to the browser that started
	/// sign-in.
	/// </summary>
	public class AuthUtils
	{
		//============================
		/// <summary>
		/// Used to implement COOKIE streams - where we need to verify if data sent to the client was tempered with without any encryption.
		/// </summary>
		//============================
		public static string ComputeHash(string s, byte[] secretKey)
		{
			byte[] stringBytes = Encoding.UTF8.GetBytes(s);
			using (var hmac = new HMACSHA256(secretKey))
			{
				byte[] hash = hmac.ComputeHash(stringBytes);
				return KeyUtils.Base64UrlEncode(hash);
			}
		}


		public static string ComputeHash(string s, string secretKey)
		{
			// The string key must be Base64Url; the nonce callers pass Base64-decoded keys to the
			// byte overload instead.
			byte[] keyBytes = KeyUtils.Base64UrlDecode(secretKey);
			return ComputeHash(s, keyBytes);
		}


		private static string NonceCookieNamePrefix = "nonce.";
		//============================
		/// <summary>
		/// See: https://auth0.com/docs/flows/concepts/implicit
		/// </summary>
		//============================
		public static void SetNonceCookie(HttpRequest request, HttpResponse response, out string nonce)
		{
			// The cookie stores the random value; the nonce sent to the identity provider is its
			// HMAC.
			string nonceCookieValue = KeyUtils.GenerateRandomString(16);

			// Hash(random-nonce-value)
			nonce = ComputeHash(nonceCookieValue, Convert.FromBase64String(ApplicationSettings.SecretKeyForNonceValue));

			// The cookie name holds an HMAC of the nonce, so verification can find the cookie from
			// the token claim alone.
			string signedNonce = ComputeHash(nonce, Convert.FromBase64String(ApplicationSettings.SecretKeyForNonceCookieName));

			// "nonce.Hash(Hash(random-nonce-value))"
			string nonceCookieName = NonceCookieNamePrefix + signedNonce;

			var cookieOptions = new CookieOptions
			{
				HttpOnly = true,
				Path = "/",
				SameSite = SameSiteMode.Unspecified,
				IsEssential = true,

				//https://docs.microsoft.com/en-us/dotnet/api/microsoft.aspnetcore.http.cookieoptions.maxage?view=aspnetcore-3.0
				MaxAge = TimeSpan.FromMinutes(15),

				// https://docs.microsoft.com/en-us/aspnet/core/security/enforcing-ssl?view=aspnetcore-3.0&tabs=visual-studio
				// If the site is not configured with https, using .Secure=true causes the browser to silently drop the cookie on save, 
				// and other cookies in the same response are also dropped
				Secure = request.Host.Host != "localhost",
			};

			// Each sign-in adds a separately named cookie; the 15-minute MaxAge removes old ones.
			response.Cookies.Append(nonceCookieName, nonceCookieValue, cookieOptions);
		}


		//============================
		// See: https://auth0.com/docs/flows/concepts/implicit
		//============================
		public static bool VerifyNonceUsingCookie(JwtSecurityToken idToken, HttpRequest request)
		{
			var nonceClaim = idToken.Claims.Where(c => c.Type == "nonce").FirstOrDefault();
			if (nonceClaim == null)
			{
				// No nonce was found in the ID token: potential replay attack
				return false;
			}

			// The cookie name is rebuilt from the claim in the same order SetNonceCookie used.
			string nonceCookieName = NonceCookieNamePrefix + ComputeHash(nonceClaim.Value, Convert.FromBase64String(ApplicationSettings.SecretKeyForNonceCookieName));
			string nonceCookieValue = request.Cookies[nonceCookieName];
			if (string.IsNullOrEmpty(nonceCookieValue))
			{
				// Cookie with the required nonce was not found: potential replay attack
				return false;
			}

			// Hash(nonce)
			string nonce = ComputeHash(nonceCookieValue, Convert.FromBase64String(ApplicationSettings.SecretKeyForNonceValue));
			// Re-hashing the cookie value must reproduce the claim; this ties the token to this
			// browser.
			if (nonceClaim.Value != nonce)
			{
				// Nonce from ID token does not match the nonce received on cookie: potential replay attack
				return false;
			}

			return true;
		}
	}
}
