/*
 * Moves a step's stored password hash from an old passphrase to a new one. Hashes with the AM2
 * prefix are decrypted by the legacy importer, and all others by the current string manager. The
 * result is always re-encrypted with the current string manager.
 */
using AutoMate.ActionPlugin;
using Interop.LegacyTaskImport;

namespace ImportUtil
{
	public class ActionUpgradeCallback : IActionUpgradeCallback
	{
		AML2TaskImportClass _Importer;
		public ActionUpgradeCallback(AML2TaskImportClass anImporter)
		{
			_Importer = anImporter;
		}

		/// <summary>
		/// Returns ExistingHash unchanged when an AM2 hash arrives with no importer, or when
		/// decryption under OrigPassphrase throws.
		/// </summary>
		public string UpgradePassword(string ExistingHash, string OrigPassphrase, string NewPassphrase)
		{
			string UpgradedHash = ExistingHash;
			if (ExistingHash.StartsWith("AM2"))
			{
				//If there is no Importer, then you don't have Pre-AM2.2 passwords to be upgraded... so just don't upgrade!
				if (_Importer != null)
				{
					//make a legacy call to decrypt the password
					if (ExistingHash.StartsWith("AM2") && OrigPassphrase == "AutoMate.Plugins.Dissection.Actions.BrowserLegacyAction")
						OrigPassphrase = "AutoMate.Plugins.Web.Actions.BrowserAction";
					// The passphrase for the older browser action is swapped for the web browser
					// action's passphrase before this call.
					string clearText = _Importer.DecryptLegacyPassword(ExistingHash, OrigPassphrase);
					UpgradedHash = AutoMate.Utilities.v11.StringManager.EncryptAutoMateString(clearText, NewPassphrase);
				}

			}
			else
			{
				try
				{
					string clearText = AutoMate.Utilities.v11.StringManager.DecryptAutoMateString(ExistingHash, OrigPassphrase);
					UpgradedHash = AutoMate.Utilities.v11.StringManager.EncryptAutoMateString(clearText, NewPassphrase);
				}
				catch { }
			}
			return UpgradedHash;
		}
	}
}
