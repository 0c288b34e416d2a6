/*
 * Converts one task file to the current format, and encrypts or decrypts task files in place.
 * ConvertTaskFile first tries to read the input as a current-format task. If that fails, it loads
 * the file through the legacy importer with AML3TaskConverterUpgradeCallback, parses the
 * importer's output into a task, and upgrades each step through UpdateTaskStepAML. The plugin
 * coordinator is created once and shared by every later call on the instance. Outcomes are
 * reported as AML3ConversionResult values rather than exceptions, and progress goes to the logs
 * through WriteDebugEntry.
 */
using Interop.LegacyTaskImport;
using AutoMate.Tasks;
using AutoMate.Tasks.Serializers;
using AutoMate.Utilities.v11;
using System;
using AutoMate.Plugins;

namespace ImportUtil
{
	public class AML3TaskConverter
	{
		IPluginCoordinator m_PC = null;

		/// <summary>
		/// Creates the coordinator only on the first call. It points it at the folder of the
		/// running executable, or at the app-domain base folder when the command line holds no
		/// folder.
		/// </summary>
		void InitializePluginCoordinator()
		{
			if (m_PC == null)
			{
				string AppLocation = System.Environment.GetCommandLineArgs()[0];
				string AppFolder = System.IO.Path.GetDirectoryName(AppLocation);
				//If they didn't run the app with a fully qualified path, then GetDirectoryName returns null
				//so we assume it was run from it's home folder
				if (string.IsNullOrEmpty(AppFolder))
					AppFolder = AppDomain.CurrentDomain.BaseDirectory;

#pragma warning disable 1587
				/// <summary>
				/// BUG 53248 - since the build server builds unit tests into a subfolder
				/// of the main built directory, and since the PluginCoordinator falls
				/// back to the directory of the main executing assembly it was looking
				/// for plugins in the wrong location.
				/// 
				/// Solution - for the unit tests for ImportUtil, only
				/// if the filename contains vstest, we are stuck with getting the working
				/// path with getCurrentDirectory;
				/// </summary>
#pragma warning restore 1587
				if (AppLocation.ToLower().Contains("vstest"))
					AppFolder = System.IO.Directory.GetCurrentDirectory();

				m_PC = new PluginCoordinator(AppFolder);
			}
		}

		/// <summary>
		/// Maps each importer result to its counterpart; any value not listed becomes UnknownError.
		/// </summary>
		AML3ConversionResult MapImporterConversionResult(ConversionResult result)
		{
			AML3ConversionResult AMLResult = AML3ConversionResult.UnknownError;
			switch (result)
			{
				case ConversionResult.Conversion_BadPassword:
					AMLResult = AML3ConversionResult.BadPassword;
					break;
				case ConversionResult.Conversion_FileDoesNotExist:
					AMLResult = AML3ConversionResult.FileDoesNotExist;
					break;
				case ConversionResult.Conversion_OutputFileError:
					AMLResult = AML3ConversionResult.OutputFileError;
					break;
				case ConversionResult.Conversion_Success:
					AMLResult = AML3ConversionResult.Success;
					break;
				case ConversionResult.Conversion_InvalidFormat:
					AMLResult = AML3ConversionResult.InvalidFormat;
					break;
				default:
					AMLResult = AML3ConversionResult.UnknownError;
					break;
			}
			return AMLResult;
		}

		///<summary>
		///Source,Dest and Password here MUST be #Path/No $xxx conversions
		///</summary>
		public AML3ConversionResult ConvertTaskFile(string InputFile, string OutputFile, string Password, bool KeepEncrypted, bool RequirePassword = false)
		{
			//Ticket 51916 - ATL input files are upgraded in place
			if (InputFile.EndsWith(".atl"))
			{
				// Library files skip conversion entirely: OutputFile is ignored and the input file
				// is rewritten in place.
				string ErrorText;
				if (UpgradeATLFile(InputFile, InputFile, out ErrorText))
					return AML3ConversionResult.Success;
				else
					return AML3ConversionResult.Failure;
			}


			AML3ConversionResult theResult = AML3ConversionResult.Success;
			string LegacyHashValue = string.Empty;
			// Set only after the current-format read succeeds; it decides below whether each
			// step's text still needs upgrading.
			bool WasAlreadyAML3 = false;
			try
			{

				try
				{
					InitializePluginCoordinator();
				}
				catch (Exception PluginInitEx)
				{
					WriteDebugEntry("Initialization of Plugin Coordinator failed");
					throw PluginInitEx;
				}

				//Ticket 52379
				//The V10 Task as AML will have the "Pre-AM2.2, AM2.0 or 2.0 algorithm)
				//of the hash in it - AM3 AML or stored as a property of the task, when
				//read later by the AML3 serializer - will only upgrade the EncryptedData because
				//the reader notices a prefix of AM0, AM1, AM2 or AM3.

				Task theTask = null;

				// Becomes true for any legacy conversion or removed encryption. When it stays
				// false, the input is only copied.
				bool SaveNewFile = false;
				bool WasEncrypted = false;
				bool WasLegacy = true;

				try
				{
					WriteDebugEntry("Checking if aml file is already AML3 format...");
					using (ITaskReader aReader = new AML3TaskSerializer())
					{
						//BUG 53139 - if at all possible, get the fullname of the 
						//input file, to be sure the two "user" formats of the 
						//same file name can be compared - this also will convert to the /r, /n 
						//type of the particular OS BUG 53160
						string IpFullName = new System.IO.FileInfo(InputFile).FullName;
						// Normalizes to a full path so the Uri below gets an absolute file path; a
						// relative name does not form an absolute Uri.
						if (InputFile != IpFullName)
							InputFile = IpFullName;

						Uri SourceUri = new Uri(InputFile);
						theTask = aReader.Read(SourceUri, m_PC);
						WriteDebugEntry("...it IS AML3 format!");
						// Since | binds tighter than &&, decryption happens when the task is
						// encrypted and either encryption is not kept or a password is required.
						// Without a required password, an empty Password falls back to the one
						// stored in the task's managed properties.
						if (theTask.AMLIsEncrypted && (!KeepEncrypted) | RequirePassword)
						{
							if (theTask.ManagedTaskProperties != null)
								if (!RequirePassword && string.IsNullOrEmpty(Password) && 
									!string.IsNullOrEmpty(theTask.ManagedTaskProperties.AMLEncryptionPassword))
									Password = theTask.ManagedTaskProperties.AMLEncryptionPassword;
							WasEncrypted = true;
							aReader.DecryptAML(theTask, Password, m_PC);
						}
					}
					WasAlreadyAML3 = true;
					WasLegacy = false;
				}
				catch (TaskSerializerBadPasswordException) { throw; }
				catch (Exception aex)
				{
					WriteDebugEntry("...it IS NOT AML3 format!");
					//the Read failed, so try it as a legacy version
					theTask = null;
				}

				if (theTask == null)
				{
					AML2TaskImportClass LegacyImporter = null;
					try
					{
						LegacyImporter = new AML2TaskImportClass();
					}
					catch (Exception PluginInitEx)
					{
						WriteDebugEntry("Initialization of Plugin Coordinator failed");
						throw PluginInitEx;
					}

					AML3TaskConverterUpgradeCallback Callback = new AML3TaskConverterUpgradeCallback(m_PC, LegacyImporter);

					// A non-empty LegacyHashValue is treated below as a file needing a password,
					// and is decrypted to become the task password.
					ConversionResult ImporterResult = LegacyImporter.LoadAndUpgrade(InputFile, Password, Callback, out LegacyHashValue);
					theResult = MapImporterConversionResult(ImporterResult);

					if (theResult == AML3ConversionResult.Success)
					{
						WriteDebugEntry("Conversion WAS successful!");

						if (RequirePassword && string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(LegacyHashValue))
							throw new TaskSerializerBadPasswordException();

						// The importer's current-format text is parsed with the same serializer
						// used for direct reads.
						string NewXML = LegacyImporter.ConvertToAML3String();

						theTask = null;
						using (ITaskReader aReader = new AML3TaskSerializer())
						{
							theTask = aReader.Deserialize(NewXML, m_PC);
						}

						if (!string.IsNullOrEmpty(LegacyHashValue))
						{
							//remove the "auto-Mate" Preface and use the string
							Password = StringManager.DecryptAutoMateString(LegacyHashValue, InputFile).Substring(5);
						}

						SaveNewFile = true;
						WriteDebugEntry("Sanity checks on conversion passed");
					}
					else
					{
						WriteDebugEntry("Conversion WAS NOT successful!");
					}
				}

				if (theResult == AML3ConversionResult.Success)
				{
					// Clearing the encrypted data and forcing a save writes the task out
					// unencrypted.
					if (WasEncrypted && !KeepEncrypted)
					{
						theTask.AMLEncryptedData = string.Empty;
						SaveNewFile = true;
					}

					//NOTE: Now, we have to clean up every Function/Step AML to be AM3,
					//otherwise it's possible to even save a new task with AM2 AML,
					//probably its because we are using the LegacyImporter
					//to do the load and upgrade, then converting the XML string of that importer
					//into an AML3 Task, but the steps are technically "still legacy" and 
					//do not go through the AML Reader code in the AML3 serializer
					//bug 51676

					//Ticket 52782 - UpgradeStepAML & UpdateTaskStepAML should 
					//now be able to handle the V11 or greater legacy format just the way
					//these methods can, and did, handle the older V7, V8 or greater
					//than V9 upgrades to V10
					if (!WasAlreadyAML3)
					{
						//the first loaded file REALLY wasn't AML3, because we wouldn't have used
						//the LegacyImporter if it was, so we now have to manually upgrade all the
						//ActionAML
						if (!WasAlreadyAML3)
						{
							WriteDebugEntry("Steps need to be upgrade to latest...");
							UpdateTaskStepAML(theTask, m_PC);
							SaveNewFile = true;
							WriteDebugEntry("...Upgrading of steps successful!");
						}
					}

					// When nothing changed, the input is already current and is copied to
					// OutputFile, unless both resolve to the same path when compared
					// case-insensitively.
					if (SaveNewFile)
					{
						WriteDebugEntry("Writing output...");
						using (ITaskWriter aWriter = new AML3TaskSerializer())
						{
							// Encrypts the saved task only when a password is known and
							// KeepEncrypted is set.
							if (!string.IsNullOrEmpty(Password) & KeepEncrypted)
								aWriter.EncryptAML(theTask, Password);

							//As above, see comments BUG 53139 - if at all possible, get the fullname of the 
							//output file, since an unqualified file name
							//creates a Uri of file:/// instead of file://Pathname\filename
							//which later crashes in WriteAs
							string OutputFullName = new System.IO.FileInfo(OutputFile).FullName;
							if (OutputFile != OutputFullName)
								OutputFile = OutputFullName;

							Uri SaveAsUri = new Uri(OutputFile);
							aWriter.WriteAs(theTask, SaveAsUri);
						}
						WriteDebugEntry("Writing complete!");
					}
					else
					{
						WriteDebugEntry("No need to write output");
						if (!System.IO.Path.GetFullPath(InputFile).
							Equals(System.IO.Path.GetFullPath(OutputFile), StringComparison.OrdinalIgnoreCase))
							System.IO.File.Copy(InputFile, OutputFile, true);
					}
				}
			}
			catch (TaskSerializerBadPasswordException)
			{
				// Covers both a wrong password on read and the required-password check after the
				// legacy conversion.
				theResult = AML3ConversionResult.BadPassword;
			}
			catch (Exception toEx)
			{
				// Any other failure, including plugin setup, is logged in full and reported as
				// Failure.
				WriteDebugEntry("Conversion of aml file failed for the following reason: " + toEx.ToString());
				theResult = AML3ConversionResult.Failure;
			}

			return theResult;
		}

		/// <summary>
		/// Delegates entirely to the legacy importer; ErrorText is whatever the importer reports.
		/// </summary>
		public bool UpgradeATLFile(string OldATLFile, string NewATLFile, out string ErrorText)
		{
			AML2TaskImportClass LegacyImporter = new AML2TaskImportClass();
			return LegacyImporter.UpgradeATL(OldATLFile, NewATLFile, out ErrorText);
		}

		/// <summary>
		/// Upgrades every executable step in every function in place, passing the task's version as
		/// the source version, with its Revision used as the release number. The callback gets no
		/// legacy importer, so password hashes with the AM2 prefix keep their value.
		/// </summary>
		public static void UpdateTaskStepAML(Task theTask, IPluginCoordinator Pc)
		{
			//NOTE: Now, we have to clean up every Function/Step AML to be AM3,
			//otherwise it's possible to even save a new task with AM2 AML,
			//probably its because we are using the LegacyImporter
			//to do the load and upgrade, then converting the XML string of that importer
			//into an AML3 Task, but the steps are technically "still legacy" and 
			//do not go through the AML Reader code in the AML3 serializer
			//bug 51676
			AML3TaskConverterUpgradeCallback Callback = new AML3TaskConverterUpgradeCallback(Pc, null);
			int FromMajorVersion = theTask.TaskVersion.Major;
			int FromMinorVersion = theTask.TaskVersion.Minor;
			int FromReleaseVersion = theTask.TaskVersion.Revision;

			foreach (Function f in theTask.Functions)
			{
				foreach (IStep s in f.Steps)
				{
					// Steps that are not executable hold no action text and are skipped.
					ExecutableStep thisStep = s as ExecutableStep;
					if (thisStep != null)
					{
						thisStep.Aml = Callback.UpgradeStepAML(thisStep.AmlParameters.ActionTag, thisStep.Aml, 
							FromMajorVersion, FromMinorVersion, FromReleaseVersion);
					}
				}
			}
		}

		/// <summary>
		/// With DoEncrypt, an already encrypted file gives InvalidParameter; otherwise the task is
		/// encrypted with Password and saved over TaskFile. Without DoEncrypt, an encrypted file is
		/// decrypted and saved. Any save with an empty Password reports BadPassword, and a missing
		/// file reports FileDoesNotExist.
		/// </summary>
		public AML3ConversionResult EncryptTaskFile(bool DoEncrypt, string TaskFile, string Password)
		{
			AML3ConversionResult theResult = AML3ConversionResult.Success;
			bool WasEncrypted = false;

			try
			{
				InitializePluginCoordinator();

				// If this marker file sits beside the executable, the method pauses 15 seconds
				// before reading.
				if (System.IO.File.Exists(System.IO.Path.GetDirectoryName
					(System.Environment.GetCommandLineArgs()[0]) + "\\ImportUtil_Debug_WaitForDebugger.xml"))
					System.Threading.Thread.Sleep(15000);

				Task theTask = null;
				// A relative name does not form an absolute Uri, so take the full path (as ConvertTaskFile does).
				TaskFile = new System.IO.FileInfo(TaskFile).FullName;
				Uri SourceUri = new Uri(TaskFile);
				using (ITaskReader aReader = new AML3TaskSerializer())
				{
					theTask = aReader.Read(SourceUri, m_PC, false);
					if (theTask.AMLIsEncrypted)
					{
						if (DoEncrypt)
							WasEncrypted = true;
						else
							aReader.DecryptAML(theTask, Password, m_PC);
					}
				}

				if (!WasEncrypted)
				{
					using (ITaskWriter aWriter = new AML3TaskSerializer())
					{
						if (!string.IsNullOrEmpty(Password))
						{
							if (DoEncrypt)
								aWriter.EncryptAML(theTask, Password);

							Uri SaveAsUri = new Uri(TaskFile);
							aWriter.WriteAs(theTask, SaveAsUri);
						}
						else
							throw new TaskSerializerBadPasswordException();
					}
				}
				else
					theResult = AML3ConversionResult.InvalidParameter;
			}
			catch (System.IO.FileNotFoundException)
			{
				theResult = AML3ConversionResult.FileDoesNotExist;
			}
			catch (TaskSerializerBadPasswordException)
			{
				theResult = AML3ConversionResult.BadPassword;
			}
			catch
			{
				theResult = AML3ConversionResult.Failure;
			}


			return theResult;
		}

		/// <summary>
		/// Sends the message both to the debug output and to StringManager's internal log under the
		/// executable's name.
		/// </summary>
		public static void WriteDebugEntry(string message)
		{
			System.Diagnostics.Debug.WriteLine(message);
			StringManager.GuardedWriteToInternalLog("ImportUtil.exe", message);
		}

	}
}
