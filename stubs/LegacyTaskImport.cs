/*
 * Stand-in for the legacy COM importer (Interop.LegacyTaskImport). It reads legacy tasks and ATL
 * files in a plain text layout of this stand-in's own:
 *   LEGACYTASK 9.0.0.0           the version that saved the file (four numbers)
 *   PASSWORD AM2...              optional: the task's password as a legacy AM2 text
 *   <AMPING HOST="h" />          then one step element a line
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AutoMate.Plugins;
using AutoMate.Tasks;
using AutoMate.Tasks.Serializers;
using AutoMate.Utilities.v11;

namespace Interop.LegacyTaskImport
{
	public enum ConversionResult
	{
		Conversion_Success,
		Conversion_BadPassword,
		Conversion_FileDoesNotExist,
		Conversion_OutputFileError,
		Conversion_InvalidFormat
	}

	public interface IAML2UpgradeCallback
	{
		string UpgradeStepAML(string ActionName, string OriginalAML, int FromMajorVersion, int FromMinorVersion, int FromReleaseVersion);
	}

	public class AML2TaskImportClass
	{
		const string HeaderWord = "LEGACYTASK ";
		const string PasswordWord = "PASSWORD ";
		// The passphrase of the PASSWORD line, and the five characters put before the password in
		// the hash that LoadAndUpgrade hands out.
		const string PasswordPassphrase = "Interop.LegacyTaskImport.TaskPassword";
		const string HashPreface = "HASH:";
		static readonly Version CurrentVersion = new Version(11, 0, 0, 0);

		List<string> m_Steps = new List<string>();

		/// <summary>
		/// Loads a legacy task and hands each step to Callback with the file's version, keeping a
		/// step's text where the callback returns none. A password that is given and does not match
		/// the file's gives Conversion_BadPassword. For a protected file, HashValue is the password
		/// behind a five-character preface, encrypted under the file's full path; otherwise empty.
		/// </summary>
		public ConversionResult LoadAndUpgrade(string FileName, string Password, IAML2UpgradeCallback Callback, out string HashValue)
		{
			HashValue = string.Empty;
			if (!File.Exists(FileName))
				return ConversionResult.Conversion_FileDoesNotExist;
			string[] Lines = File.ReadAllLines(FileName);
			Version FileVersion = ReadHeader(Lines);
			if (FileVersion == null)
				return ConversionResult.Conversion_InvalidFormat;

			int FirstStep = 1;
			if (Lines.Length > 1 && Lines[1].StartsWith(PasswordWord))
			{
				string TaskPassword;
				try
				{
					TaskPassword = DecryptLegacyPassword(Lines[1].Substring(PasswordWord.Length), PasswordPassphrase);
				}
				catch (Exception)
				{
					return ConversionResult.Conversion_InvalidFormat;
				}
				if (!string.IsNullOrEmpty(Password) && Password != TaskPassword)
					return ConversionResult.Conversion_BadPassword;
				HashValue = StringManager.EncryptAutoMateString(HashPreface + TaskPassword, Path.GetFullPath(FileName));
				FirstStep = 2;
			}

			List<string> Steps = new List<string>();
			foreach (string Line in Lines.Skip(FirstStep).Select(L => L.Trim()).Where(L => L.Length > 0))
			{
				string ActionTag = AmPluginComponent.CreateParam(Line).ActionTag;
				if (ActionTag.Length == 0)
					return ConversionResult.Conversion_InvalidFormat;
				string Upgraded = Callback.UpgradeStepAML(ActionTag, Line, FileVersion.Major, FileVersion.Minor, FileVersion.Revision);
				Steps.Add(string.IsNullOrEmpty(Upgraded) ? Line : Upgraded);
			}
			m_Steps = Steps;
			return ConversionResult.Conversion_Success;
		}

		/// <summary>
		/// The loaded task, its steps as upgraded, in the current format, marked with the current version.
		/// </summary>
		public string ConvertToAML3String()
		{
			Task NewTask = new Task { TaskVersion = CurrentVersion };
			Function Main = new Function();
			Main.Steps.AddRange(m_Steps.Select(S => new ExecutableStep { Aml = S }));
			NewTask.Functions.Add(Main);
			return AML3TaskSerializer.Serialize(NewTask);
		}

		/// <summary>
		/// Decrypts an AM2 text: StringManager's cipher under the AM2 prefix. Throws for any other
		/// text or a wrong passphrase.
		/// </summary>
		public string DecryptLegacyPassword(string Hash, string Passphrase)
		{
			if (Hash == null || !Hash.StartsWith("AM2"))
				throw new FormatException("Not a legacy encrypted string");
			return StringManager.DecryptAutoMateString("AM3" + Hash.Substring(3), Passphrase);
		}

		/// <summary>
		/// True when Hash is the SHA-256 digest of Password in hex, the stand-in's AML1 hash.
		/// </summary>
		public bool ValidateAML1Hash(string Password, string Hash)
		{
			string Expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Password)));
			return string.Equals(Expected, Hash, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Writes OldFile to NewFile marked with the current version; both may be the same path.
		/// False with an error text when OldFile is missing or not a legacy file.
		/// </summary>
		public bool UpgradeATL(string OldFile, string NewFile, out string ErrorText)
		{
			ErrorText = string.Empty;
			if (!File.Exists(OldFile))
			{
				ErrorText = "File does not exist: " + OldFile;
				return false;
			}
			string[] Lines = File.ReadAllLines(OldFile);
			if (ReadHeader(Lines) == null)
			{
				ErrorText = "Not a legacy file: " + OldFile;
				return false;
			}
			Lines[0] = HeaderWord + CurrentVersion;
			File.WriteAllLines(NewFile, Lines);
			return true;
		}

		/// <summary>
		/// The version on the header line, or null when the lines are not a legacy file.
		/// </summary>
		static Version ReadHeader(string[] Lines)
		{
			Version FileVersion = null;
			if (Lines.Length > 0 && Lines[0].StartsWith(HeaderWord))
				Version.TryParse(Lines[0].Substring(HeaderWord.Length), out FileVersion);
			return FileVersion;
		}
	}
}
