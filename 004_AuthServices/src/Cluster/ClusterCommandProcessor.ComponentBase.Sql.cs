using System.Collections.Generic;
using System.Linq;
using AuthServices;
using ClusterManagement;
using Commands;
using Policy;

namespace Cluster
{
    public sealed partial class ClusterCommandProcessor
    {
        /// <summary>
        /// The helpers the SQL Server components (SqlAgCommands, SqlAgResource, SqlInstanceHandler)
        /// call, over the coordinator's own members.
        /// </summary>
        internal abstract partial class ComponentBase
        {
            /// <summary>The extra commands an application plug-in names (SqlInstanceHandler sets them).</summary>
            protected string[] supportedCommands;

            /// <summary>
            /// Registers the extra commands an application plug-in names (supportedCommands) as
            /// coordinator commands of its type, run by RunSupportedCommand.
            /// </summary>
            protected static void RegisterSupportedCommands(System.Type type, string[] names)
            {
                foreach (string name in names ?? new string[0])
                    TryRegister(name, new CommandInfo(type, typeof(ComponentBase).GetMethod(nameof(RunSupportedCommand), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)));
            }

            /// <summary>
            /// Runs such a command as the plug-in's plan for it (CreateResult) says; a plan with no
            /// jobs of its own sends the request to the nodes.
            /// </summary>
            private void RunSupportedCommand(CommandGroup group)
            {
                PluginInfo spec = CreateResult(group.Connection.Message, true);
                if (spec.OnFinished == null) spec.OnFinished = (request, manager, vhost, resource, issuer) => issuer.AddCommand(CreateNodeFromMessage(request), null);
                SendResult(group, spec, false);
            }

            /// <summary>The coordinator's pump, on which helper processes report.</summary>
            internal ProcessDispatcher Pump => Coordinator.activeSession;

            /// <summary>Applies the requests still running to the configuration read for this one.</summary>
            protected void Dispatch(ClusterManager manager, CommandGroup group)
            {
                lock (Coordinator.syncLock) Coordinator.ForwardToQueuedCommands(manager, group);
            }

            protected void Assign(ClusterCommand requester, CommandMessage message, IEnumerable<PluginManifest> targets, int sequence) => Assign(requester, message, targets.ToList(), sequence);

            internal void NotifyRequest(CommandGroup group) => Notify(group);

            internal CommandMessage BuildUpdate(IEnumerable<string> updates) => TryAcquireLockSet(updates);

            internal void ForwardCommand(ClusterCommand command) => Send(command);
        }
    }

    /// <summary>
    /// A component's own members as it reaches them through a cast, ((ComponentBase)this).Notify(group).
    /// </summary>
    internal static class ComponentBaseExtensions
    {
        public static void Notify(this ClusterCommandProcessor.ComponentBase component, CommandGroup group) => component.NotifyRequest(group);

        public static CommandMessage TryAcquireLockSet(this ClusterCommandProcessor.ComponentBase component, IEnumerable<string> updates) => component.BuildUpdate(updates);

        public static void Send(this ClusterCommandProcessor.ComponentBase component, ClusterCommand command) => component.ForwardCommand(command);
    }
}
