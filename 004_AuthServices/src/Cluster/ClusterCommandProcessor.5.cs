using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AuthServices;
using ClusterManagement;
using Policy;

// The program's version, which the coordinator's version gates (MinimumVersion, the 15.0 of the
// legacy nodes, Docker's 17.0) compare each member's with.
[assembly: System.Reflection.AssemblyVersion("17.0.0.0")]

namespace Cluster
{
    /// <summary>
    /// The coordinator's job machinery: node requests for jobs, their completion, unwinding, the
    /// request queue and the locks, and the log.
    /// </summary>
    public sealed partial class ClusterCommandProcessor
    {
        internal void Unwind(DependentCommandIssuer issuer)
        {
            // A closing coordinator unwinds nothing: over its closed connection each undo would fail at once and unwind again.
            if (!isClosing) ProcessBatch(issuer);
        }

        /// <summary>
        /// The oldest node version each feature needs: access lists, the cluster's own commands,
        /// client administration, witness configuration and credential backups.
        /// </summary>
        public static readonly Version MinimumAclVersion = new Version(15, 0);
        public static readonly Version MinimumVersion = new Version(14, 0);
        public static readonly Version chq = new Version(15, 0);
        public static readonly Version chr = new Version(15, 0);
        public static readonly Version cht = new Version(15, 0);

        /// <summary>
        /// The configuration (DxVhost.xml) as the host reads it now.
        /// </summary>
        internal ClusterManager GetClusterManager() => clusterSettings.F();

        private ClusterManager s() => GetClusterManager();

        private ClusterManager GetCurrentConfig() => GetClusterManager();

        /// <summary>
        /// Whether the request may do this to a configuration path: under access lists, as the
        /// lists say for its user; else as the rights of its session at the monitor say.
        /// </summary>
        private void CheckAccess(string path, ClusterCommand command, CommandContext context, AccessFlags flags, ClusterManager manager)
        {
            if (HasAclSupport())
            {
                if (!(manager ?? GetClusterManager()).a(path, context, flags)) throw new UnauthorizedAccessException();
            }
            else if (command != null && TryGetConnectionFlags(command, out AccessFlags granted) && (granted & flags) != flags) throw new UnauthorizedAccessException();
        }

        private void CheckAccess(string path, CommandGroup group, AccessFlags flags, ClusterManager manager)
        {
            CheckAccess(path, group.Connection, group.Context.User, flags, manager);
        }

        /// <summary>
        /// The same for a configuration object (with parent: its parent's rights).
        /// </summary>
        private void CheckPrivilege(AuthenticatorEntry item, CommandGroup group, AccessFlags flags, ClusterManager manager, bool parent)
        {
            if (HasAclSupport())
            {
                manager = manager ?? GetClusterManager();
                if (!(parent ? manager.HasParentPermissions(item, group.Context.User, flags) : manager.A(item, group.Context.User, flags))) throw new UnauthorizedAccessException();
            }
            else if (TryGetConnectionFlags(group.Connection, out AccessFlags granted) && (granted & flags) != flags) throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// Removing nodes is for administrators.
        /// </summary>
        private void ValidateRequest(CommandGroup group)
        {
            CheckAccess("", group, AccessFlags.Admin, null);
        }

        /// <summary>
        /// Applies the requests still running to a configuration read now, so it shows what they
        /// are about to make of it.
        /// </summary>
        private void ForwardToQueuedCommands(ClusterManager manager, CommandGroup owner)
        {
            for (CommandGroup group = commandQueueHead; group != null; group = group.Next)
            {
                if (group == owner) continue;
                CommandMessage message = group.Connection.Message;
                ClusterManager.ExecuteCommand(message.GetName(), message.GetArguments().ToArray(), manager);
            }
        }

        /// <summary>
        /// Runs a component's or the coordinator's command as a job chain: the vhost it names is
        /// locked and must exist, the request needs the rights its plan names and nodes of the
        /// version it names; then OnStarted, then OnFinished adds the jobs (by default the request
        /// itself, sent to every node). The request gets its reply once the chain has ended.
        /// </summary>
        private void ExecuteAction(CommandGroup group, PluginInfo info, bool force)
        {
            if (!string.IsNullOrEmpty(info.Name) && !TryAcquireLocks(LockKeys.ForVhost(info.Name, true))) return;
            group.Name = string.IsNullOrEmpty(info.Name) ? null : info.Name;
            StartRequest(group);
            ClusterManager manager = GetClusterManager();
            lock (syncLock) ForwardToQueuedCommands(manager, group);
            ClusterManager.VirtualHost vhost = null;
            ClusterManager.Resource resource = null;
            if (!string.IsNullOrEmpty(info.Name))
            {
                if (!manager.TryGetVirtualHost(info.Name, out vhost)) throw new CommandException("Unknown vhost {0}", info.Name);
                // An application the vhost does not hold is refused, unless the request adds it.
                if (!string.IsNullOrEmpty(info.Title) && !vhost.TryGetResource(info.Source, info.Title, out resource) && !info.IsTrusted) throw new CommandException("Unknown {0} {1} in vhost {2}", ClusterManager.GetTypeName(info.Source), info.Title, vhost.GetName());
                if (info.InputFormat != 0) CheckPrivilege(vhost, group, info.InputFormat, manager, false);
                if (resource != null && info.OutputFormat != 0) CheckPrivilege(resource, group, info.OutputFormat, manager, false);
            }
            if (info.Formats != null)
            {
                foreach (Tuple<string, AccessFlags> format in info.Formats) CheckAccess(format.Item1, group, format.Item2, manager);
            }
            CheckVersionCompatibility(GetReachableNodes(group.Context), info.AssemblyVersion);
            if (info.OnStarted != null) info.OnStarted(group, info, manager);
            DependentCommandIssuer issuer = new DependentCommandIssuer(group, true);
            if (info.OnFinished != null) info.OnFinished(group, manager, vhost, resource, issuer);
            else issuer.AddCommand(CreateCommandFromRequest(group), null);
            InvokeRequestHandler(group);
            issuer.Start();
            issuer.Wait(-1);
            ThrowIfBatchFailed(issuer, null);
            if (group.Connection.IsPending()) group.Connection.SendResponse(0, "Command completed");
        }

        /// <summary>
        /// update-vhost with a member list: the jobs that add the new members; a list of the
        /// members there are is their new order (the priority list), on every node.
        /// </summary>
        private void ApplyVhostMembers(CommandGroup group, PluginInfo info, ClusterManager manager)
        {
            manager.TryGetVirtualHost(info.Name, out ClusterManager.VirtualHost vhost);
            string members = group.Connection.Message.GetArguments()[1];
            if (!members.Split(',').All(name => vhost.TryGetMember(name.ToUpper(), out ClusterManager.HostEntry entry)))
            {
                info.OnFinished = RunVhostUpdate;
                return;
            }
            ResolvePriorityList(vhost, members, out bool changed);
            if (!changed) throw new CommandException(0, "Virtual host configuration unchanged");
        }

        /// <summary>
        /// freeze-node and unfreeze-node: the request needs the right to manage every vhost the
        /// node is a member of.
        /// </summary>
        private void ApplyVhostScope(CommandGroup group, PluginInfo info, ClusterManager manager)
        {
            string node = group.Connection.Message.GetArguments()[0].ToUpper();
            foreach (ClusterManager.VirtualHost vhost in manager.GetVirtualHosts())
            {
                if (vhost.TryGetMember(node, out ClusterManager.HostEntry entry)) CheckPrivilege(vhost, group, AccessFlags.Manage, manager, false);
            }
        }

        /// <summary>
        /// freeze and unfreeze: the request itself, on every node.
        /// </summary>
        private void RunFreezeCommand(CommandGroup group, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, DependentCommandIssuer issuer)
        {
            issuer.AddCommand(CreateCommandFromRequest(group), null);
        }

        /// <summary>
        /// A vhost moved off a member that is being removed: its placement is looked at again.
        /// </summary>
        private void FinishRelocation(DependentCommandIssuer issuer)
        {
            RequestReevaluation();
        }

        /// <summary>
        /// New members must not take a virtual address another vhost on them uses.
        /// </summary>
        private void ValidateVirtualIps(List<ClusterManager.VirtualIp> vips, List<ClusterManager.HostEntry> additions, ClusterManager manager, ClusterManager.VirtualHost vhost)
        {
            foreach (ClusterManager.VirtualIp vip in vips.Where(v => v.Permitted))
            {
                foreach (ClusterManager.VirtualHost other in manager.GetVirtualHosts())
                {
                    if (other == vhost || !other.GetVirtualIps().Any(v => v.Permitted && v.Address.Equals(vip.Address))) continue;
                    if (additions.Any(entry => other.GetNodes().ContainsKey(entry.GetName()))) throw new CommandException("Virtual IP {0} is in use by vhost {1}", vip.Address, other.GetName());
                }
            }
        }

        /// <summary>
        /// The jobs that ready the vhost's addresses on new members before they join it: none, as
        /// every node's configuration holds every vhost with its addresses, which update-vhost
        /// keeps.
        /// </summary>
        private IEnumerable<Job> CreateVirtualIpJobs(DependentCommandIssuer issuer, List<ClusterManager.VirtualIp> vips, List<ClusterManager.HostEntry> entries, ClusterManager manager, ClusterManager.VirtualHost vhost, IEnumerable<Job> dependencies)
        {
            return null;
        }

        internal Condition GetVhostLockKey(string name, bool exclusive, bool children) => LockKeys.ForVhost(name, exclusive);

        /// <summary>
        /// A vhost's lock with those of the vhosts tied to it: the ones running on it, and the
        /// subgroups it may run on.
        /// </summary>
        private void CollectLocks(ClusterManager config, List<Condition> locks, Condition key)
        {
            locks.Add(key);
            string name = key.GetName().Substring("vhost:".Length);
            if (!config.TryGetVirtualHost(name, out ClusterManager.VirtualHost vhost)) return;
            foreach (ClusterManager.VirtualHost child in vhost.GetChildren()) locks.Add(LockKeys.ForVhost(child.GetName(), false));
            foreach (ClusterManager.HostEntry entry in vhost.GetMembers())
            {
                if (entry.GetKind() == ClusterManager.ObjectKind.VirtualHost) locks.Add(LockKeys.ForVhost(entry.GetObjectName(), false));
            }
        }

        /// <summary>
        /// A job has ended: it counts as done, its completed handlers run, and its chain moves on.
        /// </summary>
        internal static void FinishOperation(Job job)
        {
            DependentCommandIssuer issuer = job.Owner;
            lock (issuer.Context.SyncRoot)
            {
                if (job.IsReady) return;
                job.IsReady = true;
            }
            try
            {
                job.RaiseCompleted();
            }
            catch (Exception error)
            {
                if (job.Error == null) job.Error = new CommandException("Caught exception while completing command: {0}", ErrorFormatter.Format(error));
            }
            lock (issuer.Context.SyncRoot) issuer.Advance();
        }

        /// <summary>
        /// Ends a job that will not run (its request could not be made or sent). The caller holds
        /// the context lock.
        /// </summary>
        private void ReleaseOperation(Job job)
        {
            job.IsReady = true;
            job.Owner.Advance();
        }

        /// <summary>
        /// A job's node request has ended: a failure becomes the job's error, and the job ends.
        /// </summary>
        private void CompleteCollection(CommandJob endpoint, CommandMessage reply)
        {
            Job job = endpoint.Owner;
            if (job == null) return;
            if (endpoint.HasFailed() && job.Error == null) job.Error = new CommandException(endpoint, null);
            FinishOperation(job);
        }

        /// <summary>
        /// The node request of a job: to the nodes the job names, else to those of its context,
        /// else to every reachable node.
        /// </summary>
        internal CommandJob CreateJobRequest(Job job)
        {
            if (job.Arguments != null) return CreateRequest(job.Message, job.Sequence, job.Arguments);
            return CreateRequest(job.Message, job.Sequence, job.Owner.Context);
        }

        private CommandJob CreateRequest(CommandMessage message, int sequence, IEnumerable<string> targets)
        {
            CommandMessage request = message.Clone();
            if (request.GetId() == Guid.Empty) request.SetId(Guid.NewGuid());
            return new CommandJob(new ClusterCommand(request), sequence, targets);
        }

        private CommandJob CreateRequest(CommandMessage message, int sequence, List<PluginManifest> targets, RequestContext context)
        {
            return CreateRequest(message, sequence, targets.Select(node => node.Name));
        }

        private CommandJob CreateRequest(CommandMessage message, int sequence, RequestContext context)
        {
            return CreateRequest(message, sequence, GetReachableNodes(context), context);
        }

        /// <summary>
        /// Tells the requester of a job as it is sent, when it asked to be told.
        /// </summary>
        private void SendSubcommand(ClusterCommand requester, CommandMessage message, string[] targets, int sequence)
        {
            if (requester == null || requester.IsCompleted()) return;
            CommandMessage notice = requester.Message.B(false);
            notice.GetArguments().Add(".CM");
            notice.GetArguments().Add(sequence.ToString());
            notice.GetArguments().Add(message.GetText());
            if (targets != null) notice.GetArguments().AddRange(targets);
            requester.a(notice);
        }

        /// <summary>
        /// A job's default ChildSelector, asked when its failed chain unwinds: the command that
        /// undoes it, the coordinator's own (add-vhost, start-node, disable-node) or a component's,
        /// goes between it and what follows.
        /// </summary>
        private IEnumerable<Job> SelectChildren(Job job, IEnumerable<Job> candidates)
        {
            IEnumerable<Job> outputs = RunCommandHookChain(job, candidates, BuildCompensatingCommand);
            if (outputs != candidates) return outputs;
            foreach (ComponentBase component in agents.Modules.OfType<ComponentBase>())
            {
                outputs = RunCommandHookChain(job, candidates, component.Compensate);
                if (outputs != candidates) break;
            }
            return outputs;
        }

        /// <summary>
        /// Takes more locks for the command running on this thread (see Dispatcher.TryAcquire).
        /// </summary>
        internal bool TryAcquireLocks(params Condition[] locks)
        {
            return (commandDispatcher == null || commandDispatcher.TryAcquire(locks)) && (memberDispatcher == null || memberDispatcher.TryAcquire(locks));
        }

        /// <summary>
        /// The request is under way: it joins the queue of running requests, which it leaves with
        /// its final reply. A coordinator that is not ready refuses it.
        /// </summary>
        private void StartRequest(CommandGroup group)
        {
            lock (syncLock)
            {
                if (!isReady) throw new CancelledException();
                if (group.Previous == null && commandQueueHead != group) EnqueueCommand(group, group.Name, group.Key);
            }
        }

        /// <summary>
        /// Puts a request at the end of the running queue, under its vhost and affinity key. The
        /// caller holds syncLock.
        /// </summary>
        private void EnqueueCommand(CommandGroup group, string vhostName, string key)
        {
            group.Name = vhostName;
            group.Key = key;
            group.Previous = commandQueueTail;
            group.Next = null;
            if (commandQueueTail != null) commandQueueTail.Next = group;
            else commandQueueHead = group;
            commandQueueTail = group;
            if (key != null)
            {
                if (!commandsByKey.TryGetValue(key, out HashSet<CommandGroup> groups)) commandsByKey.Add(key, groups = new HashSet<CommandGroup>());
                groups.Add(group);
            }
            if (!group.Connection.TryRegisterCallback((command, reply) => { if (command.IsCompleted()) DequeueCommand(group); })) DequeueCommand(group);
        }

        private void DequeueCommand(CommandGroup group)
        {
            lock (syncLock)
            {
                if (group.Previous == null && commandQueueHead != group) return;
                if (group.Previous != null) group.Previous.Next = group.Next;
                else commandQueueHead = group.Next;
                if (group.Next != null) group.Next.Previous = group.Previous;
                else commandQueueTail = group.Previous;
                group.Next = group.Previous = null;
                if (group.Key != null && commandsByKey.TryGetValue(group.Key, out HashSet<CommandGroup> groups))
                {
                    groups.Remove(group);
                    if (groups.Count == 0) commandsByKey.Remove(group.Key);
                }
            }
        }

        /// <summary>
        /// Waits for the requests' final replies; the number of them that failed.
        /// </summary>
        private int WaitForCommands(IEnumerable<CommandGroup> groups)
        {
            int failed = 0;
            foreach (CommandGroup group in groups)
            {
                group.Connection.Wait(-1);
                if (group.Connection.Response == null || group.Connection.Response.GetStatus() != 0) failed++;
            }
            return failed;
        }

        /// <summary>
        /// The nodes a request goes to: the members the monitor reports now.
        /// </summary>
        private List<PluginManifest> GetReachableNodes(RequestContext context)
        {
            lock (syncLock) return nodesByName.Values.ToList();
        }

        private List<PluginManifest> GetNodeManifests(RequestContext context) => GetReachableNodes(context);

        private void LogMessage(string format, params object[] args) => Log(10000, Severity.Information, null, false, format, args);

        private void LogDebug(int code, string format, params object[] args) => Log(code, Severity.Debug, null, false, format, args);

        private void LogEvent(int code, string source, string format, params object[] args) => Log(code, Severity.Information, source, true, format, args);

        private void LogException(Exception error) => Log(1001, Severity.Error, null, false, "Caught exception: {0}", new object[] { error.ToString() });

        private void A(Exception error) => LogException(error);

        private void A(string format, object[] args) => LogMessage(format, args);

        private void Log(int code, Severity severity, string source, bool notify, string format, object[] args)
        {
            IConfigWriter host = clusterSettings;
            if (host != null) host.Log(code, severity, source, notify, format, args);
        }
    }
}
