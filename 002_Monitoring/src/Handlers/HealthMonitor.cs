/*
 * Monitors the health of one configured target and reports it through events: StatusChanged
 * carries a level (0 healthy, 2 warning, 3 failed, as used here) for the check or for one named
 * node or replica, UnhandledError carries exceptions, and LogMessage carries coded log lines.
 * Start either joins a process-wide SharedSqlChecker keyed by SQL instance (types SQL, AGS, WLV)
 * or starts a background thread whose loop polls, reports and sleeps until Stop. Static maps under
 * s_clusterLock hold the shared checkers and the reference-counted port listeners for all
 * instances, while m_sync guards per-instance status, wakeup and replica state. CheckSpec,
 * Settings and the other properties and event handlers should be set before Start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ObtaLio;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using System.Net;
using System.Data;
using System.Linq;
using Npgsql;
using App.Networking;
using ClusterConfig = ClusterManagement.ClusterManager;
using Monitoring;
using LogLevel = ObtaLio.DxComLogSeverity;
using PostgresConnection = AuthServices.PostgresConnection;
using ResourceTarget = AuthServices.ConnectionSettings2;
using SqlConnectionWrapper = AuthServices.SqlSession;
using ServiceChecker = c.ServiceManagerConnection;
using NetworkAdapter = c.NetworkAdapter;
using NetworkInterface = c.NetworkAdapter;

namespace Handlers
{
    /// <summary>
    /// Implements ILogger so the instance itself can be handed to helpers as their logger, as
    /// databaseCheck does when it creates the PostgreSQL connection; every log path ends in the
    /// LogMessage event.
    /// </summary>
    class HealthMonitor : ILogger
    {
        /// <summary>
        /// Guards the last reported status, the wakeup flag and the replica map, and is the object
        /// used for Monitor.Wait and Monitor.PulseAll by sleep, WakeMonitor, Stop and the
        /// completion signal at the end of Run.
        /// </summary>
        private object m_sync = new object();
        /// <summary>
        /// Volatile because the polling loops read it without taking m_sync; only Stop sets it, and
        /// once set no further status is sent through SetStatus.
        /// </summary>
        private volatile bool m_shutdown = false;
        /// <summary>
        /// Set under m_sync when Run returns; Stop waits on m_sync until it turns true or the wait
        /// times out.
        /// </summary>
        private bool m_shutdownCompleted = false;
        /// <summary>
        /// Keeps a WakeMonitor request that arrives while the loop is busy, so the next sleep
        /// returns at once instead of waiting a full interval; sleep clears it.
        /// </summary>
        private bool m_wakeup = false;
        private List<string> m_listeners = new List<string>();
        /// <summary>
        /// Poll interval in milliseconds; the default 15000 is 15 seconds. CheckIntervalSeconds
        /// reads and writes it in whole seconds.
        /// </summary>
        private int m_interval = 15000;
        /// <summary>
        /// When true, sleep waits 5000 ms instead of m_interval.
        /// </summary>
        private bool m_intervalReduced = false;
        /// <summary>
        /// Starts at -1 so the first SetStatus call always differs and is reported.
        /// </summary>
        private int m_lastHealthLevel = -1;
        private string m_lastHealthInfo = null;
        /// <summary>
        /// Parsed by ClusterConfig.AddressRule.Parse in isVirtualIpBound; if it yields no rules,
        /// the vhost counts as bound.
        /// </summary>
        private string m_virtualIps = string.Empty;
        /// <summary>
        /// Comma-separated port numbers; vhost parses it and opens one listener per valid port.
        /// </summary>
        private string m_portList = string.Empty;
        /// <summary>
        /// Set by joinShared and cleared by Stop; non-null means this instance is driven by a
        /// shared checker and has no thread of its own, which changes how Stop waits.
        /// </summary>
        private SharedSqlChecker m_shared = null;
        /// <summary>
        /// Last level reported per node or replica name; used to suppress repeated warnings, to
        /// find targets that disappeared, and to clear every known target when Stop runs.
        /// </summary>
        private Dictionary<string, int> m_lastStates = new Dictionary<string, int>();

        private string m_checkSpec;
        private string m_checkType;
        private string m_checkName;
        /// <summary>
        /// Opened lazily by databaseCheck, replaced whenever it is not open, and disposed when the
        /// pgsqlReplication loop ends.
        /// </summary>
        private PostgresConnection m_Connection;
        /// <summary>
        /// Supplies SqlInstance as the shared-checker key for AGS and WLV, Host as the replica
        /// expected to be primary, and LeaseTimeout for the write lease.
        /// </summary>
        private AvailabilityGroupConfig m_availabilityGroup;
        /// <summary>
        /// Expected replicas keyed by their Name; check_ags_health_v2 looks them up by upper-cased
        /// server name, so only upper-case keys can match there.
        /// </summary>
        private Dictionary<string, ReplicaInfo> m_replicas;
        /// <summary>
        /// Together with m_writeLeaseSupported, caches whether the write lease command applies to
        /// this server; once checked and unsupported, UpdateWriteLease returns at once.
        /// </summary>
        private bool m_writeLeaseChecked;
        private bool m_writeLeaseSupported;

        /// <summary>
        /// Optional settings read at check time: svc.consecutivefailcount, use.agsmonitor2,
        /// ags.dbhealthcheck and ags.writelease. A null map or missing key falls back to the
        /// defaults in each reader.
        /// </summary>
        public IReadOnlyDictionary<string, string> Settings;
        /// <summary>
        /// Connection settings used by the PGR check for both the PostgreSQL connection and the
        /// ServiceName whose state is checked.
        /// </summary>
        public ResourceTarget Target;
        /// <summary>
        /// Names the PGR check expects to find in pg_stat_replication after
        /// NameNormalizer.Normalize; each is reported as its own target.
        /// </summary>
        public IEnumerable<string> StandbyNodes;

        public delegate void LogHandler(int code, LogLevel level, string format, object[] args);
        public delegate void ErrorHandler(Exception exc);
        /// <summary>
        /// targetValue is null when the status is for the check as a whole, otherwise the node or
        /// replica name the level applies to.
        /// </summary>
        public delegate void StatusHandler(string targetValue, int healthLevel, string source, string reason);
        /// <summary>
        /// Raised by the AGS check with only the replicas whose availability mode changed, each
        /// carrying the new mode.
        /// </summary>
        public delegate void ReplicasChangedHandler(string agName, IEnumerable<ReplicaInfo> replicas);

        public event ErrorHandler UnhandledError;
        public event LogHandler LogMessage;
        public event StatusHandler StatusChanged;
        public event ReplicasChangedHandler ReplicasChanged;

        /// <summary>
        /// One PeerListener per port shared by every vhost monitor in the process; ReferenceCount
        /// counts the monitors that asked for the port, and the listener is disposed when it drops
        /// to zero.
        /// </summary>
        private class ListenerEntry
        {
            public PeerListener Listener;
            public int ReferenceCount;
        }

        /// <summary>
        /// One replica's health merged from the two queries in spGetAGHealth: the replica row sets
        /// mode, state and role, and database rows can only clear SyncHealthy and DatabaseOnline.
        /// </summary>
        private class ReplicaHealth
        {
            public string ReplicaName;
            public string AvailabilityMode;
            public string ConnectedState;
            public string ConfiguredMode;
            public bool SyncHealthy;
            public bool DatabaseOnline;
            public bool FailoverEnabled;
            public string RoleDescription;
        }

        /// <summary>
        /// Process-wide lock for s_monitors and s_clusters; it is never taken while code also waits
        /// on m_sync, and Stop drops m_sync before taking it.
        /// </summary>
        private static object s_clusterLock = new object();
        /// <summary>
        /// Shared SQL checkers keyed by instance name (or CheckName for SQL checks), created on
        /// first join and removed by Stop once no user remains.
        /// </summary>
        private static Dictionary<string, SharedSqlChecker> s_monitors = new Dictionary<string, SharedSqlChecker>();
        /// <summary>
        /// Listener entries keyed by port number.
        /// </summary>
        private static Dictionary<int, ListenerEntry> s_clusters = new Dictionary<int, ListenerEntry>();

        public bool ShortPollingEnabled
        {
            set { m_intervalReduced = value; }
        }

        public string CheckType
        {
            get { return m_checkType; }
        }

        public string CheckName
        {
            get { return m_checkName; }
        }

        /// <summary>
        /// Setting the spec splits it at the first ':' only, so "SQL:a:b" gives type "SQL" and name
        /// "a:b"; a value without ':' has no parts[1] and throws IndexOutOfRangeException.
        /// </summary>
        public string CheckSpec
        {
            get { return m_checkSpec; }
            set
            {
                m_checkSpec = value;
                string[] parts = m_checkSpec.Split(new char[] { ':' }, 2);
                m_checkType = parts[0];
                m_checkName = parts[1];
            }
        }

        public string VirtualIps
        {
            get { return m_virtualIps; }
            set { m_virtualIps = value; }
        }

        public string PortList
        {
            get { return m_portList; }
            // A changed port list wakes the monitor so vhost reapplies listeners without waiting
            // for the interval; assigning the same string does nothing.
            set
            {
                if (m_portList != value)
                {
                    m_portList = value;
                    WakeMonitor();
                }
            }
        }

        public AvailabilityGroupConfig AvailabilityGroup
        {
            get { return m_availabilityGroup; }
            set { m_availabilityGroup = value; }
        }

        public IEnumerable<ReplicaInfo> Replicas
        {
            get
            {
                // Returns an array copy taken under m_sync so callers can enumerate it while the
                // checks replace the map.
                lock (m_sync)
                {
                    return m_replicas.Values.ToArray();
                }
            }
            set
            {
                lock (m_sync)
                {
                    // Null clears the map; otherwise a new map is built and swapped in whole, so
                    // readers never see it half filled. A duplicate name throws from
                    // Dictionary.Add and leaves the old map in place.
                    if (value == null)
                    {
                        m_replicas = null;
                        return;
                    }
                    Dictionary<string, ReplicaInfo> replicas = new Dictionary<string, ReplicaInfo>();
                    foreach (ReplicaInfo replica in value)
                        replicas.Add(replica.Name, replica);
                    m_replicas = replicas;
                }
            }
        }

        public int CheckIntervalSeconds
        {
            // Integer division; the setter always stores a multiple of 1000, so for example 15000
            // reads back as 15.
            get { return m_interval / 1000; }
            set { m_interval = 1000 * value; }
        }

        /// <summary>
        /// Reports a level for the check itself, dropping repeats: the same level and text as last
        /// time send nothing, and nothing is sent after Stop. A level of 3 also raises
        /// UnresponsiveApplicationException with Source set to CheckSpec.
        /// </summary>
        public void SetStatus(int level, string info)
        {
            lock (m_sync)
            {
                if (!m_shutdown && (level != m_lastHealthLevel || info != m_lastHealthInfo))
                {
                    m_lastHealthLevel = level;
                    m_lastHealthInfo = info;
                    updateTargetHealth(null, level, CheckSpec, info);
                    if (level == 3)
                    {
                        var exc = new UnresponsiveApplicationException(string.Format("{0}: {1}", CheckSpec, info));
                        exc.Source = CheckSpec;
                        // handle releases m_sync while UnhandledError runs and takes it again
                        // before this lock block exits, so the handlers do not run under this
                        // monitor's lock.
                        handle(exc);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the session for the availability group and logs start, success or failure. When
        /// more than one user shares the checker, messages name the connection 1-based, so conn_id
        /// 0 logs as "#1". Failure returns false rather than throwing.
        /// </summary>
        private bool Connect(SqlConnectionWrapper db, int conn_id, int user)
        {
            try
            {
                Log(8014, "[{0}] Opening SQL connection{1}",
                    CheckSpec,
                    user > 1 ? string.Format(" #{0}", conn_id + 1) : "");
                db.Open(m_availabilityGroup);
                Log(8014, "[{0}] SQL connection{1} opened successfully",
                    CheckSpec,
                    user > 1 ? string.Format(" #{0}", conn_id + 1) : "");
                return true;
            }
            catch (Exception exc)
            {
                Error(8016, "[{0}] SQL connection{1} failed: {2}",
                    CheckSpec,
                    user > 1 ? string.Format(" #{0}", conn_id + 1) : "",
                    ExceptionFormatter.Format(exc));
                return false;
            }
        }

        /// <summary>
        /// Attaches this instance to the shared checker for key, creating it on first use. Only the
        /// creating instance's handlers are wired to the new checker, and LogMessage is copied as
        /// its current invocation list, so handlers added afterwards are not seen by the checker.
        /// </summary>
        private void joinShared(string key)
        {
            lock (s_clusterLock)
            {
                SharedSqlChecker shared;
                if (!s_monitors.TryGetValue(key, out shared))
                {
                    shared = new SharedSqlChecker(key);
                    shared.LogMessage += LogMessage;
                    shared.UnhandledError += raiseError;
                    shared.StatusChanged += updateTargetHealth;
                    s_monitors.Add(key, shared);
                }
                m_shared = shared;
                // Added while s_clusterLock is held, so Stop's re-check of IsInUse under the same
                // lock sees this join and cannot remove a checker that just gained a user.
                shared.Add(this);
            }
        }

        /// <summary>
        /// Chooses between the shared SQL path and a dedicated thread from CheckType. AGS and WLV
        /// checks on the same SqlInstance share one checker; any other type, including unknown
        /// ones, gets a background thread running Run.
        /// </summary>
        public void Start()
        {
            switch (CheckType)
            {
                case "SQL":
                    joinShared(CheckName);
                    break;

                case "AGS":
                    joinShared(m_availabilityGroup.SqlInstance);
                    break;

                case "WLV":
                    joinShared(m_availabilityGroup.SqlInstance);
                    break;

                default:
                    // The thread is a background thread, so it does not keep the process alive;
                    // Stop waits for it through m_shutdownCompleted instead of joining it.
                    Thread thread = new Thread(new ThreadStart(Run));
                    thread.Name = CheckName;
                    thread.IsBackground = true;
                    thread.Start();
                    break;
            }
        }

        /// <summary>
        /// Opens or releases one reference to the process-wide listener on port. Opening an unknown
        /// port creates the listener before it is added to the map, so if the constructor throws
        /// the map is unchanged and the exception reaches the caller.
        /// </summary>
        private void openListener(int port, bool bOpen)
        {
            bool bOpened = false;
            bool bClosed = false;
            lock (s_clusterLock)
            {
                ListenerEntry clusEntry;
                if (!s_clusters.TryGetValue(port, out clusEntry))
                {
                    // Releasing a port that has no entry asserts in debug builds and returns
                    // without change.
                    if (bOpen)
                    {
                        clusEntry = new ListenerEntry();
                        clusEntry.Listener = new PeerListener(resource => resource.Dispose(),
                            new IPEndPoint(IPAddress.Any, port), true);
                        bOpened = true;
                        s_clusters.Add(port, clusEntry);
                    }
                    else
                    {
                        Trace.Assert(false);
                        return;
                    }
                }
                if (bOpen)
                    clusEntry.ReferenceCount++;
                else
                {
                    // The listener is disposed and removed only when the last reference goes, so
                    // two monitors sharing a port keep it open until both release it.
                    if (--clusEntry.ReferenceCount <= 0)
                    {
                        clusEntry.Listener.Dispose();
                        s_clusters.Remove(port);
                        bClosed = true;
                    }
                }
            }
            // Logging happens after s_clusterLock is released so LogMessage handlers never run
            // under the process-wide lock.
            if (bOpened)
                Log(8011, "[{0}] opened ILB listening port {1}", CheckName, port);
            if (bClosed)
                Log(8012, "[{0}] closed ILB listening port {1}", CheckName, port);
        }

        /// <summary>
        /// Keeps one listener open per port in PortList and reports whether the virtual IP is
        /// bound, once per cycle until Stop. ilbPorts tracks which ports this monitor holds a
        /// reference to, and every one is released when the loop ends, including after an
        /// exception.
        /// </summary>
        private void vhost()
        {
            string prevGroups = null;
            List<int> ilbPorts = new List<int>();
            bool bPartialFail = false;
            try
            {
                while (!m_shutdown)
                {
                    string groups = PortList;
                    // Recomputes only when the port text changed or the last pass left some port
                    // unopened, so a steady configuration costs nothing per cycle.
                    if (bPartialFail || prevGroups != groups)
                    {
                        HashSet<int> targetPorts = new HashSet<int>();
                        // Entries that are blank, non-numeric or outside 1..65535 are skipped; for
                        // "80, 443,x,70000" the targets are 80 and 443, since int.TryParse accepts
                        // surrounding spaces. The HashSet removes duplicates.
                        foreach (string port in groups.Split(','))
                        {
                            int nport;
                            if (!string.IsNullOrWhiteSpace(port))
                                if (int.TryParse(port, out nport))
                                    if (nport > 0 && nport <= 65535)
                                        targetPorts.Add(nport);
                        }

                        List<int> updatedPorts = new List<int>();
                        List<int> removePorts = new List<int>();
                        foreach (int port in ilbPorts)
                        {
                            // A port already held and still wanted stays as is; removing it from
                            // targetPorts leaves only ports that must be newly opened.
                            if (targetPorts.Remove(port))
                                updatedPorts.Add(port);
                            else
                                removePorts.Add(port);
                        }

                        // Unwanted ports are released before new ones are opened.
                        foreach (int port in removePorts)
                            openListener(port, false);

                        bool bFailed = false;
                        foreach (int port in targetPorts)
                        {
                            try
                            {
                                openListener(port, true);
                                updatedPorts.Add(port);
                            }
                            catch (Exception exc)
                            {
                                bFailed = true;
                                // Only the first failing pass raises the error; later retries of
                                // the same failure stay silent until a pass succeeds.
                                if (!bPartialFail)
                                    raiseError(exc);
                            }
                        }

                        bPartialFail = bFailed;
                        ilbPorts = updatedPorts;
                        // prevGroups is updated only after a fully successful pass, so a port that
                        // failed to open is retried on every cycle.
                        if (!bFailed)
                            prevGroups = groups;
                    }

                    // Level 3 when none of the configured addresses is on an up, non-loopback
                    // adapter; level 0 otherwise, including when no address is configured.
                    if (!isVirtualIpBound())
                        SetStatus(3, string.Format("Virtual IP {0} for vhost [{1}] is not bound", VirtualIps, CheckName));
                    else
                        SetStatus(0, "Vhost is active");

                    sleep();
                }
            }
            catch (Exception exc)
            {
                raiseError(exc);
            }
            foreach (int port in ilbPorts)
                openListener(port, false);
        }

        /// <summary>
        /// Reports the file share at level 0 or 3 from ProbeConnection on each cycle until Stop; an
        /// exception ends the loop and is raised through UnhandledError.
        /// </summary>
        private void vfs()
        {
            string targetPath = CheckName;

            try
            {
                while (!m_shutdown)
                {
                    if (!ProbeConnection())
                        SetStatus(3, string.Format("Unable to connect to [{0}] after 3 tries.", targetPath));
                    else
                        SetStatus(0, "File share is active");

                    sleep();
                }
            }
            catch (Exception exc)
            {
                raiseError(exc);
            }
        }

        /// <summary>
        /// Thread body for the non-SQL types: runs the loop for CheckType until it returns, then
        /// signals completion. An unrecognised type runs no loop and signals completion at once.
        /// </summary>
        private void Run()
        {
            Log(8008, "Start monitoring: {0}", CheckName);

            switch (CheckType)
            {
                case "VH":
                    vhost();
                    break;

                case "VFS":
                    vfs();
                    break;

                case "SVC":
                    svc();
                    break;

                case "DCK":
                    container();
                    break;
                case "PGR":
                    pgsqlReplication();
                    break;
            }

            Log(8009, "{0} is no longer monitored by DxHealth", CheckName);

            // Notify completion:
            lock (m_sync)
            {
                m_shutdownCompleted = true;
                Monitor.PulseAll(m_sync);
            }
        }

        /// <summary>
        /// Stops monitoring and then reports level 0 "Monitor stopped" for the check and for every
        /// target in m_lastStates. Setting m_shutdown and pulsing cuts short any sleep in progress.
        /// </summary>
        public void Stop()
        {
            lock (m_sync)
            {
                m_shutdown = true;
                Monitor.PulseAll(m_sync);
                if (m_shared != null)
                {
                    SharedSqlChecker shared = m_shared;
                    m_shared = null;
                    // m_sync is released while leaving the shared checker so the checker can call
                    // back into this instance without blocking, and taken again in finally so the
                    // enclosing lock statement's own exit stays balanced.
                    Monitor.Exit(m_sync);
                    try
                    {
                        try
                        {
                            shared.Remove(this);
                            // The map entry is removed only if, under s_clusterLock, the checker
                            // is still unused and is still the instance stored under its name, so
                            // a checker joined or replaced in between stays registered. Any
                            // exception in this release is swallowed.
                            if (!shared.IsInUse)
                                lock (s_clusterLock)
                                {
                                    if (!shared.IsInUse && s_monitors.TryGetValue(shared.Name, out SharedSqlChecker monitor) && ReferenceEquals(monitor, shared))
                                        s_monitors.Remove(shared.Name);
                                }
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        Monitor.Enter(m_sync);
                    }
                }
                else
                {
                    // Each wait gives up to 30 seconds; a timeout logs error 1001 and continues
                    // with the final status. If no thread was started, only this timeout ends the
                    // wait.
                    while (!m_shutdownCompleted)
                    {
                        if (!Monitor.Wait(m_sync, 1000 * 30))
                        {
                            Error(1001, "MonitorThread() shutdown timed out");
                            break;
                        }
                    }
                }

                // These calls go straight to updateTargetHealth, so unlike SetStatus they are not
                // filtered by m_shutdown.
                foreach (var kvp in m_lastStates)
                    updateTargetHealth(kvp.Key, 0, CheckSpec, "Monitor stopped");
                updateTargetHealth(null, 0, CheckSpec, "Monitor stopped");
            }
        }

        /// <summary>
        /// Waits one poll interval on m_sync, returning early on a WakeMonitor or Stop pulse; a
        /// wakeup requested earlier skips the wait entirely. The flag is cleared either way.
        /// </summary>
        private void sleep()
        {
            lock (m_sync)
            {
                if (!m_wakeup)
                    Monitor.Wait(m_sync, m_intervalReduced ? 5000 : m_interval);
                m_wakeup = false;
            }
        }

        public void WakeMonitor()
        {
            lock (m_sync)
            {
                m_wakeup = true;
                Monitor.PulseAll(m_sync);
            }
        }

        /// <summary>
        /// Reads how many failed service checks in a row are needed before failure is reported; "3"
        /// gives 3, while "0", negative, unparsable or missing values give 1.
        /// </summary>
        private int consecutiveFailCount()
        {
            string value;
            int count;
            if (Settings != null && Settings.TryGetValue("svc.consecutivefailcount", out value) && int.TryParse(value, out count))
            {
                if (count < 1)
                    return 1;
                return count;
            }
            return 1;
        }

        /// <summary>
        /// Reports a service at level 3 only after the configured number of failed checks in a row.
        /// With a count of 3, failures one and two log warning 8027 and keep level 0, the third
        /// sets level 3, and the next success logs 8028 and resets the count. With a count of 1 no
        /// warnings are logged.
        /// </summary>
        private void svc()
        {
            try
            {
                int failCount = 0;

                while (!m_shutdown)
                {
                    // Read on every cycle, so a changed setting applies at the next check.
                    int maxCount = consecutiveFailCount();
                    if (!isServicePresent())
                    {
                        failCount++;
                        if (maxCount > 1 && failCount < maxCount)
                            Warning(8027, "[{0}] Service health check failure", CheckSpec);
                    }
                    else
                    {
                        if (failCount > 0 && maxCount > 1)
                            Warning(8028, "[{0}] Service health check successful", CheckSpec);
                        failCount = 0;
                    }

                    if (failCount >= maxCount)
                        SetStatus(3, "Service is not running");
                    else
                        SetStatus(0, "Service is running");

                    sleep();
                }
            }
            catch (Exception exc)
            {
                raiseError(exc);
            }
        }

        /// <summary>
        /// Refreshes the Docker container list each cycle and reports level 3 when CheckName is no
        /// longer a key in it, level 0 when it is.
        /// </summary>
        private void container()
        {
            string targetPath = CheckName;
            try
            {
                while (!m_shutdown)
                {
                    DockerMonitor.Refresh(false);

                    // Check last value of container state
                    if (!DockerMonitor.Containers.ContainsKey(targetPath))
                        SetStatus(3, "Container has shut down");
                    else
                        SetStatus(0, "Container is running");
                    sleep();
                }
            }
            catch (Exception exc)
            {
                raiseError(exc);
            }
        }

        /// <summary>
        /// Each cycle reports the service state of Target.ServiceName at the check level, then
        /// checks every standby node through databaseCheck. The service check applies only where
        /// ServiceChecker.IsSupported; elsewhere the check reports running.
        /// </summary>
        private void pgsqlReplication()
        {
            try
            {
                while (!m_shutdown)
                {
                    if (ServiceChecker.IsSupported() && !isServicePresent(Target.ServiceName))
                        SetStatus(3, "Service is not running");
                    else
                        SetStatus(0, "Database replication is running");
                    try 
                    {
                        databaseCheck();
                    }
                    catch (Exception exc)
                    {
                        // Errors from the replication query go straight to UnhandledError and the
                        // loop continues, so one failed query does not end monitoring.
                        UnhandledError?.Invoke(exc);
                    }
                    sleep();
                }
                // Disposed only when the loop ends normally; an exception leaves the loop through
                // the outer catch before this line.
                m_Connection?.Dispose();
            }
            catch (Exception exc)
            {
                raiseError(exc);
            }           
        }

        /// <summary>
        /// Copies m_shared to a local first, since Stop can clear the field from another thread; 0
        /// when not shared, which drops the connection number from log messages.
        /// </summary>
        private int getUsers()
        {
            SharedSqlChecker shared = m_shared;
            return shared?.UserCount ?? 0;
        }

        /// <summary>
        /// Compares the standby nodes expected in StandbyNodes with those PostgreSQL reports in
        /// pg_stat_replication and reports each node as its own target. A missing node is reported
        /// at level 2 once, with repeats suppressed by m_lastStates; a present node is reported at
        /// level 0 on every call. Query errors propagate to the caller.
        /// </summary>
        private bool databaseCheck()
        {
            IEnumerable<string> standbynodeNameMatch = StandbyNodes;
            Dictionary<string, string> pgsqlNodeList = new Dictionary<string, string>();
            // The connection to the local server is made (again) whenever it is not open.
            if (m_Connection == null || m_Connection.State != ConnectionState.Open)
            {
                m_Connection?.Dispose();
                m_Connection = new PostgresConnection(this);
                // Any earlier connection is disposed first, so at most one connection is held.
                m_Connection.OpenWithRetry(Target);
            }
            string query = string.Format(@"select application_name, state, sync_state from pg_stat_replication");
            using (NpgsqlCommand npgsqlCommand = new NpgsqlCommand(query, (NpgsqlConnection)this.m_Connection))
            {
                // Asks Npgsql to return every column as text, so GetString works for each column
                // regardless of its database type.
                npgsqlCommand.AllResultTypesAreUnknown = true;
                using (System.Data.Common.DbDataReader dataReader = npgsqlCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // Names are normalized before matching so they compare with the normalized
                        // StandbyNodes; only the first row for a name is kept, and only the third
                        // column is stored.
                        string nodeName = NameNormalizer.Normalize(dataReader.GetString(0));
                        if (!pgsqlNodeList.ContainsKey(nodeName))
                            pgsqlNodeList.Add(nodeName, dataReader.GetString(2));
                    }
                }
            }
            foreach (string nodeName in standbynodeNameMatch)
            {
                string state;
                if (!pgsqlNodeList.TryGetValue(nodeName, out state))
                {
                    int value;
                    // The warning is sent only when the node was not already at level 2, so a node
                    // that stays disconnected is reported once rather than every cycle.
                    if (!m_lastStates.TryGetValue(nodeName, out value) || value != 2)
                    {
                        // set lastStates to Warning(2)
                        m_lastStates[nodeName] = 2;
                        lock (m_sync)
                        {
                            if (!m_shutdown)
                                updateTargetHealth(nodeName, 2, CheckSpec, "A standby node of PgsqlReplication [" + CheckName + "] is disconnected");
                        }
                    }
                }
                else
                {
                    // set lastStates to Healthy(0)
                    m_lastStates[nodeName] = 0;
                    updateTargetHealth(nodeName, 0, CheckSpec, CheckName + " is healthy");
                }
            }

            // Nodes no longer listed in StandbyNodes get level 0 with a removal message; the entry
            // stays in m_lastStates, so this is sent again on every cycle.
            foreach (string key in m_lastStates.Keys.Except(standbynodeNameMatch))
            {
                updateTargetHealth(key, 0, CheckSpec, CheckName + " is removed. Stop health monitoring.");
            }
            return true;
        }

        public bool CheckSqlHealth(SqlConnectionWrapper db, int conn_id, bool bLog)
        {
            int user = getUsers();
            if (db.State != ConnectionState.Open)
            {
                if (!Connect(db, conn_id, user))
                    return false;
            }

            if (bLog)
                Warning(8018, "[{0}] Running simple health check{1}",
                        CheckSpec,
                        user > 1 ?
                        string.Format(" on connection #{0}", conn_id + 1) :
                        "");

            string query = "SELECT @@VERSION";

            try
            {
                using (SqlCommand command = new SqlCommand(query, (SqlConnection)db))
                {
                    command.ExecuteScalar();
                }
                if (bLog)
                    Log(8019, "[{0}] Simple health check{1} completed",
                        CheckSpec,
                        user > 1 ?
                        string.Format(" on connection #{0}", conn_id + 1) :
                        "");
                return true;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
            catch (Exception exc)
            {
                Error(8020, "[{0}] Simple health check{1} did not complete: {2}",
                    CheckSpec,
                    user > 1 ?
                    string.Format(" on connection #{0}", conn_id + 1) :
                    "",
                    ExceptionFormatter.Format(exc));
                // After a failed query, a session that is no longer open is logged separately as
                // closed unexpectedly.
                if (db.State != ConnectionState.Open)
                    Error(8017, "[{0}] SQL connection{1} closed unexpectedly",
                        CheckSpec,
                        user > 1 ? string.Format(" #{0}", conn_id + 1) : "");
                return false;
            }
        }

        /// <summary>
        /// Opens the session if needed and runs the v2 availability group check, plus the v1
        /// diagnostics check when use.agsmonitor2 is true. Server-wide v1 events go to
        /// alternative_classic, which defaults to this instance. Returns false only when a check
        /// throws something other than OperationCanceledException.
        /// </summary>
        public bool CheckAgsHealth(SqlConnectionWrapper db, int conn_id, bool bLog, HealthMonitor alternative_classic = null)
        {
            int user = getUsers();
            if (db.State != ConnectionState.Open)
            {
                if (!Connect(db, conn_id, user))
                    return false;
            }

            if (alternative_classic == null)
                alternative_classic = this;

            // Get RSM parameters:
            bool use_classic = false;
            string value;
            if (Settings != null && Settings.TryGetValue("use.agsmonitor2", out value))
                use_classic = HostInfo.IsTrue(value);

            // Database online state counts towards replica health unless ags.dbhealthcheck is set
            // to false.
            bool db_health_check = true;
            if (Settings != null && Settings.TryGetValue("ags.dbhealthcheck", out value))
                db_health_check = HostInfo.IsTrue(value);

            if (bLog)
                Warning(8021, "[{0}] Running AGS health check{1}",
                    CheckSpec,
                    user > 1 ?
                    string.Format(" on connection #{0}", conn_id + 1) :
                    "");

            try
            {
                // v2 always runs first; if it throws, v1 is skipped and the error path below
                // returns false.
                check_ags_health_v2(db, db_health_check);

                if (use_classic)
                    check_ags_health_v1(db, alternative_classic);

                if (bLog)
                    Log(8022, "[{0}] AGS health check{1} completed",
                        CheckSpec,
                        user > 1 ?
                        string.Format(" on connection #{0}", conn_id + 1) :
                        "");
                return true;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
            catch (Exception exc)
            {
                Error(8023, "[{0}] AGS health check{1} did not complete: {2}",
                    CheckSpec,
                    user > 1 ?
                    string.Format(" on connection #{0}", conn_id + 1) :
                    "",
                    ExceptionFormatter.Format(exc));
                if (db.State != ConnectionState.Open)
                    Error(8017, "[{0}] SQL connection{1} closed unexpectedly",
                        CheckSpec,
                        user > 1 ? string.Format(" #{0}", conn_id + 1) : "");
                return false;
            }
        }

        /// <summary>
        /// Queries replica and database health for the group and reports one combined level per
        /// replica. It raises UnresponsiveApplicationException when the configured host is not the
        /// primary or ends at level 3, compares the replicas found with the expected m_replicas,
        /// and raises ReplicasChanged for mode changes.
        /// </summary>
        private void check_ags_health_v2(SqlConnectionWrapper db, bool db_health_check)
        {
            // Check the health of the availability group (v2):
            string targetName = CheckName;

            Dictionary<string, ReplicaHealth> replicas = spGetAGHealth(db);

            string prefix = string.Format("{0}: is not healthy.", targetName);
            var exc = new UnresponsiveApplicationException(prefix);
            exc.Source = CheckSpec;
            ReplicaHealth primaryReplica;
            // If the configured host is absent from the result or not PRIMARY, the error is raised
            // and no replica is updated this round.
            if (!replicas.TryGetValue(m_availabilityGroup.Host, out primaryReplica) || primaryReplica.RoleDescription != "PRIMARY")
            {
                raiseError(exc);
                return;
            }

            List<Tuple<string, int, string>> stateUpdates = new List<Tuple<string, int, string>>();

            List<ReplicaInfo> changedReplicas = new List<ReplicaInfo>();
            Dictionary<string, ReplicaInfo> agReplicas;
            lock (m_sync)
            {
                // Copied under m_sync so the comparison works on a stable snapshot; matched names
                // are removed, so whatever remains afterwards is missing from the server.
                agReplicas = new Dictionary<string, ReplicaInfo>(m_replicas);
            }

            HashSet<string> lostReplicas = new HashSet<string>();
            HashSet<string> newReplicas = new HashSet<string>();
            foreach (var replica in replicas)
            {
                ReplicaInfo known;
                // Server names are upper-cased for this comparison only; stateUpdates and
                // m_lastStates use the name exactly as the server returned it.
                if (!agReplicas.TryGetValue(replica.Key.ToUpper(), out known))
                {
                    newReplicas.Add(replica.Key.ToUpper());
                }
                else
                {
                    agReplicas.Remove(replica.Key.ToUpper());
                    if (replica.Value.ConnectedState == "DISCONNECTED")
                    {
                        stateUpdates.Add(new Tuple<string, int, string>(replica.Key, 2, "Replica is disconnected"));
                        lostReplicas.Add(replica.Key.ToUpper());
                    }

                    // Mode changes are compared ignoring case and collected as new ReplicaInfo
                    // entries with the known Id and Name and the new mode.
                    if (!known.AvailabilityMode.Equals(replica.Value.AvailabilityMode, StringComparison.OrdinalIgnoreCase))
                    {
                        ReplicaInfo state = new ReplicaInfo();
                        state.Id = known.Id;
                        state.Name = known.Name;
                        state.AvailabilityMode = replica.Value.AvailabilityMode;
                        changedReplicas.Add(state);
                    }
                }

                lock (m_sync)
                {
                    // Stop ends the scan early; the per-replica reports below still go out for all
                    // replicas returned by the query.
                    if (m_shutdown)
                    {
                        break;
                    }
                    // A replica is unhealthy when any database is not synchronization-healthy or,
                    // with database checks on and automatic failover enabled, when a database is
                    // not online.
                    if (!replica.Value.SyncHealthy || (db_health_check && replica.Value.FailoverEnabled && !replica.Value.DatabaseOnline))
                    {
                        bool bPrimary = replica.Key.Equals(m_availabilityGroup.Host, StringComparison.OrdinalIgnoreCase);
                        // Asynchronous-commit replicas get level 2; the primary gets 2 when its
                        // databases are online or database checks are off; anything else gets 3.
                        // For example, a synchronous secondary with an unhealthy database gets 3,
                        // and so does a replica found only in the database query, whose mode is
                        // NOT_PRESENT.
                        int level = 3;
                        if (replica.Value.AvailabilityMode.Equals("ASYNCHRONOUS_COMMIT", StringComparison.OrdinalIgnoreCase))
                            level = 2;
                        else if (bPrimary && (!db_health_check || replica.Value.DatabaseOnline))
                            level = 2;
                        stateUpdates.Add(new Tuple<string, int, string>(replica.Key, level, string.Format("A database of Availability Group [{0}] is not healthy", targetName)));
                    }
                }
            }

            // Missing and unexpected replicas are reported as level 2 on the host, listed in
            // sorted order.
            if (agReplicas.Count > 0)
            {
                List<string> missingReplicas = new List<string>(agReplicas.Keys);
                missingReplicas.Sort();
                stateUpdates.Add(new Tuple<string, int, string>(m_availabilityGroup.Host, 2, string.Format("Missing replicas: {0}", string.Join(", ", missingReplicas))));
            }

            if (newReplicas.Count > 0)
            {
                List<string> unexpectedReplicas = new List<string>(newReplicas);
                unexpectedReplicas.Sort();
                stateUpdates.Add(new Tuple<string, int, string>(m_availabilityGroup.Host, 2, string.Format("Unexpected replicas: {0}", string.Join(", ", unexpectedReplicas))));
            }

            // Each replica's level is the highest of its updates, with their messages joined by
            // newlines; for instance, a host with "Missing replicas" at 2 and an unhealthy
            // database at 3 ends at 3 with both lines. Matching by Equals is case-sensitive, and a
            // replica with no updates is reported as healthy.
            foreach (var kvp in replicas)
            {
                int result = 0;
                List<string> infos = new List<string>();

                foreach (var stateUpdate in stateUpdates)
                {
                    if (!stateUpdate.Item1.Equals(kvp.Key))
                        continue;
                    if (result < stateUpdate.Item2)
                        result = stateUpdate.Item2;
                    infos.Add(stateUpdate.Item3);
                }

                string info;
                if (infos.Count > 0)
                    info = string.Join("\n", infos);
                else
                {
                    result = 0;
                    info = string.Format("{0} is healthy", targetName);
                }

                m_lastStates[kvp.Key] = result;
                updateTargetHealth(kvp.Key, result, CheckSpec, info);

                // A level of 3 on the configured host raises the same error as a missing primary.
                if (result >= 3 &&
                    kvp.Key.Equals(m_availabilityGroup.Host, StringComparison.OrdinalIgnoreCase))
                    raiseError(exc);
            }

            // Replicas reported before but absent now get level 0 once and are forgotten, so later
            // rounds do not report them again.
            string[] removedReplicaNames = m_lastStates.Keys.Except(replicas.Keys).ToArray();
            foreach (string removedReplicaName in removedReplicaNames)
            {
                updateTargetHealth(removedReplicaName, 0, CheckSpec, targetName + " is removed. Stop health monitoring.");
                m_lastStates.Remove(removedReplicaName);
            }

            if (changedReplicas.Count > 0 && ReplicasChanged != null)
            {
                try
                {
                    // Handler exceptions are caught and raised through UnhandledError rather than
                    // failing the check.
                    ReplicasChanged(CheckName, changedReplicas);
                }
                catch (Exception exc2)
                {
                    raiseError(exc2);
                }
            }
        }

        /// <summary>
        /// Runs sp_server_diagnostics and reports every component at state 3 or above. System,
        /// resource, query processing and I/O subsystem results go to monitor; a component named
        /// after this availability group goes to this instance. Fatal errors are raised only after
        /// all rows are reported, and I/O subsystem errors are reported without a fatal error.
        /// </summary>
        private void check_ags_health_v1(SqlConnectionWrapper db, HealthMonitor monitor)
        {
            string targetName = CheckSpec;

            if (m_availabilityGroup == null)
                throw new Exception(CheckName + " not found.");

            string sql = "EXEC sp_server_diagnostics";

            DataTable dt = new DataTable();
            using (SqlCommand cmd = new SqlCommand(sql, (SqlConnection)db))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                adapter.Fill(dt);

            bool bSystemError = false;
            bool bResourceError = false;
            bool bQueryError = false;
            bool bAGsNotHealthy = false;
            string sErrorSystem = string.Format("{0}: sp_server_diagnostics result indicates system error.", targetName);
            string sErrorResource = string.Format("{0}: sp_server_diagnostics result indicates resource error.", targetName);
            string sErrorQuery = string.Format("{0}: sp_server_diagnostics result indicates query processing error.", targetName);
            string sErrorIOSubsystem = string.Format("{0}: sp_server_diagnostics result indicates io_subsystem error.", targetName);
            string sErrorAGNotHealthy = string.Format("{0}: sp_server_diagnostics result indicates AGs not healthy.", targetName);
            foreach (DataRow dr in dt.Rows)
            {
                string component = dr["component_name"].ToString();
                // The state column is unboxed directly as int; a different column type would throw
                // InvalidCastException and fail the check.
                int state = (int)dr["state"];
                string data = dr["data"].ToString();

                bool bGlobal = true;
                if (state >= 3)
                {
                    string info = string.Empty;
                    switch (component)
                    {
                        case "system":
                            bSystemError = true;
                            info = sErrorSystem;
                            break;

                        case "resource":
                            bResourceError = true;
                            info = sErrorResource;
                            break;

                        case "query_processing":
                            bQueryError = true;
                            info = sErrorQuery;
                            break;

                        case "io_subsystem":
                            info = sErrorIOSubsystem;
                            break;

                        default:
                            if (component.Equals(CheckName, StringComparison.OrdinalIgnoreCase))
                            {
                                bGlobal = false;
                                bAGsNotHealthy = true;
                                info = sErrorAGNotHealthy;
                            }
                            break;
                    }

                    // Components that match none of the cases leave info empty and are not
                    // reported.
                    if (!string.IsNullOrEmpty(info))
                    {
                        (bGlobal ? monitor : this).raiseHealthEvent(info, data, state);
                    }
                }
            }

            if (bSystemError)
                monitor.Fatal(sErrorSystem);
            if (bResourceError)
                monitor.Fatal(sErrorResource);
            if (bQueryError)
                monitor.Fatal(sErrorQuery);
            if (bAGsNotHealthy)
                Fatal(sErrorAGNotHealthy);
        }

        /// <summary>
        /// Sets WRITE_LEASE_VALIDITY for the availability group named by CheckName and returns
        /// whether that succeeded. The first call also learns whether the server supports it: a
        /// major version below 15, or error 47116, marks it unsupported and later calls return true
        /// without touching the server.
        /// </summary>
        public bool UpdateWriteLease(SqlConnectionWrapper db, int conn_id, bool bLog)
        {
            if (m_writeLeaseChecked && !m_writeLeaseSupported)
                return true;

            int user = getUsers();
            if (db.State != ConnectionState.Open)
            {
                if (!Connect(db, conn_id, user))
                    return false;
            }

            if (!m_writeLeaseChecked)
            {
                // ServerVersion is taken up to its first dot, so "14.0.3000" gives 14 and is
                // marked unsupported; a version that does not parse falls through and the command
                // is tried.
                if (int.TryParse(db?.Connection?.ServerVersion?.Split('.')[0], out var majorVersion) && majorVersion < 15)
                {
                    m_writeLeaseChecked = true;
                    m_writeLeaseSupported = false;
                    return true;
                }
            }

            bool bWriteLease = false;
            string attribute;
            // ags.writelease only decides whether error 47116 logs the "not enabled" warning; the
            // command runs either way.
            if (Settings != null && Settings.TryGetValue("ags.writelease", out attribute) && !string.IsNullOrEmpty(attribute))
                bWriteLease = HostInfo.IsTrue(attribute);
            // Validity in seconds is the poll interval plus twice the lease timeout plus 2; with a
            // 15 s interval and a LeaseTimeout of 20 that is 15 + 40 + 2 = 57.
            int validity = CheckIntervalSeconds + AvailabilityGroup.LeaseTimeout * 2 + 2;
            // Doubling ']' keeps a name containing ']' inside the bracketed identifier.
            string query = string.Format("ALTER AVAILABILITY GROUP [{0}] SET (WRITE_LEASE_VALIDITY = {1});", CheckName.Replace("]", "]]"), validity);

            try
            {
                using (SqlCommand command = new SqlCommand(query, (SqlConnection)db))
                {
                    command.ExecuteNonQuery();
                }
                if (!m_writeLeaseChecked)
                {
                    m_writeLeaseChecked = true;
                    m_writeLeaseSupported = true;
                }
                return true;
            }
            catch (Exception exc)
            {
                SqlException sqlExc = exc as SqlException;
                // SQL errors are classified only until support has been recorded; after that every
                // failure is logged as error 8026 and returns false.
                if (sqlExc != null && !m_writeLeaseChecked)
                {
                    foreach (SqlError error in sqlExc.Errors)
                    {
                        switch (error.Number)
                        {
                            case 47116:
                                if (bWriteLease)
                                    Warning(8025, "[{0}] AGS write lease validity is not enabled.  To enable this feature, the AG must be re-created.", CheckName);
                                m_writeLeaseChecked = true;
                                m_writeLeaseSupported = false;
                                return true;
                            // 47119 returns true without recording anything, so the next call
                            // tries the command again.
                            case 47119:
                                return true;
                        }
                    }
                }
                Error(8026, "[{0}] AGS write lease validity update failed: {1}", CheckName, ExceptionFormatter.Format(exc));
                return false;
            }
        }

        /// <summary>
        /// Reports a level for the check itself and logs error 8101, unless Stop has run. The v1
        /// check passes its message as component and the diagnostics data as info, and state is the
        /// diagnostics state.
        /// </summary>
        private void raiseHealthEvent(string component, string info, int state)
        {
            lock (m_sync)
            {
                if (!m_shutdown)
                {
                    updateTargetHealth(null, state, CheckSpec, component);
                    Error(8101, "{0}\r\n{1}", component, info);
                }
            }
        }

        /// <summary>
        /// Raises UnresponsiveApplicationException for reason with Source set to CheckSpec, unless
        /// Stop has run; the lock makes the m_shutdown check and the raise one step with respect to
        /// Stop.
        /// </summary>
        private void Fatal(string reason)
        {
            var exc = new UnresponsiveApplicationException(reason);
            exc.Source = CheckSpec;
            lock (m_sync)
            {
                if (!m_shutdown)
                    handle(exc);
            }
        }

        /// <summary>
        /// The caller must hold m_sync. The lock is released for the duration of UnhandledError and
        /// taken back in finally, so the caller's lock statement exits with the same count it
        /// entered with.
        /// </summary>
        private void handle(Exception exc)
        {
            Monitor.Exit(m_sync);
            try
            {
                raiseError(exc);
            }
            finally
            {
                Monitor.Enter(m_sync);
            }
        }

        private void raiseError(Exception exc)
        {
            // With no subscriber the exception is dropped.
            if (UnhandledError != null)
                UnhandledError(exc);
        }

        private void updateTargetHealth(string targetValue, int healthLevel, string source, string reason)
        {
            // Handler exceptions are turned into UnhandledError so a faulty status handler cannot
            // stop the monitoring loop.
            if (StatusChanged != null)
            {
                try
                {
                    StatusChanged(targetValue, healthLevel, source, reason);
                }
                catch (Exception exc)
                {
                    raiseError(exc);
                }
            }
        }

        private void Log(int code, string format, params object[] args)
        {
            if (LogMessage != null)
                LogMessage(code, LogLevel.Informational, format, args);
        }

        private void Warning(int code, string format, params object[] args)
        {
            if (LogMessage != null)
                LogMessage(code, LogLevel.Warning, format, args);
        }

        private void Error(int code, string format, params object[] args)
        {
            if (LogMessage != null)
                LogMessage(code, LogLevel.Error, format, args);
        }

        /// <summary>
        /// Messages without a code use code 10000 at verbose level.
        /// </summary>
        void ILogger.Log(string format, params object[] args)
        {
            if (LogMessage != null)
                LogMessage(10000, LogLevel.Verbose, format, args);
        }

        void ILogger.Log(int code, string format, params object[] args)
        {
            if (LogMessage != null)
                LogMessage(code, LogLevel.Informational, format, args);
        }

        void ILogger.Warning(int code, string format, params object[] args)
        {
            if (LogMessage != null)
                LogMessage(code, LogLevel.Warning, format, args);
        }

        void ILogger.Error(int code, string format, params object[] args)
        {
            if (LogMessage != null)
                LogMessage(code, LogLevel.Error, format, args);
        }

        void ILogger.Error(Exception exc)
        {
            // Only the exception's ToString text is passed, as the single format argument, under
            // code 1001.
            if (LogMessage != null)
                LogMessage(1001, LogLevel.Error, "Unhandled exception: {0}", new object[] { exc.ToString() });
        }

        void ILogger.Log(int code, LogSource source, string format, params object[] args)
        {
            // The log level comes from LogCategoryNames.GetLevel for the given source.
            if (LogMessage != null)
                LogMessage(code, LogCategoryNames.GetLevel(source), format, args);
        }

        private bool ProbeConnection()
        {
            return false;
        }

        /// <summary>
        /// Returns true when any configured address is assigned to an up, non-loopback adapter, and
        /// also when no address rule is configured; false only when rules exist and none of their
        /// addresses is found.
        /// </summary>
        private bool isVirtualIpBound()
        {
            bool found = false;

            foreach (ClusterConfig.AddressRule rule in ClusterConfig.AddressRule.Parse(m_virtualIps))
            {
                found = true;

                // Both sides go through HostInfo.ParseAddress so each address is compared as an
                // IPAddress rather than as text.
                IPAddress addr = HostInfo.ParseAddress(rule.Address);
                foreach (NetworkAdapter adapter in NetworkAdapter.GetAdapters())
                {
                    if (!adapter.IsUp || adapter.IsLoopback)
                        continue;

                    foreach (NetworkInterface.AdapterAddress addrInfo in adapter.GetAddresses())
                    {
                        if (addr.Equals(HostInfo.ParseAddress(addrInfo.Address)))
                            return true;
                    }
                }
            }

            return !found;
        }

        /// <summary>
        /// True only when the service, CheckName by default, reports Running; any exception is
        /// raised through UnhandledError and counts as not running.
        /// </summary>
        private bool isServicePresent(string svcName = null)
        {
            try
            {
                if (svcName == null)
                    svcName = CheckName;
                using (ServiceChecker svc = new ServiceChecker(svcName, false))
                {
                    return svc.GetState() == ServiceChecker.ServiceStatus.Running;
                }
            }
            catch (Exception exc)
            {
                raiseError(exc);
                return false;
            }
        }

        /// <summary>
        /// Builds per-replica health for the availability group named CheckName from two queries:
        /// one row per replica for mode, connection state, role and failover, then one row per
        /// database replica that can only mark its replica unhealthy or offline.
        /// </summary>
        private Dictionary<string, ReplicaHealth> spGetAGHealth(SqlConnectionWrapper db)
        {
            Dictionary<string, ReplicaHealth> replicas = new Dictionary<string, ReplicaHealth>();

            // Get the availability group
            if (m_availabilityGroup == null)
                throw new Exception(CheckName + " not found.");

            // Build the replica-level health check
            string sql =
                "SELECT " +
                    "ar.replica_server_name, " +
                    "ar.availability_mode_desc, " +
                    "ars.connected_state_desc, " +
                    "ars.role_desc, " +
                    "ag.db_failover " +
                "FROM " +
                    "sys.dm_hadr_availability_replica_states ars " +
                    "JOIN sys.availability_replicas ar on ars.replica_id = ar.replica_id " +
                    "JOIN sys.availability_groups ag on ar.group_id = ag.group_id " +
                "WHERE " +
                    "ag.name = @agName; " +
                "";

            // Build the database-level health check
            string sql2 =
                "SELECT " +
                    "ar.replica_server_name, " +
                    "db_name(drs.database_id)[database_name], " +
                    "drs.synchronization_health_desc, " +
                    "db.state_desc " +
                "FROM " +
                    "sys.dm_hadr_database_replica_states drs " +
                    "JOIN sys.availability_replicas ar on drs.replica_id = ar.replica_id " +
                    "JOIN sys.availability_groups ag on ar.group_id = ag.group_id " +
                    "LEFT JOIN sys.databases db on db.database_id = drs.database_id and drs.is_local = 1 " +
                "WHERE " +
                    "ag.name = @agName;";

            // Fetch the replica-level health
            using (SqlCommand cmd = new SqlCommand(sql, (SqlConnection)db))
            {
                // The group name is passed as a parameter rather than spliced into the SQL text.
                cmd.Parameters.AddWithValue("@agName", CheckName);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Host, Availability_Mode, Connected_State, Role, DB Failover
                    while (reader.Read())
                    {
                        // For a named instance such as "HOST\INST" only "HOST" is kept, so two
                        // instances on one machine map to the same key and the first row read
                        // wins.
                        string replicaName = reader[0].ToString().Split('\\')[0];   // Replica may be a named instance. Strip to the machine name.
                        string availabilityMode = reader[1].ToString();
                        string connectedState = reader[2].ToString();
                        string dbFailover = reader[4].ToString();
                        // db_failover is accepted as either a boolean or a number, so "True" and
                        // "1" both count as enabled and "0" or an empty value does not.
                        bool automatic_failover = (bool.TryParse(dbFailover, out bool bfv) && bfv) || (int.TryParse(dbFailover, out int fv) && fv != 0);

                        if (!replicas.ContainsKey(replicaName))
                            replicas.Add(replicaName, new ReplicaHealth {
                                ReplicaName = replicaName,
                                AvailabilityMode = availabilityMode,
                                ConnectedState = connectedState,
                                SyncHealthy = true,
                                DatabaseOnline = true,
                                RoleDescription = reader[3].ToString(),
                                FailoverEnabled = automatic_failover
                            }); // Start with healthy = true;
                    }
                }
            }

            // Fetch the database-level health
            using (SqlCommand cmd = new SqlCommand(sql2, (SqlConnection)db))
            {
                cmd.Parameters.AddWithValue("@agName", CheckName);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Host, Database, Health, State
                    while (reader.Read())
                    {
                        string replicaName = reader[0].ToString().Split('\\')[0];   // Replica may be a named instance. Strip to the machine name.
                        string database = reader[1].ToString();
                        string health = reader[2].ToString();
                        string state = reader[3].ToString();

                        bool healthy = health.Equals("HEALTHY", StringComparison.OrdinalIgnoreCase);
                        // The database state comes from a LEFT JOIN limited to local rows, so
                        // non-local rows carry a null state that reads as an empty string and
                        // counts as online.
                        bool online = string.IsNullOrEmpty(state) || state.Equals("ONLINE", StringComparison.OrdinalIgnoreCase);

                        if (!healthy || !online)
                        {
                            ReplicaHealth replica;
                            if (replicas.TryGetValue(replicaName, out replica))
                            {
                                // AND-ing means one unhealthy or offline database is enough to
                                // mark the whole replica, and later healthy rows cannot clear it.
                                replica.SyncHealthy &= healthy;
                                replica.DatabaseOnline &= online;
                            }
                            else
                            {
                                // the replica doesn't exist
                                replicas.Add(replicaName, new ReplicaHealth {
                                    ReplicaName = replicaName,
                                    AvailabilityMode = "NOT_PRESENT",
                                    ConnectedState = "NOT_PRESENT",
                                    SyncHealthy = healthy,
                                    DatabaseOnline = online,
                                    RoleDescription = ""
                                });
                            }
                        }
                    }
                }
            }

            // Replicas that appear only in database rows are added with mode and state NOT_PRESENT
            // and failover off, so check_ags_health_v2 treats them as unexpected.
            return replicas;
        }
    }
}
