/*
 * Holds the cluster manager's lookup tables and the helpers that read them. A static constructor
 * builds shared, process-wide tables: a catalogue of default settings, a map from types to slot
 * values, registries of application kinds, and two tables of resource counters exposed as tuple
 * sequences. Each instance gets its own dictionaries from InitializeState, most of them keyed by
 * upper-cased names, and the public accessors upper-case their argument before every lookup.
 * Virtual hosts can point at other hosts through entries of kind Complete, and the link helpers
 * follow such pointers exactly one level. TryAttach, Attach and Detach keep the parent references
 * on the pointed-to host in step with the pointing host's node list.
 */
namespace ClusterManagement {
    public partial class ClusterManager : Policy.AuthenticatorEntry {
        /// <summary>
        /// Runs once per process, before the first use of the class. It fills every static table
        /// read by the instance members below, so those tables are never null while an instance is
        /// in use. Each Dictionary.Add here throws on a repeated key, so a duplicate entry added to
        /// any table would make the type fail to initialise.
        /// </summary>
        static ClusterManager() {
            // Built-in setting descriptors. Every DefaultValue is a string whatever DataType says,
            // so an "int" default such as "14" has to be parsed by whoever reads it. Features
            // holds comma-separated codes, and an empty string is a valid value. Several of those
            // codes ("SQL", "SVC", "DCK", "AGS") also appear as the code argument in the
            // RegisterApplicationType calls further down. Editions and Advanced are set only on
            // some entries; entries that omit them keep whatever default ConfigSetting gives those
            // properties.
            DefaultConverters = new Cluster.ConfigSetting[] {
                new Cluster.ConfigSetting { Key = "cluster.description", Name = "GroupDescription", Category = "General", DataType = "string", DefaultValue = "", Features = "", Component = "dxvhost", Description = "The server group description." },
                new Cluster.ConfigSetting { Key = "timeout.clientlogin", Name = "ClientLoginTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "14", Features = "CLUST,NAT,TUN", Component = "dxvhost", Description = "Remote client login timeout, in seconds.", Advanced = true },
                new Cluster.ConfigSetting { Key = "timeout.ags", Name = "AgsTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "30", Features = "AGS", Component = "dxvhost", Description = "The duration the system will wait for an availability group replica to change role to primary, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.ags.demote", Name = "AgsTimeoutDemote", Category = "Timeouts", DataType = "int", DefaultValue = "300", Features = "AGS", Component = "dxvhost", Description = "The duration the system will wait for an availability group replica to change role to secondary, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.pathrecheck", Name = "PathRecheckTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "120", Features = "", Component = "dxvhost", Description = "The duration the system path watcher will wait before re-checking application paths, in seconds. This is also the maximum duration the system will take to notice an inaccessible path.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.vhost_retry", Name = "VhostRetryTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "120", Features = "", Component = "dxvhost", Description = "The duration the system will wait after a Vhost start failure before attempting another, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "delay.stopnode", Name = "DelayStopNode", Category = "Timeouts", DataType = "int", DefaultValue = "2", Features = "", Component = "dxvhost", Description = "The deactivation delay of an IP address after the address is removed (prevents false-positive duplicate addresses), in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "delay.startnode", Name = "DelayStartNode", Category = "Timeouts", DataType = "int", DefaultValue = "4", Features = "", Component = "dxvhost", Description = "The activation delay of an IP address after the address is added, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.script", Name = "ScriptTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "300", Features = "", Component = "dxvhost", Description = "The timeout period for a pre/post script to complete before taking actions, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.docker", Name = "DockerTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "5", Features = "DCK", Component = "dxvhost", Description = "The timeout period for a Docker container to return a running state after the container is added to a Vhost, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.filesystem", Name = "FileSystemTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "120", Features = "", Component = "dxvhost", Description = "The timeout period for a system path to appear before taking action, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.sql", Name = "SqlServerConnectTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "45", Features = "", Component = "dxvhost", Description = "The timeout period for connecting to SQL Server, in seconds.  Must be greater than 0.", Editions = "DxEnterprise,DxPlus" },
                new Cluster.ConfigSetting { Key = "timeout.sql.startup", Name = "SqlServerStartupTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "300", Features = "", Component = "dxvhost", Description = "The timeout period for SQL Server to start, in seconds.  0 = timeout disabled.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.sql.shutdown", Name = "SqlServerShutdownTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "300", Features = "", Component = "dxvhost", Description = "The timeout period for SQL Server to cleanly shut down, in seconds.  0 = timeout disabled.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "timeout.scriptupgrade", Name = "ScriptUpgradeTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "0", Features = "SQL", Component = "dxvhost", Description = "The timeout period for a starting SQL instance to complete script upgrade mode, in seconds.  0 = timeout disabled.", Editions = "DxEnterprise", Advanced = true },
                new Cluster.ConfigSetting { Key = "timeout.createprocess", Name = "CreateProcessTimeout", Category = "Timeouts", DataType = "int", DefaultValue = "30", Features = "", Component = "dxvhost", Description = "The timeout period for creating a new worker process, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "instance.regexcept", Name = "SQLRegistryReplicationExceptions", Category = "General", DataType = "string", DefaultValue = "", Features = "SQL", Component = "dxvhost", Description = "List of registry paths and prefixes to exclude from replication, comma-delimited.  Syntax: <+|-><S|V>:<subpath>.  \"+\" causes <subpath> to be excluded from replication, \"-\" causes <subpath> to be included.  \"S\" indicates that <subpath> refers to a key, \"V\" a value.", Editions = "DxEnterprise", Advanced = true },
                new Cluster.ConfigSetting { Key = "activation.enabled", Name = "AutoReactivateEnabled", Category = "Licensing", DataType = "bool", DefaultValue = "false", Features = "", Component = "dxvhost", Description = "Enable or disable automatic re-activation." },
                new Cluster.ConfigSetting { Key = "activation.server", Name = "AutoReactivateServer", Category = "Licensing", DataType = "string", DefaultValue = "activation.vendor.example", Features = "", Component = "dxvhost", Description = "Server to use for automatic re-activation.", Advanced = true },
                new Cluster.ConfigSetting { Key = "http.enabled", Name = "HttpEnabled", Category = "General", DataType = "bool", DefaultValue = "true", Features = "", Component = "dxvhost", Description = "Enable or disable the built-in HTTP server used for web administration.", Advanced = true },
                new Cluster.ConfigSetting { Key = "http.port", Name = "HttpPort", Category = "General", DataType = "int", DefaultValue = "7985", Features = "", Component = "dxvhost", Description = "Listening port for built-in HTTP server used for web administration.", Advanced = true },
                new Cluster.ConfigSetting { Key = "admin.session.maxage", Name = "AdminSessionMaxAge", Category = "General", DataType = "int", DefaultValue = "900", Features = "", Component = "dxvhost", Description = "Maximum age of administration session cookie, in seconds." },
                new Cluster.ConfigSetting { Key = "sql.agentalert.enabled", Name = "SqlAgentAlertsEnabled", Category = "SQL", DataType = "bool", DefaultValue = "true", Features = "SQL", Component = "dxvhost", Description = "Enable availability alerts for SQL Agent.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "sql.domainname", Name = "SqlDomainName", Category = "SQL", DataType = "string", DefaultValue = "", Features = "SQL", Component = "dxvhost", Description = "Domain suffix to use when connecting to SQL Server with Kerberos authentication", Editions = "DxEnterprise,DxPlus" },
                new Cluster.ConfigSetting { Key = "sql.encrypt", Name = "SqlEncrypt", Category = "SQL", DataType = "string", DefaultValue = "off", Features = "SQL", Component = "dxvhost", Description = "Default client encryption mode to use when connecting to SQL Server.  Possible values include \"optional\", \"mandatory\", and \"strict\".", Editions = "DxEnterprise,DxPlus" },
                new Cluster.ConfigSetting { Key = "sql.forcehostname", Name = "SqlForceHostname", Category = "SQL", DataType = "bool", DefaultValue = "false", Features = "SQL", Component = "dxvhost", Description = "Set to true to have the SQL Server client connect to the local host name instead of \".\", in order to validate the server TLS certificate.  Automatically enabled when sql.encrypt=strict.", Editions = "DxEnterprise,DxPlus", Advanced = true },
                new Cluster.ConfigSetting { Key = "sql.connectionredundancy", Name = "SqlConnectionRedundancy", Category = "SQL", DataType = "int", DefaultValue = "1", Features = "SQL", Component = "dxvhost", Description = "Number of redundant connections to retain for SQL Server health monitoring.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "use.agsmonitor2", Name = "UseAgsMonitor2", Category = "AGS", DataType = "bool", DefaultValue = "false", Features = "AGS", Component = "dxvhost", Description = "Use sp_server_diagnostics health monitoring for Availability Groups. Note: run 'dxcli reload-monitored-ags <target_node>' to commit.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "ags.demotedelay", Name = "DemoteDelay", Category = "AGS", DataType = "int", DefaultValue = "3", Features = "AGS", Component = "dxvhost", Description = "The duration the system waits after issuing a demotion for Availability Groups, in seconds, to allow all replicas to sync.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "ags.demoteoffline", Name = "DemoteOffline", Category = "AGS", DataType = "bool", DefaultValue = "true", Features = "AGS", Component = "dxvhost", Description = "Whether to set the primary replica offline on demotion for Availability Groups.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "ags.quorum", Name = "AgsQuorum", Category = "AGS", DataType = "bool", DefaultValue = "true", Features = "AGS", Component = "dxvhost", Description = "Enable or disable automatic quorum for Availability Groups.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "ags.dbhealthcheck", Name = "AgsDbHealthCheck", Category = "AGS", DataType = "bool", DefaultValue = "true", Features = "AGS", Component = "dxvhost", Description = "Enable or disable database-level health checking for Availability Groups.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "ags.writelease", Name = "AgsWriteLease", Category = "AGS", DataType = "bool", DefaultValue = "false", Features = "AGS", Component = "dxvhost", Description = "Enable or disable write lease feature when creating Availability Groups.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "svc.consecutivefailcount", Name = "ServiceConsecutiveFailCount", Category = "Generic Services", DataType = "int", DefaultValue = "1", Features = "SVC", Component = "dxvhost", Description = "Number of consecutive monitoring failures before a generic service is considered to have failed.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "quorum.size", Name = "QuorumSize", Category = "Quorum", DataType = "string", DefaultValue = "0", Features = "CLUST", Component = "dxvhost", Description = "The required quorum size for the overall cluster to be active. Value can be either number of alive members, a percent of the alive members, or the maximum down members. When the threshold is not met, all vhosts and applications are shut down cluster-wide. Note that this functions separately from AGS quorum. Default is zero (0).\n  E.g.\n    (1) = at least one alive member required\n    (-2) = up to two down members are allowed\n    (75%) = at least 75% of alive members required" },
                new Cluster.ConfigSetting { Key = "cluster.maintenance_mode", Name = "GroupMaintenanceMode", Category = "General", DataType = "bool", DefaultValue = "false", Features = "", Component = "dxvhost", Description = "Administratively disable automatic failovers for the entire group." },
                new Cluster.ConfigSetting { Key = "allocator.enabled", Name = "AllocatorEnabled", Category = "Allocation Settings", DataType = "bool", DefaultValue = "true", Features = "", Component = "dxvhost", Description = "Enable or Disable allocation.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "allocator.alerts", Name = "AllocatorAlerts", Category = "Allocation Settings", DataType = "bool", DefaultValue = "true", Features = "", Component = "dxvhost", Description = "Enable or Disable allocation alerts.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "interval.processor", Name = "IntervalProcessor", Category = "Sampling Intervals", DataType = "int", DefaultValue = "120", Features = "", Component = "dxvhost", Description = "The duration the processor is sampled to calculate average use, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "interval.memory", Name = "IntervalMemory", Category = "Sampling Intervals", DataType = "int", DefaultValue = "1", Features = "", Component = "dxvhost", Description = "The duration the system memory is sampled to calculate average use, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "interval.disk", Name = "IntervalDisk", Category = "Sampling Intervals", DataType = "int", DefaultValue = "120", Features = "", Component = "dxvhost", Description = "The duration the disk I/O is sampled to calculate average use, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "interval.network", Name = "IntervalNetwork", Category = "Sampling Intervals", DataType = "int", DefaultValue = "120", Features = "", Component = "dxvhost", Description = "The duration the network is sampled to calculate average use, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "interval.eventfilter", Name = "IntervalEventFilter", Category = "Sampling Intervals", DataType = "int", DefaultValue = "15", Features = "", Component = "dxvhost", Description = "The duration to collect additional matching events for global alert policies before sending an email message, in seconds.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "perf_broadcast.enabled", Name = "PerfBroadcastEnabled", Category = "Broadcast Settings", DataType = "bool", DefaultValue = "false", Features = "", Component = "dxvhost", Description = "Enable or Disable performance statistics broadcast. True via UDP. False via TCP.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "garp.enable", Name = "GratuitousARP", Category = "Broadcast Settings", DataType = "bool", DefaultValue = "true", Features = "", Component = "dxvhost", Description = "Enable or Disable sending gratuitous ARP. Currently implemented on Linux only.", Editions = "DxEnterprise", Advanced = true },
                new Cluster.ConfigSetting { Key = "pathwatcher.enable", Name = "PathWatcher", Category = "Storage Management", DataType = "bool", DefaultValue = "true", Features = "", Component = "dxvhost", Description = "Enable or Disable Pathwatcher.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "diskwatcher.enable", Name = "DiskWatcher", Category = "Storage Management", DataType = "bool", DefaultValue = "true", Features = "STO", Component = "dxvhost", Description = "Enable or Disable failover based on availability of Vhost diskgroups.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "telemetry.disable", Name = "TelemetryDisable", Category = "General", DataType = "bool", DefaultValue = "false", Features = "", Component = "dxvhost", Description = "Disable reporting of anonymized usage statistics" },
                new Cluster.ConfigSetting { Key = "limit.processes", Name = "MaxProcesses", Category = "System Settings", DataType = "int", DefaultValue = "10", Features = "", Component = "dxvhost", Description = "The number of processes the system allows to be worked on in parallel.", Editions = "DxEnterprise" },
                new Cluster.ConfigSetting { Key = "witness.interval", Name = "WitnessInterval", Category = "Witness", DataType = "int", DefaultValue = "5", Features = "", Component = "dxvhost", Description = "The interval to re-validate access to the witness, in seconds.", Advanced = true },
                new Cluster.ConfigSetting { Key = "witness.timeout", Name = "WitnessTimeout", Category = "Witness", DataType = "int", DefaultValue = "120", Features = "", Component = "dxvhost", Description = "The time to wait to acquire the witness before shutting down active applications, in seconds.", Advanced = true },
                new Cluster.ConfigSetting { Key = "witness.path", Name = "WitnessPath", Category = "Witness", DataType = "string", DefaultValue = "", Features = "", Component = "dxvhost", Description = "The network share(s) used as cluster witness. Applicable for cluster with host-based bi-directional replication. Delimited by comma.\ne.g. \\\\server1\\share1", Advanced = true },
                new Cluster.ConfigSetting { Key = "witness.user", Name = "WitnessUser", Category = "Witness", DataType = "string", DefaultValue = "", Features = "", Component = "dxvhost", Description = "User account used to access witness share(s) (e.g. Domain\\userName)", Advanced = true },
                new Cluster.ConfigSetting { Key = "witness.password", Name = "WitnessUserPassword", Category = "Witness", DataType = "string", DefaultValue = "", Features = "", Component = "dxvhost", Description = "User password used to access witness share(s).", Advanced = true }
            };
            // Maps each type to a Slot value. Keys must be unique, but slot values may repeat. For
            // example, SerializationContext, ConnectionFactory and DefaultResource all map to
            // Slot0, and UserEntry and GroupEntry share Slot8.
            System.Collections.Generic.Dictionary<System.Type, ClusterManager.Slot> v = new System.Collections.Generic.Dictionary<System.Type, ClusterManager.Slot>();
            v.Add(typeof(ClusterManager.VirtualHost), ClusterManager.Slot.Slot1);
            v.Add(typeof(ClusterManager.ResourceFilter), ClusterManager.Slot.Slot3);
            v.Add(typeof(ClusterManager.WitnessConfig), ClusterManager.Slot.Slot4);
            v.Add(typeof(ClusterManager.AuthenticatorConfig), ClusterManager.Slot.Slot5);
            v.Add(typeof(ClusterManager.SerializationContext), ClusterManager.Slot.Slot0);
            v.Add(typeof(ClusterManager.UserEntry), ClusterManager.Slot.Slot8);
            v.Add(typeof(ClusterManager.GroupEntry), ClusterManager.Slot.Slot8);
            v.Add(typeof(ClusterManager.Tunnel), ClusterManager.Slot.Slot9);
            v.Add(typeof(Policy.AddressFilter), ClusterManager.Slot.Slot10);
            v.Add(typeof(ClusterManager.SqlAgConfig), ClusterManager.Slot.Slot11);
            v.Add(typeof(C.ConnectionFactory), ClusterManager.Slot.Slot0);
            v.Add(typeof(ClusterManager.DefaultResource), ClusterManager.Slot.Slot0);
            TypeHandlers = v;
            // A single DefaultResource instance created once and shared by every user of the
            // static field.
            DefaultContext = new ClusterManager.DefaultResource();
            SpecialChars = new char[]{'='};
            // The four application-type indexes start empty here and are filled only by the
            // RegisterApplicationType calls that follow, so they must be created first. FindByKind
            // reads TypeByKind and the generic FindByType reads TypeByClrType.
            TypeByName = new System.Collections.Generic.Dictionary<string, ClusterManager.ApplicationInfo>();
            TypeByAlias = new System.Collections.Generic.Dictionary<string, ClusterManager.ApplicationInfo>();
            TypeByKind = new System.Collections.Generic.Dictionary<Cluster.UnitState, ClusterManager.ApplicationInfo>();
            TypeByClrType = new System.Collections.Generic.Dictionary<System.Type, ClusterManager.ApplicationInfo>();
            // Registers seven application kinds. Each call passes the CLR type, a lower-case name,
            // an upper-case code and a unit state. Registering the same unit state or type twice
            // would hit a duplicate key if RegisterApplicationType uses Add.
            RegisterApplicationType(typeof(ClusterManager.ServiceInstance), "instance", "SQL", Cluster.UnitState.Instance);
            RegisterApplicationType(typeof(ClusterManager.Service), "service", "SVC", Cluster.UnitState.Service);
            RegisterApplicationType(typeof(ClusterManager.FileShare2), "fileshare", "VFS", Cluster.UnitState.FileShare);
            RegisterApplicationType(typeof(ClusterManager.DockerContainer), "docker", "DCK", Cluster.UnitState.Docker);
            RegisterApplicationType(typeof(ClusterManager.AgsService), "ags", "AGS", Cluster.UnitState.Ags);
            RegisterApplicationType(typeof(ClusterManager.PgsqlReplication), "pgsql-replication", "PGR", Cluster.UnitState.PgsqlReplication);
            RegisterApplicationType(typeof(ClusterManager.PgsqlSharedDatabase), "pgsql-shared", "PGS", Cluster.UnitState.PgsqlShared);
            // Counters keyed by public name. There are sixteen rows: four resources (processor,
            // memory, network, disk) for each of four scopes (Node, Instance, Service, Docker).
            // The boolean argument is true only on the Node rows.
            SettingsByName = new System.Collections.Generic.Dictionary<string, ClusterManager.CounterInfo>();
            SettingsByName.Add("processor-consumption", new ClusterManager.CounterInfo("processor", true, Cluster.UnitState.Node));
            SettingsByName.Add("system-free-memory", new ClusterManager.CounterInfo("memory", true, Cluster.UnitState.Node));
            SettingsByName.Add("system-networking", new ClusterManager.CounterInfo("network", true, Cluster.UnitState.Node));
            SettingsByName.Add("system-disk-io", new ClusterManager.CounterInfo("disk", true, Cluster.UnitState.Node));
            SettingsByName.Add("instance-processor", new ClusterManager.CounterInfo("processor", false, Cluster.UnitState.Instance));
            SettingsByName.Add("instance-working-set", new ClusterManager.CounterInfo("memory", false, Cluster.UnitState.Instance));
            SettingsByName.Add("instance-networking", new ClusterManager.CounterInfo("network", false, Cluster.UnitState.Instance));
            SettingsByName.Add("instance-disk-io", new ClusterManager.CounterInfo("disk", false, Cluster.UnitState.Instance));
            SettingsByName.Add("service-processor", new ClusterManager.CounterInfo("processor", false, Cluster.UnitState.Service));
            SettingsByName.Add("service-working-set", new ClusterManager.CounterInfo("memory", false, Cluster.UnitState.Service));
            SettingsByName.Add("service-networking", new ClusterManager.CounterInfo("network", false, Cluster.UnitState.Service));
            SettingsByName.Add("service-disk-io", new ClusterManager.CounterInfo("disk", false, Cluster.UnitState.Service));
            SettingsByName.Add("docker-processor", new ClusterManager.CounterInfo("processor", false, Cluster.UnitState.Docker));
            SettingsByName.Add("docker-working-set", new ClusterManager.CounterInfo("memory", false, Cluster.UnitState.Docker));
            SettingsByName.Add("docker-networking", new ClusterManager.CounterInfo("network", false, Cluster.UnitState.Docker));
            SettingsByName.Add("docker-disk-io", new ClusterManager.CounterInfo("disk", false, Cluster.UnitState.Docker));
            // A second, parallel table with the same sixteen resource/scope pairs under "alloc-"
            // names. It holds its own CounterInfo objects, so changing one table's entry does not
            // touch the other.
            SettingsByAlias = new System.Collections.Generic.Dictionary<string, ClusterManager.CounterInfo>();
            SettingsByAlias.Add("alloc-node-processor", new ClusterManager.CounterInfo("processor", true, Cluster.UnitState.Node));
            SettingsByAlias.Add("alloc-node-memory", new ClusterManager.CounterInfo("memory", true, Cluster.UnitState.Node));
            SettingsByAlias.Add("alloc-node-network", new ClusterManager.CounterInfo("network", true, Cluster.UnitState.Node));
            SettingsByAlias.Add("alloc-node-disk", new ClusterManager.CounterInfo("disk", true, Cluster.UnitState.Node));
            SettingsByAlias.Add("alloc-instance-processor", new ClusterManager.CounterInfo("processor", false, Cluster.UnitState.Instance));
            SettingsByAlias.Add("alloc-instance-memory", new ClusterManager.CounterInfo("memory", false, Cluster.UnitState.Instance));
            SettingsByAlias.Add("alloc-instance-network", new ClusterManager.CounterInfo("network", false, Cluster.UnitState.Instance));
            SettingsByAlias.Add("alloc-instance-disk", new ClusterManager.CounterInfo("disk", false, Cluster.UnitState.Instance));
            SettingsByAlias.Add("alloc-service-processor", new ClusterManager.CounterInfo("processor", false, Cluster.UnitState.Service));
            SettingsByAlias.Add("alloc-service-memory", new ClusterManager.CounterInfo("memory", false, Cluster.UnitState.Service));
            SettingsByAlias.Add("alloc-service-network", new ClusterManager.CounterInfo("network", false, Cluster.UnitState.Service));
            SettingsByAlias.Add("alloc-service-disk", new ClusterManager.CounterInfo("disk", false, Cluster.UnitState.Service));
            SettingsByAlias.Add("alloc-docker-processor", new ClusterManager.CounterInfo("processor", false, Cluster.UnitState.Docker));
            SettingsByAlias.Add("alloc-docker-memory", new ClusterManager.CounterInfo("memory", false, Cluster.UnitState.Docker));
            SettingsByAlias.Add("alloc-docker-network", new ClusterManager.CounterInfo("network", false, Cluster.UnitState.Docker));
            SettingsByAlias.Add("alloc-docker-disk", new ClusterManager.CounterInfo("disk", false, Cluster.UnitState.Docker));
            // Enumerable.Select is lazy, so MappingRules is not a stored list. Every enumeration
            // walks SettingsByName again and calls EntryProjector.Project on each pair. Any later
            // change to SettingsByName therefore shows up in the next enumeration.
            MappingRules = System.Linq.Enumerable.Select<System.Collections.Generic.KeyValuePair<string, ClusterManager.CounterInfo>, System.ValueTuple<string, string, bool, Cluster.UnitState>>(SettingsByName, new System.Func<System.Collections.Generic.KeyValuePair<string, ClusterManager.CounterInfo>, System.ValueTuple<string, string, bool, Cluster.UnitState>>(ClusterManager.EntryProjector.Instance.Project));
            // Works the same way as MappingRules, but projects the alias table and uses
            // ProjectValue instead of Project. The two sequences can differ in how they fill their
            // tuples even where a name and an alias hold equal CounterInfo values.
            ExtraRules = System.Linq.Enumerable.Select<System.Collections.Generic.KeyValuePair<string, ClusterManager.CounterInfo>, System.ValueTuple<string, string, bool, Cluster.UnitState>>(SettingsByAlias, new System.Func<System.Collections.Generic.KeyValuePair<string, ClusterManager.CounterInfo>, System.ValueTuple<string, string, bool, Cluster.UnitState>>(ClusterManager.EntryProjector.Instance.ProjectValue));
        }
        /// <summary>
        /// Returns an XML document listing the available counters. Only SettingsByName is used, so
        /// the "alloc-" aliases never appear in it.
        /// </summary>
        public static string ExportCounterXml() {
            System.Text.StringBuilder v = new System.Text.StringBuilder();
            v.Append("<?xml version=\"1.0\"  ?><result><counters>");
            // A fixed "system-down" counter is always written first. It is not in SettingsByName.
            v.Append("<counter scope=\"system\">system-down</counter>");
            // Only Node rows get scope "system"; Instance, Service and Docker rows all get
            // "instance". For example, the pair "docker-working-set" → ("memory", false, Docker)
            // produces <counter scope="instance" resource="memory">docker-working-set</counter>.
            // Names and keys are inserted as they are, with no escaping.
            foreach (System.Collections.Generic.KeyValuePair<string, ClusterManager.CounterInfo> x in SettingsByName) v.Append(string.Format("<counter scope=\"{0}\" resource=\"{1}\">{2}</counter>", x.Value.Mode == Cluster.UnitState.Node ? "system" : "instance", x.Value.Name, x.Key));
            v.Append("</counters></result>");
            return v.ToString();
        }
        /// <summary>
        /// An instance property that returns the shared static sequence, so it yields the same rows
        /// on every instance. Each enumeration re-runs the projection.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.ValueTuple<string, string, bool, Cluster.UnitState>> PrimaryBindings {
            get {
                return MappingRules;
            }
        }
        /// <summary>
        /// Exposes the alias-based sequence in the same way as PrimaryBindings.
        /// </summary>
        public System.Collections.Generic.IEnumerable<System.ValueTuple<string, string, bool, Cluster.UnitState>> SecondaryBindings {
            get {
                return ExtraRules;
            }
        }
        /// <summary>
        /// Creates every per-instance collection. The lookup and enumeration methods below
        /// dereference these fields without null checks, so this must run before any of them is
        /// called.
        /// </summary>
        private void InitializeState() {
            MemberCache = new System.Collections.Generic.Dictionary<string, ClusterManager.VirtualHost>();
            FactoryRegistry = new System.Collections.Generic.Dictionary<string, ClusterManager.Contact>();
            CreatorCache = new System.Collections.Generic.Dictionary<ClusterManager.PolicyKey, ClusterManager.ResourceFilter>();
            Intervals = new System.Collections.Generic.Dictionary<string, int>();
            AliasMap = new System.Collections.Generic.Dictionary<string, ClusterManager.AuthenticatorConfig>();
            NameMappings = new System.Collections.Generic.Dictionary<string, string>();
            ValidatorMap = new System.Collections.Generic.Dictionary<string, ClusterManager.Tunnel>();
            ResolverMap = new System.Collections.Generic.Dictionary<string, Policy.AddressFilter>();
            ConstructorMap = new System.Collections.Generic.Dictionary<string, ClusterManager.UserEntry>();
            ParserMap = new System.Collections.Generic.Dictionary<string, ClusterManager.GroupEntry>();
            Connector = new C.ConnectionFactory();
            // Fourteen entries, with index 0 holding the manager itself. The other entries stay
            // null until they are set outside this method.
            Slots = new Policy.AuthenticatorEntry[14];
            Slots[0] = this;
            Context = null;
            WriterMap = new System.Collections.Generic.Dictionary<string, ClusterManager.SqlAgConfig>();
            // Revision starts at ulong.MaxValue rather than zero.
            Revision = ulong.MaxValue;
            // Clears the access control list by passing an explicit null, cast so that the
            // AccessList overload is the one chosen.
            this.SetAccessControl((Policy.AccessList)null);
        }
        /// <summary>
        /// Callers always get a fully initialised manager, because this constructor passes false to
        /// the private one.
        /// </summary>
        public ClusterManager() : this(false) {
        }
        /// <summary>
        /// Passing true skips InitializeState and leaves every collection null. Using such an
        /// instance with any accessor here throws NullReferenceException until the fields are
        /// filled some other way.
        /// </summary>
        private ClusterManager(bool v) {
            if (!v) this.InitializeState();
        }
        /// <summary>
        /// Returns null when the key is unknown. Otherwise it returns DescribeResource applied to
        /// the StatusKey of the matching filter. Because the lookup goes through TryGetMetric, the
        /// key's Type and Id are matched after upper-casing.
        /// </summary>
        public string ReadValue(ClusterManager.PolicyKey v) {
            ClusterManager.ResourceFilter w = null;
            if (this.TryGetMetric(v, out w)) return DescribeResource(w.StatusKey()); else return null;
        }
        /// <summary>
        /// Finds a resource by its upper-cased key in the PostStartScript map of each host. It
        /// returns the first hit whose host also HasLink to the node name w. Hosts are scanned in
        /// MemberCache order, so if several linked hosts hold the same key, the first one
        /// enumerated wins. A null v throws at ToUpper.
        /// </summary>
        public ClusterManager.Resource FindByType(string v, string w) {
            string x = v.ToUpper();
            ClusterManager.Resource y;
            // A host that contains the key but has no link to w is skipped and the scan continues,
            // so a later host may still match.
            foreach (ClusterManager.VirtualHost aa in this.Entities()) if (aa.PostStartScript.TryGetValue(x, out y) && this.HasLink(aa, w)) return y;
            return null;
        }
        /// <summary>
        /// Builds the composite key "&lt;label&gt;:&lt;NAME&gt;" from the label registered for the
        /// unit state. For example, a label "L" with w = "db1" gives "L:DB1", which FindByType then
        /// searches for. An unregistered kind returns null without scanning any host.
        /// </summary>
        public ClusterManager.Resource FindByKind(Cluster.UnitState v, string w, string x) {
            ClusterManager.ApplicationInfo y;
            if (TypeByKind.TryGetValue(v, out y)) return this.FindByType(string.Concat(y.Label, ":", w.ToUpper()), x); else return null;
        }
        /// <summary>
        /// A typed form of the lookup. It takes the label from the registration for TResource and
        /// casts the result with "as". That means a resource found under the key but of a different
        /// class comes back as null rather than throwing.
        /// </summary>
        public TResource FindByType<TResource>(string v, string w) where TResource : ClusterManager.Resource {
            // The base Resource type is never registered, so asking for it is rejected outright.
            // Trace.Assert stays active in release builds when the TRACE symbol is defined.
            System.Diagnostics.Trace.Assert(typeof(TResource) != typeof(ClusterManager.Resource));
            ClusterManager.ApplicationInfo x;
            // An unregistered TResource yields default(TResource), which is null because TResource
            // is a reference type.
            if (TypeByClrType.TryGetValue(typeof(TResource), out x)) return this.FindByType(string.Concat(x.Label, ":", v.ToUpper()), w) as TResource; else return default(TResource);
        }
        /// <summary>
        /// Returns the entry on v that connects it to node w. A direct node is returned itself.
        /// Otherwise, when v's PreStopScript flag is set, the method returns the Complete entry of
        /// v that points to another host carrying w directly. That is the linking entry on v, not
        /// the node on the other host.
        /// </summary>
        public ClusterManager.HostEntry FindLink(ClusterManager.VirtualHost v, string w) {
            ClusterManager.HostEntry x;
            if (v.TryGetPlainNode(w, out x)) return x; else {
                // Indirect links are only followed when this flag is true. With the flag false, a
                // missing direct node means null.
                if (v.PreStopScript) {
                    foreach (ClusterManager.HostEntry ac in v.PostStopScript) {
                        ClusterManager.VirtualHost ad;
                        // Only one level is followed: the other host is checked with
                        // TryGetPlainNode, not with FindLink. A chain A→B→C therefore does not
                        // make C's nodes reachable from A. Entries that name unknown hosts are
                        // skipped.
                        if (ac.Kind() == ClusterManager.ObjectKind.Complete && this.TryGetEntity(ac.Name(), out ad) && ad.TryGetPlainNode(w, out x)) return ac;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// True exactly when FindLink finds a direct or one-level indirect entry.
        /// </summary>
        public bool HasLink(ClusterManager.VirtualHost v, string w) {
            return this.FindLink(v, w) != null;
        }
        /// <summary>
        /// Reports whether node w is reachable from v and not offline. The rules for the direct
        /// case and the indirect case differ.
        /// </summary>
        public bool HasActiveLink(ClusterManager.VirtualHost v, string w) {
            ClusterManager.HostEntry x;
            // A direct node counts for any status other than Offline. If the direct node exists
            // but is Offline, the method goes on to check the indirect links instead of returning
            // false at once.
            if (v.TryGetPlainNode(w, out x) && !(x.Status() == Cluster.EventKind.Offline)) return true; else {
                if (v.PreStopScript) {
                    foreach (ClusterManager.HostEntry ac in v.PostStopScript) {
                        ClusterManager.VirtualHost ad;
                        // The indirect case is stricter. The linking entry must not be Offline,
                        // and the node on the other host must be exactly Online or Pending. Any
                        // other non-Offline status found through a link does not count.
                        if (ac.Kind() == ClusterManager.ObjectKind.Complete && ac.Status() != Cluster.EventKind.Offline && this.TryGetEntity(ac.Name(), out ad) && ad.TryGetPlainNode(w, out x) && (x.Status() == Cluster.EventKind.Online || x.Status() == Cluster.EventKind.Pending)) return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Picks a Partial entry to act on. If w is not given, v's primary node is used, but only
        /// when that node is Online. A Partial w is returned as it is, whatever its status. A
        /// Complete w is followed one level to the named host's primary node.
        /// </summary>
        public ClusterManager.HostEntry ResolveLink(ClusterManager.VirtualHost v, ClusterManager.HostEntry w = null) {
            // If the primary is missing or not Online, w stays null and the method returns null.
            if (w == null && v.PrimaryNode != null && v.PrimaryNode.Status() == Cluster.EventKind.Online) w = v.PrimaryNode;
            if (w != null) {
                // When the caller supplies w, a Partial entry is returned without any status
                // check. The Online requirement above applies only to the defaulted primary.
                if (w.Kind() == ClusterManager.ObjectKind.Partial) return w;
                ClusterManager.VirtualHost z;
                // The name check stops a host from resolving through itself. The target host's
                // primary must be Online and Partial. For example, a Complete entry naming host B,
                // whose primary is an Online Partial entry, returns B's primary.
                if (w.Kind() == ClusterManager.ObjectKind.Complete && w.Name() != ((ClusterManager.Item)v).Name && this.TryGetEntity(w.Name(), out z) && z.PrimaryNode != null && z.PrimaryNode.Status() == Cluster.EventKind.Online && z.PrimaryNode.Kind() == ClusterManager.ObjectKind.Partial) return z.PrimaryNode;
            }
            return null;
        }
        /// <summary>
        /// Same selection as ResolveLink, but with every Online check removed. It returns a Partial
        /// entry by kind alone, whether the entry is w, v's primary, or the linked host's primary.
        /// </summary>
        public ClusterManager.HostEntry ResolveLinkLoose(ClusterManager.VirtualHost v, ClusterManager.HostEntry w = null) {
            if (w == null && v.PrimaryNode != null) w = v.PrimaryNode;
            if (w != null) {
                if (w.Kind() == ClusterManager.ObjectKind.Partial) return w;
                ClusterManager.VirtualHost z;
                // Follows the same one-level rule and the same self-name exclusion as ResolveLink,
                // but accepts the linked host's primary node in any status.
                if (w.Kind() == ClusterManager.ObjectKind.Complete && w.Name() != ((ClusterManager.Item)v).Name && this.TryGetEntity(w.Name(), out z) && z.PrimaryNode != null && z.PrimaryNode.Kind() == ClusterManager.ObjectKind.Partial) return z.PrimaryNode;
            }
            return null;
        }
        /// <summary>
        /// Unlinks v from everything it points to. The loop runs first because it reads v's entries
        /// to find the hosts that hold v as a parent. Only then are v's own nodes cleared.
        /// </summary>
        public void Detach(ClusterManager.VirtualHost v) {
            ClusterManager.VirtualHost w;
            // Entries naming hosts that are no longer registered are skipped, and only Complete
            // entries carry a parent reference to remove.
            foreach (ClusterManager.HostEntry y in v.PostStopScript) if (y.Kind() == ClusterManager.ObjectKind.Complete && this.TryGetEntity(y.Name(), out w)) w.RemoveParent(v);
            v.ClearNodes();
        }
        /// <summary>
        /// Adds entry w to v and returns whether it did. A Complete entry must name a registered
        /// host other than v, otherwise nothing changes and the result is false. A Partial entry is
        /// added with no check.
        /// </summary>
        public bool TryAttach(ClusterManager.VirtualHost v, ClusterManager.HostEntry w) {
            if (w.Kind() == ClusterManager.ObjectKind.Complete) {
                ClusterManager.VirtualHost y;
                // The ReferenceEquals test blocks a host from being linked to itself, which would
                // otherwise make it its own parent.
                if (!this.TryGetEntity(w.Name(), out y) || object.ReferenceEquals(y, v)) return false;
                // The target host records v as a parent before the entry is added to v, so both
                // sides are updated together on success.
                y.AddParent(v);
            }
            // Whether adding an entry twice creates a duplicate is up to AddNode.
            v.AddNode(w);
            return true;
        }
        /// <summary>
        /// Undoes a link despite its name. It removes v as a parent from the host that a Complete
        /// entry names, then removes w from v. Unlike TryAttach it returns nothing, and it still
        /// removes w when the named host is unknown.
        /// </summary>
        public void Attach(ClusterManager.VirtualHost v, ClusterManager.HostEntry w) {
            ClusterManager.VirtualHost x;
            // The parent reference is only touched when the named host exists and is not v itself,
            // which mirrors the checks in TryAttach.
            if (w.Kind() == ClusterManager.ObjectKind.Complete && this.TryGetEntity(w.Name(), out x) && !object.ReferenceEquals(x, v)) x.RemoveParent(v);
            v.RemoveNode(w);
        }
        /// <summary>
        /// Returns the live value collection rather than a copy. Adding or removing hosts while a
        /// caller enumerates it makes the enumeration throw InvalidOperationException.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ClusterManager.VirtualHost> Entities() {
            return MemberCache.Values;
        }
        public int EntityCount() {
            return MemberCache.Count;
        }
        /// <summary>
        /// Lookups are case-insensitive because both this method and AddEntity upper-case the name.
        /// A null name throws at ToUpper.
        /// </summary>
        public bool TryGetEntity(string v, out ClusterManager.VirtualHost w) {
            return MemberCache.TryGetValue(v.ToUpper(), out w);
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException when a host with the same name, ignoring case,
        /// is already present.
        /// </summary>
        public void AddEntity(ClusterManager.VirtualHost v) {
            MemberCache.Add(((ClusterManager.Item)v).Name.ToUpper(), v);
        }
        /// <summary>
        /// Returns false when no host has that name, ignoring case.
        /// </summary>
        public bool RemoveEntity(string v) {
            return MemberCache.Remove(v.ToUpper());
        }
        /// <summary>
        /// A live view of the metric filters, with the same enumeration caveat as Entities.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ClusterManager.ResourceFilter> Metrics() {
            return CreatorCache.Values;
        }
        public int MetricCount() {
            return CreatorCache.Count;
        }
        /// <summary>
        /// Builds a new key with both parts upper-cased, so a stored filter is found only if its
        /// key was stored in upper case and equals this one under PolicyKey's equality.
        /// </summary>
        public bool TryGetMetric(ClusterManager.PolicyKey v, out ClusterManager.ResourceFilter w) {
            return CreatorCache.TryGetValue(new ClusterManager.PolicyKey(v.Type.ToUpper(), v.Id.ToUpper()), out w);
        }
        /// <summary>
        /// Service lookups use the same upper-cased keys. This part of the class has no add method
        /// for them.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ClusterManager.Contact> Services() {
            return FactoryRegistry.Values;
        }
        public int ServiceCount() {
            return FactoryRegistry.Count;
        }
        /// <summary>
        /// Returns false when the name, after upper-casing, is not present.
        /// </summary>
        public bool TryGetService(string v, out ClusterManager.Contact w) {
            return FactoryRegistry.TryGetValue(v.ToUpper(), out w);
        }
        /// <summary>
        /// Stored and looked up by the upper-cased Name.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ClusterManager.Tunnel> Instances() {
            return ValidatorMap.Values;
        }
        public int InstanceCount() {
            return ValidatorMap.Count;
        }
        public bool TryGetInstance(string v, out ClusterManager.Tunnel w) {
            return ValidatorMap.TryGetValue(v.ToUpper(), out w);
        }
        /// <summary>
        /// Dictionary.Add throws on a name that is already present, ignoring case.
        /// </summary>
        public void AddInstance(ClusterManager.Tunnel v) {
            ValidatorMap.Add(v.Name.ToUpper(), v);
        }
        public bool RemoveInstance(string v) {
            return ValidatorMap.Remove(v.ToUpper());
        }
        /// <summary>
        /// Unlike every other map here, options are looked up by the lower-cased name.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ClusterManager.UserEntry> Options() {
            return ConstructorMap.Values;
        }
        public int OptionCount() {
            return ConstructorMap.Count;
        }
        /// <summary>
        /// Calls ToLower rather than ToUpper, so entries must be stored under lower-case keys to be
        /// found.
        /// </summary>
        public bool TryGetOption(string v, out ClusterManager.UserEntry w) {
            return ConstructorMap.TryGetValue(v.ToLower(), out w);
        }
        /// <summary>
        /// Groups are looked up by upper-cased name, like hosts and instances.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ClusterManager.GroupEntry> Tags() {
            return ParserMap.Values;
        }
        public int TagCount() {
            return ParserMap.Count;
        }
        /// <summary>
        /// Returns false when the upper-cased name is absent.
        /// </summary>
        public bool TryGetTag(string v, out ClusterManager.GroupEntry w) {
            return ParserMap.TryGetValue(v.ToUpper(), out w);
        }
        /// <summary>
        /// A live view of the address filters keyed by upper-cased Key.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Policy.AddressFilter> SettingRecords() {
            return ResolverMap.Values;
        }
        public int SettingRecordCount() {
            return ResolverMap.Count;
        }
        /// <summary>
        /// Case-insensitive in the same way as the other upper-cased maps.
        /// </summary>
        public bool TryGetSettingRecord(string v, out Policy.AddressFilter w) {
            return ResolverMap.TryGetValue(v.ToUpper(), out w);
        }
        /// <summary>
        /// Acts as replace-or-delete rather than plain add. Any existing record under the same key,
        /// ignoring case, is removed first.
        /// </summary>
        public void AddSettingRecord(Policy.AddressFilter v) {
            string w = v.Key.ToUpper();
            // Remove returns false harmlessly when the key is absent, so this never throws on a
            // new key.
            ResolverMap.Remove(w);
            // An empty record is not stored, so passing one deletes the key. For example, adding a
            // record "a" and then an empty record "A" leaves no entry for "A".
            if (!v.IsEmpty()) ResolverMap.Add(w, v);
        }
        /// <summary>
        /// Resolves a metric from "type:id" or a bare id, ignoring case. For "perf:cpu" it first
        /// tries (PERF, CPU). If that misses, it tries CPU under PERF, ALLOC and SYSTEM in that
        /// order. For a bare "cpu" it tries only those three types. The first hit is returned,
        /// otherwise null.
        /// </summary>
        public ClusterManager.ResourceFilter FindMetricByName(string v) {
            v = v.ToUpper();
            ClusterManager.ResourceFilter w;
            // The split is capped at two parts, so only the first colon separates type from id.
            // "alloc:a:b" becomes type "ALLOC" and id "A:B".
            string[] x = v.Split(new char[]{':'}, 2);
            if (x.Length == 2) {
                v = x[1];
                // v is replaced by the id before the exact lookup. If that lookup misses, the
                // fallback below searches the id alone, not the whole "type:id" string.
                if (this.TryGetMetric(new ClusterManager.PolicyKey(x[0], x[1]), out w)) return w;
            }
            // The fixed order makes PERF win over ALLOC and SYSTEM when the same id exists under
            // several types. An input with an explicit type that missed can still match here under
            // one of these three types.
            foreach (string ac in new string[]{"PERF", "ALLOC", "SYSTEM"}) if (this.TryGetMetric(new ClusterManager.PolicyKey(ac, v), out w)) return w;
            return null;
        }
        /// <summary>
        /// A live view of the alert configurations. Because it returns the dictionary's values
        /// directly, changes made through other members show up immediately.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ClusterManager.AuthenticatorConfig> Alerts() {
            return AliasMap.Values;
        }
        /// <summary>
        /// Counts the entries currently in the alias map.
        /// </summary>
        public int AlertCount() {
            return AliasMap.Count;
        }
    }
}
