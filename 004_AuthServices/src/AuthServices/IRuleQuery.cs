/*
 * Contract for per-application queries and command builders. Seven of its members locate a rule
 * through a ClusterManager, a VirtualHost and a Resource. From these they return volume refs,
 * endpoints or node names, a list of commands for a change to another manager, host and resource,
 * or a single start, stop or remove message. The last two members receive status and sent-command
 * notices, each with a list of detail strings.
 */
using System.Collections.Generic;
using System.Net;
using Cluster;
using ClusterManagement;
using Policy;

namespace AuthServices
{
    internal interface IRuleQuery
    {
        UnitState CurrentApplication();

        bool SupportsSupergroup();

        IEnumerable<VolumeRef> GetPolicies(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource);

        IEnumerable<IPEndPoint> GetEndpoints(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, ClusterManager.HostEntry host);

        IEnumerable<string> GetNodes(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, ClusterManager.HostEntry host);

        /// <summary>
        /// The target triple repeats the order of the source triple: manager, then virtual host,
        /// then resource.
        /// </summary>
        IEnumerable<ClusterCommand> PlanVhostChange(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, ClusterManager targetManager, ClusterManager.VirtualHost targetVhost, ClusterManager.Resource targetResource);

        /// <summary>
        /// Only start takes a force flag; stop and remove are built from the location alone.
        /// </summary>
        CommandMessage CreateStartCommand(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, bool force);

        CommandMessage CreateStopCommand(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource);

        CommandMessage CreateRemoveCommand(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource);

        void OnStatusChanged(string name, string status, List<string> details);

        void OnCommandSent(string name, string target, CommandMessage message, List<string> details);
    }
}
