/*
 * Issues host ids and API keys and keeps only a Base64 SHA-256 hash of each key. Verification
 * rehashes the presented key and compares the digests in constant time.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zenrilin.Auth
{
    public class ApiKeyManager
    {
        public static string GenerateHostId()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        public static string GenerateApiKey()
        {
            return KeyUtils.GenerateRandomString(32);
        }

        public static string HashApiKey(string apiKey)
        {
            using (var sha256 = SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(apiKey));
                return Convert.ToBase64String(hashBytes);
            }
        }

        public static bool VerifyApiKey(string providedApiKey, string storedApiKeyHash)
        {
            if (string.IsNullOrEmpty(providedApiKey) || string.IsNullOrEmpty(storedApiKeyHash))
                return false;

            var providedHash = HashApiKey(providedApiKey);
            // A stored hash that is not valid Base64 makes FromBase64String throw instead of
            // returning false.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(providedHash), Convert.FromBase64String(storedApiKeyHash));
        }
    }
}
