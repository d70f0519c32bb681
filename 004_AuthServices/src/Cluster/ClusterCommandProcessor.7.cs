using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using AuthServices;
using ClusterManagement;
using Policy;

namespace Cluster
{
    /// <summary>
    /// The coordinator's vhost commands that run as job chains of their own runners, a client's
    /// relocation of a vhost, and the state report.
    /// </summary>
    public sealed partial class ClusterCommandProcessor
    {
        /// <summary>
        /// start-node V N, stop-node V and remove-node V nodes: the vhost is locked and must exist,
        /// the request needs the right to manage it, and the runner adds the jobs.
        /// </summary>
        private void RunVhostCommand(CommandGroup group, int count, Action<CommandGroup, ClusterManager, ClusterManager.VirtualHost, ClusterManager.Resource, DependentCommandIssuer> runner)
        {
            List<string> args = group.Connection.Message.GetArguments();
            if (args.Count < count) throw new CommandException("Invalid parameters");
            PluginInfo info = new PluginInfo { Name = args[0].ToUpper(), IsBuiltIn = true, InputFormat = AccessFlags.Manage, OnFinished = runner };
            ExecuteAction(group, info, false);
        }

        /// <summary>
        /// vhost-start-node V N [force] [nonpreempt] and vhost-stop-node V [x] [disabled]: a
        /// client's start, move or stop of a vhost, under the locks the coordinator's own
        /// relocations take; the target must be allowed to start it.
        /// </summary>
        private void RunRelocation(CommandGroup group)
        {
            CommandMessage message = group.Connection.Message;
            bool start = message.GetName() == "vhost-start-node";
            if (message.GetArguments().Count < (start ? 2 : 1)) throw new CommandException("Invalid parameters");
            string vhostName = message.GetArguments()[0].ToUpper();
            List<Condition> locks = new List<Condition>();
            CollectLocks(GetClusterManager(), locks, GetVhostLockKey(vhostName, true, false));
            if (start) locks.AddRange(new[] { LockKeys.ForNode(message.GetArguments()[1], false), LockKeys.QuorumWait });
            if (!TryAcquireLocks(locks.ToArray())) return;
            RegisterRequest(group, vhostName, true);
            HandleRelocationCommand(group.Connection, group, commandDispatcher);
        }

        /// <summary>
        /// get-state: the state report (GetStateXml: the group with its members and coordinator,
        /// the queued commands) and the vhosts with their state and active node.
        /// </summary>
        private void ReportState(CommandGroup group)
        {
            StringBuilder xml = new StringBuilder("<state>").Append(GetStateXml());
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                writer.WriteStartElement("vhosts");
                foreach (ClusterManager.VirtualHost vhost in GetClusterManager().GetVirtualHosts())
                {
                    writer.WriteStartElement("vhost");
                    writer.WriteAttributeString("name", vhost.GetName());
                    writer.WriteAttributeString("state", ClusterManager.GetStatusName(vhost.GetState()));
                    if (vhost.GetCurrentHost() != null)
                    {
                        writer.WriteAttributeString("node", vhost.GetCurrentHost().GetName());
                        writer.WriteAttributeString("nodestate", ClusterManager.GetStatusName(vhost.GetCurrentHost().GetState()));
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            group.Connection.SendResponse(0, xml.Append("</state>").ToString());
        }
    }
}
