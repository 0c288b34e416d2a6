/*
 * Tests of the rules the conversions rest on: the step upgrades of AML3TaskConverterUpgradeCallback
 * with the plugins that PluginCoordinator finds, ActionUpgradeCallback's password moves, and the
 * paths of AML3TaskConverter.
 */
using System;
using System.IO;
using AutoMate.Plugins;
using AutoMate.Utilities.v11;
using Interop.LegacyTaskImport;
using Xunit;

namespace ImportUtil.Tests
{
	public class RuleTests : TaskFileTest
	{
		/// <summary>
		/// The coordinator loads every assembly in the test folder, which includes the stub action
		/// plugins. It is made once and shared by all tests in the class.
		/// </summary>
		static readonly IPluginCoordinator Plugins = new PluginCoordinator(AppContext.BaseDirectory);

		/// <summary>
		/// The action name is taken from the element tag, the same way LoadAndUpgrade does. The
		/// version defaults to 9.0.0.
		/// </summary>
		static string Upgrade(string Aml, int Major = 9, int Minor = 0, int Release = 0)
		{
			string ActionName = AmPluginComponent.CreateParam(Aml).ActionTag;
			return new AML3TaskConverterUpgradeCallback(Plugins, null).UpgradeStepAML(ActionName, Aml, Major, Minor, Release);
		}

		[Fact]
		public void FixedRewritesRenameStepsBeforeAnyPlugin()
		{
			// For a version-10 AMFTP upload, SOURCE and DEST swap values. The line below shows
			// that the swap is skipped when V100052="YES" is present.
			Assert.Equal("<AMFTP ACTIVITY=\"upload\" DEST=\"a\" SOURCE=\"b\" />", Upgrade("<AMFTP ACTIVITY=\"upload\" SOURCE=\"a\" DEST=\"b\" />", 10, 0, 0));
			Assert.DoesNotContain("DEST=\"a\"", Upgrade("<AMFTP ACTIVITY=\"upload\" SOURCE=\"a\" DEST=\"b\" V100052=\"YES\" />", 10, 0, 0));
			// AMCOMPUTER has no stub plugin, so this rename must come from a fixed rewrite and not
			// from a plugin.
			Assert.Equal("<AMCOMPUTER ACTIVITY=\"logoff\" />", Upgrade("<AMSESSION ACTIVITY=\"logoff\" />"));
			Assert.Equal("<AMCOMPUTER ACTIVITY=\"system_time\" DATE=\"d\" />", Upgrade("<AMSETDATEANDTIME DATE=\"d\" />"));
			Assert.Equal("<AMWAIT ACTIVITY=\"window\" TITLE=\"t\" />", Upgrade("<AMWINDOW ACTIVITY=\"wait\" TITLE=\"t\" />"));
			Assert.Equal("<AMWAIT ACTIVITY=\"process\" PROCESS=\"p\" />", Upgrade("<AMPROCESSES ACTIVITY=\"wait\" PROCESS=\"p\" />"));
		}

		[Fact]
		public void LegacyTagsBecomeTheActivitiesThatNameThem()
		{
			// The legacy tag is found through LegacyActivity. The action's tag becomes the element
			// name in upper case, and the activity id becomes the ACTIVITY value.
			Assert.Equal("<AMNETWORK ACTIVITY=\"send\" HOST=\"h\" />", Upgrade("<AMPING HOST=\"h\" />"));
			Assert.Equal("<AMNETWORK ACTIVITY=\"connect_specific_user\" DRIVE=\"Z:\" />", Upgrade("<AMNETDRIVE DRIVE=\"Z:\" />"));
			Assert.Equal("<AMDATABASE ACTIVITY=\"sql_query\" CONNECTIONTYPE=\"connection_string\"  CONNECTION=\"c\">q</AMDATABASE>",
				Upgrade("<AMSQLQUERY CONNECTIONSTRING=\"c\">q</AMSQLQUERY>"));
			// A file from version 10 keeps CONNECTIONSTRING as it is. Only the version-9 file
			// above gets CONNECTIONTYPE and CONNECTION.
			Assert.Equal("<AMDATABASE ACTIVITY=\"sql_query\" CONNECTIONSTRING=\"c\">q</AMDATABASE>", Upgrade("<AMSQLQUERY CONNECTIONSTRING=\"c\">q</AMSQLQUERY>", 10));
			// An unknown tag gives an empty string, and LoadAndUpgrade then keeps the original
			// line.
			Assert.Equal(string.Empty, Upgrade("<AMNOSUCHACTION X=\"1\" />"));
		}

		[Fact]
		public void PasswordsMoveToTheNewPassphrase()
		{
			string Legacy = Am2("secret", "old");
			string Current = StringManager.EncryptAutoMateString("secret", "old");

			// With an importer, an AM2 value is decrypted under the old passphrase and encrypted
			// again as AM3 under the new one.
			string Upgraded = new ActionUpgradeCallback(new AML2TaskImportClass()).UpgradePassword(Legacy, "old", "new");
			Assert.StartsWith("AM3", Upgraded);
			Assert.Equal("secret", StringManager.DecryptAutoMateString(Upgraded, "new"));
			// Without an importer, an AM2 value is returned unchanged.
			Assert.Equal(Legacy, new ActionUpgradeCallback(null).UpgradePassword(Legacy, "old", "new"));
			// An AM3 value that fails to decrypt under the given passphrase is returned unchanged
			// instead of throwing.
			Assert.Equal(Current, new ActionUpgradeCallback(null).UpgradePassword(Current, "wrong", "new"));
		}

		[Fact]
		public void ConvertTaskFileReportsEachPath()
		{
			AML3TaskConverter Converter = new AML3TaskConverter();
			string Output = Path.Combine(Folder, "out.xml");
			string Encrypted = Write("encrypted.xml", CurrentTask);
			Assert.Equal(AML3ConversionResult.Success, Converter.EncryptTaskFile(true, Encrypted, "pw"));
			Assert.Equal(AML3ConversionResult.BadPassword, Converter.ConvertTaskFile(Encrypted, Output, "wrong", false));

			// Putting PROPERTIES before the function stores the password in the task. That lets
			// the empty password given below succeed.
			string Stored = Write("stored.xml", CurrentTask.Replace("<FUNCTION>", "<PROPERTIES AMLENCRYPTIONPASSWORD=\"pw\" />\n  <FUNCTION>"));
			Assert.Equal(AML3ConversionResult.Success, Converter.EncryptTaskFile(true, Stored, "pw"));
			Assert.Equal(AML3ConversionResult.Success, Converter.ConvertTaskFile(Stored, Output, string.Empty, false));
			Assert.Contains("<AMWAIT ACTIVITY=\"window\" TITLE=\"Notepad\" />", File.ReadAllText(Output));

			string Atl = Write("lib.atl", "LEGACYTASK 9.0.0.0\n<AMPING HOST=\"h\" />\n");
			// With the last flag true, a legacy file is upgraded in place, and Output is not where
			// the result goes.
			Assert.Equal(AML3ConversionResult.Success, Converter.ConvertTaskFile(Atl, Output, string.Empty, true));
			Assert.StartsWith("LEGACYTASK 11.0.0.0", File.ReadAllText(Atl));

			// A file with neither a legacy header nor the task XML gives InvalidFormat.
			Assert.Equal(AML3ConversionResult.InvalidFormat, Converter.ConvertTaskFile(Write("neither.txt", "neither format\n"), Output, string.Empty, true));
		}

		[Fact]
		public void EncryptingAnEncryptedTaskIsRefused()
		{
			AML3TaskConverter Converter = new AML3TaskConverter();
			string TaskFile = Write("task.xml", CurrentTask);
			Assert.Equal(AML3ConversionResult.Success, Converter.EncryptTaskFile(true, TaskFile, "pw"));

			// Once a task is encrypted, encrypting it again is refused, whatever the password.
			Assert.Equal(AML3ConversionResult.InvalidParameter, Converter.EncryptTaskFile(true, TaskFile, "other"));
		}
	}
}
