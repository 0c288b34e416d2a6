/*
 * Stand-in for the AutoMate.Tasks task model: a task with its version, its functions and their
 * steps, its encrypted form and its managed properties, with only the members that ImportUtil calls.
 */
using System;
using System.Collections.Generic;
using AutoMate.Plugins;

namespace AutoMate.Tasks
{
	public class Task
	{
		public Version TaskVersion { get; set; }

		public List<Function> Functions { get; } = new List<Function>();

		/// <summary>
		/// The functions as one encrypted text; empty while the task is not encrypted.
		/// </summary>
		public string AMLEncryptedData { get; set; } = string.Empty;

		public bool AMLIsEncrypted { get { return !string.IsNullOrEmpty(AMLEncryptedData); } }

		/// <summary>
		/// Null unless the task file holds managed properties.
		/// </summary>
		public ManagedTaskProperties ManagedTaskProperties { get; set; }
	}

	public class ManagedTaskProperties
	{
		public string AMLEncryptionPassword { get; set; }
	}

	public class Function
	{
		public List<IStep> Steps { get; } = new List<IStep>();
	}

	public interface IStep
	{
	}

	public class ExecutableStep : IStep
	{
		/// <summary>
		/// The step's text: one element such as &lt;AMNETWORK ACTIVITY="send" HOST="h" /&gt;.
		/// </summary>
		public string Aml { get; set; } = string.Empty;

		/// <summary>
		/// The step's text parsed, read anew from Aml on each call.
		/// </summary>
		public AmlParam AmlParameters { get { return AmPluginComponent.CreateParam(Aml); } }
	}
}
