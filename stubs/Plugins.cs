/*
 * Stand-in for the AutoMate.Plugins and AutoMate.ActionPlugin libraries: the plugin coordinator
 * that finds the action plugins in a folder, the action and activity bases that upgrade a step's
 * text, and the parsed form of a step, with only the members that ImportUtil calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AutoMate.ActionPlugin;

namespace AutoMate.ActionPlugin
{
	public interface IActionUpgradeCallback
	{
		string UpgradePassword(string ExistingHash, string OrigPassphrase, string NewPassphrase);
	}
}

namespace AutoMate.Plugins
{
	public interface IPluginCoordinator
	{
		IEnumerable<ActionInfo> GetActionInstances();
	}

	public class PluginCoordinator : IPluginCoordinator
	{
		readonly List<ActionInfo> m_Actions = new List<ActionInfo>();

		/// <summary>
		/// Makes one instance of each action plugin (a public ActionInfo subclass with a
		/// no-argument constructor) found in the assemblies of Folder.
		/// </summary>
		public PluginCoordinator(string Folder)
		{
			foreach (string FileName in Directory.GetFiles(Folder, "*.dll").OrderBy(F => F, StringComparer.Ordinal))
			{
				Type[] Types;
				try
				{
					Types = Assembly.LoadFrom(FileName).GetTypes();
				}
				catch (Exception)
				{
					// Not a .NET assembly, or one that does not load here: it holds no plugin.
					continue;
				}
				foreach (Type PluginType in Types)
				{
					if (PluginType.IsSubclassOf(typeof(ActionInfo)) && !PluginType.IsAbstract && PluginType.GetConstructor(Type.EmptyTypes) != null)
						m_Actions.Add((ActionInfo)Activator.CreateInstance(PluginType));
				}
			}
		}

		public IEnumerable<ActionInfo> GetActionInstances()
		{
			return m_Actions;
		}
	}

	/// <summary>
	/// An action plugin: a step element's tag (lower case) and the activities it offers.
	/// </summary>
	public abstract class ActionInfo
	{
		readonly List<ActivityInfo> m_Activities = new List<ActivityInfo>();

		protected ActionInfo(string Tag)
		{
			this.Tag = Tag;
		}

		public string Tag { get; }

		public IEnumerable<ActivityInfo> Activities { get { return m_Activities; } }

		protected void AddActivity(ActivityInfo Activity)
		{
			m_Activities.Add(Activity);
		}

		/// <summary>
		/// Returns null when the action has no activity with this id.
		/// </summary>
		public ActivityInfo GetActivity(string Id)
		{
			return m_Activities.FirstOrDefault(A => A.Id == Id);
		}

		/// <summary>
		/// The action's own upgrade of a step's text; by default the text unchanged.
		/// </summary>
		public virtual string UpgradeAML(string Aml, int FromMajorVersion, int FromMinorVersion, int FromReleaseVersion)
		{
			return Aml;
		}
	}

	public class ActivityInfo
	{
		static readonly Regex EncryptedValue = new Regex("\"(AM[23][^\"]*)\"");

		readonly ActionInfo m_Action;

		public ActivityInfo(ActionInfo Action, string Id)
		{
			m_Action = Action;
			this.Id = Id;
		}

		public string Id { get; }

		/// <summary>
		/// Returns the step's text with each encrypted value (a quoted value starting AM2 or AM3)
		/// passed through Callback.UpgradePassword under the action's passphrase, its type's full name.
		/// </summary>
		public string GetUpdatedAML(AmlParam Aml, IActionUpgradeCallback Callback)
		{
			string Passphrase = m_Action.GetType().FullName;
			return EncryptedValue.Replace(Aml.Aml, M => "\"" + Callback.UpgradePassword(M.Groups[1].Value, Passphrase, Passphrase) + "\"");
		}
	}

	/// <summary>
	/// A step's text with its element tag and the value of its ACTIVITY attribute.
	/// </summary>
	public class AmlParam
	{
		static readonly Regex TagPattern = new Regex("^\\s*<([\\w.]+)");
		static readonly Regex ActivityPattern = new Regex("\\sACTIVITY=\"([^\"]*)\"");

		internal AmlParam(string Aml)
		{
			this.Aml = Aml ?? string.Empty;
			ActionTag = TagPattern.Match(this.Aml).Groups[1].Value;
			ActivityId = ActivityPattern.Match(this.Aml).Groups[1].Value;
		}

		internal string Aml { get; }

		public string ActionTag { get; }

		public string ActivityId { get; }

		public ActivityInfo Activity { get; set; }
	}

	public static class AmPluginComponent
	{
		public static AmlParam CreateParam(string Aml)
		{
			return new AmlParam(Aml);
		}
	}

	/// <summary>
	/// Placed on an activity class: names the old action tag that the activity replaces.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class LegacyActivityAttribute : Attribute
	{
		public LegacyActivityAttribute(string ActionTag)
		{
			this.ActionTag = ActionTag;
		}

		public string ActionTag { get; }
	}
}
