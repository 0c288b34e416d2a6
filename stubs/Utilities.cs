/*
 * Stand-in for the AutoMate.Utilities.v11 library: the string encryption that tasks use, the
 * internal log and the file helpers, with only the members that ImportUtil calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AutoMate.Utilities.v11
{
	public static class StringManager
	{
		const string Prefix = "AM3";
		// The stand-in's own passphrase for the requests that interactive mode reads.
		const string RequestPassphrase = "ImportUtil.InteractiveRequest";
		const int SaltSize = 16;
		const int NonceSize = 12;
		const int TagSize = 16;
		const int Iterations = 10000;

		static byte[] DeriveKey(string Passphrase, byte[] Salt)
		{
			return Rfc2898DeriveBytes.Pbkdf2(Passphrase ?? string.Empty, Salt, Iterations, HashAlgorithmName.SHA256, 32);
		}

		/// <summary>
		/// Encrypts ClearText with AES-GCM under a key derived from Passphrase and returns it as
		/// AM3 followed by the salt, nonce, tag and cipher text in base 64.
		/// </summary>
		public static string EncryptAutoMateString(string ClearText, string Passphrase)
		{
			byte[] Plain = Encoding.UTF8.GetBytes(ClearText ?? string.Empty);
			byte[] Data = new byte[SaltSize + NonceSize + TagSize + Plain.Length];
			Span<byte> Salt = Data.AsSpan(0, SaltSize);
			Span<byte> Nonce = Data.AsSpan(SaltSize, NonceSize);
			RandomNumberGenerator.Fill(Salt);
			RandomNumberGenerator.Fill(Nonce);
			using (AesGcm Cipher = new AesGcm(DeriveKey(Passphrase, Salt.ToArray()), TagSize))
			{
				Cipher.Encrypt(Nonce, Plain, Data.AsSpan(SaltSize + NonceSize + TagSize), Data.AsSpan(SaltSize + NonceSize, TagSize));
			}
			return Prefix + Convert.ToBase64String(Data);
		}

		/// <summary>
		/// Reverses EncryptAutoMateString. Throws for a text without the AM3 prefix, and for a wrong
		/// passphrase or altered text.
		/// </summary>
		public static string DecryptAutoMateString(string CipherText, string Passphrase)
		{
			if (CipherText == null || !CipherText.StartsWith(Prefix))
				throw new FormatException("Not an encrypted string");
			byte[] Data = Convert.FromBase64String(CipherText.Substring(Prefix.Length));
			if (Data.Length < SaltSize + NonceSize + TagSize)
				throw new FormatException("Not an encrypted string");
			byte[] Plain = new byte[Data.Length - SaltSize - NonceSize - TagSize];
			using (AesGcm Cipher = new AesGcm(DeriveKey(Passphrase, Data.AsSpan(0, SaltSize).ToArray()), TagSize))
			{
				Cipher.Decrypt(Data.AsSpan(SaltSize, NonceSize), Data.AsSpan(SaltSize + NonceSize + TagSize),
					Data.AsSpan(SaltSize + NonceSize, TagSize), Plain);
			}
			return Encoding.UTF8.GetString(Plain);
		}

		/// <summary>
		/// Decrypts a text with the AM3 prefix under the stand-in's request passphrase; any other
		/// text is returned as it is.
		/// </summary>
		public static string DecryptWithMostAdvanced(string Text)
		{
			if (Text != null && Text.StartsWith(Prefix))
				return DecryptAutoMateString(Text, RequestPassphrase);
			return Text;
		}

		/// <summary>
		/// Appends a line to AppName.log in the temp folder. Never writes to stdout and never throws.
		/// </summary>
		public static void GuardedWriteToInternalLog(string AppName, string Message)
		{
			try
			{
				File.AppendAllText(Path.Combine(Path.GetTempPath(), AppName + ".log"),
					DateTime.Now.ToString("s") + " " + Message + Environment.NewLine);
			}
			catch (Exception) { }
		}
	}

	public static class FileUtilities
	{
		public static string ReadAllText(string FileName) { return File.ReadAllText(FileName); }

		public static IEnumerable<string> ReadLines(string FileName) { return File.ReadLines(FileName); }

		public static void WriteAllText(string FileName, string Text) { File.WriteAllText(FileName, Text); }

		public static void Delete(string FileName) { File.Delete(FileName); }
	}
}
