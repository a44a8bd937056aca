/*
 * Encrypts and decrypts short secrets kept in settings. Crypt turns text into Base64 Rijndael
 * ciphertext and Decrypt reverses it, both keyed from the passphrase built by Text().
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace PDFSign {
	class Crypting {
		/// <summary>
		/// Builds the 64-character passphrase from fixed seeds, so every call returns the same text
		/// and Decrypt can undo Crypt. Each character falls between codes 32 and 63.
		/// </summary>
		static string Text() {
			char[] a = new char[64];
			int b = 37, c = 101;
			for (int i = 0; i < 64; i++) { a[i] = (char)(32 + (b * b + b + c + 17) % 32); b += 2 * c % 331; c += 2 * b % 133; }
			return new string(a);
		}

		internal static string Crypt(string s) {
			return Encrypt(s, Text());
		}

		internal static string Decrypt(string s) {
			return Decrypt(s, Text());
		}

		static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV) {
			MemoryStream ms = new MemoryStream();
			Rijndael alg = Rijndael.Create();
			alg.Key = Key;
			alg.IV = IV;
			CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
			cs.Write(clearData, 0, clearData.Length);
			// Closing the CryptoStream writes the final padded block, so ToArray is called only
			// afterwards to include it.
			cs.Close();
			return ms.ToArray();
		}

		static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV) {
			MemoryStream ms = new MemoryStream();
			Rijndael alg = Rijndael.Create();
			alg.Key = Key;
			alg.IV = IV;
			CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
			cs.Write(cipherData, 0, cipherData.Length);
			cs.Close();
			return ms.ToArray();
		}

		static string Encrypt(string clearText, string Password) {
			if (String.IsNullOrEmpty(clearText)) {
				return "";
			}
			byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
			// The 32-byte key must be drawn before the 16-byte IV because GetBytes continues one
			// derived stream, and Decrypt repeats the same order. Null or empty text returns ""
			// without encrypting.
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
			byte[] encryptedData = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));
			return Convert.ToBase64String(encryptedData);
		}

		static string Decrypt(string cipherText, string Password) {
			if (String.IsNullOrEmpty(cipherText)) {
				return "";
			}
			// Text that is not Base64 throws FormatException here.
			byte[] cipherBytes = Convert.FromBase64String(cipherText);
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
			byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
			return Encoding.Unicode.GetString(decryptedData);
		}

	}
}
