using System.Collections.Generic;
using System.Linq;
using AuthServices;
using ClusterManagement;
using Policy;

namespace Cluster
{
    /// <summary>
    /// The state the coordinator's callbacks carry.
    /// </summary>
    public sealed partial class ClusterCommandProcessor
    {
        private static class CachedDelegates
        {
            public static CommandJob.AbortPredicate Predicate;
            public static CommandJob.AbortHandler Fallback;
        }

        /// <summary>
        /// A vhost start, move or stop under way (ExecuteVHostMove).
        /// </summary>
        private class StartContext
        {
            public ClusterCommandProcessor Owner;
            public string VhostName;
            public CommandGroup Message;
            public bool Flag;
            public ClusterManager Request;
            public ClusterManager.HostEntry TargetNode;
            public string Category;
            public bool RetryOnFailure;

            /// <summary>
            /// The chain has ended: a start that failed is recorded against its target (the
            /// placement then tries the next host), and the request gets its reply.
            /// </summary>
            public void HandleStartCompletion(DependentCommandIssuer issuer)
            {
                ClusterCommand command = Message.Connection;
                CommandException failure = issuer.HasWaiters() ? Owner.BuildFailure(issuer, null) : null;
                lock (Owner.syncLock)
                {
                    if (TargetNode != null)
                    {
                        if (!Owner.failures.TryGetValue(VhostName, out FailureRecord record)) Owner.failures.Add(VhostName, record = new FailureRecord());
                        record.StartFailed = failure != null;
                        if (failure != null && !RetryOnFailure) record.FailedNodes.Add(TargetNode.GetName());
                        else if (failure == null) record.FailedNodes.Clear();
                    }
                }
                if (failure != null) command.SendError(failure.GetResponse());
                else command.SendResponse(0, TargetNode == null ? "Vhost stopped" : "Vhost started");
                // The members may have changed while it ran: the placement is looked at again.
                Owner.RequestReevaluation();
            }
        }

        /// <summary>
        /// An update-vhost that adds members (RunVhostUpdate).
        /// </summary>
        private class AddContext
        {
            public ClusterCommandProcessor Owner;
            public string ParentName;
            public string NodeName;

            /// <summary>
            /// Once the new members are in every node's configuration, the vhost's placement is
            /// looked at again.
            /// </summary>
            public void Persist(DependentCommandIssuer issuer)
            {
                if (!issuer.HasWaiters()) Owner.RefreshVhost(ParentName);
            }

            /// <summary>
            /// Unwinding: the members the update added are removed again.
            /// </summary>
            public IEnumerable<Job> ExpandNodeList(Job job, IEnumerable<Job> candidates)
            {
                return RunCommandHookChain(job, candidates, (Job failed, ref CommandMessage compensation, ref bool flush) =>
                {
                    if (string.IsNullOrEmpty(NodeName)) return;
                    compensation = new CommandMessage();
                    compensation.SetName("remove-node");
                    compensation.GetArguments().Add(ParentName);
                    compensation.GetArguments().Add(NodeName);
                });
            }
        }

        /// <summary>
        /// An alert a request raised, withdrawn with the request's final reply.
        /// </summary>
        private class AlertContext
        {
            public ClusterCommandProcessor Owner;
            public CommandGroup Message;

            public void Forward(ClusterCommand command, CommandMessage reply)
            {
                if (command.IsCompleted()) Owner.GetConfig().Clear(Message);
            }
        }

        /// <summary>
        /// Looks at a vhost's placement again once a request about it has ended.
        /// </summary>
        private class ExecuteClosure
        {
            public ClusterCommandProcessor Coordinator;
            public string VhostName;

            public void UpdateVhost(ClusterCommand command, CommandMessage reply)
            {
                if (command == null || command.IsCompleted()) Coordinator.RefreshVhost(VhostName);
            }
        }
    }
}
