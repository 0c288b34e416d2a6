/*
 * Checks a password against a legacy hash by handing both to the legacy importer.
 */
using Interop.LegacyTaskImport;

namespace ImportUtil
{
	class LegacyEncryption
	{
		public static bool ValidateHash(string Password, string HashValue)
		{
			AML2TaskImportClass LegacyImporter = new AML2TaskImportClass();
			return LegacyImporter.ValidateAML1Hash(Password, HashValue);
		}

	}
}
