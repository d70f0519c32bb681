/*
 * Keeps a node in a cluster group. The constructor registers callbacks on a ClusterConnection, and
 * Connect and Disconnect start and stop that connection together with a ProcessDispatcher session
 * that this class may own. When the group synchronizes, the node and vhost bookkeeping is
 * refreshed under syncLock, actions go out to the components held in a HookDispatcher, and the
 * Failed delegate is invoked. ApplyConfig takes the retry timeout, quorum size, maintenance mode
 * and debug flag from a configuration. A set of XML helpers edits a global configuration document,
 * reconciling the status attributes of vhosts, nodes and services with reported availability.
 */
using AuthServices;
using Authenticators;
using ClusterManagement;
using Hashing;
using Policy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Cluster
{
    /// <summary>
    /// Provides full cluster monitoring capabilities for TalveLix.
    /// </summary>
    public sealed partial class ClusterCommandProcessor : IDisposable
    {
        private IConfigWriter clusterSettings;
        private HookDispatcher agents;
        /// <summary>
        /// Fallback vhost retry timeout. ApplyConfig writes the same literal 120 when
        /// timeout.vhost_retry is missing or not an integer.
        /// </summary>
        private const int defaultRetryTimeout = 120;
        private bool isMaintenanceMode;
        private int vhostRetryTimeout = defaultRetryTimeout;
        /// <summary>
        /// Raw quorum.size text from the last applied configuration, or an empty string when the
        /// key is absent. It starts as null, so the first ApplyConfig call always counts as a
        /// change.
        /// </summary>
        private string quorumSize;
        private int pendingCount;
        private string sessionName;
        /// <summary>
        /// Guards the group-sync flag, the cached session request, the capability flags and the
        /// dispatcher and monitor references that Disconnect detaches.
        /// </summary>
        private object syncLock;
        /// <summary>
        /// Manifests keyed by node name. UpdateCapabilities scans the values to find the lowest
        /// version in the group.
        /// </summary>
        private Dictionary<string, PluginManifest> nodesByName;
        /// <summary>
        /// This node's own manifest. UpdateCapabilities compares it by reference to leave the local
        /// node out of set-capabilities requests.
        /// </summary>
        private PluginManifest localNode;
        private bool isLocalGroupDirty;
        /// <summary>
        /// Starts as Enabled in the constructor and is replaced under syncLock by
        /// UpdateCapabilities once versions are known.
        /// </summary>
        private Capabilities capabilities;
        private ClusterCommand pendingRequest;
        private Dictionary<string, FailureRecord> failures;
        private HashSet<string> knownNodeNames;
        private bool isStarted;
        private int minNodeCount;
        private int maxQuorum;
        private bool isRunning;
        private bool isClosing;
        private bool isAddingNode;
        private List<SharePath> pendingJobs;
        private int retryCount;
        private object gateLock;
        private WitnessSet storage;
        private int listenPort;
        private bool networkDown;
        /// <summary>
        /// Built lazily by GetSessionRequest and then shared by every caller.
        /// </summary>
        private ClusterCommand sessionRequest;
        /// <summary>
        /// Set when a synchronization arrives while connected and cleared by OnSessionStopped.
        /// OnGroupSynchronized treats a false-to-true change as a join.
        /// </summary>
        private bool isGroupSynchronized;
        private HashSet<string> accessibleNodes;
        private HashSet<string> previousNodeNames;
        private bool isReady;
        private bool initPending;
        private bool isRebalancing;
        private CommandGroup commandQueueHead;
        private CommandGroup commandQueueTail;
        private Dictionary<string, HashSet<CommandGroup>> commandsByKey;
        /// <summary>
        /// Both dispatcher references are cleared by Disconnect under syncLock, and
        /// ReleaseResources asserts they are null afterwards.
        /// </summary>
        private Dispatcher commandDispatcher;
        private ProcessDispatcher clusterMonitor;
        /// <summary>
        /// True only when Connect created activeSession itself. Disconnect disposes only a session
        /// it owns, so a session assigned from outside is left alive.
        /// </summary>
        private bool ownsSession;
        private bool isPaused;
        /// <summary>
        /// Pump timers. Disconnect removes sessionCallback and statusCallback from the active
        /// session before tearing it down.
        /// </summary>
        private RetryTimer statusCallback;
        private bool isWatching;
        private RetryTimer nodeCallback;
        private object syncObject;
        private bool hasPendingUpdate;
        private RetryTimer sessionCallback;
        private bool useLegacyStatus;
        private bool isMonitoring;
        private bool isReconnecting;
        private bool isHealthy;
        private bool isInitialized;
        private bool isShuttingDown;
        private HashSet<string> knownVhosts;
        private HashSet<Tuple<string, string>> nodeVhostPairs;
        private bool isConfigured;
        private bool isLeader;
        private HashSet<ClusterCommand> waitingRequests;
        /// <summary>
        /// Consumed by OnGroupSynchronized once a connected sync finds Y() false. Until then it
        /// stays set for the next sync.
        /// </summary>
        private bool hasDeferredSync;
        private Guid clusterId;
        private Dictionary<string, string> localSettings;
        private ClusterConnection connection;
        private ClusterConnection.ClusterMembersChangedArgs connectionState;
        private string nodeName;
        /// <summary>
        /// The effective debug flag sent to the connection is debugRequested OR debugFromConfig,
        /// and each setter recomputes it. A configuration value of "on" therefore keeps debug on
        /// even after SetDebugMode(false).
        /// </summary>
        private bool debugRequested;
        private bool debugFromConfig;
        /// <summary>
        /// Setting names mapped to values, flattened from every ConfigSetting list.
        /// RemoveDuplicateSettings uses the keys to strip those settings from globalsettings.
        /// </summary>
        private Dictionary<string, string> allowedSettings;
        public int ClientPort;
        /// <summary>
        /// Can be assigned before Connect. In that case Connect reuses it and leaves ownsSession
        /// false.
        /// </summary>
        internal ProcessDispatcher activeSession;
        private ShutdownCallback statusHandlers;
        private ShutdownCallback errorHandlers;
        private ConfigureCallback nodeHandlers;
        public ClusterStateView State;
        public ShutdownCallback StatusChanged;
        public MessageCallback Nodes;
        public ShutdownCallback Failed;
        /// <summary>
        /// Poll interval of 10,000 ms, or 10 seconds.
        /// </summary>
        private const int pollIntervalMs = 10000;

        /// <summary>
        /// Builds all collections before wiring the connection callbacks. Later callbacks such as
        /// OnGroupSynchronized read these fields, so the order matters. A null or empty name falls
        /// back to a value from ArgumentParser.
        /// </summary>
        internal ClusterCommandProcessor(IConfigWriter settings, string name = null)
        {
            syncLock = new object();
            gateLock = new object();
            if (string.IsNullOrEmpty(name)) name = ArgumentParser.J();
            nodeName = name;
            agents = new HookDispatcher(this, null);
            nodesByName = new Dictionary<string, PluginManifest>();
            capabilities = Capabilities.Enabled;
            localNode = new PluginManifest(null);
            failures = new Dictionary<string, FailureRecord>();
            knownNodeNames = new HashSet<string>();
            accessibleNodes = new HashSet<string>();
            commandsByKey = new Dictionary<string, HashSet<CommandGroup>>();
            connection = new ClusterConnection("app", nodeName);
            connection.aiv = 11;
            connection.A(new ClusterConnection.ConnectionCallback(c));
            connection.B(new ClusterConnection.ConnectionCallback(D));
            connection.aii = new ClusterConnection.SessionCallback(CreateLoopbackClient);
            connection.aij = new ClusterConnection.ConnectionCallback(RunCommandLoop);
            connection.ain = new ClusterConnection.NodeEventCallback(A);
            connection.C(new ClusterConnection.ConnectionCallback(OnSessionStopped));
            connection.D(new ClusterConnection.ConnectionCallback(OnGroupSynchronized));
            connection.aiq = new ClusterConnection.ConnectionCallback(b);
            connection.air = new ClusterConnection.GroupCallback(A);
            connection.ail = new ClusterConnection.ErrorCallback(A);
            connection.A(new ClusterConnection.StatusCallback(a));
            connection.A(new ClusterConnection.ChangeCallback(A));
            GetConfig().A(new ClusterConfig.ConfigChangeHandler(A));
            localSettings = new Dictionary<string, string>();
            isInitialized = false;
            statusCallback = new RetryTimer();
            statusCallback.A = new ProcessDispatcher.PumpCallback(a);
            isWatching = false;
            nodeCallback = new RetryTimer();
            nodeCallback.A = new ProcessDispatcher.PumpCallback(A);
            syncObject = new object();
            sessionCallback = new RetryTimer();
            sessionCallback.A = new ProcessDispatcher.PumpCallback(B);
            repairCallback.A = state => A((IEnumerable<ClusterConnection.VhostDescriptor>)null, connection);
            knownVhosts = new HashSet<string>();
            nodeVhostPairs = new HashSet<Tuple<string, string>>();
            waitingRequests = new HashSet<ClusterCommand>();
            clusterSettings = settings;
            // The list starts with one built-in setting list and is passed by reference to the
            // components through the dispatcher, so they can add their own lists before it is
            // flattened.
            List<IEnumerable<ConfigSetting>> settingLists = new List<IEnumerable<ConfigSetting>>() { (IEnumerable<ConfigSetting>)ClusterMembers.ale };
            GetEventDispatcher().Dispatch<ActionBinding>(ActionBinding.D, new object[] { settingLists });
            allowedSettings = new Dictionary<string, string>();
            // Dictionary.Add throws ArgumentException if two lists declare the same setting name,
            // so every name must be unique across all lists.
            foreach (IEnumerable<ConfigSetting> settingList in settingLists)
            {
                foreach (ConfigSetting setting in settingList)
                    allowedSettings.Add(setting.but, setting.E);
            }
        }

        private string GetSessionId()
        {
            // A disposed coordinator has no connection: a component's work still queued ends as cancelled.
            return (connection ?? throw new CancelledException()).A();
        }

        public ClusterConfig GetConfig()
        {
            // Has the same disposed-check as GetSessionId. The accessors below dereference
            // connection directly.
            return (connection ?? throw new CancelledException()).e();
        }

        public string GetGroupName()
        {
            return connection.A();
        }

        public string GetLocalAddress()
        {
            return connection.a();
        }

        public bool IsSynchronized()
        {
            return connection.B();
        }

        public bool IsConnected()
        {
            return connection.C();
        }

        public string GetDataPath()
        {
            return connection.c();
        }

        public bool GetDebugMode()
        {
            return connection.aiu;
        }

        public void SetDebugMode(bool enabled)
        {
            // The caller's request is stored separately so that ApplyConfig can merge it again
            // whenever the configured debug value changes.
            debugRequested = enabled;
            connection.aiu = debugRequested || debugFromConfig;
        }

        public string GetNodeName()
        {
            return localNode.Description;
        }

        public void SetNodeName(string name)
        {
            // Only the local manifest is changed here. Nothing is sent to peers.
            localNode.Description = name;
        }

        public ServiceFlags GetNodeAddress()
        {
            return localNode.Source;
        }

        public void SetNodeAddress(ServiceFlags flags)
        {
            SetFlags(flags);
        }

        internal ServiceContainer GetEventDispatcher()
        {
            return agents;
        }

        public bool HasAclSupport()
        {
            // True only while the Enabled flag is set. It stays set until UpdateCapabilities finds
            // a node older than MinimumAclVersion.
            return capabilities.HasFlag(Capabilities.Enabled);
        }

        public void AddStatusHandler(ShutdownCallback handler)
        {
            ChangeHandler(ref statusHandlers, handler, true);
        }

        public void RemoveStatusHandler(ShutdownCallback handler)
        {
            ChangeHandler(ref statusHandlers, handler, false);
        }

        public void AddErrorHandler(ShutdownCallback handler)
        {
            ChangeHandler(ref errorHandlers, handler, true);
        }

        public void RemoveErrorHandler(ShutdownCallback handler)
        {
            ChangeHandler(ref errorHandlers, handler, false);
        }

        public void AddNodeHandler(ConfigureCallback handler)
        {
            ChangeHandler(ref nodeHandlers, handler, true);
        }

        public void RemoveNodeHandler(ConfigureCallback handler)
        {
            ChangeHandler(ref nodeHandlers, handler, false);
        }

        /// <summary>
        /// Lock-free add or remove. It computes the combined delegate from a snapshot and publishes
        /// it with CompareExchange, and retries if another thread changed the field in between.
        /// Removing a handler that is not present leaves the list as it is, and removing the last
        /// one leaves null.
        /// </summary>
        private static void ChangeHandler<TDelegate>(ref TDelegate field, TDelegate handler, bool add) where TDelegate : Delegate
        {
            TDelegate current = field;
            TDelegate previous;
            do
            {
                previous = current;
                TDelegate updated = (TDelegate)(add ? Delegate.Combine(previous, handler) : Delegate.Remove(previous, handler));
                current = Interlocked.CompareExchange(ref field, updated, previous);
            } while (!ReferenceEquals(current, previous));
        }

        ~ClusterCommandProcessor()
        {
            // Passes false, which skips every step in ReleaseResources, so managed objects are not
            // touched on the finalizer thread.
            ReleaseResources(false);
        }

        /// <summary>
        /// Frees any resources held by the cluster monitor. If the cluster monitor is running, the final remote agent shuts down.
        /// </summary>
        public void Dispose()
        {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Components are disposed first, then the connection is disconnected before it is
        /// disposed, then storage. The asserts expect Disconnect to have already detached both
        /// dispatchers.
        /// </summary>
        private void ReleaseResources(bool disposing)
        {
            if (disposing)
            {
                agents.Dispose();

                if (connection != null)
                {
                    Disconnect();
                    connection.Dispose();
                    connection = null;
                }

                if (storage != null)
                {
                    storage.Dispose();
                    storage = null;
                }

                Trace.Assert(commandDispatcher == null);
                Trace.Assert(clusterMonitor == null);
            }
        }

        /// <summary>
        /// Creates and owns a ProcessDispatcher only if none was provided. isClosing is cleared
        /// before the connection starts, so callbacks raised during startup do not see a closing
        /// state.
        /// </summary>
        public void Connect(bool useNamedSession = false, String name = null)
        {
            if (activeSession == null)
            {
                activeSession = new ProcessDispatcher();
                activeSession.A();
                ownsSession = true;
            }

            // Reset on every call so that a name from an earlier named connect does not carry into
            // an unnamed one. CreateLoopbackClient reads it when the connection asks for a client.
            sessionName = null;
            if (useNamedSession)
            {
                if (String.IsNullOrEmpty(name)) name = ArgumentParser.a();
                sessionName = name;
            }

            isClosing = false;
            connection.F();
        }


        public void Disconnect()
        {
            // isClosing is raised before the connection stops, so callbacks arriving during
            // shutdown can see that a close is under way.
            isClosing = true;
            connection.f();

            if (activeSession != null) activeSession.A(sessionCallback);
            if (activeSession != null) activeSession.A(statusCallback);
            ProcessDispatcher relocations;
            lock (syncLock)
            {
                commandDispatcher = null;
                relocations = clusterMonitor;
                clusterMonitor = null;
            }
            // Its thread is let end off syncLock: a relocation it runs may be waiting for that lock.
            if (relocations != null) relocations.Dispose();

            // The session is disposed last, after the timers have been taken off it and the
            // monitor has ended.
            if (ownsSession && activeSession != null)
            {
                activeSession.Dispose();
                activeSession = null;
                ownsSession = false;
            }
        }


        /// <summary>
        /// Group, Version and strictness are set before the try block. If reading Rank throws,
        /// Order is left unread. If reading Order throws, the new Rank is kept. The exception is
        /// reported rather than rethrown.
        /// </summary>
        private void LoadNodeInfo()
        {
            localNode.IsStrict = false;
            localNode.Group = "Nostorage";
            localNode.Version = Platform.Services.HostUtilities.J();
            try
            {
                localNode.Rank = clusterSettings.H();
                localNode.Order = clusterSettings.g();
            }
            catch (Exception ex)
            {
                A(ex);
            }
        }

        private MessageOptions CreateLoopbackClient(ClusterConnection client)
        {
            Trace.Assert(ReferenceEquals(client, this.connection));

            // A named session joins by name and returns no options. Otherwise the connection gets
            // options for a loopback client on ClientPort.
            if (!String.IsNullOrEmpty(sessionName)) { connection.a(sessionName); return null; }
            else
            {
                MessageOptions request = MessageOptions.a(IPAddress.Loopback, ClientPort, -1, (IPAddress)null, (ConnectionOptions)null, default(Guid));
                request.P().A(-1);
                return request;
            }
        }

        /// <summary>
        /// A null argument is replaced by the current configuration from s(). The components are
        /// notified at the end, after the local fields are updated.
        /// </summary>
        private void ApplyConfig(ClusterManager config)
        {
            if (config == null) config = s();

            String value;
            int timeout = 120;
            // int.TryParse writes 0 when it fails, hence the reset. "45" gives 45, "abc" gives
            // 120, and a missing key leaves the initial 120.
            if (config.bom.TryGetValue("timeout.vhost_retry", out value) && !(int.TryParse(value, out timeout))) 
                timeout = 120;
            
            this.vhostRetryTimeout = timeout;

            // A missing quorum.size compares as an empty string, so removing the key from the
            // configuration also counts as a change.
            String newQmString = "";
            if (config.bom.ContainsKey("quorum.size")) newQmString = config.bom["quorum.size"];

            lock (syncLock)
            {
                if (this.quorumSize != newQmString)
                {
                    this.quorumSize = newQmString;
                    A(minNodeCount, maxQuorum);
                }
            }

            bool selfMm = false;
            if (config.bom.TryGetValue("cluster.maintenance_mode", out value))
                selfMm = ArgumentParser.c(value);

            // Only a change from maintenance to non-maintenance calls b(true). Entering
            // maintenance mode just records the flag.
            if (isMaintenanceMode && !selfMm)
                b(true);
            isMaintenanceMode = selfMm;

            bool debugLf = false;
            // "true" and "on" are accepted in any case and "1" only exactly. Any other value, such
            // as "yes", turns config debug off.
            if (config.bom.TryGetValue("debug", out String debugValue))
                debugLf = (debugValue.Equals("true", StringComparison.OrdinalIgnoreCase) || debugValue.Equals("on", StringComparison.OrdinalIgnoreCase)) || debugValue == "1";
            debugFromConfig = debugLf;
            connection.aiu = debugFromConfig || debugRequested;

            agents.Dispatch<ActionKind>(ActionKind.E, new object[] { config });
        }

        /// <summary>
        /// Clearing the flag makes the next OnGroupSynchronized count as a fresh join.
        /// </summary>
        private void OnSessionStopped(ClusterConnection client)
        {
            Trace.Assert(ReferenceEquals(client, this.connection));

            lock (syncLock)
            {
                isGroupSynchronized = false;
            }
        }

        private void OnGroupSynchronized(ClusterConnection client)
        {
            Trace.Assert(ReferenceEquals(client, this.connection));

            A("Entering GroupSynchronized()", Array.Empty<object>());

            // Stays empty when not connected or when collection throws. In that case a connected
            // sync records an empty set as previousNodeNames.
            HashSet<String> vhosts = new();
            if (connection.C())
            {
                try
                {
                    ClusterManager config = s();
                    vhosts = CollectActiveNodes(config);
                }
                catch (Exception ex)
                {
                    A(ex);
                }
            }

            bool joined;
            lock (syncLock)
            {
                // Decided under the lock so that only one sync reports the join after each stop.
                joined = !isGroupSynchronized;
                if (connection.C())
                {
                    isGroupSynchronized = true;
                    previousNodeNames = vhosts;
                    RefreshRequiredNodes();
                }
                else
                {
                    ResetAccessibility();
                }
            }

            // connection.C() is read again here and below rather than cached, so each step follows
            // the current connection state.
            if (connection.C())
            {
                // The retry counter is reset before the repair pass so that the pass starts with
                // its full retry budget.
                repairRetries = 0;
                A((IEnumerable<ClusterConnection.VhostDescriptor>)null, connection);
                V();
                lock (syncLock)
                {
                    if (hasDeferredSync && !Y())
                    {
                        hasDeferredSync = false;
                        SetQuorum(false);
                    }
                }
            }

            agents.Dispatch<ActionKind>(ActionKind.D, Array.Empty<object>());
            // Joined its monitor (started or restarted), each member brings the monitor's tunnels and client port in line with the configuration.
            if (joined && connection.C()) agents.Dispatch<ActionKind>(ActionKind.MonitorStarted, Array.Empty<object>());

            if (Failed != null)
            {
                try
                {
                    Failed.Invoke();
                }
                catch (Exception ex)
                {
                    A(ex);
                }
            }
        }

        public ClusterMembers GetCurrentResult()
        {
            // The useLegacyStatus flag chooses which connection query supplies the member list.
            if (!useLegacyStatus) return connection.P();
            else return connection.o();
        }

        internal TClass GetComponent<TClass>() where TClass : ComponentBase
        {
            return agents.GetService<TClass>();
        }

        private void RemoveDuplicateSettings(XmlDocument xmlDocument)
        {
            XmlElement? globalSettingsSection = (XmlElement?)xmlDocument.DocumentElement!.SelectSingleNode("globalsettings"); //Use the DocumentElement, as we don't want to find this element elsewhere in the document
            if (globalSettingsSection == null) return;

            // Elements are collected first and removed afterwards, because removing children while
            // enumerating globalsettings would break the enumeration.
            List<XmlElement> settingsToRemove = new();
            foreach (XmlNode child in globalSettingsSection)
            {
                if (child is not XmlElement setting || setting.Name != "setting") continue; //ignore comments and non-setting elements
                if (!setting.HasAttribute("name")) continue; //Make sure we have a name
                if (!allowedSettings.ContainsKey(setting.GetAttribute("name"))) continue; //If it isn't one of the settings we relocated, ignore it

                settingsToRemove.Add(setting);
            }
            foreach (XmlElement setting in settingsToRemove)
                globalSettingsSection.RemoveChild(setting);
        }


        public void ResetConnection()
        {
            connection.c((string)null).A(-1);
        }

        public ClusterCommand GetSessionRequest()
        {
            // Created at most once under the lock. It throws CancelledException if the coordinator
            // is already disposed.
            lock (syncLock)
            {
                if (sessionRequest == null) sessionRequest = connection.c(GetSessionId());
                return sessionRequest;
            }
        }

        public String GetStateReport()
        {
            StringBuilder b = new();
            b.AppendLine("ClusterMonitorClient State:");
            b.AppendLine(connection.j());

            // The field is copied to a local so that a concurrent Disconnect nulling it between
            // the check and the use cannot cause a null dereference. GetStateXml does the same.
            Dispatcher agentCoordinatorClient = commandDispatcher;
            if (agentCoordinatorClient != null)
            {
                b.AppendLine("AppCoordinator Command Queue:");
                b.AppendLine(agentCoordinatorClient.d());
            }

            return b.ToString();
        }

        public String GetStateXml()
        {
            StringBuilder b = new();
            b.Append(connection.K());

            Dispatcher agentCoordinatorClient = commandDispatcher;
            if (agentCoordinatorClient != null)
            {
                b.Append("<appcmdqueue>");
                b.Append(agentCoordinatorClient.E());
                b.Append("</appcmdqueue>");
            }

            return b.ToString();
        }

        /// <summary>
        /// ACL is enabled only if the oldest node meets MinimumAclVersion. With a minimum of 5.0
        /// and nodes at 5.2 and 4.9, the lowest is 4.9, so ACL is off. The 5.2 peer, if it is not
        /// local, still receives set-capabilities with an empty list. A malformed version string
        /// makes the Version constructor throw.
        /// </summary>
        private void UpdateCapabilities()
        {
            Version? commonVersion = null;
            List<PluginManifest> peersToUpdate = new();
            foreach (PluginManifest creationInfo in nodesByName.Values)
            {
                Version creationInfoVersion = new Version(creationInfo.Version);
                if (commonVersion == null || creationInfoVersion < commonVersion)
                    commonVersion = creationInfoVersion;

                if (creationInfo != localNode && creationInfoVersion >= MinimumAclVersion)
                    peersToUpdate.Add(creationInfo);
            }

            //Prepare inputs to set-capabilities
            List<String> capabilities = new();
            Capabilities copyAgentAppCapabilities = 0;
            // When nodesByName is empty, commonVersion stays null and this comparison is false, so
            // no ACL flag is set.
            if (commonVersion >= MinimumAclVersion)
            {
                capabilities.Add("ACL");
                copyAgentAppCapabilities |= Capabilities.Enabled;
            }

            lock (syncLock)
                this.capabilities = copyAgentAppCapabilities;

            // Only peers at or above the ACL version are told. Older ones would not understand the
            // command.
            if (peersToUpdate.Count > 0)
            {
                CommandMessage request = new CommandMessage();
                request.A("set-capabilities");
                request.d().Add(String.Join(",", capabilities));
                CommandJob command = CreateRequest(request, 0, peersToUpdate, null);
                SendRequest(command);
                command.A(-1);
            }
        }

        /// <summary>
        /// Splits on commas and matches tokens exactly and case-sensitively. " ACL" with a space or
        /// "acl" is ignored, and an empty string yields no flags.
        /// </summary>
        private static Capabilities ParseCapabilities(String capabilities)
        {
            Capabilities appFlag = default;
            String[] parts = capabilities.Split(',');
            foreach (String p in parts)
            {
                switch (p)
                {
                    case "ACL":
                        appFlag |= Capabilities.Enabled; break;
                    default: continue;
                }
            }
            return appFlag;
        }

        private CommandMessage CreateSequenceCommand(ulong id)
        {
            // The stored value is id minus one, so id 5 writes 4. In the default unchecked
            // context, id 0 wraps to ulong.MaxValue.
            String[] commands = { "<create path=\"seq\"><seq>" + (id - 1).ToString() + "</seq></create>" };
            return BuildUpdateMessageFromArray(commands);
        }

        /// <summary>
        /// Sends get-vhosts to each listed host. Replies go to SyncHandler.LoadDocument, which
        /// reaches the caller's dictionary through SyncContext. It then waits up to ReplyWaitMs.
        /// </summary>
        private void QueryVirtualHosts(IEnumerable<ClusterConnection.VhostDescriptor> dbSettingsReadHosts, Dictionary<String, XmlDocument> state)
        {
            SyncContext info = new();
            info.Coordinator = this;
            info.Documents = state;

            try
            {
                SyncHandler sync = new();
                sync.State = info;
                sync.SyncRoot = new object();

                MessageChannel.MessageCallback postTasks = new MessageChannel.MessageCallback(sync.LoadDocument);

                CommandMessage readCommand = new CommandMessage();
                readCommand.A("get-vhosts");
                ClusterCommand command = new ClusterCommand(readCommand);

                MessageChannel exec = new MessageChannel(command, null, false, postTasks);
                foreach (ClusterConnection.VhostDescriptor host in dbSettingsReadHosts)
                {
                    // Each host gets its own command wrapping the shared message. The command is
                    // registered with the channel under the host key before it is sent.
                    ClusterCommand readCommand2 = new ClusterCommand(readCommand);
                    exec.A(readCommand2, (object)host.A);
                    connection.A(readCommand2, host.A, false);
                }

                exec.A(ReplyWaitMs);
                exec.c();
            }
            catch (CancelledException)
            { throw; }
            catch (Exception ex)
            {
                A(ex);
            }
        }

        /// <summary>
        /// Repeatedly passes over the vhosts until every one is settled. A vhost with no active
        /// node is settled at once. A vhost active on a real node is settled and deactivated unless
        /// that node is in knownGood. A vhost active on "VHOST:parent" waits until the parent is
        /// settled, and is then dropped without changes. For example, X on NODE1 with NODE1 unknown
        /// has its node status and active services cleared and returns true. Y on VHOST:X is
        /// settled on a later pass.
        /// </summary>
        private bool DeactivateStaleVhosts(XmlDocument global, HashSet<String> knownGood)
        {
            bool changes = false;

            Dictionary<String, XmlElement> vhostsToProccess = new();
            HashSet<String> nowInactive = new();

            XmlElement vhostsSection = (XmlElement)global.DocumentElement!.SelectSingleNode("vhosts"); //Use the DocumentElement, as we don't want to find this elsewhere in the document

            if (vhostsSection != null)
            {
                foreach (XmlNode temp in vhostsSection.ChildNodes)
                {
                    if (temp is not XmlElement vhostsChildNode ||
                        vhostsChildNode.Name != "vhost" ||
                        vhostsChildNode.GetAttribute("name") is not String name)
                        continue;

                    // Keys are upper-cased, so names that differ only in case count as one vhost (the first).
                    // The "VHOST:" parent lookup and the knownGood lookup both compare against
                    // upper-cased names.
                    vhostsToProccess.TryAdd(name.ToUpper(), vhostsChildNode);
                }
            }

            while (vhostsToProccess.Count > 0)
            {
                foreach (KeyValuePair<String, XmlElement> pair in vhostsToProccess.ToArray())
                {
                    try
                    {
                        String name = pair.Key;
                        XmlElement vhost = pair.Value;

                        // The XPath comparison is case-sensitive, so only the exact value Active
                        // counts here. DeactivateVhost compares case-insensitively.
                        XmlElement activeNode = (XmlElement)vhost.SelectSingleNode("nodes/node[@status = \"Active\"]");
                        if (activeNode == null || String.IsNullOrEmpty(activeNode.GetAttribute("name").ToUpper()))
                        {
                            vhostsToProccess.Remove(name);
                            // A vhost whose only marked node is Frozen is settled without being
                            // recorded as inactive.
                            XmlElement frozenNode = (XmlElement)vhost.SelectSingleNode("nodes/node[@status = \"Frozen\"]");
                            if (frozenNode == null)
                                nowInactive.Add(name);

                            continue;
                        }
                        else
                        { //Active node
                            const String VhostPrefix = "VHOST:";

                            String activeVhost = activeNode.GetAttribute("name").ToUpper();
                            if (activeVhost.StartsWith(VhostPrefix))
                            {
                                String parent = activeVhost.Substring(VhostPrefix.Length);
                                if (!vhostsToProccess.ContainsKey(parent))
                                    vhostsToProccess.Remove(name); //Parent was previously determined to be inactive.

                                continue;
                            }

                            vhostsToProccess.Remove(name); //Anything else is lost.

                            if (knownGood.Contains(activeVhost))
                                continue;

                            A("Deactivating vhost {0} in pre-merge, which was previously active on {1}", new object[] { name, activeVhost });
                            changes = true;

                            //Update vhost
                            activeNode.SetAttribute("status", ""); //deactivate vhost
                            nowInactive.Add(name);

                            //Update services - LOGIC: We don't know what it was attempting to do at the time it went down, so safest to turn it off entirely
                            foreach (XmlNode temp2 in vhost.ChildNodes)
                            {
                                if (temp2 is not XmlElement vCategoryChild)
                                    continue;

                                if (ClusterManager.C(vCategoryChild.Name) != 0)
                                {
                                    if (vCategoryChild.GetAttribute("status").Equals("active", StringComparison.OrdinalIgnoreCase))
                                        vCategoryChild.SetAttribute("status", "");
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        A(ex);
                    }
                }
            }

            return changes;
        }

        /// <summary>
        /// Clears the status on every node marked active, in any case, and on every active service
        /// child of the named vhost. It returns false when nothing changed or the vhost element is
        /// missing.
        /// </summary>
        private bool DeactivateVhost(XmlDocument global, String vhost)
        {
            XmlElement? vhostDoc = (XmlElement?)global.DocumentElement!.SelectSingleNode("vhosts/vhost[@name = \"" + vhost + "\"]"); //Use the DocumentElement, as we don't want to find this elsewhere in the document
            bool changed = false;
            if (vhostDoc != null)
            {
                foreach (XmlElement activeNode in vhostDoc.SelectNodes("nodes/node"))
                {
                    String nodeName = activeNode.GetAttribute("name");
                    String nodeStatus = activeNode.GetAttribute("status");
                    if (!String.IsNullOrEmpty(nodeStatus) && nodeStatus.Equals("active", StringComparison.OrdinalIgnoreCase))
                    {
                        activeNode.SetAttribute("status", ""); //deactivate vhost
                        changed = true;
                    }
                }

                //Update services - LOGIC: We don't know what it was attempting to do at the time it went down, so safest to turn it off entirely
                foreach (XmlNode temp in vhostDoc.ChildNodes)
                {
                    if (temp is not XmlElement vCategoryChild)
                        continue;

                    if (ClusterManager.C(vCategoryChild.Name) != 0)
                    {
                        if (vCategoryChild.GetAttribute("status").Equals("active", StringComparison.OrdinalIgnoreCase))
                        {
                            vCategoryChild.SetAttribute("status", "");
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Reconciles one vhost element with the availability in vhostsConfig: the disabled flag,
        /// vip_active, the per-node Active or Frozen status, and then each service through its rule
        /// engine. The vhost element must exist, since vhostDoc is used without a null check. A
        /// null config enables the vhost, clears vip_active, clears every node status and passes
        /// nulls to the rule engines.
        /// </summary>
        private bool UpdateVhostState(XmlDocument global, String vhost, ClusterManager vhostsConfig) //Assume vhostsConfig can be null
        {
            bool changed = false;

            ClusterManager.VirtualHost? databaseAvailability = null;
            if (vhostsConfig != null)
                vhostsConfig.A(vhost, out databaseAvailability);

            XmlElement vhostDoc = (XmlElement)global.DocumentElement!.SelectSingleNode("vhosts/vhost[@name = \"" + vhost + "\"]"); //Use the DocumentElement, as we don't want to find this elsewhere in the document

            String currentDisabledValue = vhostDoc.GetAttribute("status");
            bool currentlyDisabled = !String.IsNullOrEmpty(currentDisabledValue) && currentDisabledValue.Equals("disabled", StringComparison.OrdinalIgnoreCase);
            // The stored status is compared case-insensitively but always written back as
            // "Disabled", and removed entirely to enable the vhost.
            if (databaseAvailability != null && ((ClusterManager.Item)databaseAvailability).B() == EventKind.b)
            {
                if (!currentlyDisabled) //Need to disable it
                { vhostDoc.SetAttribute("status", "Disabled"); changed = true; }
            }
            else
            {
                if (currentlyDisabled) //Need to enable it
                { vhostDoc.RemoveAttribute("status"); changed = true; }
            }

            String vipActive = null;
            if (vhostDoc.HasAttribute("vip_active"))
                vipActive = vhostDoc.GetAttribute("vip_active");

            if (databaseAvailability != null && databaseAvailability.b() != null)
            {
                String vipNext = databaseAvailability.b().ToString();
                if (String.IsNullOrEmpty(vipActive) || vipActive != vipNext)
                {
                    vhostDoc.SetAttribute("vip_active", vipNext);
                    changed = true;
                }
            }
            else
            {
                if (!String.IsNullOrEmpty(vipActive))
                {
                    // An inactive VIP is recorded as an empty attribute rather than by removing
                    // it, so the HasAttribute check above stays true.
                    vhostDoc.SetAttribute("vip_active", "");
                    changed = true;
                }
            }

            bool haveNextServer = false;
            foreach (XmlElement node in vhostDoc.SelectNodes("nodes/node"))
            {
                String nodeName = node.GetAttribute("name");
                String nodeStatus = node.GetAttribute("status");
                bool currentEntryActive = !String.IsNullOrEmpty(nodeStatus) && nodeStatus.Equals("active", StringComparison.OrdinalIgnoreCase);
                bool currentEntryFrozen = !String.IsNullOrEmpty(nodeStatus) && nodeStatus.Equals("frozen", StringComparison.OrdinalIgnoreCase);

                // Only the node that the availability names, matched case-insensitively, can be
                // Active or Frozen. Every other node that has either status is cleared.
                if (databaseAvailability != null && databaseAvailability.e() != null &&
                    databaseAvailability.e().b().Equals(nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    // Per-instance availability is looked up below only if that named node is
                    // present in the document.
                    haveNextServer = true;

                    if (!currentEntryActive && databaseAvailability.e().a() == EventKind.B)
                    {
                        node.SetAttribute("status", "Active"); changed = true;
                    }
                    else if (!currentEntryFrozen && databaseAvailability.e().a() == EventKind.C)
                    {
                        node.SetAttribute("status", "Frozen"); changed = true;
                    }
                }
                else
                {
                    if (currentEntryActive || currentEntryFrozen)
                    {
                        node.SetAttribute("status", ""); changed = true;
                    }
                }
            }

            foreach (XmlNode temp in vhostDoc.ChildNodes)
            {
                if (temp is not XmlElement vCategoryChild)
                    continue;

                // Children with no matching rule engine are left untouched. Each engine decides
                // for itself whether its status attribute changes.
                IRuleEngine? type = agents.A(ClusterManager.C(vCategoryChild.Name));
                if (type == null)
                    continue;

                String instanceName = vCategoryChild.GetAttribute("name");

                ClusterManager.Resource? instanceAvailability = null;
                if (haveNextServer && databaseAvailability != null && !String.IsNullOrEmpty(instanceName)) databaseAvailability.A(type.c(), instanceName, out instanceAvailability);
                if (type.UpdateStatusAttribute(vCategoryChild, vhostsConfig, databaseAvailability, instanceAvailability)) changed = true;
            }

            return changed;
        }

        /// <summary>
        /// True only when every link resolves: a config is present, it lists possibleNode, and a
        /// host entry comes back whose A() equals the info's A. Any missing link yields false.
        /// </summary>
        private static bool IsLocalNode(String possibleNode, LocalNodeInfo viableNodeCheckPersonalData)
        {
            ClusterManager.VirtualHost port;
            ClusterManager.HostEntry portReply;
            bool isLocal;
            if (viableNodeCheckPersonalData.clb != null &&
                viableNodeCheckPersonalData.clb.A(possibleNode, out port) &&
                (portReply = viableNodeCheckPersonalData.clb.a(port, (ClusterManager.HostEntry)null)) != null)
                isLocal = portReply.A() == viableNodeCheckPersonalData.A;
            else
                isLocal = false;
            return isLocal;
        }

        /// <summary>
        /// Returns false unless the proposed state puts possibleNode on proposedNextState.Name. It
        /// returns true if there is no current placement. Otherwise a side counts as bad when its
        /// host entry is frozen, or when the pair of host and vhost is in knownOnGoodHosts, or when
        /// it is listed in Aliases. It relocates only away from a bad side. For example, current
        /// frozen and proposed active gives true. When both sides are equal, it moves only from a
        /// disabled state to an enabled one.
        /// </summary>
        private static bool ShouldRelocate(String possibleNode, VhostConfig currentState, VhostConfig proposedNextState, HashSet<Tuple<String, String>> knownOnGoodHosts)
        {
            ClusterManager.VirtualHost current, proposed = default;
            ClusterManager.HostEntry currentReply, proposedReply = default;
            bool differentResult;
            if (proposedNextState.Request != null &&
                proposedNextState.Request.A(possibleNode, out proposed) &&
                (proposedReply = proposedNextState.Request.a(proposed, (ClusterManager.HostEntry)null)) != null)
                differentResult = proposedReply.A() != proposedNextState.Name;
            else
                differentResult = true;

            if (differentResult) return false;

            if (currentState == null || currentState.Request.A(possibleNode, out current) == false || (currentReply = currentState.Request.a(current, (ClusterManager.HostEntry)null)) == null)
                return true;
            else
            {
                bool currentFrozen = currentReply.a() == EventKind.C;
                bool proposedFrozen = proposedReply.a() == EventKind.C;
                bool beingKnownOnGoodHost = knownOnGoodHosts.Contains(new Tuple<String, String>(current.e().A(), possibleNode)) || (currentState.Aliases != null && currentState.Aliases.Contains(possibleNode));
                bool knownBadOnGoodHost = knownOnGoodHosts.Contains(new Tuple<String, String>(proposed.e().A(), possibleNode)) || (proposedNextState.Aliases != null && proposedNextState.Aliases.Contains(possibleNode));
                bool currentlyBad = currentFrozen || beingKnownOnGoodHost;
                bool nextBad = proposedFrozen || knownBadOnGoodHost;

                if (currentlyBad != nextBad)
                    return currentlyBad;

                if (currentState.IsEnabled != proposedNextState.IsEnabled)
                    return !currentState.IsEnabled;

                return false;
            }
        }
    }
}
