/*
 * One test for each job of ImportUtil, run through Program's own entry point.
 */
using System.IO;
using System.Text.RegularExpressions;
using AutoMate.Tasks;
using AutoMate.Tasks.Serializers;
using AutoMate.Utilities.v11;
using Xunit;

namespace ImportUtil.Tests
{
	public class JobTests : TaskFileTest
	{
		/// <summary>
		/// Must equal the PASSWORD-line passphrase of AML2TaskImportClass. Otherwise
		/// DecryptLegacyPassword throws and LoadAndUpgrade reports Conversion_InvalidFormat instead
		/// of checking the password.
		/// </summary>
		const string LegacyPasswordPassphrase = "Interop.LegacyTaskImport.TaskPassword";

		/// <summary>
		/// The serializer never reads the plugin coordinator, so null is enough here. System.Uri
		/// needs an absolute path.
		/// </summary>
		static Task ReadTask(string FileName)
		{
			using (AML3TaskSerializer Serializer = new AML3TaskSerializer())
				return Serializer.Read(new System.Uri(FileName), null);
		}

		[Fact]
		public void LegacyTaskConvertsToStdoutWithItsStepsUpgraded()
		{
			// There is no PASSWORD line, so the steps start on the line after the header. None of
			// the legacy steps has an ACTIVITY attribute except AMWINDOW. The AMNETDRIVE password
			// is a legacy AM2 value that should come out as AM3.
			string Legacy = Write("legacy.txt", "LEGACYTASK 9.0.0.0\n" +
				"<AMPING HOST=\"server1\" />\n" +
				"<AMNETDRIVE DRIVE=\"Z:\" USERNAME=\"joe\" PASSWORD=\"" + Am2("secret", NetworkPassphrase) + "\" />\n" +
				"<AMWINDOW ACTIVITY=\"wait\" TITLE=\"Notepad\" />\n" +
				"<AMSQLQUERY CONNECTIONSTRING=\"Dsn=x\">SELECT 1</AMSQLQUERY>\n");

			// The first argument of Run is the text fed to standard input, which is empty here.
			var (Code, Output) = Run("", Relative(Legacy));

			Assert.Equal(AML3ConversionResult.Success, Code);
			Assert.Contains("<AMNETWORK ACTIVITY=\"send\" HOST=\"server1\" />", Output);
			Assert.Contains("<AMWAIT ACTIVITY=\"window\" TITLE=\"Notepad\" />", Output);
			// The two spaces after connection_string are part of the expected rewrite, and
			// Contains compares them exactly.
			Assert.Contains("<AMDATABASE ACTIVITY=\"sql_query\" CONNECTIONTYPE=\"connection_string\"  CONNECTION=\"Dsn=x\">SELECT 1</AMDATABASE>", Output);
			// If the step or an AM3 password is missing, the group is empty. DecryptAutoMateString
			// then throws FormatException, so the test fails rather than passing quietly.
			string Password = Regex.Match(Output, "ACTIVITY=\"connect_specific_user\" DRIVE=\"Z:\" USERNAME=\"joe\" PASSWORD=\"(AM3[^\"]*)\"").Groups[1].Value;
			Assert.Equal("secret", StringManager.DecryptAutoMateString(Password, NetworkPassphrase));
		}

		[Fact]
		public void ProtectedLegacyTaskConvertsToFileOnlyWithItsPassword()
		{
			// The PASSWORD line moves the first step to the third line.
			string Legacy = Write("protected.txt", "LEGACYTASK 10.0.0.0\nPASSWORD " + Am2("taskpw", LegacyPasswordPassphrase) + "\n<AMPING HOST=\"h\" />\n");
			string Output = Path.Combine(Folder, "out.xml");

			// A password that is given and differs from the file's password stops the conversion
			// before anything is written.
			Assert.Equal(AML3ConversionResult.BadPassword, Run("", Relative(Legacy), "/o", Output, "/p", "wrong").Code);
			Assert.False(File.Exists(Output));
			Assert.Equal(AML3ConversionResult.Success, Run("", Relative(Legacy), "/o", Output, "/p", "taskpw").Code);

			Task Converted = ReadTask(Output);
			// The protected task comes out encrypted, so its steps can only be read after
			// DecryptAML with the same password.
			Assert.True(Converted.AMLIsEncrypted);
			new AML3TaskSerializer().DecryptAML(Converted, "taskpw", null);
			Assert.Equal("<AMNETWORK ACTIVITY=\"send\" HOST=\"h\" />", ((ExecutableStep)Converted.Functions[0].Steps[0]).Aml);
		}

		[Fact]
		public void CurrentTaskIsCopiedAsItIsAndWrittenDecryptedWithD()
		{
			string TaskFile = Write("task.xml", CurrentTask);
			Assert.Equal(AML3ConversionResult.Success, Run("", "/e", TaskFile, "/p", "pw").Code);
			string Copy = Path.Combine(Folder, "copy.xml");
			string Plain = Path.Combine(Folder, "plain.xml");

			// Without /d the encrypted task is copied byte for byte.
			Assert.Equal(AML3ConversionResult.Success, Run("", Relative(TaskFile), "/o", Copy).Code);
			Assert.Equal(File.ReadAllText(TaskFile), File.ReadAllText(Copy));
			Assert.Equal(AML3ConversionResult.Success, Run("", Relative(TaskFile), "/o", Plain, "/d", "/p", "pw").Code);
			// This matches only if CurrentTask is in the exact form Serialize writes, including
			// its trailing newline.
			Assert.Equal(CurrentTask, File.ReadAllText(Plain));
		}

		[Fact]
		public void ListFileConvertsEachTaskInPlaceAndWritesOneResultEach()
		{
			string Legacy = Write("a.txt", "LEGACYTASK 9.0.0.0\n<AMPING HOST=\"h\" />\n");
			// The list file holds one task path per line. The second path does not exist, so it
			// tests a failure in the middle of the list.
			string List = Write("list.txt", Legacy + "\n" + Path.Combine(Folder, "missing.txt") + "\n");
			string Results = Path.Combine(Folder, "results.txt");

			Run("", "/f", List, "/o", Results);

			// The results file gets one line per listed task: the result name, a tab, then a
			// number. The carriage returns are removed so the test runs on any platform.
			Assert.Equal("Success\t0\nFileDoesNotExist\t2\n", File.ReadAllText(Results).Replace("\r", ""));
			// With no /o given for the task itself, the converted text replaces the legacy file.
			Assert.Contains("<AMNETWORK ACTIVITY=\"send\" HOST=\"h\" />", File.ReadAllText(Legacy));
		}

		[Fact]
		public void AtlFileIsUpgradedToTheOutputFile()
		{
			string Atl = Write("old.atl", "LEGACYTASK 8.0.0.0\n<AMPING HOST=\"h\" />\n");
			string NewAtl = Path.Combine(Folder, "new.atl");

			Assert.Equal(AML3ConversionResult.Success, Run("", "/a", Atl, "/o", NewAtl).Code);
			// UpgradeATL rewrites only the header to CurrentVersion. The AMPING step keeps its
			// legacy form.
			Assert.Equal("LEGACYTASK 11.0.0.0\n<AMPING HOST=\"h\" />\n", File.ReadAllText(NewAtl).Replace("\r", ""));
		}

		[Fact]
		public void TaskIsEncryptedAndDecryptedInPlace()
		{
			string TaskFile = Write("task.xml", CurrentTask);

			Assert.Equal(AML3ConversionResult.Success, Run("", "/e", TaskFile, "/p", "pw").Code);
			Assert.True(ReadTask(TaskFile).AMLIsEncrypted);
			Assert.Equal(AML3ConversionResult.Success, Run("", "/d", TaskFile, "/p", "pw").Code);
			// Encrypting and then decrypting in place gives back the exact original text.
			Assert.Equal(CurrentTask, File.ReadAllText(TaskFile));
			// A relative path works for /e as well.
			Assert.Equal(AML3ConversionResult.Success, Run("", "/e", Relative(TaskFile), "/p", "pw").Code);
			Assert.True(ReadTask(TaskFile).AMLIsEncrypted);
		}

		[Fact]
		public void InteractiveModeAnswersEachRequestUntilQ()
		{
			string TaskFile = Write("task.xml", CurrentTask);
			Assert.Equal(AML3ConversionResult.Success, Run("", "/e", TaskFile, "/p", "pw").Code);
			string Output = Path.Combine(Folder, "out.xml");

			// Each request is three input lines: task, output and password. The second request has
			// the wrong password, and q ends the loop.
			var (Code, Text) = Run(TaskFile + "\n" + Output + "\npw\n" + TaskFile + "\n" + Output + "\nwrong\nq\n", "/i");

			Assert.Equal(AML3ConversionResult.Success, Code);
			// One answer line is written per request. The run as a whole still ends in Success
			// even though its second request failed.
			Assert.Equal("0\n5\n", Text.Replace("\r", ""));
		}

		[Fact]
		public void MissingFileGivesFileDoesNotExist()
		{
			string Missing = Path.Combine(Folder, "missing.xml");

			Assert.Equal(AML3ConversionResult.FileDoesNotExist, Run("", Relative(Missing)).Code);
			Assert.Equal(AML3ConversionResult.FileDoesNotExist, Run("", "/e", Missing, "/p", "pw").Code);
		}

		[Fact]
		public void HashCheckAcceptsOnlyTheTextBehindTheHash()
		{
			string HelloHash = "2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824";

			Assert.Equal(AML3ConversionResult.Success, Run("", "/h", "hello", HelloHash).Code);
			Assert.Equal(AML3ConversionResult.Failure, Run("", "/h", "other", HelloHash).Code);
		}

		[Fact]
		public void HelpNamesTheCurrentVersion()
		{
			var (Code, Output) = Run("", "/?");

			Assert.Equal(AML3ConversionResult.Success, Code);
			Assert.Contains("Converts AutoMate data files to v11 formats.", Output);
		}
	}
}
