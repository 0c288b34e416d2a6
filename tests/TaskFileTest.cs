/*
 * Base of the tests: a temp folder for task files, and a run of ImportUtil through its own entry
 * point with stdin and stdout redirected. Tests run one at a time since they redirect the console.
 */
using System;
using System.IO;
using AutoMate.Utilities.v11;
using ImportUtil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportUtil.Tests
{
	public abstract class TaskFileTest : IDisposable
	{
		protected readonly string Folder = Directory.CreateTempSubdirectory("ImportUtilTests").FullName;

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		/// <summary>
		/// Writes Text to Name in the temp folder and returns the file's full path.
		/// </summary>
		protected string Write(string Name, string Text)
		{
			string FileName = Path.Combine(Folder, Name);
			File.WriteAllText(FileName, Text);
			return FileName;
		}

		/// <summary>
		/// The path as a user gives it on this platform: relative, since a first argument that starts
		/// with '/' is read as an option.
		/// </summary>
		protected static string Relative(string FileName)
		{
			return Path.GetRelativePath(Environment.CurrentDirectory, FileName);
		}

		/// <summary>
		/// Runs ImportUtil's Main with Args and Input as stdin; returns its exit code and stdout.
		/// </summary>
		protected static (AML3ConversionResult Code, string Output) Run(string Input, params string[] Args)
		{
			TextWriter OldOut = Console.Out;
			TextReader OldIn = Console.In;
			StringWriter Output = new StringWriter();
			try
			{
				Console.SetOut(Output);
				Console.SetIn(new StringReader(Input));
				AML3ConversionResult Code = (AML3ConversionResult)typeof(AML3TaskConverter).Assembly.EntryPoint.Invoke(null, new object[] { Args });
				return (Code, Output.ToString());
			}
			finally
			{
				Console.SetOut(OldOut);
				Console.SetIn(OldIn);
			}
		}

		/// <summary>
		/// A legacy AM2 value as the legacy importer's stand-in reads it.
		/// </summary>
		protected static string Am2(string ClearText, string Passphrase)
		{
			return "AM2" + StringManager.EncryptAutoMateString(ClearText, Passphrase).Substring(3);
		}

		protected const string NetworkPassphrase = "AutoMate.Plugins.Actions.NetworkAction";

		protected const string CurrentTask = "<TASK VERSION=\"11.0.0.0\">\n  <FUNCTION>\n    <STEP><![CDATA[<AMWAIT ACTIVITY=\"window\" TITLE=\"Notepad\" />]]></STEP>\n  </FUNCTION>\n</TASK>\n";
	}
}
