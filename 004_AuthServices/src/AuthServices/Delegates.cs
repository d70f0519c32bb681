/*
 * Declares six callback signatures for cluster configuration, rule and zone events. Five of them
 * take the ClusterManager and the VirtualHost concerned, and the three rule-change ones also take
 * a DependentCommandIssuer plus pending and completed Job lists.
 */
using System.Collections.Generic;
using Cluster;
using Cluster.Clients;
using ClusterManagement;
using Policy;

namespace AuthServices
{
    public delegate void ConfigLoadedHandler(ClusterConnection.ClusterMembersChangedArgs args);

    /// <summary>
    /// Gets one HostEntry and a force flag, whereas RuleAddedHandler gets a sequence of hosts and
    /// no force flag.
    /// </summary>
    public delegate void RuleChangedHandler(ClusterManager manager, ClusterManager.VirtualHost vhost, DependentCommandIssuer issuer, ClusterManager.HostEntry host, bool force, List<Job> pending, List<Job> completed);

    public delegate void ZoneChangedHandler(ClusterManager manager, ClusterManager.VirtualHost vhost, UnitState state, string reason);

    public delegate void RuleAddedHandler(ClusterManager manager, ClusterManager.VirtualHost vhost, IEnumerable<ClusterManager.HostEntry> hosts, DependentCommandIssuer issuer, List<Job> pending, List<Job> completed);

    /// <summary>
    /// The force, graceful and cleanup flags are adjacent bools, so the compiler cannot catch a
    /// swapped argument.
    /// </summary>
    public delegate void RuleRemovedHandler(ClusterManager manager, ClusterManager.VirtualHost vhost, DependentCommandIssuer issuer, bool force, bool graceful, bool cleanup, List<Job> pending, List<Job> completed);

    public delegate void RuleSyncHandler(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource);
}
