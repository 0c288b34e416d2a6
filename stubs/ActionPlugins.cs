/*
 * Stand-in action plugins, found by PluginCoordinator in this assembly: amnetwork (send, which
 * replaces AMPING; connect_specific_user, which replaces AMNETDRIVE), amwait (window, process) and
 * amdatabase (sql_query, which replaces AMSQLQUERY). Each upgrades a step by the ActionInfo and
 * ActivityInfo defaults.
 */
using AutoMate.Plugins;

namespace AutoMate.Plugins.Actions
{
	public class NetworkAction : ActionInfo
	{
		public NetworkAction() : base("amnetwork")
		{
			AddActivity(new SendActivity(this));
			AddActivity(new ConnectSpecificUserActivity(this));
		}
	}

	[LegacyActivity("AMPING")]
	public class SendActivity : ActivityInfo
	{
		public SendActivity(ActionInfo Action) : base(Action, "send") { }
	}

	[LegacyActivity("AMNETDRIVE")]
	public class ConnectSpecificUserActivity : ActivityInfo
	{
		public ConnectSpecificUserActivity(ActionInfo Action) : base(Action, "connect_specific_user") { }
	}

	public class WaitAction : ActionInfo
	{
		public WaitAction() : base("amwait")
		{
			AddActivity(new ActivityInfo(this, "window"));
			AddActivity(new ActivityInfo(this, "process"));
		}
	}

	public class DatabaseAction : ActionInfo
	{
		public DatabaseAction() : base("amdatabase")
		{
			AddActivity(new SqlQueryActivity(this));
		}
	}

	[LegacyActivity("AMSQLQUERY")]
	public class SqlQueryActivity : ActivityInfo
	{
		public SqlQueryActivity(ActionInfo Action) : base(Action, "sql_query") { }
	}
}
