/*
 * Parses the command line of a console converter for AutoMate data files, picks one mode and hands
 * the work to a shared AML3TaskConverter. The chosen AML3ConversionResult is returned as the
 * process exit code. Main first reads options into local flags and strings. It then runs the first
 * matching mode in a fixed order: interactive, encrypt, decrypt, single task, bulk list, ATL
 * upgrade, hash check, or help. Interactive mode reads requests from standard input in groups of
 * three lines and prints one numeric result per request, while errors during parsing or work are
 * caught, printed after a version header, and mapped to InvalidParameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Text;
using AutoMate.Utilities.v11;

namespace ImportUtil
{
    internal class Program
    {
        /// <summary>
        /// One converter instance serves every mode, including each request of interactive mode and
        /// each line of a bulk list.
        /// </summary>
        private static AML3TaskConverter AMLConverter = new AML3TaskConverter();
        /// <summary>
        /// Returns the integer value of an AML3ConversionResult; running with no arguments prints
        /// help and returns 0 (Success).
        /// </summary>
        private static int Main(string[] args)
        {
            AML3ConversionResult RetCode = AML3ConversionResult.Success;
            // When a file with this name sits next to the executable, startup pauses 15 seconds
            // before any argument is read.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "ImportUtil_Debug_WaitForDebugger.xml")) Thread.Sleep(15000);
            //Attempt to convert the following taskfile
            string TaskFile = string.Empty;
            //Into this outfile
            string OutputFile = string.Empty;
            string ListFile = string.Empty;
            string ATLFile = string.Empty;
            string Password = string.Empty;
            string AML1Test = string.Empty;

            //Debug mode options
            bool KeepEncrypted = true;

            //Process Options
            bool InteractiveMode = false;
            bool EncryptMode = false;
            bool DecryptMode = false;
            bool EmitHelp = false;
            // Cleared only when argument parsing throws; while it is false no mode runs, so the
            // exit code stays InvalidParameter.
            bool bGo = true;

            if (args.Length != 0)
            {
                try
                {
                    int ArgsCounter = 0;
                    //This is the filepath option
                    if (args[0][0] != '/')
                    {
                        // A first argument not starting with '/' is the task file, and option
                        // scanning then begins at index 1. An empty first argument throws on
                        // args[0][0] and lands in the catch below.
                        TaskFile = args[0];
                        ArgsCounter++;
                    }

                    // This switch only looks at args[0] for /i, /e and /d. With more than four
                    // arguments it is skipped: a leading /i is still found by the loop below, but
                    // there /e is ignored and /d only acts as the keep-encrypted flag.
                    if ((args.Length >= 1) && (args.Length <= 4))
                    {
                        switch (args[0].ToLower())
                        {
                            case "/i":
                                {
                                    InteractiveMode = true;
                                    KeepEncrypted = true;
                                    if (args.Length == 2)
                                    {
                                        // Only the exact two-argument form '/i smc' turns off
                                        // KeepEncrypted; any other second word is ignored.
                                        if (args[1].ToLower() == "smc") KeepEncrypted = false;
                                    }
                                    break;
                                }
                            case "/e":
                            case "/d":
                                if (args[0].ToLower() == "/e")
                                {
                                    EncryptMode = true;
                                }
                                else
                                {
                                    DecryptMode = true;
                                }
                                // Encrypt and decrypt need exactly '/e|/d <taskfile> /p
                                // <password>'; any other shape sets EmitHelp, which also skips the
                                // option loop below.
                                if (args.Length == 4)
                                {
                                    TaskFile = args[1];
                                    if (args[2].ToLower() == "/p")
                                    {
                                        Password = args[3];
                                    }
                                    else
                                    {
                                        EmitHelp = true;
                                    }
                                }
                                else
                                {
                                    EmitHelp = true;
                                }
                                break;
                        }
                    }

                    // The general option loop runs only when the first argument fixed no mode.
                    // Each option that takes a value advances ArgsCounter to read it, so a missing
                    // value raises IndexOutOfRangeException, caught below as an invalid option.
                    // Unknown words are skipped without error.
                    if ((!InteractiveMode) && (!EncryptMode) && (!DecryptMode) && (!EmitHelp))
                    {
                        // The loop stops as soon as /i is seen, so later arguments are not read.
                        while (ArgsCounter < args.Length && !InteractiveMode)
                        {
                            switch (args[ArgsCounter].ToLower())
                            {
                                case "/i":
                                    {
                                        InteractiveMode = true;
                                        KeepEncrypted = true;
                                        // This checks args[1], not the word after /i, so 'smc' is
                                        // honoured only when /i is the first of exactly two
                                        // arguments.
                                        if (args.Length == 2)
                                        {
                                            if (args[1].ToLower() == "smc") KeepEncrypted = false;
                                        }
                                        break;
                                    }
                                case "/f":
                                    ArgsCounter++;
                                    ListFile = args[ArgsCounter];
                                    break;
                                case "/o":
                                    ArgsCounter++;
                                    OutputFile = args[ArgsCounter];
                                    break;
                                case "/p":
                                    {
                                        ArgsCounter++;
                                        Password = args[ArgsCounter];
                                        break;
                                    }
                                case "/a":
                                    ArgsCounter++;
                                    ATLFile = args[ArgsCounter];
                                    break;
                                case "/h":
                                    {
                                        // /h consumes two values: the clear text goes into
                                        // AML1Test and the cipher text into Password, matching the
                                        // '/h <ClearText> <CipherText>' usage.
                                        ArgsCounter++;
                                        AML1Test = args[ArgsCounter];
                                        ArgsCounter++;
                                        Password = args[ArgsCounter];
                                        break;
                                    }
                                case "/d":
                                    // Here /d is not decrypt mode; after the first argument it
                                    // only clears KeepEncrypted.
                                    KeepEncrypted = false;
                                    break;
                                case "/?":
                                    EmitHelp = true;
                                    break;
                            }
                            ArgsCounter++;
                        }
                    }
                }
                catch (Exception)
                {
                    // catching all exceptions during argument parsing for e.g System.IndexOutOfRange, System.FormatException,System.OverflowException
                    EmitErrorText("Invalid option!");
                    bGo = false;
                    RetCode = AML3ConversionResult.InvalidParameter;
                }
            }
            else
            {
                EmitHelp = true;
            }
            try
            {
                // An output file alone is not enough work; at least one input (task, list, ATL or
                // hash text) or interactive mode is required. Otherwise help is shown and the exit
                // code is InvalidParameter.
                if ((!EmitHelp) && String.IsNullOrEmpty(TaskFile) && String.IsNullOrEmpty(ListFile) && String.IsNullOrEmpty(ATLFile) && String.IsNullOrEmpty(AML1Test) && (!InteractiveMode))
                {
                    EmitErrorText("Nothing to do!");
                    RetCode = AML3ConversionResult.InvalidParameter;
                    EmitHelp = true;
                }
                else
                {
                    // Resolving the full path can throw on an invalid name; the outer catch turns
                    // that into a fatal error.
                    if (!String.IsNullOrWhiteSpace(TaskFile)) AML3TaskConverter.WriteDebugEntry("Attempting to import: " + new FileInfo(TaskFile).FullName);
                }

                if (bGo)
                {
                    if (EmitHelp)
                    {
                        EmitHelpText();
                    }
                    else
                    {
                        // Modes are checked in this order and only the first that applies runs.
                        // For example, '/f list.txt /a old.atl /o out.txt' runs the bulk import
                        // and ignores the ATL file.
                        if (InteractiveMode)
                        {
                            AML3TaskConverter.WriteDebugEntry("Entering interactive mode...");
                            DoInteractiveMode(KeepEncrypted);
                        }
                        else if (EncryptMode)
                        {
                            AML3TaskConverter.WriteDebugEntry("Encrypting...");
                            RetCode = DoEncryptMode(true,TaskFile, Password);
                        }
                        else if (DecryptMode)
                        {
                            AML3TaskConverter.WriteDebugEntry("Decrypting...");
                            RetCode = DoEncryptMode(false, TaskFile, Password);
                        }
                        else if (!String.IsNullOrEmpty(TaskFile))
                        {
                            AML3TaskConverter.WriteDebugEntry("Importing single task");
                            // Without /o, the result goes to a temporary file that is printed to
                            // stdout and then deleted, on success or failure. With /o, the file is
                            // kept and nothing is printed.
                            bool EmitFile = String.IsNullOrEmpty(OutputFile);
                            if (EmitFile) OutputFile = Path.GetTempFileName();
                            RetCode = AMLConverter.ConvertTaskFile(TaskFile, OutputFile, Password, KeepEncrypted, false);
                            if ((RetCode == AML3ConversionResult.Success) && (EmitFile))
                            {
                                //Emit the out file to stdout then deletes it
                                AML3TaskConverter.WriteDebugEntry("Emiting results of conversion to stdout");
                                string OutputText = FileUtilities.ReadAllText(OutputFile);
                                Console.Write(OutputText);
                                FileUtilities.Delete(OutputFile);
                            }
                            else if (EmitFile) FileUtilities.Delete(OutputFile);
                        }
                        else if ((!String.IsNullOrEmpty(ListFile))&&(!String.IsNullOrEmpty(OutputFile)))
                        {
                            AML3TaskConverter.WriteDebugEntry("Importing in bulk");
                            // Each line of the list file is '<taskfile>' or '<taskfile>' tab
                            // '<password>'. Each task is converted in place, since it is passed as
                            // both source and target.
                            IEnumerable<string> ListOfFiles = FileUtilities.ReadLines(ListFile);
                            StringBuilder sb = new StringBuilder(string.Empty);
                            foreach (string Line in ListOfFiles)
                            {
                                string[] Parameters = Line.Split('\t');
                                if (Parameters.Length > 0)
                                {
                                    TaskFile = Parameters[0];
                                    // Password is not reset between lines, so a line without a
                                    // second column uses the previous line's password, or the /p
                                    // value for the first line.
                                    if (Parameters.Length > 1) Password = Parameters[1];
                                    RetCode = AMLConverter.ConvertTaskFile(TaskFile, TaskFile, Password, KeepEncrypted, false);
                                    // Writes one result line per task, name then number, for
                                    // example 'BadPassword' tab '5'. RetCode ends up as the last
                                    // task's result, and an empty list writes an empty file and
                                    // returns Success.
                                    sb.AppendLine(String.Format("{0}\t{1}", RetCode.ToString(), ((int)RetCode).ToString()));
                                }
                            }
                            FileUtilities.WriteAllText(OutputFile, sb.ToString());
                        }
                        else if ((!String.IsNullOrEmpty(ATLFile))&&(!String.IsNullOrEmpty(OutputFile)))
                        {
                            AML3TaskConverter.WriteDebugEntry("Importing ATL file");
                            string ErrorText = string.Empty;
                            // Only the boolean result is used to choose between Success and
                            // Failure.
                            if(AMLConverter.UpgradeATLFile(ATLFile, OutputFile, out ErrorText)) RetCode = AML3ConversionResult.Success;
                            else RetCode = AML3ConversionResult.Failure;
                        }
                        else if (!String.IsNullOrEmpty(AML1Test) && !String.IsNullOrEmpty(Password))
                        {
                            AML3TaskConverter.WriteDebugEntry("Validating hash");
                            // Password here holds the cipher text read after /h.
                            if (LegacyEncryption.ValidateHash(AML1Test, Password)) RetCode = AML3ConversionResult.Success;
                            else RetCode = AML3ConversionResult.Failure;
                        }
                        else
                        {
                            EmitHelpText();
                        }
                    }

                }
            }
            catch (Exception Ex)
            {
                // Any failure while working, including file errors, is reported with the version
                // header and mapped to InvalidParameter rather than a more specific code.
                EmitErrorText("Fatal error: " + Ex.Message);
                RetCode = AML3ConversionResult.InvalidParameter;
            }
            AML3TaskConverter.WriteDebugEntry("Exiting");
            return (int)RetCode;
        }

        private static void EmitHelpHeader()
        {
            Assembly AssemblyInfo = Assembly.GetExecutingAssembly();
            FileVersionInfo FileVersionInfo = FileVersionInfo.GetVersionInfo(AssemblyInfo.Location);
            string FileVersion = FileVersionInfo.FileVersion;
            Console.WriteLine(AppDomain.CurrentDomain.FriendlyName + " v" + FileVersion);
            Console.WriteLine(FileVersionInfo.LegalCopyright);
            Console.WriteLine("Converts AutoMate data files to v" + FileVersionInfo.FileMajorPart.ToString() + " formats.");
            Console.WriteLine("");
        }

        /// <summary>
        /// Writes the usage summary to stdout after the header. It is shown for /?, for no
        /// arguments, for malformed /e or /d, and when no mode matches.
        /// </summary>
        private static void EmitHelpText()
        {
            string ProcName = AppDomain.CurrentDomain.FriendlyName;
            EmitHelpHeader();
            Console.WriteLine("Usages\n======\n");
            Console.WriteLine(ProcName + " <AMLFileToConvert> /o <NewAMLFile> [/p password]");
            Console.WriteLine("  Upgrades taskfile to AML3 and emits the file to stdout");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " <taskfile> /o <outputfile> [/p password]");
            Console.WriteLine("  Upgrades taskfile to AML3 and writes it to outputfile");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " /f <inputfile> /o <outputfile>");
            Console.WriteLine("  Upgrades the task files in inputfile in-place (overwriting) and outputs results of each conversion to outputfile");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " /a <oldATLfile> /o <outputfile>");
            Console.WriteLine("  Upgrades legacy ATL file oldATLfile to latest format and writes it to outputfile");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " /e <taskfile> /p <password>");
            Console.WriteLine("  Encrypt a task <taskfile> with <password>, overwiting <taskfile>");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " /d <taskfile> /p <password>");
            Console.WriteLine("  Decrypt a task <taskfile> with <password>, overwiting <taskfile>");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " /h <ClearText> <CipherText>");
            Console.WriteLine("  Verify AML1 hash text");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " /i");
            Console.WriteLine("  Interactive mode");
            Console.WriteLine("");
            Console.WriteLine(ProcName + " /?");
            Console.WriteLine("  Show help");
            Console.WriteLine("");
        }

        /// <summary>
        /// Errors go to stdout, not stderr, preceded by the same header as help.
        /// </summary>
        private static void EmitErrorText(string ErrorText)
        {
            EmitHelpHeader();
            Console.WriteLine(ErrorText);
        }

        /// <summary>
        /// True encrypts and false decrypts; the converter works on TaskFile itself, and its result
        /// becomes the exit code.
        /// </summary>
        private static AML3ConversionResult DoEncryptMode(bool DoEncrypt, string TaskFile, string Password)
        {
            return AMLConverter.EncryptTaskFile(DoEncrypt, TaskFile, Password);
        }

        /// <summary>
        /// Serves requests from stdin until 'q' or too many empty lines. Each request is three
        /// lines (task file, output file, password), and its numeric result is printed as one line.
        /// The same KeepEncrypted value applies to every request.
        /// </summary>
        private static void DoInteractiveMode(bool KeepEncrypted)
        {
            AML3TaskConverter.WriteDebugEntry("AutoMate ImportUtil is starting in interactive mode");
            bool KeepGoing = true;
            while (KeepGoing)
            {
                int PartCounter = 0;
                // Reset for each request, so the limit counts empty first lines in a row while
                // waiting for a new request.
                int EmptyRequests = 0;
                string[] Parts = new string[3];
                while ((PartCounter < 3)&(KeepGoing))
                {
                    Parts[PartCounter] = Console.ReadLine();
                    // Every non-blank line is decrypted first, so the 'q' check below compares the
                    // decrypted text.
                    if (!String.IsNullOrWhiteSpace(Parts[PartCounter])) Parts[PartCounter] = StringManager.DecryptWithMostAdvanced(Parts[PartCounter]);
                    // The third part is the password, so it is masked in debug output.
                    Debug.WriteLine("Got: " + (PartCounter == 2 ? "********" : Parts[PartCounter]));
                    if ((PartCounter == 0)&(KeepGoing))
                    {
                        if (Parts[PartCounter] == "q")
                        {
                            KeepGoing = false;
                        }
                        else if (String.IsNullOrEmpty(Parts[PartCounter]))
                        {
                            // An empty or null first line (null once stdin closes) waits a second
                            // and retries the same slot, because the decrement cancels the
                            // increment below. Ten such lines, about ten seconds, end the loop.
                            // Empty second and third lines are accepted as they are.
                            Thread.Sleep(1000);
                            PartCounter--;
                            EmptyRequests++;
                            if (EmptyRequests == 10)
                            {
                                AML3TaskConverter.WriteDebugEntry("AutoMate ImportUtil is ending due to 10 consecutive empty requests");
                                KeepGoing = false;
                            }
                        }
                    }
                    PartCounter++;
                }
                // After 'q' or the empty-line limit, no conversion runs for the unfinished
                // request.
                if (KeepGoing)
                {
                    //Emit result code
                    AML3ConversionResult LastRequest = AMLConverter.ConvertTaskFile(Parts[0], Parts[1], Parts[2], KeepEncrypted, true);
                    // The caller receives only the integer code, for example 5 for BadPassword.
                    Console.WriteLine(((int)LastRequest));
                    Debug.WriteLine("AutoMate ImportUtil last request result was " + LastRequest.ToString() + " - code " + ((int)LastRequest).ToString());
                }
            }
            Debug.WriteLine("AutoMate ImportUtil has ended.");
        }
    }

    /// <summary>
    /// These integer values are the exit codes returned by Main, the numbers printed per request in
    /// interactive mode and the numbers written per line in bulk mode, so changing one changes what
    /// all those outputs mean.
    /// </summary>
    public enum AML3ConversionResult
    {
        Success = 0,
        UnknownError = 1,
        FileDoesNotExist = 2,
        OutputFileError = 3,
        Failure = 4,
        BadPassword = 5,
        InvalidParameter = 6,
        InvalidFormat = 7
    }
}
