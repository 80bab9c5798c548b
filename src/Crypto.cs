/*
 * Encrypts and decrypts text with AES under a key derived from a password string by PBKDF2
 * (Rfc2898DeriveBytes) over the SALT field, and carries the ciphertext as Base64. Encrypt and
 * Decrypt derive the key and then the IV in the same order from the same salt, so text decrypts
 * only with the password it was encrypted with. SharedSecret supplies a password from an
 * environment variable or a built-in fallback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace clSedApi
{
	/// <summary>
	/// Crypto routines.
	/// </summary>
	[ComVisible(false)]
	class Crypto
	{
		/// <summary>
		/// Shared by Encrypt and Decrypt, so one password always derives the same key and IV.
		/// </summary>
		private byte[] SALT = new byte[32];

		/// <summary>
		/// Secret that client and server share for the session handshake: the NORTHWIND_SHARED_SECRET setting, else the built-in one.
		/// </summary>
		public static string SharedSecret
		{
			get { return Environment.GetEnvironmentVariable("NORTHWIND_SHARED_SECRET") ?? @"SHARED_SECRET_PLACEHOLDER"; }
		}

		public string Encrypt(string key, string plainText)
		{
			Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(key, SALT);

			byte[] saltBytes = keyGenerator.Salt;
			// The first 32 bytes become the key and the next 16 the IV. Decrypt must read them in
			// this same order.
			byte[] keyBytes = keyGenerator.GetBytes(256 / 8);
			byte[] ivBytes = keyGenerator.GetBytes(128 / 8);

			using (AesCryptoServiceProvider symmetricKey = new AesCryptoServiceProvider())
			{
				symmetricKey.KeySize = 256;

				using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, ivBytes))
				{
					MemoryStream memoryStream = null;
					CryptoStream cryptoStream = null;

					// With the default CBC mode and PKCS7 padding, "ACK" (3 bytes) pads to one
					// 16-byte block, which is 24 Base64 characters.
					return WriteMemoryStream(plainText, ref saltBytes, encryptor, ref memoryStream, ref cryptoStream);
				}
			}
		}

		public string Decrypt(string key, string data)
		{
			Rfc2898DeriveBytes keyGenerator = new Rfc2898DeriveBytes(key, SALT);

			byte[] keyBytes = keyGenerator.GetBytes(256 / 8);
			byte[] ivBytes = keyGenerator.GetBytes(128 / 8);

			using (AesCryptoServiceProvider symmetricKey = new AesCryptoServiceProvider())
			{
				symmetricKey.KeySize = 256;

				using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, ivBytes))
				{
					MemoryStream memoryStream = null;
					CryptoStream cryptoStream = null;
					StreamReader streamReader = null;

					try
					{
						// Bad Base64 throws FormatException here. A wrong password usually fails
						// later, with a padding CryptographicException during ReadToEnd.
						memoryStream = new MemoryStream(Convert.FromBase64String(data));
						cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
						streamReader = new StreamReader(cryptoStream);
						return streamReader.ReadToEnd();
					}
					finally
					{
						if (memoryStream != null)
						{
							memoryStream.Dispose();
							memoryStream = null;
						}
					}
				}
			}
		}

		private string WriteMemoryStream(string plainText, ref byte[] saltBytes, ICryptoTransform encryptor, ref MemoryStream memoryStream, ref CryptoStream cryptoStream)
		{
			try
			{
				memoryStream = new MemoryStream();
				try
				{
					cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

					// Disposing the writer flushes the final padded block. It must finish before
					// ToArray, which still works on the closed MemoryStream.
					using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
					{
						streamWriter.Write(plainText);
					}
				}
				finally
				{
					if (cryptoStream != null)
					{
						cryptoStream.Dispose();
					}
				}

				byte[] cipherTextBytes = memoryStream.ToArray();

				return Convert.ToBase64String(cipherTextBytes);
			}
			finally
			{
				if (memoryStream != null)
					memoryStream.Dispose();
			}
		}
	}
}
