using Policy;

namespace Commands
{
	abstract partial class CommandModule
	{
		internal string GetNodeName() => NodeName;
		internal void ReleaseHeldLocks() => ReleaseLocks();
		internal void RelayTo(string target, CommandMessage message, ClusterCommand command, CommandContext context, bool flag) => Relay(target, message, command, context, flag);
	}

	/// <summary>
	/// The module's own members as components reach them through a cast, ((CommandModule)this).NodeName(),
	/// where their own names (ComponentBase's NodeName() is the coordinator's pump) hide them.
	/// </summary>
	internal static class CommandModuleExtensions
	{
		public static string NodeName(this CommandModule module) => module.GetNodeName();
		public static void ReleaseLocks(this CommandModule module) => module.ReleaseHeldLocks();
		public static void Relay(this CommandModule module, string target, CommandMessage message, ClusterCommand command, CommandContext context, bool flag) => module.RelayTo(target, message, command, context, flag);
	}
}
