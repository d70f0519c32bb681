using System;
using System.Collections.Generic;
using AuthServices;
using ClusterManagement;

namespace Cluster
{
    /// <summary>
    /// Where a vhost failed: the nodes it could not start on, and whether its last start failed.
    /// </summary>
    public class FailureRecord
    {
        public HashSet<string> FailedNodes = new HashSet<string>();
        public bool StartFailed;

        public HashSet<string> Nodes => FailedNodes;
    }

    /// <summary>
    /// A configuration (clb) and the host a vhost is looked up against (A).
    /// </summary>
    public class LocalNodeInfo
    {
        public ClusterManager clb;
        public string A;
    }

    /// <summary>
    /// The coordinator's public State field holds one; the code sets nothing in it.
    /// </summary>
    public class ClusterStateView
    {
    }

    /// <summary>
    /// A resource of a vhost in the order its starts and stops run: Edges[0] the resources it
    /// depends on, Edges[1] those that depend on it; and, while a chain is built, how many of its
    /// dependencies are settled, its jobs, whether it is left out, and the jobs it waits on.
    /// </summary>
    public class GraphNode
    {
        public ClusterManager.Resource Resource;
        public List<GraphNode>[] Edges;
        public int ResolvedCount;
        public IEnumerable<Job> Tasks;
        public bool Skip;
        public IEnumerable<Job> Predecessors;

        public List<GraphNode>[] Links => Edges;
    }

    /// <summary>
    /// Where a vhost may run: its candidate hosts in priority order, the host it is on, its
    /// priority, how many hosts it has, whether a host was blocked or had failed it, and what it
    /// needs.
    /// </summary>
    public class PlacementResult
    {
        public List<string> Candidates;
        public string CurrentNode;
        public int Priority;
        public int HostCount;
        public bool HasBlocked;
        public bool HasFailed;
        public ResourceLimits Demand;

        public List<string> Nodes => Candidates;
    }

    /// <summary>
    /// A host's capacity for the placement, and its settings.
    /// </summary>
    public class ResourceAllocation
    {
        public ResourceLimits Limits;
        public Dictionary<string, string> Settings;
    }

    /// <summary>
    /// The cluster as the placement sees it at one moment: the allocator switches, the request
    /// and configuration, each host's capacity, each vhost's placement, and the result: the moves
    /// (vhost to host; null: stop), vhosts with no place, and warnings.
    /// </summary>
    public class ClusterSnapshot
    {
        public bool AllocatorEnabled;
        public bool AlertsEnabled;
        public bool Solved;
        public RequestContext Request;
        public ClusterManager Config;
        public Dictionary<string, ResourceAllocation> Hosts;
        public Dictionary<string, PlacementResult> Vhosts;
        public Dictionary<string, string> Moves;
        public HashSet<string> Unplaced;
        public HashSet<string> Warnings;
    }
}
