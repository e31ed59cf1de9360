/*
 * Produces cryptographically random bytes and converts between bytes and unpadded base64url text,
 * which can sit in URLs and cookies without escaping.
 */
using System;
using System.Security.Cryptography;

namespace Zenrilin.Auth
{
    public class KeyUtils
    {
        /// <summary>
        /// Returns cryptographically strong random bytes.
        /// </summary>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        public static byte[] GenerateRandomBytes(int byteCount)
        {
            var randomBytes = new byte[byteCount];

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }

            return randomBytes;
        }

        /// <summary>
        /// Returns base64url text of byteCount random bytes; for example, 32 bytes give 44 base64
        /// characters, and 43 remain after the padding is stripped.
        /// </summary>
        public static string GenerateRandomString(int byteCount)
        {
            byte[] bytes = GenerateRandomBytes(byteCount);
            return Base64UrlEncode(bytes);
        }

        public static string Base64UrlEncode(byte[] arg)
        {
            if (arg == null)
            {
                return null;
            }

            // The URL-unsafe "+" and "/" become "-" and "_", and the "=" padding is removed.
            return Convert.ToBase64String(arg).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }

        public static byte[] Base64UrlDecode(string arg)
        {
            if (arg == null)
            {
                return null;
            }

            string s = arg;
            s = s.Replace('-', '+');
            s = s.Replace('_', '/');
            // Restores the padding from the length: a remainder of 2 needs "==" and a remainder of
            // 3 needs "=". A remainder of 1 cannot come from any byte count, so it is rejected.
            // For example, "AB" becomes "AB==".
            switch (s.Length % 4)
            {
                case 0: break;
                case 2: s += "=="; break;
                case 3: s += "="; break;
                default:
                    throw new ArgumentException("Invalid base64url string");
            }
            return Convert.FromBase64String(s);
        }
    }
}
