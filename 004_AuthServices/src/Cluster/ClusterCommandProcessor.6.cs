using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using AuthServices;
using Authenticators;
using ClusterManagement;
using Commands;
using Hashing;
using Policy;

namespace Cluster
{
    /// <summary>
    /// The coordinator's life with its monitor: joining group "app", the members, the group's
    /// coordinator, quorum, and the command loop that runs what the monitor hands this member.
    /// </summary>
    public sealed partial class ClusterCommandProcessor : ILogger
    {
        /// <summary>
        /// The commands the coordinator runs itself, registered as a component's.
        /// </summary>
        private sealed class CoordinatorCommands : ComponentBase
        {
            public CoordinatorCommands(ClusterCommandProcessor processor) : base(processor) { }

            [Command("refresh")]
            private void Refresh(CommandGroup group) => Coordinator.RunRefresh(group);

            [Command("add-vhost")]
            private void AddVhost(CommandGroup group) => Coordinator.AddVhost(group);

            [Command("remove-vhost")]
            [Command("update-vhost")]
            private void UpdateVhost(CommandGroup group) => Coordinator.StartVhostUpdate(group);

            [Command("freeze-vhost")]
            [Command("unfreeze-vhost")]
            [Command("freeze-node")]
            [Command("unfreeze-node")]
            private void Freeze(CommandGroup group) => Coordinator.DispatchVhostCommand(group);

            [Command("set-vhost-priority")]
            private void SetPriority(CommandGroup group) => Coordinator.StartVhostUpdate(group);

            [Command("start-node")]
            private void StartNode(CommandGroup group) => Coordinator.RunVhostCommand(group, 2, Coordinator.RunStartCommand);

            [Command("stop-node")]
            private void StopNode(CommandGroup group) => Coordinator.RunVhostCommand(group, 1, Coordinator.RunStopCommand);

            [Command("remove-node")]
            private void RemoveNode(CommandGroup group) => Coordinator.RunVhostCommand(group, 2, Coordinator.RunNodeAdd);

            [Command("vhost-start-node")]
            [Command("vhost-stop-node")]
            private void Relocate(CommandGroup group) => Coordinator.RunRelocation(group);

            [Command("prepare-node-removal")]
            private void PrepareRemoval(CommandGroup group) => Coordinator.PrepareNodeRemoval(group);

            [Command("get-license")]
            private void License(CommandGroup group) => Coordinator.ReportLicense(group);

            [Command("get-state")]
            private void State(CommandGroup group) => Coordinator.ReportState(group);
        }

        /// <summary>
        /// Joined the group: this node's own entry.
        /// </summary>
        private void c(ClusterConnection client)
        {
            LoadNodeInfo();
            lock (syncLock)
            {
                localNode.Name = nodeName;
                if (commandDispatcher == null) commandDispatcher = new Dispatcher(RunQueued, LogException);
                if (memberDispatcher == null) memberDispatcher = new Dispatcher(null, LogException);
                if (clusterMonitor == null)
                {
                    clusterMonitor = new ProcessDispatcher();
                    clusterMonitor.A();
                }
                localNode.IsLocked = true;
                nodesByName[nodeName] = localNode;
            }
            LogMessage("Joined group {0} of the cluster monitor as {1}", client.A(), nodeName);
            ExtensionLoader.Default = this;
            ApplyConfig(null);
            agents.Dispatch<ActionBinding>(ActionBinding.Register, new object[0]);
            // The components take the configuration's settings (ClusterChanged) from the start, not only at its first change.
            agents.Dispatch<ActionKind>(ActionKind.E, new object[] { GetClusterManager() });
            activeSession.A(statusCallback, pollIntervalMs);
        }

        /// <summary>
        /// The connection to the monitor closed: no members, no coordinator role, no quorum.
        /// </summary>
        private void D(ClusterConnection client)
        {
            bool joined;
            lock (syncLock)
            {
                joined = nodesByName.Count > 0;
                isReady = false;
                isLeader = false;
                nodesByName.Clear();
                syncedWith = null;
            }
            if (!joined) return;
            LogMessage("Left group {0} of the cluster monitor", client.A());
            // The cluster stopped for this node: the components forget what they held of it.
            agents.Dispatch<ActionKind>(ActionKind.B, Array.Empty<object>());
            ProcessDispatcher pump = activeSession;
            if (pump != null && !isClosing) pump.A(sessionCallback, 2000);
        }

        /// <summary>
        /// The group is being left: no new request is taken.
        /// </summary>
        private void b(ClusterConnection client)
        {
            lock (syncLock) isReady = false;
        }

        /// <summary>
        /// A member was lost: the node requests it had not answered end for it.
        /// </summary>
        private void A(ClusterConnection client, string node, bool present)
        {
            if (present) return;
            LogMessage("Member {0} left group {1}", node, client.A());
            agents.Dispatch<ActionKind>(ActionKind.C, new object[] { node });
        }

        /// <summary>
        /// The group's coordinator changed: this node takes requests while it is the coordinator.
        /// </summary>
        private void A(ClusterConnection client, string coordinator)
        {
            bool leader = string.Equals(coordinator, nodeName, StringComparison.OrdinalIgnoreCase);
            lock (syncLock)
            {
                if (leader == isLeader) return;
                isLeader = leader;
                knownNodes = null;
                isReady = leader && isGroupSynchronized && !isClosing;
            }
            if (leader) LogMessage("This node is the coordinator of group {0}", client.A());
            // The coordinator holds the witnesses; it looks at quorum and at the vhosts' placement.
            A("witnesses", (object)null);
            if (!leader || activeSession == null) return;
            // Quorum first: a placement without it would stop the vhosts (once it is had, V() asks for one).
            activeSession.A(state => { a(state); if (hasDeferredSync) RequestReevaluation(); }, null);
        }

        /// <summary>
        /// Sends the coordinator the sync commands the components collect for it.
        /// </summary>
        private void SyncWith(string coordinator)
        {
            List<ClusterCommand> commands = new List<ClusterCommand>();
            agents.Dispatch<ActionKind>(ActionKind.c, new object[] { coordinator, commands });
            foreach (ClusterCommand command in commands)
                command.TryRegisterCallback((c, reply) => { if (reply.IsFinal() && reply.GetStatus() != 0) LogMessage("Sync {0} with {1} failed: {2}", c.Message.GetName(), coordinator, string.Join(" ", reply.GetArguments())); });
            syncsSent = commands;
        }

        /// <summary>
        /// The coordinator this member last sent its sync commands, and those commands.
        /// </summary>
        private string syncedWith;
        private List<ClusterCommand> syncsSent = new List<ClusterCommand>();

        /// <summary>
        /// How long the coordinator's own requests to members wait for their replies.
        /// </summary>
        private const int ReplyWaitMs = 10000;

        /// <summary>
        /// The group's sync id changed.
        /// </summary>
        private void a(ClusterConnection client, string syncId)
        {
            LogDebug(3100, "Group {0} sync id {1}", client.A(), syncId);
        }

        /// <summary>
        /// The members changed: one manifest per member (other members run this program too, so
        /// they take this node's version and kind), and the largest membership seen.
        /// </summary>
        private void A(ClusterConnection.ClusterMembersChangedArgs args)
        {
            // The components follow the membership (the remote clients' sessions of members gone are forgotten).
            try { agents.Dispatch<ActionKind>(ActionKind.b, new object[] { args }); }
            catch (Exception ex) { LogException(ex); }
            bool leader = string.Equals(args.Coordinator, nodeName, StringComparison.OrdinalIgnoreCase);
            lock (syncLock)
            {
                connectionState = args;
                if (!args.Connected) return;
                // The coordinator takes its members' syncs until its group sync has brought them in
                // line; set here, before any of them can come.
                if (leader != localNode.IsDebug)
                {
                    localNode.IsDebug = leader;
                    foreach (PluginManifest member in nodesByName.Values) if (member != localNode) member.IsLocked = false;
                }
                foreach (string name in args.A)
                {
                    if (nodesByName.ContainsKey(name)) continue;
                    // This node's own entry is its manifest again (it may have left the list while it joined).
                    if (name == localNode.Name)
                    {
                        nodesByName.Add(name, localNode);
                        continue;
                    }
                    PluginManifest node = new PluginManifest(name);
                    node.CopyFrom(localNode);
                    nodesByName.Add(name, node);
                }
                foreach (string name in nodesByName.Keys.Where(name => !args.A.Contains(name)).ToArray()) nodesByName.Remove(name);
                if (args.A.Count > maxQuorum) A(minNodeCount, args.A.Count);
                isReady = isLeader && !isClosing;
            }
            // A member that joins a coordinator sends it its sync commands (the remote clients'
            // sessions held here) before it answers anything else.
            if (!leader && !string.IsNullOrEmpty(args.Coordinator) && args.Coordinator != syncedWith) SyncWith(syncedWith = args.Coordinator);
            // A member lost or back: its vhosts fail over, or back.
            if (isLeader) RequestReevaluation();
        }

        /// <summary>
        /// This node's configuration changed (a section of DxVhost.xml): it is read again.
        /// </summary>
        private void A(string section, object state)
        {
            if (isClosing) return;
            CommandMessage refresh = new CommandMessage(LogLevel.Verbose);
            refresh.SetName("refresh");
            refresh.GetArguments().Add("dxvhost");
            refresh.GetArguments().Add(section ?? "");
            ExecuteCommand(refresh, null, state);
        }

        /// <summary>
        /// The quorum the settings ask for, out of total members: quorum.size as a count of alive
        /// members ("2"), a share of them ("75%") or the members that may be down ("-1"); none
        /// when it is 0 or unset.
        /// </summary>
        private void AdjustQuorum(int current, int total)
        {
            lock (syncLock)
            {
                maxQuorum = total;
                string size = (quorumSize ?? "").Trim();
                int required = 0;
                if (size.EndsWith("%") && double.TryParse(size.TrimEnd('%'), out double share)) required = (int)Math.Ceiling(total * share / 100);
                else if (int.TryParse(size, out int count)) required = count < 0 ? total + count : count;
                if (Math.Max(0, required) != minNodeCount) LogMessage("Quorum: {0} members needed (quorum.size {1})", Math.Max(0, required), size);
                minNodeCount = Math.Max(0, required);
            }
        }

        private void A(int current, int total) => AdjustQuorum(current, total);

        /// <summary>
        /// Whether the cluster has quorum: enough members, and the witnesses' majority where
        /// witnesses are set.
        /// </summary>
        private bool Y()
        {
            lock (syncLock)
            {
                if (nodesByName.Count < minNodeCount) return false;
                if (storage == null) return true;
            }
            ConnectionPhase state = storage.GetState();
            return state == ConnectionPhase.Active || state == ConnectionPhase.Degraded;
        }

        /// <summary>
        /// After the group synchronized, on the coordinator: capabilities, and quorum regained (the
        /// members follow its set-capabilities and set-quorum).
        /// </summary>
        private void V()
        {
            if (!isLeader) return;
            try
            {
                UpdateCapabilities();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            bool regained = false;
            lock (syncLock)
            {
                if (!hasDeferredSync && Y())
                {
                    hasDeferredSync = true;
                    regained = true;
                }
                isReady = isLeader && !isClosing;
            }
            if (!regained) return;
            SetQuorum(true);
            RequestReevaluation();
        }

        /// <summary>
        /// Leaving maintenance mode: the vhosts' placement is looked at again.
        /// </summary>
        private void b(bool immediate)
        {
            RequestReevaluation();
        }

        /// <summary>
        /// Forgets what this node knew of another cluster (its members' failures and, with
        /// settings, the mirrored cluster settings); owner's alerts are withdrawn.
        /// </summary>
        private void ResetState(bool keepNodes, object owner, bool settings, bool keepAlerts)
        {
            failures.Clear();
            if (settings) localSettings.Clear();
            if (!keepAlerts) GetConfig().Clear(owner ?? syncLock);
        }

        /// <summary>
        /// The witnesses of the configuration (the witnesses element, else the witness.path
        /// setting), held by the group's coordinator; quorum is looked at again when their state
        /// changes.
        /// </summary>
        private void UpdateWitnesses(ClusterManager manager)
        {
            List<SharePath> shares = (manager.Entries ?? new List<ClusterManager.WitnessConfig>()).Select(witness => new SharePath(witness.Path, witness.Credentials)).ToList();
            if (shares.Count == 0 && manager.bom.TryGetValue("witness.path", out string paths) && !string.IsNullOrEmpty(paths))
            {
                manager.bom.TryGetValue("witness.user", out string user);
                manager.bom.TryGetValue("witness.password", out string password);
                C.CredentialRecord credential = string.IsNullOrEmpty(user) ? null : manager.GetCredential(user, password);
                shares = paths.Split(',').Select(path => new SharePath(path.Trim(), credential)).ToList();
            }
            WitnessSet witnesses;
            bool lost = false;
            lock (syncLock)
            {
                if (shares.Count == 0 || !isLeader)
                {
                    if (storage != null) storage.Dispose();
                    storage = null;
                    return;
                }
                // The witness file is named by the cluster's id (the monitor's, known before the
                // group syncs): another id needs another set.
                Guid id = connection.GetMembers().Id;
                if (storage != null && storage.GetId() != id)
                {
                    storage.Dispose();
                    storage = null;
                }
                if (storage == null)
                {
                    storage = new WitnessSet(OnWitnessChanged, OnWitnessLog);
                    storage.SetId(id);
                    // Quorum waits for the witnesses: one held until now is lost (and the members told).
                    lost = hasDeferredSync;
                    hasDeferredSync = false;
                }
                witnesses = storage;
            }
            if (lost) SetQuorum(false);
            if (manager.bom.TryGetValue("witness.interval", out string interval) && int.TryParse(interval, out int seconds)) witnesses.SetTimeout(seconds);
            witnesses.SetWitnesses(shares);
        }
    
        private void OnWitnessChanged(Witness sender, ConnectionPhase state, string message)
        {
            LogMessage("Witness: {0}", message);
            if (activeSession != null) activeSession.A(statusCallback, 0);
        }

        private void OnWitnessLog(int code, Severity severity, string format, object[] args) => Log(code, severity, null, false, format, args);

        /// <summary>
        /// Joins the group again after the connection to the monitor was lost (not while the coordinator closes).
        /// </summary>
        private void B(object state)
        {
            if (connection == null || isClosing || connection.C()) return;
            try
            {
                connection.F();
            }
            catch (Exception ex)
            {
                LogDebug(3101, "Joining group {0} again failed: {1}", connection.A(), ex.Message);
                if (activeSession != null) activeSession.A(sessionCallback, 2000);
            }
        }

        /// <summary>
        /// Every poll interval, and when a witness changes: a lost connection is joined again,
        /// and quorum is looked at.
        /// </summary>
        private void a(object state)
        {
            if (connection == null) return;
            if (!connection.C()) activeSession.A(sessionCallback, 0);
            else
            {
                bool lost = false;
                lock (syncLock)
                {
                    if (hasDeferredSync && !Y())
                    {
                        hasDeferredSync = false;
                        lost = true;
                    }
                }
                if (lost) SetQuorum(false);
                else V();
            }
            activeSession.A(statusCallback, pollIntervalMs);
        }

        /// <summary>
        /// On the coordinator: the placement of the vhosts is looked at (PlanPlacements), as the
        /// queued commands are about to leave the configuration; each vhost to move, start or
        /// stop gets its relocation command.
        /// </summary>
        private void A(object state)
        {
            lock (syncLock)
            {
                if (!isLeader || !isReady) return;
            }
            try
            {
                ClusterManager config = GetClusterManager();
                lock (syncLock) ForwardToQueuedCommands(config, null);
                RequestContext context = new RequestContext(this, null, this, nodeName) { Description = "placement", InitiatedBy = "system" };
                foreach (KeyValuePair<string, string> move in PlanPlacements(context, config).Moves)
                {
                    if (!config.TryGetVirtualHost(move.Key, out ClusterManager.VirtualHost vhost)) continue;
                    // A vhost with a request under way is placed again once it has ended (a new one would abort it).
                    lock (syncLock) if (commandsByKey.ContainsKey("VHOST:" + vhost.GetName())) continue;
                    ClusterManager.HostEntry target = null;
                    if (move.Value != null && !vhost.TryGetHostEntry(move.Value, out target)) continue;
                    CreateRelocationCommand(context, config, vhost, target, true);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is CancelledException)) LogException(ex);
            }
        }

        /// <summary>
        /// Where the vhosts go: each running vhost stays, or moves to the first node of its
        /// priority list that can take it when its own cannot (failover), or when it has
        /// autofailback and a node before its own can take it (failback); the ALLOC sizes of the
        /// nodes and applications go through the PlacementSolver. A frozen or disabled vhost is
        /// left where it is; a stopped one stays stopped, unless its start failed (a move whose
        /// target was lost): it goes to the first node that can take it and has not failed it.
        /// </summary>
        internal ClusterSnapshot PlanPlacements(RequestContext context, ClusterManager config)
        {
            ClusterSnapshot snapshot = BuildSnapshot(context, config);
            HashSet<string> failback;
            lock (syncLock) failback = new HashSet<string>(snapshot.Vhosts.Where(pair => pair.Value.CurrentNode == null ? failures.TryGetValue(pair.Key, out FailureRecord record) && record.StartFailed : pair.Value.Candidates.Count > 0 && pair.Value.Candidates[0] != pair.Value.CurrentNode
                && config.TryGetVirtualHost(pair.Key, out ClusterManager.VirtualHost vhost) && vhost.Name).Select(pair => pair.Key));
            ComputePlacements(snapshot, failback);
            return snapshot;
        }

        /// <summary>
        /// The vhost's placement is to be looked at again.
        /// </summary>
        private void RefreshVhost(string name)
        {
            if (!string.IsNullOrEmpty(name)) RequestReevaluation();
        }

        private void RequestReevaluation()
        {
            ProcessDispatcher pump = activeSession;
            if (pump != null) pump.A(nodeCallback, 0);
        }

        /// <summary>
        /// The member commands' queue: this node's own locks, apart from those the coordinator's
        /// requests hold while they wait for the members' replies.
        /// </summary>
        private Dispatcher memberDispatcher;

        internal void KeepLocks(IEnumerable<Condition> locks)
        {
            foreach (Dispatcher dispatcher in new[] { commandDispatcher, memberDispatcher })
                if (dispatcher != null) dispatcher.Keep(locks);
        }

        /// <summary>
        /// Relays a command to a member (its reply to reply, else to the command itself).
        /// </summary>
        internal void SendTo(ClusterCommand command, string target, ClusterCommand reply = null)
        {
            connection.A(command, target, false);
            if (reply != null) command.TryRegisterCallback((c, message) => reply.a(message));
        }

        internal void Broadcast(CommandMessage message) => TrySend(message);

        /// <summary>
        /// Sends a node request to its targets through the monitor.
        /// </summary>
        private void SendRequest(CommandJob job)
        {
            connection.Send(job);
        }

        /// <summary>
        /// State repair on the coordinator, once no request is under way (one may not have reached
        /// a member that came back meanwhile, and a member's sync waits behind it): the members'
        /// vhost documents are read; a node that joined the cluster, and a member whose document is
        /// older than the newest of the others (one that was down), is brought in line with it and
        /// reissues its tunnels; vhosts the newest shows active on a node that is no longer in the
        /// cluster are deactivated on every member.
        /// </summary>
        private void A(IEnumerable<ClusterConnection.VhostDescriptor> hosts, ClusterConnection source)
        {
            List<string> members;
            bool busy;
            lock (syncLock)
            {
                if (!isLeader) return;
                busy = commandQueueHead != null;
                members = nodesByName.Keys.ToList();
            }
            // The cluster's nodes as this coordinator knows them: DxCluster.xml's at its first repair (one that waits too), then each member it has read (taken once: a change of leader forgets them meanwhile).
            HashSet<string> known = knownNodes ?? (knownNodes = new HashSet<string>(clusterSettings.GetConfiguration(false, false).SelectNodes("cluster/nodes/node").Cast<XmlElement>().Select(node => node.GetAttribute("name")), StringComparer.OrdinalIgnoreCase));
            if (busy)
            {
                if (activeSession != null) activeSession.A(repairCallback, 1000);
                return;
            }
            if (hosts == null) hosts = members.Select(name => new ClusterConnection.VhostDescriptor { A = name }).ToList();
            Dictionary<string, XmlDocument> documents = new Dictionary<string, XmlDocument>();
            QueryVirtualHosts(hosts, documents);
            XmlDocument newest = null;
            long newestSequence = -1;
            Dictionary<string, long> sequences = new Dictionary<string, long>();
            lock (documents)
            {
                foreach (KeyValuePair<string, XmlDocument> document in documents)
                {
                    XmlNode sequence = document.Value.DocumentElement == null ? null : document.Value.DocumentElement.SelectSingleNode("seq");
                    long value = sequences[document.Key] = sequence != null && long.TryParse(sequence.InnerText, out long parsed) ? parsed : 0;
                    if (value > newestSequence && known.Contains(document.Key))
                    {
                        newest = document.Value;
                        newestSequence = value;
                    }
                }
            }
            lock (syncLock)
            {
                foreach (string name in sequences.Keys) if (nodesByName.TryGetValue(name, out PluginManifest member)) member.IsLocked = true;
            }
            // A member that did not answer (its monitor had not bound it yet: a node that joined, for several seconds) is asked again soon.
            if (sequences.Count < members.Count && activeSession != null && repairRetries++ < 30) activeSession.A(repairCallback, 1000);
            if (newest == null || isClosing) return;
            List<string> behind = sequences.Where(pair => pair.Value < newestSequence || !known.Contains(pair.Key)).Select(pair => pair.Key).ToList();
            known.UnionWith(sequences.Keys);
            if (behind.Count > 0)
            {
                // Its document becomes the newest, with the same sequence number once it is stored.
                CommandJob sync = CreateRequest(BuildUpdateMessageFromArray("<replace-contents select=\".\">" + newest.DocumentElement.InnerXml + "</replace-contents>", "<create path=\"seq\"><seq>" + (newestSequence - 1) + "</seq></create>"), 0, behind);
                if (sync.Start(null))
                {
                    SendRequest(sync);
                    sync.Wait(ReplyWaitMs);
                }
                LogMessage("Configuration of {0} brought in line with the newest", string.Join(",", behind));
                CommandMessage tunnels = new CommandMessage();
                tunnels.SetName("sync-static-tunnels");
                CommandJob reissue = CreateRequest(tunnels, 0, behind);
                if (reissue.Start(null)) SendRequest(reissue);
            }
            HashSet<string> alive = new HashSet<string>(members.Select(name => name.ToUpper()));
            // A vhost on a node of the cluster that is only lost is the placement's to fail over:
            // only one on a node no longer in the cluster is deactivated.
            foreach (XmlElement node in clusterSettings.GetConfiguration(false, false).SelectNodes("cluster/nodes/node")) alive.Add(node.GetAttribute("name").ToUpper());
            if (!DeactivateStaleVhosts(newest, alive)) return;
            XmlNode vhosts = newest.DocumentElement.SelectSingleNode("vhosts");
            CommandMessage update = BuildUpdateMessageFromArray("<replace-contents select=\"vhosts\">" + (vhosts == null ? "" : vhosts.InnerXml) + "</replace-contents>");
            CommandJob job = CreateRequest(update, 0, members);
            if (job.Start(null)) SendRequest(job);
        }

        private readonly RetryTimer repairCallback = new RetryTimer();
        private int repairRetries;
        private HashSet<string> knownNodes;

        private class SyncContext
        {
            public ClusterCommandProcessor Coordinator;
            public Dictionary<string, XmlDocument> Documents;
        }

        /// <summary>
        /// Keeps each member's vhost document as its get-vhosts reply brings it.
        /// </summary>
        private class SyncHandler
        {
            public SyncContext State;
            public object SyncRoot;

            public void LoadDocument(ClusterCommand command, CommandMessage reply, object tag)
            {
                if (reply == null || !reply.IsFinal() || reply.GetStatus() != 0 || reply.GetArguments().Count < 1) return;
                XmlDocument document = new XmlDocument();
                try
                {
                    document.LoadXml(reply.GetArguments()[0]);
                }
                catch (XmlException)
                {
                    return;
                }
                // The documents are locked themselves: a reply may still land while the caller reads them.
                lock (State.Documents) State.Documents[(string)tag] = document;
            }
        }

        /// <summary>
        /// The command loop: what the monitor hands this member, until the connection closes. A
        /// request for the group's coordinator (a client's) runs a coordinator command, a
        /// component's [Command] or a client command; a request from the coordinator to the
        /// members runs a member command, a local or client command, or the node worker that has
        /// the command. Each runs under its locks on the dispatcher; an unknown one is refused.
        /// </summary>
        private void RunCommandLoop(ClusterConnection source)
        {
            ClusterCommand command;
            while ((command = source.NextCommand(-1)) != null)
            {
                try
                {
                    Run(command, source);
                }
                catch (CommandException refused)
                {
                    if (command.IsPending()) command.SendError(refused.GetResponse());
                }
                catch (Exception ex)
                {
                    if (!(ex is CancelledException)) LogException(ex);
                    if (command.IsPending()) command.SendResponse(1, ErrorFormatter.Format(ex));
                }
            }
        }

        private void Run(ClusterCommand command, ClusterConnection source)
        {
            // A coordinator that is closing runs nothing more.
            if (isClosing) throw new CancelledException();
            CommandMessage message = command.Message;
            string name = message.GetName() ?? "";
            ClusterConnection.Delivery delivery = command as ClusterConnection.Delivery;
            RequestContext context = new RequestContext(this, command, this, delivery == null ? nodeName : delivery.Source);
            CommandGroup group = new CommandGroup(command, context);
            Dispatcher dispatcher = commandDispatcher;
            if (dispatcher == null) throw new CancelledException();
            if (delivery == null || delivery.Destination == ".COORD")
            {
                CommandModule.CommandInfo info;
                if (ComponentBase.FindCommand(name) == null && (info = CommandModule.FindClientCommand(name)) != null) dispatcher.Enqueue(command, group, (c, state, d) => RunClientCommand(info, c, context, name));
                else if (ComponentBase.FindCommand(name) != null || name.StartsWith("cluster-")) dispatcher.Enqueue(command, group, null);
                else throw new CommandException("Unknown command: {0}", name);
                return;
            }
            dispatcher = memberDispatcher ?? dispatcher;
            // A member answers its coordinator once the coordinator has taken its sync commands (it
            // brings in line, and then refuses the syncs of, a member that answered its query).
            foreach (ClusterCommand sent in syncsSent) sent.Wait(ReplyWaitMs);
            switch (name)
            {
                case "refresh":
                    DispatchCommand(message, false, source);
                    command.SendResponse(0);
                    return;
                case "set-quorum":
                    bool quorum = message.GetArguments().Count > 0 && message.GetArguments()[0] == "1";
                    bool changed;
                    lock (syncLock)
                    {
                        changed = hasDeferredSync != quorum;
                        hasDeferredSync = quorum;
                    }
                    if (changed) LogMessage("Cluster quorum {0} (set by {1})", quorum ? "acquired" : "lost", context.dmk);
                    command.SendResponse(0);
                    return;
                case "set-capabilities":
                    Capabilities granted = ParseCapabilities(message.GetArguments().Count > 0 ? message.GetArguments()[0] : "");
                    lock (syncLock) capabilities = granted;
                    command.SendResponse(0);
                    return;
                case "get-license":
                    Monitoring.LicenseAttribute licence = CoordinatorHost.FindLicence();
                    if (licence == null) command.SendResponse(2, "No licence");
                    else command.SendResponse(0, licence.Product, licence.Licensee ?? "", "valid");
                    return;
                case "set-memberstate":
                    lock (syncLock)
                    {
                        for (int i = 0; i + 1 < message.GetArguments().Count; i += 2)
                        {
                            if (nodesByName.TryGetValue(message.GetArguments()[i], out PluginManifest member)) member.Group = message.GetArguments()[i + 1];
                        }
                    }
                    command.SendResponse(0);
                    return;
            }
            CommandModule.CommandInfo sync = CommandModule.FindSyncCommand(name);
            if (sync != null)
            {
                // A member's sync, taken in order: the handler hears which member sent it, on the cluster's own channel (no client context).
                CommandModule.NamedHandler handler = CommandModule.CreateNamedHandler(agents.Resolve(sync.OwnerType) ?? throw new CancelledException(), sync, name);
                handler(command, context.dmk, null);
                return;
            }
            CommandModule.CommandInfo local = CommandModule.FindLocalCommand(name) ?? CommandModule.FindClientCommand(name);
            if (local != null)
            {
                CommandModule module = agents.Resolve(local.OwnerType) ?? throw new CancelledException();
                CommandModule.NamedHandler handler = local.Factory != null ? (c, n, u) => local.Factory(module, local)(c, u, true) : CommandModule.CreateNamedHandler(module, local, name);
                dispatcher.Enqueue(command, group, (c, state, d) => handler(c, name, context.User));
            }
            else if (global::D.VhostWorkerBase.FindCommand(name) != null) dispatcher.Enqueue(command, group, (c, state, d) => clusterSettings.Execute(c, context.User, null));
            else if (agents.TryExecuteRaw(message)) command.SendResponse(0);
            else throw new CommandException("Unknown command: {0}", name);
        }

        /// <summary>
        /// A coordinator command from the queue (a client's, or one the coordinator made, such as
        /// PrepareNodeRemoval's): the component's [Command] method of its name; a cluster- command
        /// that none has is the node status report.
        /// </summary>
        private void RunQueued(ClusterCommand command, object state, Dispatcher dispatcher)
        {
            CommandModule.CommandInfo info = ComponentBase.FindCommand(command.Message.GetName());
            // A disposed coordinator's components are gone: a request still queued ends as cancelled.
            if (info != null) ComponentBase.CreateCommandHandler(agents.Resolve(info.OwnerType) ?? throw new CancelledException(), info)((CommandGroup)state);
            else if (command.Message.GetName().StartsWith("cluster-")) ReportNodeStatus((CommandGroup)state);
            else throw new CommandException("Unknown command: {0}", command.Message.GetName());
        }

        private void RunClientCommand(CommandModule.CommandInfo info, ClusterCommand command, RequestContext context, string name)
        {
            CommandModule module = agents.Resolve(info.OwnerType) ?? throw new CancelledException();
            CommandModule.FullHandler handler = info.Factory != null ? info.Factory(module, info) : CommandModule.CreateHandler(module, info, name);
            handler(command, context.User, true);
        }

        /// <summary>
        /// A client's refresh: every member reads its configuration again (arguments: scope and
        /// section, as NotifyRefresh sends them).
        /// </summary>
        private void RunRefresh(CommandGroup group)
        {
            List<string> args = group.Connection.Message.GetArguments();
            NotifyRefresh(args.Count > 0 ? args[0] : "", args.Count > 1 ? args[1] : "");
            group.Connection.SendResponse(0, "Refresh sent to every member by " + nodeName);
        }

        /// <summary>
        /// add-vhost: the request on every node, which needs the right to configure vhosts; its
        /// nodes must be members of the cluster.
        /// </summary>
        private void AddVhost(CommandGroup group)
        {
            List<string> args = group.Connection.Message.GetArguments();
            ClusterMembers cluster = GetCurrentResult();
            foreach (ClusterManager.HostEntry entry in args.Count > 2 ? ClusterManager.HostEntry.ParseList(args[2]) : new List<ClusterManager.HostEntry>())
            {
                if (entry.GetKind() == ClusterManager.ObjectKind.Node && !cluster.Members.Any(member => member.Name.Equals(entry.GetName(), StringComparison.OrdinalIgnoreCase))) throw new CommandException("Unknown member server: {0}", entry.GetName());
            }
            PluginInfo info = new PluginInfo();
            info.IsBuiltIn = true;
            info.Formats = new[] { Tuple.Create("vhosts", AccessFlags.Configure) };
            ExecuteAction(group, info, false);
        }

        void ILogger.A(int code, Tier tier, string format, params object[] args) => Log(code, LogCategoryMapper.A(tier), null, false, format, args);
        void ILogger.A(string format, params object[] args) => LogMessage(format, args);
        void ILogger.A(int code, string format, params object[] args) => LogDebug(code, format, args);
        void ILogger.a(int code, string format, params object[] args) => Log(code, Severity.Warning, null, false, format, args);
        void ILogger.B(int code, string format, params object[] args) => Log(code, Severity.Error, null, false, format, args);
        void ILogger.A(Exception error) => LogException(error);
    }
}
