using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Zenrilin.Attributes;
using Zenrilin.Auth;

namespace Zenrilin.Models
{
	/// <summary>
	/// Signed tokens of the form "payload$created$expires$hmac". The times are round-trip ("o")
	/// strings, and the HMAC covers the first three parts.
	/// </summary>
	public class TokenGenerator
	{
		private byte[] SecretKey { get; set; }

		public TokenGenerator(string secretKeyStr)
		{
			SecretKey = KeyUtils.Base64UrlDecode(secretKeyStr);
		}


		private byte[] GetSecretKey()
		{
			// A null key would make every hash fail, so this throws a message that can be shown to
			// the user.
			if (SecretKey == null)
			{
				// On Azure WebApps, all requests go through the same AppDomain, and our application id is stored as a private static attribute.
				// DataSourceCache uses one SQL connection per SourceSecret, which requires the ApplicationSecret, which were previously stored privately inside DataSourceCache.
				// When the AppDomain was restarted, this private static got lost, and tokens were no longer valid as we had no way to get the ApplicationSecret from other callers.
				// In order to fix THIS situation, don't panic: just tell the user there was an authentication error.
				throw new ApplicationException("Authentication failed. Please try again.");
			}

			return SecretKey;
		}


		private string ComputeHash(string encodedPayload, string creationTimeStr, string expirationTimeStr)
		{
			// The '$' separators are part of the signed text, so the fields cannot be shifted from
			// one part to another without changing the hash.
			string s = string.Format("{0}${1}${2}", encodedPayload, creationTimeStr, expirationTimeStr);
			return ComputeHash(s);
		}


		private string ComputeHash(string s )
		{
			byte[] secretKey = GetSecretKey();
			return AuthUtils.ComputeHash( s, secretKey );
		}


		/// <summary>
		/// A "token" is a string in the format: "Payload$CreationTime$ExpirationTime$Hash".
		/// Payload is first encoded to make sure no $ characters are present in the string. 
		/// </summary>
		public string CreateAuthToken(string payload, DateTime creationTime, DateTime expirationTime )
		{
			// Escaping turns '$' into "%24", so the split in VerifyToken always finds exactly four
			// parts.
			string encodedPayload = Uri.EscapeDataString(payload);
			string creationTimeStr = creationTime.ToString("o");
			string expirationTimeStr = expirationTime.ToString("o");

			string hash = ComputeHash(encodedPayload, creationTimeStr, expirationTimeStr);

			return String.Format("{0}${1}${2}${3}", encodedPayload, creationTimeStr, expirationTimeStr, hash);
		}


		public string CreateTokenInfo(string payload, DateTime creationTime, DateTime expirationTime)
		{
			string encodedPayload = Uri.EscapeDataString(payload);
			string creationTimeStr = creationTime.ToString("o");
			string expirationTimeStr = expirationTime.ToString("o");
			// The token info copy is meant for client-side reading. Its "x" hash never verifies,
			// so it cannot be used as an auth token.
			string hash = "x";

			return String.Format("{0}${1}${2}${3}", encodedPayload, creationTimeStr, expirationTimeStr, hash);
		}


		public string ExtendAuthTokenExpiration(string oldToken, DateTime newExpirationTime )
		{
			// Tokens that fail the signature or parse check come back unchanged; expiry is not
			// checked here.
			if( !VerifyToken( oldToken, out string payload, out DateTime creationTime, out DateTime oldExpirationTime ) )
			{
				return oldToken;
			}

			// make sure new expiration is larger than the original token expiration time
			if( newExpirationTime.CompareTo( oldExpirationTime ) <= 0 )
			{
				return oldToken;
			}

			string creationTimeStr = creationTime.ToString("o");
			string newExpirationTimeStr = newExpirationTime.ToString("o");
			string encodedPayload = Uri.EscapeDataString(payload);
			string hash = ComputeHash(encodedPayload, creationTimeStr, newExpirationTimeStr);

			return String.Format("{0}${1}${2}${3}", encodedPayload, creationTimeStr, newExpirationTimeStr, hash);
		}


		public bool VerifyToken(string token, out string payload, out DateTime creationTime, out DateTime expirationTime)
		{
			payload = null;
			// On failure callers see MaxValue and MinValue, so the times never look valid.
			creationTime = DateTime.MaxValue;
			expirationTime = DateTime.MinValue;

			//
			// Input string must be: encodedPayload$creationTimeStr$expirationTimeStr$hash
			//
			if (token == null)
			{
				return false;
			}

			// A payload containing an unescaped '$' yields more than four parts and is rejected.
			var tokenComponents = token.Trim().Split('$');
			if (tokenComponents.Length != 4)
			{
				return false;
			}

			var encodedPayload = tokenComponents[0];
			var creationTimeStr = tokenComponents[1];
			var expirationTimeStr = tokenComponents[2];
			var hashStr = tokenComponents[3];

			//
			// Verify HASH
			//
			var computedHashStr = ComputeHash(encodedPayload, creationTimeStr, expirationTimeStr);
			// The hash is checked before the payload is decoded, so unsigned input is never
			// unescaped.
			if (!SecurityUtils.FixedTimeEquals(computedHashStr, hashStr))
			{
				return false;
			}

			//
			// Verify Payload
			//
			if (string.IsNullOrEmpty(encodedPayload))
			{
				return false;
			}

			payload = Uri.UnescapeDataString(encodedPayload);

			//
			// Verify Creation Time (no need to check if > now)
			//
			if (!DateTime.TryParse(creationTimeStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out creationTime))
			{
				return false;
			}

			//
			// Verify Expiration Time
			//
			if (!DateTime.TryParse(expirationTimeStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expirationTime))
			{
				return false;
			}

			return true;
		}


		public bool VerifyToken(string token, out string payload, out DateTime creationTime )
		{
			if (!VerifyToken(token, out payload, out creationTime, out DateTime expirationTime))
			{
				return false;
			}

			// Also rejects tokens whose expiration has passed. The four-out overload does not
			// check expiry.
			if (DateTime.Compare(DateTime.UtcNow, expirationTime) > 0)
			{
				return false;
			}

			return true;
		}
	}
}
