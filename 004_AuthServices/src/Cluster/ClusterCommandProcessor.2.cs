/*
 * Coordinates cluster command batches and vhost configuration changes. ProcessBatch walks a
 * batch's job graph outward from its root jobs and lets each running job's selector narrow which
 * jobs flow on to the next ones. DispatchCommand creates and starts a job's endpoint, and it drops
 * and retakes the context lock around logging and network work. The Create helpers attach
 * SelectChildren as each job's selector, and RunCommandHookChain with BuildCompensatingCommand
 * turns a job into an undo command placed in the graph. The vhost methods check membership and
 * application changes for subgroup, node and application conflicts before they notify the engines
 * resolved through agents, while EvaluateNodeStart and IsClusterAvailable read shared state under
 * syncLock.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AuthServices;
using ClusterManagement;
using Hashing;
using Policy;

namespace Cluster
{
    public sealed partial class ClusterCommandProcessor : IDisposable
    {
        #region Execution
        /// <summary>
        /// Run machine informed by provided context.
        /// </summary>
        void ProcessBatch(DependentCommandIssuer issuer)
        {
            // The issuer must still be open, and the walk closes it at the end. Calling this a
            // second time on the same issuer therefore trips this assert.
            Trace.Assert(issuer.IsClosed == false);
            // Maps every visited job to the jobs it passes on. Entries are added in visit order,
            // and later jobs read them back to build their inputs.
            var selected = new Dictionary<Job, IEnumerable<Job>>();

            {
                // Roots seed both the queue and the root set. A root's inputs are the whole root
                // array, because it has no predecessors whose outputs could be merged.
                Job[] roots = issuer.GetRootCommands().ToArray();
                var rootSet = new HashSet<Job>(roots);
                // Keeps a child that is reachable from several parents from entering the queue
                // more than once.
                var queued = new HashSet<Job>();
                var pending = new Queue<Job>(roots);
                // Holds the last job whose selector unwound after a failure. It is used only for
                // the log line after the walk.
                Job unwound = null;

                while (pending.Count > 0)
                {
                    Job current = pending.Dequeue();
                    Job[] inputs;

                    // A non-root job's inputs are the union of the selected outputs of every job
                    // in its Dependents. Example: C waits on A, which passed {X}, and on B, which
                    // passed {X,Y}, so C gets {X,Y} because the set collapses the duplicate X.
                    if (!rootSet.Contains(current))
                    {
                        var collected = new HashSet<Job>();

                        // The lookup below cannot miss, because a child is queued only after every
                        // job in its Dependents already has an entry in selected.
                        foreach (var dependency in current.Dependents)
                        {
                            IEnumerable<Job> dependencyOutputs;
                            bool found = selected.TryGetValue(dependency, out dependencyOutputs);
                            Trace.Assert(found == true); /* we should have visited the node by now */
                            Trace.Assert(dependencyOutputs != null);
                            collected.UnionWith(dependencyOutputs);
                        }

                        inputs = collected.ToArray();
                    }
                    else inputs = roots;

                    IEnumerable<Job> outputs = null;

                    // Only a running job that has a selector can change what flows on. Every other
                    // job passes its inputs through unchanged, as the null check below does.
                    // issuer.Flush runs right after each selector call and before the next job is
                    // visited.
                    if (current.IsRunning && current.ChildSelector != null)
                    {
                        outputs = current.ChildSelector(current, inputs);
                        issuer.Flush();
                        // Marking the unwind needs four things: a non-empty selection, a selection
                        // that is a different object from inputs (a reference comparison, so an
                        // equal but newly built sequence still counts), an error on the job, and
                        // an endpoint.
                        if (outputs != null && outputs.Any() && outputs != inputs && current.HasError() && current.Endpoint != null) unwound = current;
                    }

                    if (outputs == null) outputs = inputs;
                    Trace.Assert(outputs != null);

                    // Dictionary.Add throws on a duplicate key, so each job has to be visited
                    // exactly once.
                    selected.Add(current, outputs);

                    // A child is enqueued only when all of its Dependents have been selected.
                    // Example: C with Dependents A and B stays out of the queue after A is visited
                    // and is enqueued when B is visited.
                    foreach (var child in current.Children)
                    {
                        bool blocked = false;
                        foreach (var dependency in child.Dependents)
                        {
                            if (selected.ContainsKey(dependency))
                            {
                                continue;
                            }
                            blocked = true;
                            break;
                        }

                        if (blocked == false && queued.Add(child)) pending.Enqueue(child);
                    }
                }

                // Logged once after the whole walk, and only the last such job is named.
                if (unwound != null)
                {
                    LogDebug(3124,
                        "Coordinator: unwinding after command failure for {0}", unwound.Message);
                }
            }

            // Closed after the whole graph has been walked, so the assert at the top rejects any
            // later run on this issuer.
            issuer.IsClosed = true;
        }
        #endregion /* Execution */

        #region Command dispatch
        /// <summary>
        /// The caller must hold issuer.Context.SyncRoot on entry. Every path returns with it held
        /// again; the lock is let go only around logging and around sending and starting the
        /// endpoint.
        /// </summary>
        internal void DispatchCommand(Job job, Func<Job, CommandJob> createJob)
        {
            DependentCommandIssuer issuer = job.Owner;

            try
            {
                // A non-empty message id first looks up an existing job on the connection as the
                // endpoint. createJob then sees the job with that endpoint in place, and its
                // result replaces Endpoint and gets this job as its Owner.
                if (!job.Message.GetId().Equals(Guid.Empty)) job.Endpoint = connection.FindJob(job.Message.GetId());
                // Arguments fall back to the context's options only when the job brings none of
                // its own.
                if (job.Arguments == null) job.Arguments = issuer.Context.Options.Arguments;
                (job.Endpoint = createJob(job)).Owner = job;
            }

            /* request did not produce dispatch; terminal */
            catch (Exception error)
            {
                // On a setup failure the lock is let go only while logging. The inner catch
                // swallows logging errors, and the finally retakes the lock even if logging
                // throws.
                Monitor.Exit(issuer.Context.SyncRoot);

                try
                {
                    try { LogException(error); } catch { }
                }
                finally
                {
                    Monitor.Enter(issuer.Context.SyncRoot);
                }

                try
                {
                    // The job is marked failed and released while the lock is held. A failing
                    // release is logged the same way, and the method returns without sending
                    // anything.
                    job.Error = new CommandException("Caught exception while dispatching command: {0}", ErrorFormatter.Format(error));
                    ReleaseOperation(job);
                }
                catch (Exception releaseError)
                {
                    Monitor.Exit(issuer.Context.SyncRoot);

                    try
                    {
                        try { LogException(releaseError); } catch { }
                    }
                    finally
                    {
                        Monitor.Enter(issuer.Context.SyncRoot);
                    }
                }

                return;
            }

            /* request not yet completed; continue without context lock */
            Monitor.Exit(issuer.Context.SyncRoot);

            try
            {
                // A subcommand is sent only for jobs not yet marked sent, and only when the
                // context asks for an ack. Internal and update jobs are created already marked
                // sent, so they never reach this send.
                if (job.IsSent == false && issuer.Context.AckRequested /* ack requested */ )
                {
                    var arguments = job.Arguments;

                    // When the job has Command text, this one send carries a single ".COORD"
                    // argument in place of the job's arguments. job.Arguments itself stays
                    // unchanged.
                    if (!String.IsNullOrEmpty(job.Command)) arguments = new string[] { ".COORD" };

                    SendSubcommand(issuer.Context.Command, job.Message, arguments, job.Sequence);
                }

                // Both delegates are created on first use, stored in CachedDelegates and reused by
                // later calls. If Start returns false, the collection completes at once with the
                // command's response and no request is sent.
                if (job.Endpoint.Start(CachedDelegates.Predicate ?? (CachedDelegates.Predicate = new CommandJob.AbortPredicate(CompleteCollection))) == false)
                {
                    /* dispatch completed with an error */
                    CompleteCollection(job.Endpoint, job.Endpoint.GetCommand().Response);
                }
                else
                {
                    // The abort handler is installed before SendRequest. The send is skipped when
                    // the endpoint has already finished.
                    job.Endpoint.SetAbortHandler(CachedDelegates.Fallback ?? (CachedDelegates.Fallback = new CommandJob.AbortHandler(DependentCommandIssuer.HandleAbort)));
                    if (!job.Endpoint.IsDone) SendRequest(job.Endpoint);
                }
            }

            catch (Exception failure)
            {
                // Socket errors are not logged here, but the job is still marked failed below.
                if ((failure as System.Net.Sockets.SocketException) == null)
                {
                    LogException(failure);
                }

                /* reacquire coordinator lock */
                Monitor.Enter(issuer.Context.SyncRoot);

                /* request dispatch or communication failed */
                if (job.Error == null) job.Error = new CommandException("Caught exception while dispatching command: {0}", ErrorFormatter.Format(failure));
                // An error set earlier is kept rather than overwritten. The job is released only
                // once it is no longer running, and a failing release is logged with the lock let
                // go, as in the setup path.
                if (job.IsRunning == false)
                {
                    try { ReleaseOperation(job); }
                    catch (Exception releaseError)
                    {
                        Monitor.Exit(issuer.Context.SyncRoot);

                        try
                        {
                            try { LogException(releaseError); } catch { }
                        }
                        finally
                        {
                            Monitor.Enter(issuer.Context.SyncRoot);
                        }
                    }
                }

                // Returns with the lock held, the same as the setup failure path.
                return;
            }

            /* coordinator lock must be held upon return (caller commits) */
            Monitor.Enter(issuer.Context.SyncRoot);
        }

        /// <summary>
        /// Scans issuer.Commands in order and returns the error of the first job that has one. Jobs
        /// marked IsHandled, such as internal and update commands, are skipped even when they carry
        /// an error.
        /// </summary>
        CommandException FindFailure(DependentCommandIssuer issuer, string message)
        {
            foreach (Job job in issuer.Commands)
            {
                if (job.IsHandled == false && job.Error != null)
                {
                    return job.Error;
                }
            }
            return null;
        }

        CommandException BuildFailure(DependentCommandIssuer issuer, string message = null)
        {
            // An error already recorded on a job is preferred. Otherwise a new exception is built
            // from the given message, or from "Operation failed" when none is given.
            CommandException failure = FindFailure(issuer, message);
            if (failure != null) return failure;
            if (message == null) message = "Operation failed";
            return new CommandException("{0}", message);
        }

        void ThrowBatchFailure(DependentCommandIssuer issuer, string message = null)
        {
            throw BuildFailure(issuer, message);
        }

        void ThrowIfBatchFailed(DependentCommandIssuer issuer, string message = null)
        {
            // Throws only when the issuer reports waiters; otherwise it returns without doing
            // anything.
            if (issuer.HasWaiters()) ThrowBatchFailure(issuer, message);
        }

        void ThrowOnResponseError(ClusterCommand command, string context = null)
        {
            Trace.Assert(command.IsCompleted() /* completed */ );
            // A command that completed with no response is reported as a monitor disconnect.
            // Status zero means success, and any other value is a failure.
            if (command.Response == null) throw new CommandException("Command failed: cluster monitor disconnected");
            if (command.Response.GetStatus() != 0 /* failure */ )
            {
                // The reply is cloned so that prefixing its first argument does not change the
                // stored response. Example: context "Start vhost" with first argument "timeout"
                // gives "Start vhost: timeout". A non-empty context needs the reply to have at
                // least one argument.
                CommandMessage reply = command.Response.Clone();
                if (!String.IsNullOrEmpty(context))
                {
                    reply.GetArguments()[0] = String.Format("{0}: {1}", context, reply.GetArguments()[0]);
                }
                throw new CommandException(reply);
            }
        }

        void ThrowCommandError(CommandJob job, string context = null)
        {
            // The caller must already know the job has faulted. ThrowIfCommandError checks this
            // before calling.
            Trace.Assert(job.IsFaulted() /* faulted */ );
            throw new CommandException(job, context);
        }

        void ThrowIfCommandError(CommandJob job, string context = null)
        {
            if (job.IsFaulted() /* faulted */ ) ThrowCommandError(job, context);
        }
        #endregion /* Command dispatch */

        #region Managed command affinity
        void NotifyPendingRequests(string key)
        {
            // Called from RegisterRequest while syncLock is held. Every group registered under the
            // key is aborted on a pool thread rather than inline.
            Trace.Assert(!String.IsNullOrEmpty(key));

            if (commandsByKey.TryGetValue(key, out var groups))
            {
                // Aborted off syncLock: a job ending under its group's lock takes syncLock next.
                foreach (var group in groups) ThreadPool.QueueUserWorkItem(_ => group.Abort());
            }
        }

        void RegisterRequest(CommandGroup group, string vhostName, bool exclusive = true)
        {
            lock (syncLock)
            {
                string key = null;

                // Only a named vhost gets a key, and only then are pending groups under that key
                // aborted.
                if (!String.IsNullOrEmpty(vhostName))
                {
                    key = "VHOST:" + vhostName;
                    NotifyPendingRequests(key);
                }

                // A non-exclusive request still aborts the pending groups under its key, but it is
                // enqueued with a null key.
                if (!exclusive) key = null;

                EnqueueCommand(group, vhostName, key);
            }
        }

        void InvokeRequestHandler(CommandGroup group)
        {
            // The closure carries this coordinator and the group's name into the UpdateVhost
            // callback. An unnamed group returns before its connection is touched.
            var closure = new ExecuteClosure();
            closure.Coordinator = this;
            closure.VhostName = group.Name;
            if (String.IsNullOrEmpty(closure.VhostName)) return;

            var callback = new ClusterCommand.MonitorCallback(closure.UpdateVhost);
            // The group must have a connection. The callback is registered on it so that it runs
            // when the connection completes.
            Trace.Assert(group.Connection != null);

            /* already completed: run the handler right away */
            if (!group.Connection.TryRegisterCallback(callback)) callback(null, null);
        }
        #endregion /* Managed command affinity */

        #region VHost management
        /// <summary>
        /// Checks a requested list of members for a vhost and sends the additions to the engines
        /// and to the UpdateVHost action. Either the whole request passes every check or a
        /// CommandException stops it, and the out values are set only when it passes.
        /// </summary>
        void UpdateVhostMembers(ClusterManager manager, ClusterManager.VirtualHost vhost, IEnumerable<string> members,
            CommandGroup group, out string[] acceptedMembers, out string newMemberList)
        {
            // Local flag that turns true when the first subgroup is added to a plain vhost, so
            // later subgroup entries in the same request skip the conversion checks.
            bool extended = vhost.IsExtended();

            // references holds names already in use: subgroup member names first, then every
            // accepted name. reserved holds nodes owned by subgroups or by a parent exvhost.
            // direct holds the plain node members.
            bool hasIgnored = false;
            var references = new HashSet<string>(/* all nodelist refs */);
            var reserved = new HashSet<string>(/* nodes of subgroups */);
            var direct = new HashSet<string>(/* vhost members */);

            // Write privilege on the vhost is checked before anything else is read.
            CheckPrivilege(vhost, group, AccessFlags.Write, manager, false);

            {
                // A snapshot of cluster membership, used to check that requested nodes exist.
                ClusterMembers cluster = GetCurrentResult();
                var accepted = new List<string>();
                var candidates = new List<string>(/* master candidates */);
                var additions = new List<ClusterManager.HostEntry>(/* add nodelist */);
                var newMembers = new List<string>();

                // Scans the existing members. A subgroup reference that resolves to another vhost
                // records the reference name and reserves that vhost's direct nodes. A reference
                // to the vhost itself, or to a missing vhost, contributes nothing.
                foreach (var member in vhost.GetMembers() /* part of vhost */)
                {
                    switch (member.GetKind())
                    {
                    case ClusterManager.ObjectKind.Subgroup:
                        if (manager.TryGetVhost(member.GetTarget(), out ClusterManager.VirtualHost memberGroup) && memberGroup != vhost)
                        {
                            references.Add(member.GetName());

                            foreach (var subMember in memberGroup.GetMembers())
                            {
                                if (subMember.GetKind() == ClusterManager.ObjectKind.Node) reserved.Add(subMember.GetName());
                            }
                        }
                        break;
                    case ClusterManager.ObjectKind.Node:
                        direct.Add(member.GetName());
                        break;
                    }
                }

                // For a plain vhost, every exvhost that holds it as a subgroup is scanned. That
                // exvhost's direct nodes and the nodes of its other subgroups are all reserved, so
                // this vhost cannot take a node already owned within the same parent.
                if (vhost.IsExtended() == false)
                {
                    foreach (var other in manager.GetVirtualHosts())
                    {
                        if (other.IsExtended() == false || other == vhost ||
                            other.TryGetSubgroup(((ClusterManager.Item)vhost).GetName(), out _) == false) continue;

                        foreach (var sibling in other.GetMembers()) /* for members in other */
                        {
                            switch (sibling.GetKind() /* nodelist ref type */)
                            {
                            case ClusterManager.ObjectKind.Subgroup:
                                ClusterManager.VirtualHost siblingGroup;
                                if (manager.TryGetVhost(sibling.GetTarget(), out siblingGroup) == false || siblingGroup == vhost) break;
                                references.Add(sibling.GetName());

                                foreach (var siblingMember in siblingGroup.GetMembers())
                                {
                                    if (siblingMember.GetKind() == ClusterManager.ObjectKind.Node) reserved.Add(siblingMember.GetName());
                                }
                                break;
                            case ClusterManager.ObjectKind.Node:
                                reserved.Add(sibling.GetName());
                                break;
                            }
                        }
                    }
                }

                /* update */
                foreach (string member in members)
                {
                    // Blank names and names already referenced are skipped but flagged. Every
                    // accepted name joins references, so a repeat in the same request is skipped
                    // too. Example: ["N1","N1"] accepts N1 once and sets hasIgnored.
                    if (String.IsNullOrWhiteSpace(member) || references.Contains(member))
                    {
                        hasIgnored = true; continue;
                    }

                    bool isNew = false;
                    ClusterManager.HostEntry entry;

                    // An existing member reuses its entry. Only unknown names are parsed, and a
                    // parse failure throws before any change is dispatched.
                    if (vhost.TryGetMember(member, out entry) == false)
                    {
                        newMembers.Add(member);

                        if (ClusterManager.HostEntry.TryParse(member, out entry) == false)
                        {
                            throw new CommandException("Invalid member specification: {0}", member);
                        }

                        isNew = true; /* nodelist add */
                    }

                    switch (entry.GetKind())
                    {
                    case ClusterManager.ObjectKind.Subgroup:
                        // The first subgroup added to a plain vhost needs a conversion. It is
                        // refused if the vhost is itself a subgroup of another vhost, or if any of
                        // its applications has a provider that reports no supergroup support.
                        if (extended == false /* exvhost conversion required */ )
                        {
                            if (vhost.GetParents().Any()) throw new CommandException(
                                "Vhost {0} is a subgroup of another vhost, cannot upgrade to exvhost",
                                ((ClusterManager.Item)vhost).GetName());

                            foreach (var resource in vhost.GetResources().Values /* applications used in vhost */)
                            {
                                var query = agents.GetProviderByKey(resource.GetKey());
                                if (query != null && query.SupportsSupergroup() == false /* not exvhost compatible */ )
                                {
                                    throw new CommandException(
                                        "Vhost contains application {0} that is not allowed to be in an exvhost",
                                        resource.GetName());
                                }
                            }

                            extended = true;
                        }

                        // Subgroup checks, in order: the vhost exists, it is not this vhost, the
                        // caller may read it, it is not itself an exvhost, and none of its nodes
                        // are in reserved or in direct.
                        if (manager.TryGetVhost(entry.GetTarget(), out var subgroup) == false)
                        {
                            throw new CommandException("Subgroup vhost {0} does not exist", entry.GetTarget());
                        }

                        if (subgroup == vhost /* self */)
                        {
                            throw new CommandException("Cannot add vhost as a subgroup of itself");
                        }

                        CheckPrivilege(subgroup, group, AccessFlags.Read, manager, false);

                        if (subgroup.IsExtended() /* includes nested exvhost */ )
                        {
                            throw new CommandException("Cannot add existing exvhost {0} as subgroup",
                                ((ClusterManager.Item)subgroup).GetName());
                        }

                        {
                            var overlap = subgroup.GetNodes().Keys.Intersect(reserved).ToArray();
                            if (overlap.Any())
                            {
                                throw new CommandException(
                                    "Cannot add vhost subgroup {0} because it includes node(s) {1} that belong to an existing subgroup",
                                    ((ClusterManager.Item)subgroup).GetName(), string.Join(", ", overlap));
                            }
                        }

                        {
                            var overlap = subgroup.GetNodes().Keys.Intersect(direct).ToArray();
                            if (overlap.Any())
                            {
                                throw new CommandException(
                                    "Cannot add vhost subgroup {0} because it includes node(s) {1} that belong to the vhost directly",
                                    ((ClusterManager.Item)subgroup).GetName(), string.Join(", ", overlap));
                            }
                        }

                        // Once a subgroup passes, its nodes become reserved, so a later subgroup
                        // or node in the same request that shares them is refused.
                        reserved.UnionWith(subgroup.GetNodes().Keys);
                        break;

                    case ClusterManager.ObjectKind.Node:
                        bool known = false;
                        // A node has to match a current cluster member by name, ignoring case.
                        foreach (var clusterMember in cluster.Members /* cluster nodeset */)
                        {
                            if (clusterMember.Name.Equals(member, StringComparison.OrdinalIgnoreCase))
                            {
                                known = true;
                                break;
                            }
                        }

                        if (known == false /* unknown node */ )
                        {
                            throw new CommandException("Unknown member server: {0}", member);
                        }

                        // A node owned by a subgroup or a parent exvhost is refused. A passing
                        // node becomes a candidate and a direct member.
                        if (reserved.Contains(((ClusterManager.HostEntry)entry).GetName()))
                        {
                            throw new CommandException(
                                "Cannot add member {0} because it is a member of an existing subgroup, or the parent vhost",
                                ((ClusterManager.HostEntry)entry).GetName());
                        }

                        // Candidates also include existing node members that are requested again,
                        // not only new nodes.
                        candidates.Add(member); /* master candidate */
                        direct.Add(((ClusterManager.HostEntry)entry).GetName());

                        break;
                    }

                    accepted.Add(member);
                    references.Add(member);
                    // Only new entries go into additions. A request naming only existing members
                    // therefore ends in the code-0 "unchanged" exception.
                    if (isNew) additions.Add(entry);
                }

                if (additions.Count == 0 /* nothing to do */ )
                {
                    throw new CommandException(0, "Virtual host configuration unchanged");
                }

                // Virtual IPs are checked against the additions first. Then the engines of this
                // vhost's applications, and those of every parent's applications, are told about
                // the additions.
                ValidateVirtualIps(vhost.GetVirtualIps(), additions, manager, vhost);

                foreach (var resource in vhost.GetResources().Values /* apps */)
                {
                    var engine = agents.ResolveByKey(resource.GetKey());
                    if (engine != null /* managed */ )
                    {
                        engine.UpdateMembers(manager, vhost, resource, vhost, additions);
                    }
                }

                if (vhost.GetParents() != null)
                {
                    foreach (var parent in vhost.GetParents() /* parents */)
                    {
                        foreach (var parentResource in parent.GetResources().Values)
                        {
                            var parentEngine = agents.ResolveByKey(parentResource.GetKey());
                            if (parentEngine != null)
                            {
                                parentEngine.UpdateMembers(manager, parent, parentResource, vhost, additions);
                            }
                        }
                    }
                }

                // Another vhost that shares an application key with this one must not contain any
                // candidate node. Example: A and B both run key K, and adding N2, which B already
                // has, throws with N2, K and B named.
                foreach (var other in manager.GetVirtualHosts())
                {
                    if (((ClusterManager.Item)other).GetName() == ((ClusterManager.Item)vhost).GetName() /* only check other vhosts */ )
                    {
                        continue;
                    }

                    var sharedApplications = other.GetResources().Keys.Intersect(vhost.GetResources().Keys).ToArray();
                    if (sharedApplications.Any())
                    {
                        var sharedNodes = other.GetNodes().Keys.Intersect(candidates).ToArray();
                        if (sharedNodes.Any())
                        {
                            throw new CommandException(
                                "Adding node(s) {0} would create conflict for application(s): {1} with vhost {2}",
                                string.Join(", ", sharedNodes), string.Join(", ", sharedApplications), ((ClusterManager.Item)other).GetName());
                        }
                    }
                }

                // The UpdateVHost action is dispatched last, after every check has passed.
                agents.Dispatch<ActionKind>(ActionKind.UpdateVHost /* UpdateVHost */, manager, vhost, additions);

                // acceptedMembers is set only when some name was ignored and is null otherwise.
                // newMemberList joins the new names with commas, such as "N3,N4".
                acceptedMembers = hasIgnored ? accepted.ToArray() : null;
                newMemberList = String.Join(",", newMembers);
            }
        }

        /// <summary>
        /// Argument 0 names the vhost and argument 1 holds the member list. This method only checks
        /// the removal and tells the engines; it makes no direct change to the vhost itself.
        /// </summary>
        void RemoveFailoverTargets(ClusterCommand command, ClusterManager manager)
        {
            if (command.Request.GetArguments().Count < 2)
            {
                throw new CommandException("Invalid parameters");
            }

            if (manager.TryGetVhost(command.Request.GetArguments()[0] /* vhost */, out var vhost) /* exists */ == false)
            {
                throw new CommandException("Unknown vhost {0}", command.Request.GetArguments()[0]);
            }

            // A working copy of the node names. Remove returns true only the first time a name is
            // removed. Example: nodes {A,B} with list "A,A,C" gives removed [A] and remaining {B},
            // and C is ignored.
            var remaining = new HashSet<string>(
                vhost.GetNodes().Keys /* current nodelist */ );

            var removed = new List<ClusterManager.HostEntry>();

            foreach (var entry in ClusterManager.HostEntry.ParseList(command.Request.GetArguments()[1] /* members */))
            {
                if (remaining.Remove(entry.GetName()) /* was there and not already removed */)
                {
                    removed.Add(entry);
                }
            }

            // Refuses when no node would remain, which includes a vhost that had no nodes to begin
            // with.
            if (remaining.Count == 0 /* preserve usability */)
            {
                throw new CommandException("Refusing to remove all failover targets from vhost");
            }

            // Engines are notified only when at least one node was actually removed: first this
            // vhost's engines, then those of each parent's applications.
            if (removed.Count > 0 /* nonempty change */)
            {
                foreach (var resource in vhost.GetResources().Values /* apps of selected vhost */)
                {
                    var engine = agents.ResolveByKey(resource.GetKey());
                    if (engine != null /* managed */ )
                    {
                        engine.OnMembersChanged(manager, vhost, resource, vhost, removed);
                    }
                }

                if (vhost.GetParents() != null)
                {
                    foreach (var parent in vhost.GetParents() /* parents */ )
                    {
                        foreach (var parentResource in parent.GetResources().Values)
                        {
                            var parentEngine = agents.ResolveByKey(parentResource.GetKey());
                            if (parentEngine != null)
                            {
                                parentEngine.OnMembersChanged(manager, parent, parentResource, vhost, removed);
                            }
                        }
                    }
                }
            }
        }

        void CheckApplicationConflicts(ClusterManager manager, ClusterManager.VirtualHost vhost, UnitState key, string name, string excluded = null)
        {
            // The same key and name already present in this vhost fails at once.
            if (vhost.TryGetResource(key, name, out var resource /* relation */ ))
            {
                throw new CommandException("{0} is already managed in vhost {1}", name, ((ClusterManager.Item)vhost).GetName());
            }

            foreach (var other in manager.GetVirtualHosts() /* all vhosts */ )
            {
                // Skips this vhost by exact name, and skips the excluded vhost by name with case
                // ignored.
                if (!(((ClusterManager.Item)other).GetName() != ((ClusterManager.Item)vhost).GetName() && (excluded == null ||
                        !((ClusterManager.Item)other).GetName().Equals(excluded, StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }

                if (other.TryGetResource(key, name, out resource) == false)
                {
                    continue;
                }

                // Every member name of this vhost, including subgroup reference names, is checked
                // against the nodes of the conflicting vhost.
                foreach (var member in vhost.GetMembers())
                {
                    if (other.GetNodes().ContainsKey(member.GetName()))
                    {
                        throw new CommandException(
                            "Refusing to add application {0} to vhost {1} because member {2} is also a member of vhost {3} which contains a conflicting instance of that application",
                            name, ((ClusterManager.Item)vhost).GetName(), member.GetName(), ((ClusterManager.Item)other).GetName());
                    }
                }
            }
        }

        void AddApplicationToVhost(ClusterManager manager, ClusterManager.VirtualHost vhost, UnitState key, string name)
        {
            // The placement must exist and be Active. Frozen gets its own message, and anything
            // else, including no placement at all, is reported as inactive.
            if (vhost.GetPlacement() == null || vhost.GetPlacement().GetState() != EventKind.Active)
            {
                if (vhost.GetPlacement() != null && vhost.GetPlacement().GetState() == EventKind.Frozen)
                {
                    throw new CommandException("Refusing to add application to frozen vhost {0}",
                        ((ClusterManager.Item)vhost).GetName());
                }
                throw new CommandException("Refusing to add application to inactive vhost {0}",
                    ((ClusterManager.Item)vhost).GetName());
            }

            CheckApplicationConflicts(manager, vhost, key, name, (string)null);

            var engine = agents.ResolveByKey(key);
            // Engine validation runs only for keys that resolve to an engine. The generic
            // ValidateApplication dispatch runs for every key.
            if (engine != null) engine.ValidateSupergroup(manager, name, vhost);

            agents.Dispatch<ActionKind>(ActionKind.ValidateApplication /* ValidateApplication */, manager, vhost, key, name);
        }

        void NotifyVhostApplications(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource)
        {
            // The vhost and resource appear twice for their own engine. For each parent, the call
            // gets the parent and its resource plus the moved vhost and resource.
            var engine = agents.ResolveByKey(resource.GetKey());
            if (engine != null)
            {
                engine.OnApplicationMoved(manager, vhost, resource, vhost, resource);
            }

            if (vhost.GetParents() != null)
            {
                foreach (var parent in vhost.GetParents() /* parents */)
                {
                    foreach (var parentResource in parent.GetResources().Values)
                    {
                        engine = agents.ResolveByKey(parentResource.GetKey());
                        if (engine != null)
                        {
                            engine.OnApplicationMoved(manager, parent, parentResource, vhost, resource);
                        }
                    }
                }
            }
        }

        void EnforceApplicationPolicy(ClusterManager manager, ClusterManager.VirtualHost vhost)
        {
            // A reevaluation is requested at most once, as soon as any parent that is not disabled
            // looks startable.
            bool startable = false;

            foreach (var parent in vhost.GetParents())
            {
                if (((ClusterManager.Item)parent).GetState() == EventKind.Disabled)
                {
                    continue;
                }

                // First test: the parent has no placement, or it is frozen on this very subgroup.
                // Besides that, the subgroup must be its member, no failure record may list that
                // entry among failed nodes, and EvaluateNodeStart must return anything other than
                // Pending.
                ClusterManager.HostEntry entry;
                FailureRecord failure;

                /* parent is down or frozen on this subgroup, and the subgroup could host it */
                if ((parent.GetPlacement() == null ||
                        parent.GetPlacement().GetKind() == ClusterManager.ObjectKind.Subgroup &&
                        parent.GetPlacement().GetTargetName() == ((ClusterManager.Item)vhost).GetName() &&
                        parent.GetPlacement().GetState() == EventKind.Frozen) &&
                    ((ClusterManager.Item)parent).GetState() != EventKind.Disabled &&
                    parent.TryGetSubgroup(((ClusterManager.Item)vhost).GetName(), out entry) &&
                    (!failures.TryGetValue(((ClusterManager.Item)parent).GetName(), out failure) || !failure.FailedNodes.Contains(entry.GetName())) &&
                    EvaluateNodeStart(parent, entry, manager).Inner != SourceKind.Pending)
                {
                    startable = true;
                    break;
                }

                // Second test: a parent with no placement counts as startable when it has no
                // failure record or its record does not mark a start failure.
                if (parent.GetPlacement() == null &&
                    (!failures.TryGetValue(((ClusterManager.Item)parent).GetName(), out failure) || !failure.StartFailed))
                {
                    startable = true;
                    break;
                }
            }

            if (startable) RequestReevaluation();
        }
        #endregion

        #region Command construction
        bool TryReadVhostAndNode(CommandJob job, out string vhostName, out string vipActive)
        {
            vhostName = null;
            vipActive = null;

            // Needs a vhost argument and a node argument. When either is missing or empty it
            // returns false and leaves both outs null.
            if (job.GetMessage().GetArguments().Count < 2) return false;

            string vhost = job.GetMessage().GetArguments()[0];
            string node = job.GetMessage().GetArguments()[1];
            if (String.IsNullOrEmpty(vhost) || String.IsNullOrEmpty(node)) return false;

            // Both names are upper-cased, and vhostName comes back in that form.
            vhost = vhost.ToUpper();
            node = node.ToUpper();

            string value = null;
            // Takes the first reply keyed by the node, ignoring case, that has status zero and at
            // least two arguments. Its second argument is the value, and failed or short replies
            // are skipped.
            foreach (var reply in job.Replies)
            {
                if (!reply.Key.Equals(node, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                CommandMessage message = reply.Value;
                if (!(message != null && message.GetStatus() == 0) || message.GetArguments().Count < 2)
                {
                    continue;
                }

                value = message.GetArguments()[1];
                break;
            }

            // An empty or missing value returns false with both outs still null.
            if (String.IsNullOrEmpty(value)) return false;

            vhostName = vhost;
            vipActive = value;
            return true;
        }

        Job CreateCommand(CommandMessage message, bool sent = false, IEnumerable<string> arguments = null)
        {
            var job = new Job(message);
            // Every job gets SelectChildren, so ProcessBatch calls it for each running job.
            job.ChildSelector = new Job.ChildSelectorFunc(SelectChildren);
            job.IsSent = sent;
            if (arguments != null) job.Arguments = arguments.ToArray();
            return job;
        }

        Job CreateCommandFromRequest(CommandGroup group)
        {
            // Cloning leaves the connection's request untouched. A non-empty id is replaced by one
            // derived from it, while an empty id stays empty and skips the endpoint lookup in
            // DispatchCommand.
            CommandMessage message = group.Connection.Request.Clone();
            if (!message.GetId().Equals(Guid.Empty)) message.SetId(GuidFormatter.Derive(message.GetId()));
            return CreateCommand(message, false, null);
        }

        Job CreateInternalCommand(CommandMessage message, IEnumerable<string> arguments = null)
        {
            // Marked sent so DispatchCommand never sends a subcommand for it. Marked handled so
            // FindFailure ignores its error, and it can neither run nor retry.
            Job job = CreateCommand(message, true, null);
            job.CanRun = false;
            job.CanRetry = false;
            job.IsHandled = true;
            if (arguments != null) job.Arguments = arguments.ToArray();
            return job;
        }

        Job CreateAsyncCommand(Func<Job, Task> action)
        {
            // Wraps a delegate without a message or a child selector.
            return new Job(action);
        }

        static CommandMessage BuildUpdateMessage(IEnumerable<string> updates)
        {
            // The fragments are joined with no separator inside an rss root. Callers must pass
            // fragments that are already escaped XML.
            var message = new CommandMessage();
            message.SetName("update-dxvhost");
            message.GetArguments().Add("<?xml version=\"1.0\"  ?><rss version=\"2.0\">" + String.Join("", updates) + "</rss>");
            return message;
        }

        static CommandMessage BuildUpdateMessageFromArray(params string[] updates)
        {
            return BuildUpdateMessage(updates);
        }

        void SubmitUpdate(DependentCommandIssuer issuer, IEnumerable<string> updates)
        {
            // Update jobs are created marked sent and handled, then added to the issuer with a
            // null second argument.
            Job job = CreateCommand(BuildUpdateMessage(updates), true, null);
            job.IsHandled = true;
            issuer.AddCommand(job, null);
        }

        void SetVipActiveAttribute(Job job)
        {
            // Only start-node jobs may come here.
            Trace.Assert(job.Message.GetName() == "start-node");

            // Runs only when the job has no error and the endpoint's replies yield a value.
            if (!job.HasError() && TryReadVhostAndNode(job.Endpoint, out string vhostName, out string vipActive))
            {
                var updates = new List<string>();
                // The name is quoted as an XPath literal and then XML-escaped. Example: VH1 gives
                // select value vhosts/vhost[@name = &quot;VH1&quot;], which an XML parser reads
                // back as "VH1".
                updates.Add("<set-attribute select=\"vhosts/vhost[@name = " + System.Security.SecurityElement.Escape(ToXPathLiteral(vhostName)) +
                    "]\" name=\"vip_active\" value=\"" + System.Security.SecurityElement.Escape(vipActive) + "\" />");
                SubmitUpdate(job.Owner, updates);
            }
        }

        private static string ToXPathLiteral(string value)
        {
            // Double quotes are used when possible, otherwise single quotes. Only when both kinds
            // appear is concat built. Example: a"b'c gives concat("a", '"', "b'c").
            if (!value.Contains("\"")) return "\"" + value + "\"";
            if (!value.Contains("'")) return "'" + value + "'";
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        static IEnumerable<Job> RunCommandHookChain(Job job, IEnumerable<Job> children, CommandHook hook)
        {
            CommandMessage compensation = null;
            bool flush = false;

            // The hook may set a compensation message and the flush flag.
            hook(job, ref compensation, ref flush);

            // flush finishes the owner's scope, but only for a job that is not handled and has a
            // scope.
            if (flush && !job.IsHandled && job.Owner.Scope != null) job.Owner.Scope.IsFinished = true;

            // With no compensation, the children pass through unchanged.
            if (compensation == null) return children;

            // The compensating command is an internal command that carries this job's arguments
            // and is added to the owner with the original children. The returned array makes it
            // this job's only output.
            Job compensating = job.Owner.Context.Processor.CreateInternalCommand(compensation, job.Arguments);
            job.Owner.AddCommand(compensating, children);
            return new Job[] { compensating };
        }

        void BuildCompensatingCommand(Job job, ref CommandMessage compensation, ref bool flush)
        {
            // add-vhost maps to remove-vhost, start-node maps to stop-node with a fixed second
            // argument plus flush, start-diskgroup gives flush alone, and disable-node maps to
            // enable-node. Any other name produces nothing.
            switch (job.Message.GetName())
            {
            case "add-vhost":
                if (job.Message.GetArguments().Count > 0)
                {
                    compensation = new CommandMessage();
                    compensation.SetName("remove-vhost");
                    compensation.GetArguments().Add(job.Message.GetArguments()[0]);
                }
                break;
            case "start-node":
                if (job.Message.GetArguments().Count > 0)
                {
                    compensation = new CommandMessage();
                    compensation.SetName("stop-node");
                    compensation.GetArguments().Add(job.Message.GetArguments()[0]);
                    compensation.GetArguments().Add("xxx");
                }
                flush = true;
                break;
            case "start-diskgroup":
                flush = true;
                break;
            case "disable-node":
                compensation = new CommandMessage();
                compensation.SetName("enable-node");
                compensation.GetArguments().Add(job.Message.GetArguments()[0]);
                break;
            }
        }

        GraphNode[] OrderNodesByDependency(ClusterManager.VirtualHost vhost)
        {
            var nodes = new Dictionary<string, GraphNode>();

            foreach (var resource in vhost.GetResources().Values)
            {
                var node = new GraphNode();
                node.Resource = resource;
                // Edges[0] points at the nodes this one depends on, and Edges[1] holds the reverse
                // links. Both are updated together.
                node.Edges = new List<GraphNode>[] { new List<GraphNode>(), new List<GraphNode>() };
                nodes.Add(resource.GetName(), node);
            }

            /* link each resource to the resources it depends on */
            foreach (var node in nodes.Values)
            {
                var seen = new HashSet<string>();

                foreach (string dependencyName in node.Resource.GetDependencies())
                {
                    // Repeated names, unknown names and self-references are skipped, so no edge is
                    // duplicated.
                    if (seen.Contains(dependencyName) || !nodes.TryGetValue(dependencyName, out var dependency) || dependency == node)
                    {
                        continue;
                    }

                    seen.Add(dependencyName);
                    node.Edges[0].Add(dependency);
                    dependency.Edges[1].Add(node);
                }
            }

            /* depth-first walk that drops every edge closing a cycle */
            var unvisited = new HashSet<GraphNode>(nodes.Values);

            // Iterative depth-first walk. path holds the ancestors of current, and suspended holds
            // each ancestor's remaining candidates.
            while (unvisited.Any())
            {
                GraphNode current = unvisited.First();
                var path = new Stack<GraphNode>();
                var suspended = new Stack<Stack<GraphNode>>();
                var next = new Stack<GraphNode>(current.Edges[0]);

                while (true)
                {
                    // When a node has no candidates left, it is finished and the walk steps back
                    // to its parent.
                    if (!next.Any())
                    {
                        unvisited.Remove(current);
                        if (!suspended.Any()) break;

                        next = suspended.Pop();
                        current = path.Pop();
                        continue;
                    }

                    GraphNode candidate = next.Pop();
                    // Finished nodes are skipped, so edges into parts already fully explored are
                    // never checked again.
                    if (!unvisited.Contains(candidate)) continue;

                    // A candidate already on the path closes a cycle, so that edge is removed in
                    // both directions. Example: A→B→A started at A removes B→A and keeps A→B.
                    if (path.Contains(candidate))
                    {
                        current.Edges[0].Remove(candidate);
                        candidate.Edges[1].Remove(current);
                    }
                    else
                    {
                        path.Push(current);
                        suspended.Push(next);
                        current = candidate;
                        next = new Stack<GraphNode>(candidate.Edges[0]);
                    }
                }
            }

            // Returns every node in dictionary order, with an acyclic Edges graph rather than a
            // sorted sequence. Which edge of a cycle is dropped depends on the start node that
            // HashSet.First picks.
            return nodes.Values.ToArray();
        }
        #endregion

        #region Cluster management
        /// <summary>
        /// The network is checked first. The reason is empty when the cluster is available. Both
        /// callers hold syncLock while calling.
        /// </summary>
        bool IsClusterAvailable(out string reason)
        {
            if (networkDown)
            {
                reason = "network unavailable";
                return false;
            }

            // A false hasDeferredSync reports the exclusion-by-witness reason.
            if (hasDeferredSync == false)
            {
                reason = "excluded by witness";
                return false;
            }

            reason = "";
            return true;
        }

        void EnsureAvailable()
        {
            // Reads both flags under syncLock before throwing with the reason.
            lock (syncLock)
            {
                if (!IsClusterAvailable(out string reason))
                {
                    throw new CommandException("Unable to execute command: {0}", reason);
                }
            }
        }

        /// <summary>
        /// Returns a SourceKind with a label saying whether the vhost may start on the target. The
        /// whole evaluation runs under syncLock, which is let go on every return.
        /// </summary>
        ItemWrapper EvaluateNodeStart(ClusterManager.VirtualHost vhost, ClusterManager.HostEntry target, ClusterManager manager)
        {
            string reason;
            PluginManifest node = null;
            ClusterManager.VirtualHost subgroup = null;
            lock (syncLock)
            {
                // A node target must be present in nodesByName, and a subgroup target must exist.
                // Any other kind falls through with both left null.
                switch (target.GetKind())
                {
                case ClusterManager.ObjectKind.Node:
                    if (nodesByName.TryGetValue(target.GetTarget(), out node) == false)
                    {
                        return new ItemWrapper(SourceKind.Denied, "node is unavailable");
                    }
                    break;
                case ClusterManager.ObjectKind.Subgroup:
                    if (manager.TryGetVhost(target.GetTarget(), out subgroup) == false)
                    {
                        return new ItemWrapper(SourceKind.Denied, "subgroup does not exist");
                    }
                    break;
                }

                // Availability is checked after the target is resolved, so a missing target's
                // reason takes precedence.
                if (!IsClusterAvailable(out reason)) return new ItemWrapper(SourceKind.Denied, reason);
                // A strict node, or one that lists this vhost among its required items, is denied.
                if (node != null && (
                        node.IsStrict ||
                        vhost != null && node.RequiredItems.Contains(((ClusterManager.Item)vhost).GetName())))
                {
                    return new ItemWrapper(SourceKind.Denied, "hosting conditions not met");
                }

                // Subgroup checks, in order: a recorded start failure, a placement that is null or
                // has no nodes, and a disabled subgroup. After these, a subgroup that is neither
                // Active nor Frozen yields Pending rather than Denied.
                if (subgroup != null /* subgroup and not a cluster node */ )
                {
                    if (failures.TryGetValue(((ClusterManager.Item)subgroup).GetName(), out var failure) && failure.StartFailed)
                    {
                        return new ItemWrapper(SourceKind.Denied, "subgroup could not be started");
                    }

                    var placement = EvaluateVHost(subgroup, manager, null);
                    if (((placement != null && placement.Nodes.Count == 0) || placement == null))
                    {
                        return new ItemWrapper(SourceKind.Denied, "subgroup could not be started");
                    }

                    if (((ClusterManager.Item)subgroup).GetState() == EventKind.Disabled)
                    {
                        return new ItemWrapper(SourceKind.Denied, "subgroup is disabled");
                    }

                    if (subgroup.GetPlacement() == null ||
                        subgroup.GetPlacement().GetState() != EventKind.Active && !subgroup.GetPlacement().GetState()
                            .Equals(EventKind.Frozen))
                    {
                        return new ItemWrapper(SourceKind.Pending, "subgroup is not active");
                    }
                }

                // Asserts that the vhost and the target both come from this manager.
                Trace.Assert(manager.TryGetVhost(((ClusterManager.Item)vhost).GetName(), out var resolvedHost) == true && resolvedHost == vhost);
                Trace.Assert(vhost.TryGetMember(target.GetName() /* resolve */ , out var resolvedTarget) == true && resolvedTarget == target);

                var lossWarnings = new List<string>();

                // The first engine of the vhost's applications that returns a non-null result
                // other than Allowed wins, and that result is returned as-is. Applications without
                // an engine are skipped.
                foreach (var resource in vhost.GetResources().Values /* for each app */)
                {
                    var engine = agents.ResolveByKey(resource.GetKey());
                    if (engine != null)
                    {
                        var permission = engine.GetPermission(manager, vhost, resource, target);
                        if (permission == null || permission.Inner == SourceKind.Allowed)
                        {
                            continue;
                        }

                        if (permission.Inner == SourceKind.Warning)
                        {
                            lossWarnings.Add(permission.Label);
                        }

                        return permission;
                    }
                }

                // Next come the CheckStart action results, which follow the same first-non-Allowed
                // rule.
                foreach (var permission in agents.DispatchAndCollect<ItemWrapper, ActionKind>(ActionKind.CheckStart, manager, vhost, target))
                {
                    if (permission == null || permission.Inner == SourceKind.Allowed)
                    {
                        continue;
                    }

                    if (permission.Inner == SourceKind.Warning)
                    {
                        lossWarnings.Add(permission.Label);
                    }

                    return permission;
                }

                if (lossWarnings.Count > 0)
                {
                    return new ItemWrapper(SourceKind.Warning,
                        String.Format("starting vhost {0} on {1} will cause data loss for {2}",
                            ((ClusterManager.Item)vhost).GetName(), target.GetName(), String.Join(", ", lossWarnings)));
                }
            }

            // Allowed with an empty label.
            return new ItemWrapper(/* allow start command */ SourceKind.Allowed, "");
        }
        #endregion
    }
}
