/*
 * Encrypts and decrypts strings with AES, using a Base64Url key string whose decoded length must
 * be 16, 24 or 32 bytes. Each encryption uses the fresh IV of a new Aes object and prepends it to
 * the ciphertext. Decryption splits the first 16 bytes back off as the IV. The text variants wrap
 * the byte forms in Base64Url so results can travel as strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Zenrilin.Auth;

namespace Zenrilin.Models
{
	public class EncryptDecrypt
	{
		//-------------------
		public static string GenerateKeyString()
		{
			return KeyUtils.GenerateRandomString(16);
		}

		//==================
		/// <summary>
		/// Convert plain TEXT to a byte array containing an ENCRYPTED form of the given text.
		/// </summary>
		public static byte[] EncryptText(string text, string keyString)
		{
			byte[] key = KeyUtils.Base64UrlDecode(keyString);
			// This check runs before any AES object is created, so a bad key throws
			// ArgumentException rather than the decryption exception.
			ValidateKey(key);

			using (Aes aes = Aes.Create())
			{
				aes.Key = key;

				// The IV differs on each call, so the same text and key give different bytes every
				// time.
				ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
					{
						using (StreamWriter sw = new StreamWriter(cs))
						{
							sw.Write(text);
						}

						// Disposing the writer closes the CryptoStream, which writes the final
						// padded block; reading earlier would lose it. ToArray still works on the
						// closed MemoryStream. With the default padding, 5 UTF-8 bytes become one
						// 16-byte block, so the result is 16 + 16 = 32 bytes.
						byte[] cipherBytes = ms.ToArray();

						// Insert the IV in the front of the array
						byte[] result = new byte[aes.IV.Length + cipherBytes.Length];
						Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
						Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);

						return result;
					}
				}
			}
		}


		//==================
		/// <summary>
		/// Convert a byte array containing an ENCRYPTED form of TEXT to plain text.
		/// </summary>
		public static string DecryptText(byte[] data, string keyString )
		{
			// 16 bytes is the AES block and IV size, so shorter data cannot even hold the IV.
			if (data == null || data.Length < 16)
			{
				throw new ApplicationException("Decryption failed because data is corrupted.");
			}

			byte[] key = KeyUtils.Base64UrlDecode(keyString);
			ValidateKey(key);

			// Split the array into iv and encrypted bytes
			var iv = new byte[16];
			var cipherBytes = new byte[data.Length - 16];

			Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
			Buffer.BlockCopy(data, iv.Length, cipherBytes, 0, cipherBytes.Length);

			try
			{
				using (Aes aes = Aes.Create())
				{
					ICryptoTransform decryptor = aes.CreateDecryptor(key, iv);

					using (MemoryStream ms = new MemoryStream(cipherBytes))
					{
						using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
						{
							using (StreamReader sr = new StreamReader(cs))
							{
								return sr.ReadToEnd();
							}
						}
					}
				}
			}
			catch (CryptographicException)
			{
				// Padding failures, such as from a wrong key or altered bytes, are rethrown as
				// DecryptionFailedException; other exceptions pass through unchanged.
				throw new DecryptionFailedException("Text could not be decrypted.");
			}
		}


		public static string EncryptTextAsText( string clearText, string keyString )
		{
			byte[] encryptedBytes = EncryptText( clearText, keyString );
			return KeyUtils.Base64UrlEncode( encryptedBytes );
		}


		public static string DecryptTextFromText( string encryptedText, string keyString )
		{
			// Null or empty input returns an empty string without decoding or checking the key.
			if( string.IsNullOrEmpty( encryptedText ) ) return string.Empty;

			byte[] encryptedBytes = KeyUtils.Base64UrlDecode( encryptedText );
			return DecryptText( encryptedBytes, keyString );
		}



		static void ValidateKey(byte[] key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}

			if (key.Length != 16 && key.Length != 24 && key.Length != 32)
			{
				throw new ArgumentException("Key must be 16, 24, or 32 bytes for AES encryption", "key");
			}
		}
	}


	public class DecryptionFailedException : ApplicationException
	{
		public DecryptionFailedException(string message) : base(message) { }
	}
}
