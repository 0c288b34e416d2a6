/*
 * Stand-in for AutoMate.Tasks.Serializers: reads and writes tasks in the current format, here a
 * plain XML layout of this stand-in's own:
 *   <TASK VERSION="11.0.0.0">
 *     <PROPERTIES AMLENCRYPTIONPASSWORD="..." />        (optional managed properties)
 *     <FUNCTION><STEP><![CDATA[<AMWAIT ... />]]></STEP></FUNCTION>
 *     <ENCRYPTED>AM3...</ENCRYPTED>                      (in place of the functions when encrypted)
 *   </TASK>
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AutoMate.Plugins;
using AutoMate.Utilities.v11;

namespace AutoMate.Tasks.Serializers
{
	public interface ITaskReader : IDisposable
	{
		Task Read(Uri Source, IPluginCoordinator Pc);
		Task Read(Uri Source, IPluginCoordinator Pc, bool Flag);
		Task Deserialize(string Text, IPluginCoordinator Pc);
		void DecryptAML(Task theTask, string Password, IPluginCoordinator Pc);
	}

	public interface ITaskWriter : IDisposable
	{
		void EncryptAML(Task theTask, string Password);
		void WriteAs(Task theTask, Uri Destination);
	}

	public class TaskSerializerBadPasswordException : Exception
	{
		public TaskSerializerBadPasswordException() : base("The task's password is wrong or missing") { }
	}

	public class AML3TaskSerializer : ITaskReader, ITaskWriter
	{
		/// <summary>
		/// Throws FileNotFoundException for a missing file, and XmlException or InvalidDataException
		/// for a file not in this layout.
		/// </summary>
		public Task Read(Uri Source, IPluginCoordinator Pc)
		{
			return Deserialize(File.ReadAllText(Source.LocalPath), Pc);
		}

		/// <summary>
		/// Its one caller passes false and shows no more of the flag's meaning; this stand-in reads
		/// the same either way.
		/// </summary>
		public Task Read(Uri Source, IPluginCoordinator Pc, bool Flag)
		{
			return Read(Source, Pc);
		}

		public Task Deserialize(string Text, IPluginCoordinator Pc)
		{
			XElement Root = XDocument.Parse(Text).Root;
			if (Root.Name != "TASK" || Root.Attribute("VERSION") == null)
				throw new InvalidDataException("Not a task in the current format");
			Task theTask = new Task { TaskVersion = Version.Parse((string)Root.Attribute("VERSION")) };
			XElement Properties = Root.Element("PROPERTIES");
			if (Properties != null)
				theTask.ManagedTaskProperties = new ManagedTaskProperties { AMLEncryptionPassword = (string)Properties.Attribute("AMLENCRYPTIONPASSWORD") };
			theTask.AMLEncryptedData = (string)Root.Element("ENCRYPTED") ?? string.Empty;
			ReadFunctions(theTask, Root);
			return theTask;
		}

		/// <summary>
		/// Fills the functions from the encrypted text and clears it. Throws
		/// TaskSerializerBadPasswordException for an empty or wrong password.
		/// </summary>
		public void DecryptAML(Task theTask, string Password, IPluginCoordinator Pc)
		{
			if (string.IsNullOrEmpty(Password))
				throw new TaskSerializerBadPasswordException();
			string Functions;
			try
			{
				Functions = StringManager.DecryptAutoMateString(theTask.AMLEncryptedData, Password);
			}
			catch (Exception)
			{
				throw new TaskSerializerBadPasswordException();
			}
			ReadFunctions(theTask, XElement.Parse(Functions));
			theTask.AMLEncryptedData = string.Empty;
		}

		public void EncryptAML(Task theTask, string Password)
		{
			theTask.AMLEncryptedData = StringManager.EncryptAutoMateString(FunctionsElement(theTask).ToString(), Password);
		}

		/// <summary>
		/// Writes the encrypted form when AMLEncryptedData is set, else the plain one.
		/// </summary>
		public void WriteAs(Task theTask, Uri Destination)
		{
			File.WriteAllText(Destination.LocalPath, Serialize(theTask));
		}

		public void Dispose()
		{
		}

		internal static string Serialize(Task theTask)
		{
			XElement Root = new XElement("TASK", new XAttribute("VERSION", theTask.TaskVersion.ToString()));
			if (theTask.ManagedTaskProperties != null)
				Root.Add(new XElement("PROPERTIES", new XAttribute("AMLENCRYPTIONPASSWORD", theTask.ManagedTaskProperties.AMLEncryptionPassword ?? string.Empty)));
			if (theTask.AMLIsEncrypted)
				Root.Add(new XElement("ENCRYPTED", theTask.AMLEncryptedData));
			else
				Root.Add(FunctionsElement(theTask).Elements());
			return Root.ToString() + Environment.NewLine;
		}

		static XElement FunctionsElement(Task theTask)
		{
			return new XElement("FUNCTIONS", theTask.Functions.Select(F => new XElement("FUNCTION",
				F.Steps.OfType<ExecutableStep>().Select(S => new XElement("STEP", new XCData(S.Aml))))));
		}

		static void ReadFunctions(Task theTask, XElement Parent)
		{
			theTask.Functions.Clear();
			foreach (XElement FunctionElement in Parent.Elements("FUNCTION"))
			{
				Function NewFunction = new Function();
				NewFunction.Steps.AddRange(FunctionElement.Elements("STEP").Select(S => new ExecutableStep { Aml = S.Value }));
				theTask.Functions.Add(NewFunction);
			}
		}
	}
}
