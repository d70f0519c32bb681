/*
 * Builds and runs the job graphs that start, stop and move virtual hosts between cluster hosts,
 * and works out resource-aware placements for them. A relocation request is queued by
 * CreateRelocationCommand with its locks. HandleRelocationCommand parses it, and ExecuteVHostMove
 * validates it, logs it and hands it to StartVHost and then RelocateVHost. Every graph-building
 * step takes the current frontier of jobs as predecessors and returns the new frontier, so the
 * steps chain into one dependency graph inside the issuer. Separately, BuildSnapshot,
 * EvaluateVHost and ComputePlacements turn configuration filters into host capacities and vhost
 * demands and produce a map of moves. Reads of nodesByName and failures are taken under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using AuthServices;
using ClusterManagement;
using Hashing;
using Policy;

namespace Cluster
{
    public sealed partial class ClusterCommandProcessor : IDisposable
    {
        /// <summary>
        /// Walks the vhost's resource dependency graph in topological passes, asking each
        /// resource's rule engine for a start or stop job, and returns the jobs nothing else in the
        /// graph depends on. Resources that produce no job pass their own inputs through to their
        /// dependents. If no leaf yields any job, the caller's predecessors come back unchanged, so
        /// the chain never breaks.
        /// </summary>
        private List<Job> ResolvePlacement(ClusterManager config, ClusterManager.VirtualHost vhost, GraphNode[] graph, DependentCommandIssuer issuer, bool starting, bool flag, bool restrict, IEnumerable<Job> predecessors, bool preempt, bool force, bool isChild)
        {
            // When starting, a node waits on Links[0] and notifies Links[1]. Stopping swaps the
            // two, so the same graph is traversed in reverse order.
            int waitIndex = starting ? 0 : 1;
            int notifyIndex = starting ? 1 : 0;
            var pending = new List<GraphNode>(graph);

            foreach (GraphNode node in graph)
            {
                // Resets the per-call state on every node, because the GraphNode objects are
                // reused across calls. Every node starts as skipped.
                node.ResolvedCount = 0;
                node.Tasks = null;
                node.Skip = true;

                if (((ClusterManager.Item)node.Resource).GetState() == EventKind.Disabled)
                    continue;

                bool include = true;

                // With restrict set, a start leaves out Manual resources, and a stop only includes
                // resources that are Online. Without restrict, every resource that is not disabled
                // takes part.
                if (restrict && (starting || ((ClusterManager.Item)node.Resource).GetState() != EventKind.Online))
                    include = starting && ((ClusterManager.Item)node.Resource).GetState() != EventKind.Manual && ((ClusterManager.Item)node.Resource).GetState() != EventKind.Disabled;

                if (include)
                    node.Skip = false;
            }

            HashSet<Job> finalTasks = new HashSet<Job>();

            // Each pass handles every pending node whose wait links are all resolved and carries
            // the rest into the next pass. A node made ready during a pass is still handled in
            // that same pass if it comes later in the list.
            while (pending.Any())
            {
                bool progressed = false;
                var waiting = new List<GraphNode>();

                foreach (GraphNode current in pending)
                {
                    // ResolvedCount counts how many of this node's wait links have already been
                    // processed. It can never exceed the number of those links.
                    Trace.Assert(current.ResolvedCount <= current.Links[waitIndex].Count);
                    if (current.ResolvedCount < current.Links[waitIndex].Count)
                    {
                        waiting.Add(current);
                        continue;
                    }

                    progressed = true;

                    // Marks this node as resolved for each node that waits on it. Those nodes
                    // become ready once their count reaches their own wait-link total.
                    foreach (GraphNode dependent in current.Links[notifyIndex])
                    {
                        Trace.Assert(dependent.ResolvedCount < dependent.Links[waitIndex].Count);

                        ++dependent.ResolvedCount;
                    }

                    // Collects the jobs this node must follow. For each dependency this is the
                    // tasks it created, or, if it created none, the inputs it passed through. A
                    // set keeps shared ancestors from being added twice.
                    var inherited = new HashSet<Job>();

                    foreach (GraphNode dependency in current.Links[waitIndex])
                    {
                        if (dependency.Tasks == null)
                        {
                            // A dependency without tasks must already have been processed, so it
                            // has to carry Predecessors.
                            Trace.Assert(dependency.Predecessors != null);

                            foreach (Job job in dependency.Predecessors)
                                if (!inherited.Contains(job))
                                    inherited.Add(job);
                        }
                        else
                        {
                            foreach (Job job in dependency.Tasks)
                                if (!inherited.Contains(job))
                                    inherited.Add(job);
                        }
                    }

                    var inputs = new List<Job>();

                    // A node with no dependencies, or whose dependencies contributed nothing,
                    // hangs directly off the caller's predecessors.
                    if (inherited.Any())
                        inputs.AddRange(inherited);
                    else
                        inputs.AddRange(predecessors);

                    current.Tasks = null;

                    // Skipped nodes, and nodes whose unit state has no registered engine, still
                    // flow through the graph but create no job.
                    if (current.Skip == false)
                    {
                        IRuleEngine engine = agents.ResolveByKey(current.Resource.GetUnitState());
                        if (engine != null)
                        {
                            if (starting)
                                current.Tasks = engine.CreateStartTask(issuer, config, vhost, current.Resource, force, inputs, flag, preempt, isChild);
                            else
                                current.Tasks = engine.CreateStopTask(issuer, config, vhost, current.Resource, inputs, flag, preempt);
                        }
                    }

                    // A node without a job records its inputs, so its dependents see through it to
                    // the jobs it would have followed. If it is a leaf, those inputs also become
                    // part of the result.
                    if (current.Tasks == null)
                    {
                        current.Predecessors = inputs;

                        if (current.Links[notifyIndex].Count == 0)
                            foreach (Job job in inputs)
                                if (!finalTasks.Contains(job))
                                    finalTasks.Add(job);
                    }
                    else if (current.Links[notifyIndex].Count == 0)
                    {
                        foreach (Job job in current.Tasks)
                            finalTasks.Add(job);
                    }
                }

                // If a pass readies nothing, the remaining nodes wait on each other in a cycle.
                Trace.Assert(progressed);
                pending = waiting;
            }

            // Example: starting A, which waits on B. B runs first and gets a job that follows
            // predecessors. A then inherits B's job. A is a leaf, so only A's job is returned.
            return finalTasks.Any() ? new List<Job>(finalTasks) : new List<Job>(predecessors);
        }

        private bool IsLegacyNode(PluginManifest node)
        {
            // The result is the negation of the manifest's NeedsUpdate answer for version 15.0.
            // StartNodeTasks and the stop-node argument choice in RelocateVHost both depend on it.
            return !node.NeedsUpdate(new Version(15, 0));
        }

        /// <summary>
        /// Asks each enabled resource's rule engine for jobs that prepare the target host. All of
        /// them run in parallel after the same predecessors.
        /// </summary>
        private List<Job> PlaceOnNodes(ClusterManager config, ClusterManager.VirtualHost vhost, DependentCommandIssuer issuer, ClusterManager.HostEntry target, IEnumerable<Job> predecessors,
            bool force, bool flag, bool preempt)
        {
            List<Job> tasks = new List<Job>();

            foreach (ClusterManager.Resource resource in vhost.GetResources().Values)
            {
                if (((ClusterManager.Item)resource).GetState() == EventKind.Disabled)
                    continue;

                IRuleEngine engine = agents.ResolveByKey(resource.GetUnitState());

                if (engine == null)
                    continue;

                IEnumerable<Job> created = engine.CreateTasks(config, vhost, resource, issuer, target, predecessors, force, flag, preempt);

                if (created != null)
                    tasks.AddRange(created);
            }

            // When no engine contributes a job, the predecessors are returned as the frontier, so
            // later steps still depend on them.
            if (tasks.Count == 0)
                tasks.AddRange(predecessors);

            return tasks;
        }

        /// <summary>
        /// Queues the jobs that bring the vhost up on the target: optional pre-start hook jobs,
        /// then the start-node command (plus a disk-group start on some nodes), then optional
        /// post-start hook jobs. It returns whichever of these stages is last.
        /// </summary>
        private List<Job> StartNodeTasks(ClusterManager config, ClusterManager.VirtualHost vhost, DependentCommandIssuer issuer, ClusterManager.HostEntry target, bool flag,
            IEnumerable<Job> predecessors)
        {
            List<Job> created = new List<Job>();
            IEnumerable<Job> pending = predecessors;

            agents.Dispatch(ActionKind.BeforeNodeStart, config, vhost, issuer, target, flag, pending, created);
            // Hook jobs, when any are added, replace the predecessors, so the start commands wait
            // for them.
            if (created.Count > 0)
            {
                pending = created;
                created = new List<Job>();
            }

            PluginManifest manifest;
            // The disk-group start is only issued when the target has a known manifest that
            // IsLegacyNode accepts and whose source carries the DiskGroups flag. It depends on the
            // same jobs as start-node, so the two run side by side.
            if (nodesByName.TryGetValue(target.GetObjectName(), out manifest) && IsLegacyNode(manifest) && manifest.Source.HasFlag(ServiceFlags.DiskGroups))
            {
                CommandMessage diskGroupMessage = new CommandMessage();

                diskGroupMessage.SetName("start-diskgroup");
                diskGroupMessage.GetArguments().Add("VHOST:" + vhost.GetName());
                diskGroupMessage.GetArguments().Add(target.GetName());

                Job diskGroupJob = CreateCommand(diskGroupMessage, flag, new[] { target.GetName() });
                diskGroupJob.IsRemote = true;
                issuer.AddCommand(diskGroupJob, pending);
                created.Add(diskGroupJob);
            }

            CommandMessage startMessage = new CommandMessage();

            startMessage.SetName("start-node");
            startMessage.GetArguments().Add(vhost.GetName());
            startMessage.GetArguments().Add(target.GetName());

            Job startJob = CreateCommand(startMessage, false, null);
            // SetVipActiveAttribute runs when the start-node job completes.
            startJob.AddCompleted(SetVipActiveAttribute);
            issuer.AddCommand(startJob, pending);
            created.Add(startJob);

            pending = created;
            created = new List<Job>();

            agents.Dispatch(ActionKind.AfterNodeStart, config, vhost, issuer, target, flag, pending, created);
            // Post-start hook jobs become the frontier if there are any. Otherwise the start
            // commands are.
            if (created.Count > 0)
                return created;

            return new List<Job>(pending);
        }

        /// <summary>
        /// Wraps one message in a single queued job after the predecessors. It returns that job as
        /// a one-element frontier. canRun is copied onto the job unchanged.
        /// </summary>
        private List<Job> AddCommandTask(CommandMessage message, DependentCommandIssuer issuer, bool flag, IEnumerable<Job> predecessors, bool canRun = true)
        {
            Job job = CreateCommand(message, flag, null);

            job.CanRun = canRun;
            issuer.AddCommand(job, predecessors);
            return new List<Job>(new Job[] { job });
        }

        /// <summary>
        /// Builds the full job chain that takes the vhost from its current host to target. target
        /// null means stop. Steps run in this order: prepare the target, freeze or stop the
        /// children, stop the resources, stop the node, then start the node and start the
        /// resources. Each stage depends on the frontier left by the one before.
        /// </summary>
        private List<Job> RelocateVHost(ClusterManager config, ClusterManager.VirtualHost vhost, DependentCommandIssuer issuer, ClusterManager.HostEntry target, bool disable, bool flag,
            IEnumerable<Job> predecessors, bool preempt, bool force, bool isChild, bool freezeChildren)
        {
            ClusterManager.HostEntry current = null;

            if (vhost.GetCurrentHost() != null)
            {
                // A vhost whose current host entry is frozen must not be relocated, so the whole
                // call fails before any job is queued.
                if (vhost.GetCurrentHost().GetState() == EventKind.Frozen)
                    throw new Exception("Attempting to relocate frozen vhost " + vhost.GetName());

                current = vhost.GetCurrentHost();
            }

            GraphNode[] graph = OrderNodesByDependency(vhost);
            List<Job> tasks = new List<Job>();

            if (predecessors != null)
                tasks.AddRange(predecessors);

            // unchanged is true when there is neither a target nor a current host, or when both
            // exist with the same name. Example: current N1 with target N1 is unchanged, so
            // nothing is stopped. Current N1 with target null is a change and leads to a stop.
            bool unchanged = !(target != null || current != null) || (target != null && current != null && target.GetName() == current.GetName());

            if (!unchanged && target != null)
                tasks = PlaceOnNodes(config, vhost, issuer, target, tasks, force, flag, preempt);

            // Children are handled before this vhost's own resources stop. Their jobs all follow
            // the current frontier and together become the next frontier.
            if (vhost.GetChildren().Any())
            {
                HashSet<Job> childTasks = new HashSet<Job>();

                foreach (ClusterManager.VirtualHost child in vhost.GetChildren())
                {
                    if (!MatchesVhostParent(vhost, child))
                        continue;

                    List<Job> created;

                    // A plain stop recursively stops each child, with isChild set and
                    // freezeChildren cleared. A move, or a stop that asks for it, freezes each
                    // child instead through a freeze-vhost command. preempt is passed to
                    // AddCommandTask as its canRun value.
                    if (target == null && !freezeChildren)
                    {
                        created = RelocateVHost(config, child, issuer, null, false, flag, tasks, preempt, false, true,
                            false);
                    }
                    else
                    {
                        CommandMessage freezeMessage = new CommandMessage();

                        freezeMessage.SetName("freeze-vhost");
                        freezeMessage.GetArguments().Add(child.GetName());
                        freezeMessage.GetArguments().Add("VHOST:" + vhost.GetName());

                        created = AddCommandTask(freezeMessage, issuer, flag, tasks, preempt);

                        foreach (Job job in created)
                            job.IsHandled = true;
                    }

                    foreach (Job job in created)
                        childTasks.Add(job);
                }

                if (childTasks.Any())
                    tasks = new List<Job>(childTasks);
            }

            // Stops resources in reverse dependency order with restrict on, so only resources that
            // are Online get stop jobs.
            if (!unchanged)
                tasks = ResolvePlacement(config, vhost, graph, issuer, false, flag, true, tasks, preempt, force, isChild);

            // The node-level stop runs when leaving a current host or when disabling. It is
            // skipped when the vhost stays where it is.
            if ((current != null && !unchanged) || disable)
            {
                CommandMessage stopMessage = new CommandMessage();

                stopMessage.SetName("stop-node");
                stopMessage.GetArguments().Add(vhost.GetName());

                bool hasNewNodes = false;

                foreach (PluginManifest node in GetNodeManifests(issuer.Context))
                {
                    if (IsLegacyNode(node))
                        continue;

                    hasNewNodes = true;
                    break;
                }

                // The host-name argument (and the Disabled marker when disabling) is only added
                // when disabling, or when at least one node manifest is not accepted by
                // IsLegacyNode.
                if (disable || hasNewNodes)
                {
                    stopMessage.GetArguments().Add(current != null ? current.GetName() : "xxx");

                    if (disable)
                        stopMessage.GetArguments().Add("Disabled");
                }

                List<Job> hookTasks = new List<Job>();

                // Stop hooks are told whether this is a final stop (disable or no target). Hook
                // jobs added before the stop become the stop command's predecessors.
                agents.Dispatch(ActionKind.BeforeNodeStop, config, vhost, issuer, disable || target == null, preempt, flag, tasks, hookTasks);
                if (hookTasks.Count > 0)
                {
                    tasks = hookTasks;
                    hookTasks = new List<Job>();
                }

                Job stopJob = CreateCommand(stopMessage, flag, null);
                stopJob.IsHandled = true;

                issuer.AddCommand(stopJob, tasks);
                tasks = new List<Job>() { stopJob };

                agents.Dispatch(ActionKind.AfterNodeStop, config, vhost, issuer, disable || target == null, preempt, flag, tasks, hookTasks);
                if (hookTasks.Count > 0)
                    tasks = hookTasks;
            }

            if (target != null)
            {
                // The start side runs after any stop. Resources start with restrict equal to
                // unchanged, so restarting in place leaves Manual resources alone, while a real
                // move starts every enabled resource.
                tasks = StartNodeTasks(config, vhost, issuer, target, flag, tasks);
                tasks = ResolvePlacement(config, vhost, graph, issuer, true, flag, unchanged, tasks, true, force, isChild);
            }

            return tasks;
        }

        /// <summary>
        /// Entry point for one relocation. It looks the vhost up by name and builds its job chain
        /// with no predecessors. The returned frontier is only useful to callers that add more jobs
        /// after it.
        /// </summary>
        private List<Job> StartVHost(DependentCommandIssuer issuer, ClusterManager config, string vhostName, ClusterManager.HostEntry target, bool disable, bool preempt, bool force,
            bool flag = false)
        {
            // Starting on a target needs the quorum-wait lock. CreateRelocationCommand requests
            // that lock for start commands.
            if (target != null && TryAcquireLocks(LockKeys.QuorumWait) != true)
                throw new Exception("Attempting to start vhost without quorum wait lock");

            ClusterManager.VirtualHost vhost;

            if (!config.TryGetVirtualHost(vhostName, out vhost))
                throw new Exception("vhost " + vhostName + " not found in configuration");

            return RelocateVHost(config, vhost, issuer, target, disable, flag, null, preempt, force, false, false);
        }

        /// <summary>
        /// Returns the threshold setting of the named filter. It returns null when the filter is
        /// absent, disabled, or has no threshold.
        /// </summary>
        private static string GetThreshold(string name, Dictionary<String, ClusterManager.ResourceFilter> filters)
        {
            if (!filters.ContainsKey(name))
                return null;

            ClusterManager.ResourceFilter filter = filters[name];
            if (!filter.IsEnabled() || !filter.GetSettings().ContainsKey("threshold"))
                return null;

            return filter.GetSettings()["threshold"];
        }

        /// <summary>
        /// Only accepts values ending in "%". Example: "75%" gives 75.0. Parsing uses the current
        /// culture, and any other form throws.
        /// </summary>
        private static double ParsePercentage(string value)
        {
            if (!value.EndsWith("%"))
                throw new Exception("Percentage value required");

            return Convert.ToDouble(value.Substring(0, value.Length - 1));
        }

        /// <summary>
        /// Percentages are scaled by total and truncated. Example: "50%" with total 8192 gives
        /// 4096. Any other value must be a plain unsigned integer.
        /// </summary>
        private static uint ParseAmount(String value, uint total)
        {
            if (value.EndsWith("%"))
                return (uint)(ParsePercentage(value) / 100 * total);

            return Convert.ToUInt32(value);
        }

        /// <summary>
        /// Overwrites the limit fields that have a usable threshold in filters. A missing, empty or
        /// unparsable threshold leaves that field as it was, because each parse failure is
        /// swallowed separately.
        /// </summary>
        private static void ApplyLimits(Dictionary<String, ClusterManager.ResourceFilter> filters, uint total, ref ResourceLimits limits)
        {
            string threshold = GetThreshold("processor", filters);

            if (!string.IsNullOrEmpty(threshold))
            {
                try
                {
                    // Processor only accepts a percentage. A bare number throws inside
                    // ParsePercentage and is ignored.
                    limits.Processor = ParsePercentage(threshold);
                }
                catch
                {
                }
            }

            threshold = GetThreshold("memory", filters);

            if (!string.IsNullOrEmpty(threshold))
            {
                try
                {
                    // Memory may be absolute or a percentage of total, and it is multiplied by
                    // 1024. Example: "50%" with total 8192 gives 4096 * 1024 = 4194304. With total
                    // 0, as used for resource demand, any percentage gives 0.
                    limits.Memory = ParseAmount(threshold, total) * 1024;
                }
                catch
                {
                }
            }

            threshold = GetThreshold("network", filters);

            if (!string.IsNullOrEmpty(threshold))
            {
                try
                {
                    // Network is an absolute integer multiplied by 1024 in 64-bit arithmetic.
                    limits.Network = Convert.ToUInt64(threshold) * 1024;
                }
                catch
                {
                }
            }

            threshold = GetThreshold("disk", filters);

            if (!string.IsNullOrEmpty(threshold))
            {
                try
                {
                    // Disk is taken as an absolute integer with no scaling.
                    limits.Disk = Convert.ToUInt32(threshold);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Default capacity for hosts without limits. The values are 100000000 for processor,
        /// 16777215 for memory and disk, and 72057594037927935 for network.
        /// </summary>
        private static ResourceLimits UnlimitedLimits()
        {
            ResourceLimits limits = default;

            limits.Processor = 100000000;
            limits.Memory = (16u << 20) - 1;
            limits.Network = (1ul << 56) - 1;
            limits.Disk = (16u << 20) - 1;

            return limits;
        }

        /// <summary>
        /// Lists the hosts the vhost could run on now, together with its current host, priority and
        /// flags for blocked or previously failed hosts. It returns null when the vhost should not
        /// be placed at all. When given a snapshot, it also registers vhost-type hosts in it.
        /// </summary>
        private PlacementResult EvaluateVHost(ClusterManager.VirtualHost vhost, ClusterManager config, ClusterSnapshot snapshot = null)
        {
            List<String> candidates = new List<String>();
            int hostCount = 0;
            bool failed = false;
            bool blocked = false;

            // Placement is skipped for a disabled vhost, for a vhost whose current host entry is
            // frozen, and for a vhost hosted on another vhost whose own current host is frozen.
            if (((ClusterManager.Item)vhost).GetState() == EventKind.Disabled || (vhost.GetCurrentHost() != null &&
                                          (vhost.GetCurrentHost().GetState() == EventKind.Frozen ||
                                           (vhost.GetCurrentHost().GetKind() == ClusterManager.ObjectKind.VirtualHost &&
                                            config.TryGetVirtualHost(vhost.GetCurrentHost().GetObjectName(), out ClusterManager.VirtualHost parent) &&
                                            parent.GetCurrentHost() != null && parent.GetCurrentHost().GetState() == EventKind.Frozen))))
                return null;

            String currentNode = null;

            foreach (ClusterManager.HostEntry entry in vhost.GetHostEntries())
            {
                // The current host is recorded before the disabled check, so a disabled current
                // host is still reported even though it never becomes a candidate.
                if (vhost.GetCurrentHost() != null && vhost.GetCurrentHost().GetName() == entry.GetName())
                    currentNode = entry.GetName();

                if (entry.GetState() == EventKind.Disabled)
                    continue;

                ++hostCount;

                ItemWrapper evaluation = EvaluateNodeStart(vhost, entry, config);

                // A host that is not Available is dropped, unless it is the current host and the
                // evaluation is something other than Unavailable. This keeps the current host as a
                // candidate when it is, for example, busy.
                if (evaluation.Inner != SourceKind.Available && (entry.GetName() != currentNode || evaluation.Inner == SourceKind.Unavailable))
                {
                    if (evaluation.Inner == SourceKind.Blocked)
                        blocked = true;

                    continue;
                }

                switch (entry.GetKind())
                {
                    case ClusterManager.ObjectKind.Node:
                        lock (syncLock)
                        {
                            // A physical node only qualifies once its manifest is known. The
                            // continue moves on to the next host entry.
                            if (!nodesByName.ContainsKey(entry.GetObjectName()))
                                continue;
                        }

                        break;
                    case ClusterManager.ObjectKind.VirtualHost:
                        // A vhost acting as a host has no configured capacity, so it is given
                        // unlimited limits the first time it is seen.
                        if (snapshot != null && !snapshot.Hosts.ContainsKey(entry.GetName()))
                        {
                            ResourceAllocation allocation = new ResourceAllocation();

                            allocation.Limits = UnlimitedLimits();
                            snapshot.Hosts.Add(entry.GetName(), allocation);
                        }

                        break;
                }

                lock (syncLock)
                {
                    FailureRecord record;

                    // Hosts where this vhost has a recorded failure are excluded, and the failure
                    // is reported through HasFailed.
                    if (failures.TryGetValue(vhost.GetName(), out record) && record.Nodes.Contains(entry.GetName()))
                    {
                        failed = true;
                        continue;
                    }
                }

                candidates.Add(entry.GetName());
            }

            PlacementResult result = new PlacementResult();
            result.Candidates = candidates;
            result.CurrentNode = currentNode;
            result.Priority = vhost.GetPriority();
            result.HostCount = hostCount;
            result.HasBlocked = blocked;
            result.HasFailed = failed;

            return result;
        }

        /// <summary>
        /// Captures everything ComputePlacements needs: the allocator switches, the capacity of
        /// each node from its allocation filters, and the candidates and summed demand of each
        /// placeable vhost.
        /// </summary>
        private ClusterSnapshot BuildSnapshot(RequestContext request, ClusterManager config)
        {
            ClusterSnapshot snapshot = new ClusterSnapshot();

            snapshot.AllocatorEnabled = true;
            snapshot.AlertsEnabled = true;
            snapshot.Solved = false;

            string allocatorEnabled = null;
            string allocatorAlerts = null;

            config.Settings.TryGetValue("allocator.enabled", out allocatorEnabled);
            config.Settings.TryGetValue("allocator.alerts", out allocatorAlerts);

            // Missing settings default to true. An unparsable value keeps the true preset, because
            // each conversion failure is swallowed.
            if (string.IsNullOrEmpty(allocatorEnabled))
                allocatorEnabled = bool.TrueString;

            if (string.IsNullOrEmpty(allocatorAlerts))
                allocatorAlerts = bool.TrueString;

            try
            {
                snapshot.AllocatorEnabled = Convert.ToBoolean(allocatorEnabled);
            }
            catch
            {
            }

            try
            {
                snapshot.AlertsEnabled = Convert.ToBoolean(allocatorAlerts);
            }
            catch
            {
            }

            snapshot.Request = request;
            snapshot.Config = config;

            Dictionary<Tuple<UnitState, string, string>, Dictionary<String, ClusterManager.ResourceFilter>> filtersByKey = new
                Dictionary<Tuple<UnitState, string, string>, Dictionary<String, ClusterManager.ResourceFilter>>();

            foreach (ClusterManager.ResourceFilter filter in config.GetFilters())
            {
                // Only enabled ALLOC filters with a key are used. They are grouped by unit state,
                // vhost name and target name, and within a group the first filter for a given key
                // wins.
                if (filter.GetCategory() == "ALLOC" && filter.IsEnabled() && !string.IsNullOrEmpty(filter.GetKey()))
                {
                    var key = Tuple.Create(filter.GetUnitState(), filter.GetVhostName(), filter.GetTargetName());
                    Dictionary<String, ClusterManager.ResourceFilter> filters;

                    if (!filtersByKey.TryGetValue(key, out filters))
                    {
                        filters = new Dictionary<String, ClusterManager.ResourceFilter>();
                        filtersByKey.Add(key, filters);
                    }

                    if (!filters.ContainsKey(filter.GetKey()))
                        filters.Add(filter.GetKey(), filter);
                }
            }

            List<PluginManifest> nodes = GetNodeManifests(request);

            snapshot.Hosts = new Dictionary<String, ResourceAllocation>();

            foreach (PluginManifest node in nodes)
            {
                ResourceLimits limits = UnlimitedLimits();
                ResourceAllocation allocation = new ResourceAllocation();

                allocation.Settings = new Dictionary<String, String>();

                // Node filters are stored with a null vhost name. The node's Rank is the total
                // that memory percentages are taken from.
                if (filtersByKey.TryGetValue(Tuple.Create(UnitState.Node, (string)null, node.Name), out Dictionary<string, ClusterManager.ResourceFilter> nodeFilters))
                {
                    ApplyLimits(nodeFilters, (uint)node.Rank, ref limits);

                    foreach (KeyValuePair<String, ClusterManager.ResourceFilter> pair in nodeFilters)
                        allocation.Settings.Add(pair.Key, pair.Value.GetValue());
                }

                allocation.Limits = limits;
                snapshot.Hosts.Add(node.Name, allocation);
            }

            snapshot.Vhosts = new Dictionary<String, PlacementResult>();

            // Runs after all nodes are added, so that EvaluateVHost's vhost-type hosts join the
            // same Hosts map.
            foreach (ClusterManager.VirtualHost vhost in config.GetVirtualHosts())
            {
                ResourceLimits demand = default;
                PlacementResult result = EvaluateVHost(vhost, config, snapshot);

                if (result == null)
                    continue;

                foreach (ClusterManager.Resource resource in vhost.GetResources().Values)
                {
                    // Demand only counts resources that are Online or Starting.
                    if (resource.GetState() != EventKind.Online && resource.GetState() != EventKind.Starting)
                        continue;

                    ResourceLimits resourceLimits = default;

                    // A filter for this exact vhost takes precedence over a filter for the same
                    // resource name under any vhost. A resource matching neither adds default
                    // limits.
                    if (filtersByKey.TryGetValue(Tuple.Create(resource.GetUnitState(), vhost.GetName(), resource.GetName()),
                            out Dictionary<String, ClusterManager.ResourceFilter> resourceFilters)
                        || filtersByKey.TryGetValue(Tuple.Create(resource.GetUnitState(), (string)null, resource.GetName()),
                            out resourceFilters))
                        ApplyLimits(resourceFilters, 0, ref resourceLimits);

                    demand.Add(resourceLimits);
                }

                result.Demand = demand;
                snapshot.Vhosts.Add(vhost.GetName(), result);
            }

            return snapshot;
        }

        /// <summary>
        /// Fills Moves (vhost to new host, with null meaning stop), Unplaced and Solved. Vhosts in
        /// forced must be placed even if they are not running.
        /// </summary>
        private void ComputePlacements(ClusterSnapshot snapshot, HashSet<String> forced)
        {
            int count = 0;

            snapshot.Moves = new Dictionary<String, String>();
            snapshot.Unplaced = new HashSet<String>();
            snapshot.Warnings = new HashSet<String>();

            List<PlacementSolver.Assignment> assignments = null;

            foreach (KeyValuePair<String, PlacementResult> pair in snapshot.Vhosts)
            {
                String name = pair.Key;
                PlacementResult result = pair.Value;

                // A vhost with no candidates cannot run anywhere. If it is currently running, a
                // stop is recorded for it.
                if (!result.Candidates.Any())
                {
                    snapshot.Unplaced.Add(name);

                    if (result.CurrentNode != null)
                    {
                        ++count;

                        snapshot.Moves.Add(name, null);
                    }
                }
            }

            if (snapshot.AllocatorEnabled)
            {
                PlacementSolver solver = new PlacementSolver();

                foreach (KeyValuePair<String, ResourceAllocation> host in snapshot.Hosts)
                    solver.AddHost(host.Key, host.Value.Limits);

                foreach (KeyValuePair<String, PlacementResult> pair in snapshot.Vhosts)
                {
                    String name = pair.Key;
                    PlacementResult result = pair.Value;

                    if (!result.Candidates.Any())
                        continue;

                    // A forced vhost goes to the solver with no current host and priority 0, so
                    // the solver can place it on any candidate.
                    if (forced != null && forced.Contains(name))
                    {
                        ++count;

                        solver.AddWorkload(name, (string)null, result.Candidates, result.Demand, 0);
                        continue;
                    }

                    // Vhosts that are not running and not forced are never offered to the solver,
                    // so it only rebalances running ones.
                    if (result.CurrentNode != null)
                        solver.AddWorkload(name, result.CurrentNode, result.Candidates, result.Demand, result.Priority);
                }

                assignments = solver.Solve();
            }

            // Without a solution, either because the allocator is off or because the solver
            // returned none, each forced vhost with candidates that is not already on one of them
            // moves to its first candidate. Vhosts without candidates are skipped, so the names
            // cannot collide with the stop moves recorded above.
            if (assignments == null)
            {
                snapshot.Solved = false;

                if (forced != null)
                {
                    foreach (string name in forced)
                    {
                        if (!snapshot.Vhosts.ContainsKey(name))
                            continue;

                        PlacementResult result = snapshot.Vhosts[name];

                        if (!result.Candidates.Any())
                            continue;

                        if (result.CurrentNode != null && result.Candidates.Contains(result.CurrentNode))
                            continue;

                        snapshot.Moves.Add(name, result.Candidates[0]);
                    }
                }
            }
            else
            {
                snapshot.Solved = true;

                foreach (PlacementSolver.Assignment assignment in assignments)
                {
                    // Assignments that keep a vhost on its current host need no move.
                    if (snapshot.Vhosts[assignment.Name].CurrentNode == assignment.TargetHost)
                        continue;

                    snapshot.Moves.Add(assignment.Name, assignment.TargetHost);
                }
            }
        }

        /// <summary>
        /// Example: action "vhost-move", vhost "V1", extra null and nodes "N1", "N2" give
        /// "action=vhost-move,vhost=V1,node=N1,node=N2". Null or empty node names are dropped.
        /// </summary>
        private string BuildCommandArgs(string action, string vhost, string extra, params string[] nodes)
        {
            var builder = new System.Text.StringBuilder($"action={action},vhost={vhost}");
            if (extra != null)
            {
                builder.Append(',');
                builder.Append(extra);
            }
            foreach (var node in nodes)
                if (!string.IsNullOrEmpty(node))
                {
                    builder.Append(",node=");
                    builder.Append(node);
                }
            return builder.ToString();
        }

        private static string BuildNodeArgs(string action, string node, string extra)
        {
            string args = $"action={action},node={node}";

            if (extra != null)
                args += "," + extra;

            return args;
        }

        /// <summary>
        /// The vhost key appears twice, once for vhost and once for otherVhost. Empty node names
        /// are dropped.
        /// </summary>
        private static string BuildVHostArgs(string action, string app, string vhost, string otherVhost, params string[] nodes)
        {
            var builder = new System.Text.StringBuilder($"action={action},app={app},vhost={vhost},vhost={otherVhost}");
            foreach (var node in nodes)
                if (!string.IsNullOrEmpty(node))
                {
                    builder.Append(",node=");
                    builder.Append(node);
                }
            return builder.ToString();
        }

        /// <summary>
        /// Runs one relocation on the dispatcher thread. It checks the request against the current
        /// configuration, confirms the locks granted at enqueue time, logs the intent, then builds
        /// the job graph and starts it. preempt is passed into StartVHost through context.Flag.
        /// </summary>
        private void ExecuteVHostMove(CommandGroup group, string vhostName, string targetName, bool disable, bool preempt, bool force)
        {
            StartContext context = new StartContext();

            context.Owner = this;
            context.VhostName = vhostName;
            context.Message = group;
            context.Flag = preempt;

            ClusterCommand command = context.Message.Connection;
            context.Request = GetCurrentConfig();
            context.TargetNode = null;

            if (!context.Request.TryGetVirtualHost(context.VhostName, out ClusterManager.VirtualHost vhost))
                throw new CommandException("Virtual host not present");

            CheckPrivilege(vhost, context.Message, AccessFlags.Manage, context.Request, false);

            if (!string.IsNullOrEmpty(targetName) && !vhost.TryGetHostEntry(targetName, out context.TargetNode))
                throw new CommandException("Target node is not associated with virtual host");

            // These locks were requested when the command was queued. The asserts confirm that the
            // dispatcher granted them: exclusive on this vhost, shared on a physical target node.
            Trace.Assert(TryAcquireLocks(LockKeys.ForVhost(context.VhostName, true)));

            if (context.TargetNode != null && context.TargetNode.GetKind() == ClusterManager.ObjectKind.Node)
                Trace.Assert(TryAcquireLocks(LockKeys.ForNode(context.TargetNode.GetObjectName(), false)));

            bool hasChildren = false;

            // Children currently hosted on this vhost must also be locked. Any child at all sets
            // hasChildren.
            foreach (ClusterManager.VirtualHost child in vhost.GetChildren())
            {
                if (child.GetCurrentHost() != null && child.GetCurrentHost().GetKind() == ClusterManager.ObjectKind.VirtualHost &&
                    child.GetCurrentHost().GetObjectName() == vhost.GetName())
                    Trace.Assert(TryAcquireLocks(LockKeys.ForVhost(child.GetName(), false)));

                hasChildren = true;
            }

            foreach (ClusterManager.HostEntry entry in vhost.GetHostEntries())
                if (entry.GetKind() == ClusterManager.ObjectKind.VirtualHost)
                {
                    // A vhost that has children is expected never to list another vhost as a
                    // possible host.
                    Trace.Assert(!hasChildren);
                    Trace.Assert(TryAcquireLocks(LockKeys.ForVhost(entry.GetObjectName(), false)));
                }

            if (vhost.GetCurrentHost() != null && vhost.GetCurrentHost().GetState() == EventKind.Frozen)
                throw new CommandException("Virtual host is frozen");

            if (context.TargetNode != null)
            {
                ItemWrapper evaluation = EvaluateNodeStart(vhost, context.TargetNode, context.Request);

                // The target must be Available. With force, a Busy target is also accepted.
                if (evaluation.Inner != SourceKind.Available && !(force && evaluation.Inner == SourceKind.Busy))
                    throw new CommandException("Target is currently unable to accommodate virtual host: {0}", evaluation.Label);
            }

            string currentHost = vhost.GetCurrentHost() == null ? null : vhost.GetCurrentHost().GetObjectName();
            // The action is vhost-stop without a target, vhost-start when nothing is running, and
            // vhost-move otherwise.
            string action = context.TargetNode == null ? "vhost-stop" :
                currentHost == null ? "vhost-start" : "vhost-move";

            context.Category = BuildCommandArgs(action, context.VhostName, context.Message.Context.Value, currentHost,
                context.TargetNode != null ? context.TargetNode.GetName() : null);

            // Retry is only requested when the chosen target entry is itself disabled.
            context.RetryOnFailure = (context.TargetNode != null) && context.TargetNode.GetState() == EventKind.Disabled;

            bool disabling = false;

            if (context.TargetNode != null)
            {
                bool failedBefore = false;

                lock (syncLock)
                {
                    if (failures.TryGetValue(context.VhostName, out FailureRecord record) && record.Nodes.Contains(context.TargetNode.GetName()))
                        failedBefore = true;
                }

                // A target that this vhost already failed on is refused, matching the candidate
                // filtering in EvaluateVHost.
                if (failedBefore)
                    throw new CommandException("Vhost failed to start on target");

                if (vhost.GetCurrentHost() == null)
                {
                    if (!string.IsNullOrEmpty(context.Message.Context.Key))
                        LogEvent(3147, context.Category, "Coordinator: Starting vhost {0} on {1} ({2})", context.VhostName,
                            context.TargetNode.GetName(), context.Message.Context.Key);
                    else
                        LogEvent(3114, context.Category, "Coordinator: Starting vhost {0} on {1}", context.VhostName, context.TargetNode.GetName());
                }
                else
                {
                    if (!string.IsNullOrEmpty(context.Message.Context.Key))
                        LogEvent(3136, context.Category, "Coordinator: Moving vhost {0} to {1} ({2})", context.VhostName, context.TargetNode.GetName(), context.Message.Context.Key);
                    else
                        LogEvent(3135, context.Category, "Coordinator: Moving vhost {0} to {1}", context.VhostName, context.TargetNode.GetName());
                }
            }
            else
            {
                // Without a target, the log reason is chosen in this order: the vhost is disabled,
                // a disable was requested, the network is down, there is no deferred sync, or no
                // node is available. Only the first two turn the stop into a disabling stop.
                if (((ClusterManager.Item)vhost).GetState() == EventKind.Disabled)
                {
                    LogEvent(3132, context.Category, "Coordinator: Stopping disabled vhost {0}", context.VhostName);
                    disabling = true;
                    context.TargetNode = null;
                }
                else if (disable)
                {
                    LogEvent(3119, context.Category, "Coordinator: Administratively disabling vhost {0} ({1})", context.VhostName, context.Message.Context.Key);
                    disabling = true;
                    context.TargetNode = null;
                }
                else if (networkDown)
                    LogEvent(3149, context.Category, "Coordinator: Stopping vhost {0} due to unavailable network",
                        context.VhostName);
                else if (!hasDeferredSync)
                    LogEvent(3133, context.Category, "Coordinator: Stopping vhost {0} due to unavailable witness",
                        context.VhostName);
                else
                    LogEvent(3134, context.Category, "Coordinator: No node available to host vhost {0}", context.VhostName);
            }

            // StartVHost fills the issuer with jobs, and its returned frontier is not needed
            // because completion is observed through HandleStartCompletion.
            DependentCommandIssuer issuer = new DependentCommandIssuer(context.Message, true);

            StartVHost(issuer, context.Request, context.VhostName, context.TargetNode, disabling, context.Flag, force, false);
            issuer.AddCompleted(context.HandleStartCompletion);

            try
            {
                // The command is detached from this thread before the jobs start. On failure it is
                // reattached, so the exception leaves the command owned by the thread that is
                // rethrowing.
                command.SetOwnerThread(null);

                issuer.Start();

                // A coordinator that closed meanwhile has no dispatcher left to release it to.
                commandDispatcher?.Release(command, true);
            }
            catch
            {
                command.SetOwnerThread(Thread.CurrentThread);
                throw;
            }
        }

        /// <summary>
        /// Dispatcher callback for commands queued by CreateRelocationCommand. Arguments are the
        /// vhost name, then the target or an empty slot, then force or "disabled", then
        /// "nonpreempt".
        /// </summary>
        private void HandleRelocationCommand(ClusterCommand command, object state, Dispatcher dispatcher)
        {
            LogMessage("Processing vhost relocation command: {0}", command.Message);

            var group = (CommandGroup)state;

            try
            {
                // Vhost names are upper-cased before lookup.
                string vhostName = command.Message.GetArguments()[0].ToUpper();
                string targetName = null;
                bool disable = false;
                bool preempt = true;
                bool force = false;

                // For start commands, index 2 holds force. For stop commands, the same slot may
                // hold "disabled".
                if (command.Message.GetName() == "vhost-start-node")
                {
                    targetName = command.Message.GetArguments()[1];

                    if (command.Message.GetArguments().Count > 2)
                        force = ArgumentParser.ParseBool(command.Message.GetArguments()[2]);
                }
                else if (command.Message.GetArguments().Count > 2 &&
                         command.Message.GetArguments()[2].Equals("disabled", StringComparison.OrdinalIgnoreCase))
                    disable = true;

                if (command.Message.GetArguments().Count > 3 &&
                    command.Message.GetArguments()[3].Equals("nonpreempt", StringComparison.OrdinalIgnoreCase))
                    preempt = false;

                ExecuteVHostMove(group, vhostName, targetName, disable, preempt, force);
                // After a successful move, the command is expected to hold no locks.
                Trace.Assert(!command.HoldsLocks());
            }
            catch (CommandException error)
            {
                // Command errors go back to the client as their own response. A client that has
                // disconnected is ignored.
                try
                {
                    command.SendError(error.GetResponse());
                }
                catch (SocketException)
                {
                }
            }
            catch (Exception error)
            {
                // Any other failure is logged and reported with a generic response.
                LogException(error);

                try
                {
                    command.SendResponse(1, "Caught exception");
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Queues a relocation command for the vhost: a stop when target is null, otherwise a start
        /// or move. The locks it requests are the ones ExecuteVHostMove later asserts. The returned
        /// group tracks the request.
        /// </summary>
        private CommandGroup CreateRelocationCommand(RequestContext request, ClusterManager config, ClusterManager.VirtualHost vhost, ClusterManager.HostEntry target, bool preempt)
        {
            CommandMessage message = new CommandMessage();

            List<ArgumentItem> locks = new List<ArgumentItem>();

            CollectLocks(config, locks, GetVhostLockKey(vhost.GetName(), true, false));

            if (target == null)
            {
                message.SetName("vhost-stop-node");
                message.GetArguments().Add(vhost.GetName());

                // Empty arguments pad "nonpreempt" to index 3, where HandleRelocationCommand looks
                // for it.
                if (preempt == false)
                {
                    message.GetArguments().Add("");
                    message.GetArguments().Add("");
                    message.GetArguments().Add("nonpreempt");
                }
            }
            else
            {
                switch (target.GetKind())
                {
                    case ClusterManager.ObjectKind.Node:
                        locks.Add(LockKeys.ForNode(target.GetObjectName(), false));
                        break;
                    case ClusterManager.ObjectKind.VirtualHost:
                        locks.Add(LockKeys.ForVhost(target.GetObjectName(), false));
                        break;
                }

                // Starting needs the quorum-wait lock, which StartVHost checks.
                locks.Add(LockKeys.QuorumWait);

                message.SetName("vhost-start-node");
                message.GetArguments().Add(vhost.GetName());
                message.GetArguments().Add(target.GetName());

                // Only one empty slot is needed here, because the target already occupies index 1.
                if (preempt == false)
                {
                    message.GetArguments().Add("");
                    message.GetArguments().Add("nonpreempt");
                }
            }

            ClusterCommand command = new ClusterCommand(message);
            CommandGroup group;

            lock (syncLock)
            {
                // Checking readiness, registering the request and enqueueing all happen under
                // syncLock, so no command is registered once the processor is no longer ready.
                if (isReady == false)
                    throw new CancelledException();

                group = new CommandGroup(command, request);
                RegisterRequest(group, vhost.GetName(), true);
                commandDispatcher.Enqueue(command, group, HandleRelocationCommand, clusterMonitor, locks.ToArray());
            }

            return group;
        }
    }
}
