/*
 * Manages SQL instances that live in cluster virtual hosts. It shapes the instance commands (add,
 * start, stop, remove, relocate system databases, set credentials), attaches undo commands and
 * follow-up jobs, and keeps the stored instance version and volume monitoring in step after each
 * job. CreateResult chooses preparation callbacks that run before the per-node command and can
 * queue prerequisite jobs through a DependentCommandIssuer, such as a version query before
 * add-instance or a login probe before set-sqlcred. Cluster-wide installs go out as run-installer
 * commands to named nodes, one argument group at a time, and the installer exit codes are tallied
 * into one summary reply. Client handlers check Manage or View access before forwarding. Several
 * handlers answer directly with XML built from instance state or from queries run over a SqlClient
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.Data.SqlClient;
using AuthServices;
using Cluster;
using Cluster.Clients;
using ClusterManagement;
using Commands;
using CredentialRecord = C.CredentialRecord;
using Hashing;
using Policy;
using ComponentBase = Cluster.ClusterCommandProcessor.ComponentBase;
using ConnectionSettings = AuthServices.ConnectionSettings2;

namespace DockerPlugin
{
    class SqlInstanceHandler : VirtualHostAppBase {

        /// <summary>
        /// Set once by the startup hook from CanUse("SQL").
        /// </summary>
        private bool sqlEnabled;

        /// <summary>
        /// Sets supportsRehost and registers the progress and completion texts for
        /// relocate-systemdatabases, where {0} takes the instance. It also fills supportedCommands
        /// with the five commands listed there.
        /// </summary>
        public SqlInstanceHandler(ClusterCommandProcessor processor) : base(processor, UnitState.Application)
        {
            supportsRehost = true;
            base.FindLocalCommand("SQL instance");
            RegisterMessages("relocate-systemdatabases", "SQL instance {0} is being relocated", "SQL instance relocation complete");
            supportedCommands = new string[] { "set-instance-down", "relocate-systemdatabases", "set-sqlcred", "enable-hadr", "disable-hadr" };
        }

        /// <summary>
        /// Builds the per-command description from the first argument, which must parse as
        /// VHOST\INSTANCE. If parsing fails, it throws only when strict is set; otherwise it
        /// returns the object holding only what the parser wrote to Name and Title. Commands that
        /// are not in the switch keep only the common fields set before it.
        /// </summary>
        protected override PluginInfo CreateResult(CommandMessage message, bool strict = false)
        {
            PluginInfo info = new PluginInfo();
            if (message.GetArguments().Count > 0)
            {
                if (!ArgumentParser.TryParseInstance(message.GetArguments()[0], out info.Name, out info.Title))
                {
                    if (strict)
                        throw new CommandException("Invalid SQL Server instance identifier, please confirm names and use the form VHOST\\INSTANCE");
                    return info;
                }
                // For every argument that parses, Identifier is looked up from the instance part
                // (Title) and Source is the current application.
                info.Identifier = FindClientCommand(info.Title);
                info.Source = CurrentApplication();
                info.IsHidden = true;
                switch (message.GetCommand())
                {
                    case "add-instance":
                        info.IsTrusted = true;
                        info.IsBuiltIn = true;
                        info.InputFormat = AccessFlags.Configure;
                        // Optional credential pair: with six or more arguments, arguments 4 and 5
                        // become the single alias tuple, and with fewer, Aliases stays unset.
                        // PrepareAddInstance then runs as the OnFinished callback.
                        if (message.GetArguments().Count > 5)
                            info.Aliases = new Tuple<string, string>[] { new Tuple<string, string>(message.GetArguments()[4], message.GetArguments()[5]) };
                        info.OnFinished = PrepareAddInstance;
                        break;
                    case "remove-instance":
                        info.IsBuiltIn = true;
                        info.InputFormat = AccessFlags.Configure;
                        info.OutputFormat = AccessFlags.Administer;
                        break;
                    case "start-instance":
                        info.IsBuiltIn = true;
                        info.OutputFormat = AccessFlags.Manage;
                        break;
                    case "stop-instance":
                        // stop-instance is the only case that clears IsHidden, and it also sets
                        // IsVisible to false.
                        info.IsHidden = false;
                        info.IsVisible = false;
                        info.IsBuiltIn = true;
                        info.OutputFormat = AccessFlags.Manage;
                        break;
                    case "relocate-systemdatabases":
                        info.IsBuiltIn = true;
                        info.OutputFormat = AccessFlags.Administer;
                        info.OnFinished = RelocateSystemDatabases;
                        break;
                    case "set-sqlcred":
                        info.IsBuiltIn = true;
                        info.OutputFormat = AccessFlags.Administer;
                        // set-sqlcred carries user and password at arguments 1 and 2, so the alias
                        // pair needs three or more arguments.
                        if (message.GetArguments().Count > 2)
                            info.Aliases = new Tuple<string, string>[] { new Tuple<string, string>(message.GetArguments()[1], message.GetArguments()[2]) };
                        info.OnFinished = SetSqlCredentials;
                        break;
                }
            }
            return info;
        }

        /// <summary>
        /// Supplies the compensating command used to undo a node job. add-instance is undone by
        /// remove-instance and start-instance by stop-instance, both for the same VHOST\INSTANCE
        /// argument. Only start-instance sets undoFirst; every other command leaves undo and
        /// undoFirst as they were passed in.
        /// </summary>
        protected override void ConfigureNode(Job job, ref CommandMessage undo, ref bool undoFirst)
        {
            switch (job.Message.GetCommand())
            {
                case "add-instance":
                    undo = new CommandMessage();
                    undo.SetCommand("remove-instance");
                    undo.GetArguments().Add(job.Message.GetArguments()[0]);
                    break;
                case "start-instance":
                    undoFirst = true;
                    undo = new CommandMessage();
                    undo.SetCommand("stop-instance");
                    undo.GetArguments().Add(job.Message.GetArguments()[0]);
                    break;
            }
        }

        /// <summary>
        /// Runs before relocate-systemdatabases is sent. It refuses frozen or inactive targets and
        /// lets only the active node's reply decide success. When the instance has a stored XML
        /// entry, it also restores that entry through a child step.
        /// </summary>
        private void RelocateSystemDatabases(CommandGroup group, ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource instance, DependentCommandIssuer issuer)
        {
            if (vhost.GetActiveNode() != null && vhost.GetActiveNode().GetState() == EventKind.Frozen)
                throw new CommandException("Refusing relocate system databases operation on frozen vhost");

            // Both refusals throw before any job is created, so a refused relocation queues
            // nothing.
            ClusterManager.HostEntry activeNode = map.FindActiveNode(vhost, null);
            if (activeNode == null || !instance.IsActive())
                throw new CommandException("Refusing relocate system databases operation on inactive SQL instance");

            // Works on a clone of the request. A non-empty id is replaced with one derived from
            // it, while an empty id stays empty.
            CommandMessage message = group.Connection.Message.Clone();
            if (!message.GetId().Equals(Guid.Empty))
                message.SetId(GuidFormatter.Derive(message.GetId()));
            // With exactly three arguments the database list is absent, so the default
            // msdb,model,tempdb is appended as the fourth argument. Any other count is sent as
            // given.
            if (message.GetArguments().Count == 3)
                message.GetArguments().Add("msdb,model,tempdb");

            // IsHandled starts true; the completion handler sets it back to false only when it
            // also sets an error.
            Job response = base.CreateNode(message, false, null);
            response.IsHandled = true;
            // Only the active node's reply counts. A missing reply, or a non-zero status, becomes
            // the job error, with the reply's first argument used as the failure text. Replies
            // from other nodes are ignored.
            response.AddCompleted(job =>
            {
                CommandMessage reply;
                CommandException error = null;
                if (!response.Endpoint.Responses.TryGetValue(activeNode.GetName(), out reply))
                    error = new CommandException("Did not receive response from active node {0}", activeNode.GetName());
                else if (reply.GetStatus() != 0)
                    error = new CommandException(string.Format("relocate-systemdatabases failed on active node {0}: {1}", activeNode.GetName(), reply.GetArguments()[0]));
                if (error != null)
                {
                    response.Error = error;
                    response.IsHandled = false;
                }
            });

            // The instance's configuration XML is read from the document now, before the
            // relocation job runs, and kept in instanceXml.
            XmlDocument document = GetDocument();
            // For vhost V1 and instance I1 the path is
            // vhosts/vhost[@name="V1"]/instance[@name="I1"].
            string instancePath = string.Format("vhosts/vhost[@name=\"{0}\"]/instance[@name=\"{1}\"]", vhost.GetName(), instance.GetName());
            XmlNode instanceNode = document.DocumentElement.SelectSingleNode(instancePath);
            if (instanceNode != null)
            {
                string instanceXml = instanceNode.InnerXml;
                // The child selector adds a step that replaces the instance node's contents with
                // the captured XML through TryAcquireLockSet. The path is HTML-encoded because it
                // contains double quotes and sits inside the select attribute, while instanceXml
                // is inserted as is because it is already markup. When the instance has no entry,
                // no child selector is set.
                response.ChildSelector = (job, children) => ExpandNodesWith(job, children, (Job node, ref CommandMessage reply, ref bool flag) =>
                {
                    List<string> contents = new List<string>();
                    contents.Add(string.Format("<replace-contents select=\"{0}\">{1}</replace-contents>", WebUtility.HtmlEncode(instancePath), instanceXml));
                    reply = ((ComponentBase)this).TryAcquireLockSet(contents);
                });
            }

            issuer.AddCommand(response, null);
        }

        /// <summary>
        /// Runs before add-instance. It validates the name, applies it to the map, requires every
        /// vhost member to be a simple host with a manifest, and swaps stored credentials into the
        /// request. It then queues a version check that the add request depends on.
        /// </summary>
        private void PrepareAddInstance(CommandGroup group, ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource instance, DependentCommandIssuer issuer)
        {
            ClusterCommand command = group.Connection;
            string vhostName;
            string instanceName;
            // Both the VHOST\INSTANCE form and the application-name rules must hold; either
            // failure throws with the raw argument.
            if (!ArgumentParser.TryParseInstance(command.Message.GetArguments()[0], out vhostName, out instanceName) || !ArgumentParser.IsValidApplicationName(instanceName))
                throw new CommandException("Invalid application name: {0}", command.Message.GetArguments()[0]);
            Apply(map, vhost, CurrentApplication(), instanceName);

            List<string> available = new List<string>();
            List<string> missing = new List<string>();
            Trace.Assert(vhost.GetActiveNode() != null);

            // Every member is checked before anything is queued. A non-simple member throws at
            // once, while members without a manifest are collected so that one error names all of
            // them, e.g. "...the following are missing: N2, N3".
            foreach (ClusterManager.HostEntry member in vhost.GetMembers())
            {
                if (!(member.GetKind() == ClusterManager.ObjectKind.Simple))
                    throw new CommandException("SQL failover instance is supported in simple (non-extended) vhosts only");
                PluginManifest manifest;
                if (!base.TryGetVhost(member.GetName(), out manifest))
                    missing.Add(member.GetName());
                else
                    available.Add(member.GetName());
            }
            if (missing.Count > 0)
                throw new CommandException("All virtual host member(s) must be available, but the following are missing: {0}", string.Join(", ", missing));

            CommandMessage request = group.Connection.Message.Clone();
            if (!request.GetId().Equals(Guid.Empty))
                request.SetId(GuidFormatter.Derive(request.GetId()));

            // Arguments 4 and 5 name a stored credential. When one is found, the request's
            // arguments 4 and 5 are overwritten with its user name and password, so the nodes
            // receive the stored values. ScheduleCommandFor runs with Manage whether or not a
            // credential was found.
            CredentialRecord credentials = null;
            if (command.Message.GetArguments().Count > 5)
            {
                credentials = map.FindCredential(command.Message.GetArguments()[4], command.Message.GetArguments()[5]);
                ScheduleCommandFor(credentials, group, AccessFlags.Manage, map);
                if (credentials != null)
                {
                    request.GetArguments()[4] = credentials.GetUserName();
                    request.GetArguments()[5] = credentials.GetPassword();
                }
            }

            // Captured now, so the completion handler compares against the node that was active
            // when the add was prepared.
            string activeNodeName = vhost.GetActiveNode().GetName();

            CommandMessage query = new CommandMessage();
            query.SetCommand("get-sql-instances");
            // The query goes only to the available members. At this point that means all members,
            // since any missing one has already thrown.
            Job queryJob = CreateNode(query, false, available);
            queryJob.AddCompleted(job =>
            {
                // A failed query keeps its own error and skips the version comparison.
                if (job.HasError())
                    return;

                Dictionary<string, Version> versions = new Dictionary<string, Version>();
                Version activeVersion;
                // Each reply's first argument is parsed into a lookup that is searched by instance
                // name. A node adds a version only if it lists this instance with a parsable
                // version attribute. An exception for one node is logged, and that node is
                // skipped.
                foreach (KeyValuePair<string, CommandMessage> response in job.Endpoint.Responses)
                {
                    try
                    {
                        Dictionary<string, XmlNode> instances = SqlAgResource.FindLocalCommand(response.Value.GetArguments()[0]);
                        XmlNode node;
                        if (instances.TryGetValue(instanceName, out node))
                        {
                            XmlElement element = node as XmlElement;
                            Version version;
                            if (element != null && element.HasAttribute("version") && Version.TryParse(element.GetAttribute("version"), out version))
                                versions.Add(response.Key, version);
                        }
                    }
                    catch (Exception e)
                    {
                        LogException(e);
                    }
                }

                // Without the active node's version no comparison is possible, so only warning
                // 4235 is logged and no error is set.
                if (!versions.TryGetValue(activeNodeName, out activeVersion))
                {
                    LogWarning(4235, "Unable to determine version of SQL Server instance {0}\\{1}", new object[] { activeNodeName, instanceName });
                }
                else
                {
                    // Only the major part is compared, and only lower versions are flagged. With
                    // the active node at 15.0.2000, a secondary at 14.0.1000 is unsuitable, while
                    // 15.0.1000 or 16.0 pass.
                    List<string> unsuitable = new List<string>();
                    foreach (KeyValuePair<string, Version> entry in versions)
                    {
                        if (entry.Key != activeNodeName && entry.Value.Major < activeVersion.Major)
                            unsuitable.Add(string.Format("{0} (version {1})", entry.Key, entry.Value));
                    }
                    if (unsuitable.Count > 0)
                    {
                        LogWarningWithSource(4236, "Active member of virtual host {0} instance {1} is version {2}, secondary member(s) have unsuitable version(s): {3}", vhost.GetName(), new object[] { instanceName, activeVersion, string.Join(", ", unsuitable) });
                        // The error is set on the query job, which the add request below lists as
                        // its prerequisite. The same text is also logged as warning 4236.
                        job.Error = new CommandException("Active member of virtual host {0} instance {1} is version {2}, secondary member(s) have unsuitable version(s): {3}", vhost.GetName(), instanceName, activeVersion, string.Join(", ", unsuitable));
                    }
                }
            });

            issuer.AddCommand(queryJob, null);
            // The add request is issued after the query and names the query job as its
            // prerequisite.
            issuer.AddCommand(base.CreateNode(request, false, null), new Job[] { queryJob });
        }

        /// <summary>
        /// Start, stop and remove messages share one shape: the command is the verb joined to
        /// operationName with a hyphen, and the single argument is VHOST\INSTANCE built from the
        /// resource, e.g. V1\I1.
        /// </summary>
        public override CommandMessage CreateStartCommand(ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource inst, bool force)
        {
            CommandMessage message = new CommandMessage();
            message.SetCommand(string.Format("start-{0}", operationName));
            message.GetArguments().Add(string.Format("{0}\\{1}", inst.GetVirtualHostName(), inst.GetName()));
            return message;
        }

        public override CommandMessage CreateStopCommand(ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource inst)
        {
            CommandMessage message = new CommandMessage();
            message.SetCommand(string.Format("stop-{0}", operationName));
            message.GetArguments().Add(string.Format("{0}\\{1}", inst.GetVirtualHostName(), inst.GetName()));
            return message;
        }

        public override CommandMessage CreateRemoveCommand(ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource inst)
        {
            CommandMessage message = new CommandMessage();
            message.SetCommand(string.Format("remove-{0}", operationName));
            message.GetArguments().Add(string.Format("{0}\\{1}", inst.GetVirtualHostName(), inst.GetName()));
            return message;
        }

        /// <summary>
        /// After the base update, copies the instance's version into the version attribute; a null
        /// or empty version removes the attribute. The method returns true if either the base or
        /// this step changed the element. Resources that are not ServiceInstance are left to the
        /// base.
        /// </summary>
        public override bool UpdateStatusAttribute(XmlElement element, ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource inst)
        {
            bool changed = base.UpdateStatusAttribute(element, map, vhost, inst);
            string version = element.GetAttribute("version");
            ClusterManager.ServiceInstance sqlInst = inst as ClusterManager.ServiceInstance;
            if (sqlInst != null && sqlInst.GetVersion() != version)
            {
                if (string.IsNullOrEmpty(sqlInst.GetVersion()))
                    element.RemoveAttribute("version");
                else
                    element.SetAttribute("version", sqlInst.GetVersion());
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Order: base handling first, then the version sync, then the volume refresh. Both
        /// follow-ups inspect the finished job.
        /// </summary>
        protected override void OnNodeCreated(Job job)
        {
            base.OnNodeCreated(job);
            SyncInstanceVersion(job);
            RefreshVolumesIfNeeded(job);
        }

        /// <summary>
        /// When the finished job reports a version, queues a follow-up that writes it into the
        /// stored instance element. add-instance always writes; other commands write only when the
        /// reported version differs from the stored one.
        /// </summary>
        private void SyncInstanceVersion(Job job)
        {
            ClusterManager map = null;
            string vhostName;
            string instanceName;
            string version;
            if (!job.Endpoint.HasFailed() && TryGetInstanceVersion(job.Endpoint, ref map, out vhostName, out instanceName, out version))
            {
                ClusterManager.VirtualHost vhost;
                ClusterManager.ServiceInstance inst;
                if (map.TryGetVirtualHost(vhostName, out vhost) && vhost.TryGetResource<ClusterManager.ServiceInstance>(instanceName, out inst) && (job.Message.GetCommand() == "add-instance" || version != inst.GetVersion()))
                {
                    List<string> updates = new List<string>();
                    // Quotes around the names are written as &quot; because the XPath sits inside
                    // the select attribute. For V1 and I1 the selector reads vhosts/vhost[@name =
                    // "V1"]/instance[@name = "I1"].
                    updates.Add(string.Format("<set-attribute select=\"vhosts/vhost[@name = &quot;{0}&quot;]/instance[@name = &quot;{1}&quot;]\" name=\"version\" value=\"{2}\" />", vhostName, instanceName, version));
                    // The update is its own job, marked handled, and added to the same owner with
                    // the finished job as its prerequisite.
                    Job update = base.CreateNode(TryAcquireLockSet(updates), true, null);
                    update.IsHandled = true;
                    job.Owner.AddCommand(update, new Job[] { job });
                }
            }
        }

        /// <summary>
        /// Works out which instance a finished job touched and reads its version from the active
        /// node's reply, where it is the second argument of a status-0 reply with at least two
        /// arguments. map is filled from GetAccessChecker only when the caller passes null; if that
        /// call throws, the exception is logged and the method returns false.
        /// </summary>
        private bool TryGetInstanceVersion(CommandJob job, ref ClusterManager map, out string vhostName, out string instanceName, out string version)
        {
            string vhost = null;
            string instance = null;
            vhostName = null;
            instanceName = null;
            version = null;

            switch (job.GetRequest().GetCommand())
            {
                // add-instance and start-instance name VHOST\INSTANCE in argument 0;
                // rehost-instance names it in argument 1.
                case "add-instance":
                case "start-instance":
                    if (job.HasFailed())
                        return false;
                    if (!ArgumentParser.TryParseInstance(job.GetRequest().GetArguments()[0], out vhost, out instance))
                        return false;
                    break;
                case "rehost-instance":
                    if (job.HasFailed())
                        return false;
                    if (!ArgumentParser.TryParseInstance(job.GetRequest().GetArguments()[1], out vhost, out instance))
                        return false;
                    break;
                // Installer commands carry no vhost, only a command line, so the instance comes
                // from the /INSTANCENAME= switch, matched case-insensitively and upper-cased.
                // Example: "setup /Q /INSTANCENAME=prod /ACTION=Install" gives PROD. If the switch
                // is missing or has nothing after it, instance stays empty and the method returns
                // false. These two commands skip the HasFailed check; the per-reply status check
                // below still applies.
                case "upgrade-sql":
                case "run-installer":
                    if (job.GetRequest().GetArguments().Count < 1)
                        return false;
                    string commandLine = string.Join(" ", job.GetRequest().GetArguments());
                    int start = commandLine.IndexOf("/INSTANCENAME=", StringComparison.OrdinalIgnoreCase);
                    if (start < 0)
                        return false;
                    start += "/INSTANCENAME=".Length;
                    int end = commandLine.IndexOf(' ', start);
                    if (end < 0)
                        end = commandLine.Length;
                    if (end > start)
                        instance = commandLine.Substring(start, end - start).ToUpper();
                    break;
                default:
                    return false;
            }

            if (string.IsNullOrEmpty(instance))
                return false;

            instanceName = instance;
            if (map == null)
            {
                try
                {
                    map = GetAccessChecker();
                }
                catch (Exception e)
                {
                    LogException(e);
                    return false;
                }
            }

            // With a known vhost, the instance must be a ServiceInstance in that vhost, and its
            // active node must have replied with status 0 and at least two arguments.
            if (vhost != null)
            {
                ClusterManager.VirtualHost host;
                ClusterManager.ServiceInstance inst;
                CommandMessage reply;
                if (!(map.TryGetVirtualHost(vhost, out host) && host.TryGetResource<ClusterManager.ServiceInstance>(instance, out inst) && host.GetActiveNode() != null && job.Responses.TryGetValue(host.GetActiveNode().GetName(), out reply) && reply != null && reply.GetStatus() == 0 && reply.GetArguments().Count >= 2))
                    return false;
                vhostName = vhost;
                version = reply.GetArguments()[1];
                return true;
            }

            // Without a vhost, every vhost is searched. The first one, in GetVirtualHosts order,
            // whose active node holds an instance of this name and sent a qualifying reply
            // supplies both the vhost name and the version.
            foreach (ClusterManager.VirtualHost host in map.GetVirtualHosts())
            {
                ClusterManager.ServiceInstance inst;
                if (host.GetActiveNode() == null || !host.TryGetResource<ClusterManager.ServiceInstance>(instance, out inst))
                    continue;
                CommandMessage reply;
                if (!(job.Responses.TryGetValue(host.GetActiveNode().GetName(), out reply) && reply != null && reply.GetStatus() == 0 && reply.GetArguments().Count >= 2))
                    continue;
                vhostName = host.GetName();
                version = reply.GetArguments()[1];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Volume monitoring is refreshed only after a successful add-instance or
        /// relocate-systemdatabases; BuildPolicies supplies the volumes from the instance's data
        /// path.
        /// </summary>
        private void RefreshVolumesIfNeeded(Job job)
        {
            if (!job.HasError() && (job.Message.GetCommand() == "add-instance" || job.Message.GetCommand() == "relocate-systemdatabases"))
                base.RefreshVolumeMonitor(job);
        }

        /// <summary>
        /// Runs before set-sqlcred. When arguments 1 and 2 match a stored credential and the
        /// instance is active on a simple active node, a login probe for that credential is issued
        /// first, and the set-sqlcred job depends on it. In every other case probes stays null and
        /// the job is issued with no prerequisites.
        /// </summary>
        private void SetSqlCredentials(CommandGroup group, ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource instance, DependentCommandIssuer issuer)
        {
            List<Job> probes = null;
            string instanceName = instance.GetName();
            string user = group.Connection.Message.GetArguments()[1];
            string password = group.Connection.Message.GetArguments()[2];
            CredentialRecord credentials = map.FindCredential(user, password);
            if (credentials != null)
            {
                ScheduleCommandFor(credentials, group, AccessFlags.Manage, map);
                if (vhost.GetActiveNode() != null && vhost.GetActiveNode().GetKind() == ClusterManager.ObjectKind.Simple && instance.IsActive())
                {
                    Job probe = SqlResourceExtensions.GetProbeResult((ComponentBase)this, vhost.GetActiveNode().GetName(), instanceName, credentials);
                    // GetProbeResult may return null, and then no probe is queued.
                    if (probe != null)
                    {
                        if (probes == null)
                            probes = new List<Job>();
                        probes.Add(probe);
                    }
                }
            }
            if (probes != null)
            {
                foreach (Job probe in probes)
                    issuer.AddCommand(probe, null);
            }
            issuer.AddCommand(CreateNodeFromMessage(group), probes);
        }

        /// <summary>
        /// Replies with the SQL instances present on every replying member of a vhost, as an
        /// instances element holding one instance element per name. The vhost argument is
        /// upper-cased before lookup.
        /// </summary>
        [ComponentBase.CommandAttribute("vhost-get-sql-instances")]
        private void GetVhostSqlInstances(CommandGroup group)
        {
            ClusterCommand command = group.Connection;
            CommandJob job = null;
            if (command.Message.GetArguments().Count < 1)
                throw new CommandException("Invalid parameters");

            ((ComponentBase)this).Notify(group);
            try
            {
                string vhostName = command.Message.GetArguments()[0].ToUpper();
                ClusterManager map = GetAccessChecker();
                ClusterManager.VirtualHost vhost;
                if (!map.TryGetVirtualHost(vhostName, out vhost))
                    throw new CommandException("Unknown vhost " + vhostName);

                // View access is scheduled for the cluster and for the vhost before any node is
                // queried.
                ScheduleVhostCommand("", group, AccessFlags.View, map);
                ScheduleMessage((AuthenticatorEntry)vhost, group, AccessFlags.View, map, false);

                List<PluginManifest> targets = QueryVhostsFor(group, map, vhost);
                CommandMessage query = new CommandMessage();
                query.SetCommand("get-sql-instances");
                job = base.CreateTask(query, 0, targets, null);
                Delete(job);
                // Waits with no timeout (-1) for all replies. Schedule is then given the job and
                // the text to use if the query failed.
                job.Wait(-1);
                Schedule(job, "Failed to query available SQL instances");

                Dictionary<string, XmlNode> common = null;
                // Intersection by name: the first non-null reply seeds common, and each later
                // reply removes the names it lacks. Example: A lists {MSSQL, X} and B lists
                // {MSSQL}, giving {MSSQL}. Null replies are skipped rather than treated as empty,
                // and attribute values come from whichever reply seeded common.
                foreach (CommandMessage reply in job.Responses.Values)
                {
                    if (reply == null)
                        continue;
                    Dictionary<string, XmlNode> instances = SqlAgResource.FindLocalCommand(reply.GetArguments()[0]);
                    if (common == null)
                    {
                        common = instances;
                    }
                    else
                    {
                        // A Dictionary cannot be changed while its keys are being enumerated. Each
                        // removal therefore breaks out, and the scan restarts until a full pass
                        // removes nothing.
                        bool removed = true;
                        while (removed)
                        {
                            removed = false;
                            foreach (string key in common.Keys)
                            {
                                if (!instances.ContainsKey(key))
                                {
                                    common.Remove(key);
                                    removed = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // When no reply arrived at all, the result is an empty instances element rather
                // than an error.
                if (common == null)
                    common = new Dictionary<string, XmlNode>();

                StringBuilder output = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(output))
                {
                    writer.WriteStartElement("instances");
                    foreach (XmlNode node in common.Values)
                    {
                        writer.WriteStartElement("instance");
                        // Copies every attribute of the node; child elements are not copied.
                        foreach (XmlAttribute attribute in node.Attributes)
                            writer.WriteAttributeString(attribute.Name, attribute.Value);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                command.Reply(0, new string[] { output.ToString() });
            }
            catch
            {
                if (job != null)
                    job.Wait(-1);
                throw;
            }
        }

        /// <summary>
        /// Runs installers across nodes in argument groups. Install and upgrade use three arguments
        /// per group (application, comma-separated targets, installer path); the -cred variant uses
        /// five, adding user and password. Groups run one after another, each waiting for its
        /// nodes, and a single summary reply covers all groups.
        /// </summary>
        [ComponentBase.CommandAttribute("cluster-install-sql")]
        [ComponentBase.CommandAttribute("cluster-upgrade-sql")]
        [ComponentBase.CommandAttribute("cluster-upgrade-sql-cred")]
        private void ClusterInstallSql(CommandGroup group)
        {
            ClusterCommand command = group.Connection;
            int stride;
            switch (command.Message.GetCommand())
            {
                case "cluster-install-sql":
                case "cluster-upgrade-sql":
                    stride = 3;
                    break;
                case "cluster-upgrade-sql-cred":
                    stride = 5;
                    break;
                default:
                    throw new Exception("Unrecognized command " + command.Message.GetCommand());
            }
            // The argument count must be a multiple of the stride: 6 arguments for install give
            // groups at 0 and 3, while 7 throws. Zero arguments pass and end with "0 successful
            // installation(s)".
            if (command.Message.GetArguments().Count % stride != 0)
                throw new CommandException("Invalid parameters");
            // When Invoke returns false for the installer lock key, the handler stops here without
            // replying.
            if (!Invoke(group, new object[] { LockKeys.Installer }))
                return;

            ((ComponentBase)this).Notify(group);
            ClusterManager map = GetAccessChecker();
            ScheduleVhostCommand("", group, AccessFlags.Manage, map);

            int failures = 0;
            int warnings = 0;
            int total = 0;
            DependentCommandIssuer issuer = null;
            // A fresh id is created and stored on the message when it has none. Each group then
            // derives its id from the previous one, giving the chain id1 = Derive(id0), id2 =
            // Derive(id1).
            Guid id = command.Message.GetId();
            if (id == Guid.Empty)
            {
                id = Guid.NewGuid();
                command.Message.SetId(id);
            }

            List<PluginManifest> nodes = QueryVhosts(group.Context);
            for (int n = 0; n < command.Message.GetArguments().Count; n += stride)
            {
                string application = command.Message.GetArguments()[n];
                string targets = command.Message.GetArguments()[n + 1];
                string installerPath = command.Message.GetArguments()[n + 2];
                string user = "";
                string password = "";
                if (stride >= 5)
                {
                    user = command.Message.GetArguments()[n + 3];
                    password = command.Message.GetArguments()[n + 4];
                }
                string query = FindClientCommand(application);
                id = GuidFormatter.Derive(id);

                List<string> legacyNodes = new List<string>();
                List<PluginManifest> selected = new List<PluginManifest>();
                List<string> selectedNames = new List<string>();
                // Targets are matched to known nodes case-insensitively. A node is selected once
                // even if it is named twice, and names that match no node are dropped without
                // notice, so total counts only matched nodes.
                foreach (string target in targets.Split(new char[] { ',' }))
                {
                    foreach (PluginManifest node in nodes)
                    {
                        if (node.Name.Equals(target, StringComparison.OrdinalIgnoreCase) && !selected.Contains(node))
                        {
                            if (node.NeedsUpdate(ClientVersions.RunInstaller))
                                legacyNodes.Add(node.Name);
                            selected.Add(node);
                            selectedNames.Add(node.Name);
                        }
                    }
                }
                total += selected.Count;

                issuer = new DependentCommandIssuer(group, false);
                CommandMessage request = new CommandMessage();
                // If no selected node is legacy, run-installer gets five arguments: installer,
                // user, password, an empty fourth and the query; with exactly five, RunInstaller
                // treats none of them as a target list. If any node is legacy, the whole group
                // falls back to install-sql with only the installer path and the credentials are
                // dropped; when a user was given, a warning names the legacy nodes.
                if (!legacyNodes.Any())
                {
                    request.SetCommand("run-installer");
                    request.GetArguments().Add(installerPath);
                    request.GetArguments().Add(user);
                    request.GetArguments().Add(password);
                    request.GetArguments().Add("");
                    request.GetArguments().Add(query);
                }
                else
                {
                    if (!string.IsNullOrEmpty(user))
                        LogWarningWithSource(3128, null, "Installation targets unable to set network credentials: {0}", new object[] { string.Join(", ", legacyNodes) });
                    request.SetCommand("install-sql");
                    request.GetArguments().Add(installerPath);
                }
                request.SetId(id);

                // Each group gets its own issuer, and Wait(-1) blocks until that group finishes,
                // so the next group starts only afterwards.
                Job job = CreateNode(request, false, selectedNames);
                issuer.AddCommand(job, null);
                issuer.Start();
                issuer.Wait(-1);

                // Per node: no reply, or a null reply, is a failure; status 0 is success; 3010 is
                // a warning that still counts as success; any other status is a failure.
                foreach (PluginManifest node in selected)
                {
                    CommandMessage reply;
                    if (!job.Endpoint.Responses.TryGetValue(node.Name, out reply) || reply == null)
                    {
                        failures++;
                    }
                    else
                    {
                        switch (reply.GetStatus())
                        {
                            case 0:
                                break;
                            case 3010:
                                warnings++;
                                break;
                            default:
                                failures++;
                                break;
                        }
                    }
                }
            }

            // Example: 4 selected nodes with 1 failure and 1 warning give "Installer finished, 3
            // successful installation(s), 1 warning(s), 1 failures(s)" with status 1. The status
            // is 0 only when there were no failures.
            string summary = string.Format("Installer finished, {0} successful installation(s)", total - failures);
            if (warnings != 0)
                summary = summary + ", " + warnings.ToString() + " warning(s)";
            if (failures != 0)
                summary = summary + ", " + failures.ToString() + " failures(s)";
            command.Reply(failures == 0 ? 0 : 1, new string[] { summary });
        }

        /// <summary>
        /// Rename hook for vhost r. It refuses the rename when r holds any resource of this
        /// handler's application while r has no active node or that resource is inactive. Vhosts
        /// without such resources pass unchanged.
        /// </summary>
        [CommandModule.HookAttribute(ActionKind.Rename)]
        private void CheckVhostRename(ClusterManager p, ClusterManager.VirtualHost r, string s, string t, DependentCommandIssuer u, List<Job> v, List<Job> w) {
            foreach (ClusterManager.Resource entry in r.GetResources().Values) {
                if (entry.GetApplicationName() == CurrentApplication()) {
                    if (r.GetActiveNode() == null)
                        throw new CommandException("Refusing to rename inactive vhost {0}.", r.GetName());
                    if (!entry.IsActive())
                        throw new CommandException("Refusing to rename vhost {0} because SQL instance {1} is inactive.  Please start the instance and try again.", r.GetName(), entry.GetName());
                }
            }
        }

        /// <summary>
        /// Loads the query text that GetInstanceDetail runs. ReadTextFile does not throw for a
        /// missing file; it returns a bracketed not-found message in place of the file's text.
        /// </summary>
        private string GetDetailScript()
        {
            const string script = @"/opt/obtalio/sbin/GetSqlDetail.sql";
            return ReadTextFile(script);
        }

        private string ReadTextFile(string p)
        {
            if (File.Exists(p))
            {
                using (StreamReader sr = File.OpenText(p))
                {
                    return sr.ReadToEnd();
                }
            }
            return String.Format("[{0}] not found.", p);
        }

        /// <summary>
        /// Error completion for get-instance-detail. It replies with status 1 and the same
        /// instancedetail/details/detail layout as a successful reply, so both parse the same way;
        /// the detail text is the exception message.
        /// </summary>
        [VirtualHostAppBase.CompletionAttribute("get-instance-detail")]
        private void OnInstanceDetailError(ClusterCommand p, Exception r) {
            using (StringWriter sw = new Utf8StringWriter()) {
                using (XmlWriter xw = XmlWriter.Create(sw)) {
                    xw.WriteStartElement("instancedetail");

                    xw.WriteStartElement("details");
                    xw.WriteElementString("detail", String.Format("Error: {0}", r.Message));
                    xw.WriteEndElement();

                    xw.WriteEndElement();
                }

                p.Reply(1, new string[] { sw.ToString() });
            }
        }

        private SqlSession CreateSession(ClusterManager p = null) {
            return new SqlSession(this, null);
        }

        /// <summary>
        /// Settings for a login with an explicit user name and password plus the stored credential
        /// record t; IsSqlAdmin uses them.
        /// </summary>
        private ConnectionSettings CreateConnectionSettings(ClusterManager p, string r, string s, CredentialRecord t) {
            ConnectionSettings u = new ConnectionSettings(p);
            u.UserName = r;
            u.Password = s;
            u.Credential = t;
            return u;
        }

        /// <summary>
        /// Writes the instance element first and only then requires an active node. The throw
        /// happens inside the writer, so the reply comes from OnInstanceDetailError. Online
        /// instances get the script's result rows, disabled ones a warning detail, and any other
        /// status only the instance element.
        /// </summary>
        [VirtualHostAppBase.HandlerAttribute("get-instance-detail")]
        private void GetInstanceDetail(ClusterCommand p, CommandContext r, ClusterManager s, ClusterManager.VirtualHost t, ClusterManager.Resource u) {
            ClusterManager.ServiceInstance w = (ClusterManager.ServiceInstance)u;
            string x = GetDetailScript();

            using (StringWriter sw = new Utf8StringWriter()) {
                using (XmlWriter xw = XmlWriter.Create(sw)) {
                    xw.WriteStartElement("instancedetail");

                    s.WriteInstance(xw, w, r);

                    if (t.GetActiveNode() == null)
                        throw new CommandException("Virtual host is not active on any node");

                    if (w.GetStatus() == EventKind.Online) {
                        // A DataSet named details with a table named detail makes WriteXml emit
                        // details holding one detail element per result row, matching the element
                        // names used by the warning and error replies.
                        DataSet dataSet = new DataSet("details");
                        DataTable dataTable = new DataTable("detail");
                        using (SqlSession con = CreateSession(s)) {
                            // Connects with settings built from the map and the instance, not with
                            // a login supplied by the caller.
                            con.Connect(new ConnectionSettings(s, w));

                            using (SqlCommand cmd = new SqlCommand(x, (SqlConnection)con)) {
                                dataTable.Load(cmd.ExecuteReader());
                            }
                        }

                        dataSet.Tables.Add(dataTable);
                        dataSet.WriteXml(xw);
                    }
                    else if (w.GetStatus() == EventKind.Disabled) {
                        xw.WriteStartElement("details");
                        xw.WriteElementString("detail", "Warning: Instance is disabled.");
                        xw.WriteEndElement();
                    }

                    xw.WriteEndElement();
                }
                p.Reply(0, new string[] { sw.ToString() });
            }
        }

        /// <summary>
        /// Always replies with status 1: an inactive vhost gets the not-active message, and any
        /// other vhost gets the not-supported message.
        /// </summary>
        [VirtualHostAppBase.HandlerAttribute("get-sql-paths")]
        private void GetSqlPaths(ClusterCommand p, CommandContext r, ClusterManager s, ClusterManager.VirtualHost t, ClusterManager.Resource u) {
            if (t.GetActiveNode() == null)
                throw new CommandException(1, new string[] { "Error: Virtual host is not active on any node" });

            throw new CommandException(1, new string[] { "Error: Not supported on LINUX" });
        }

        /// <summary>
        /// Arguments are user name, password, vhost and instance. The credential stored for vhost
        /// and instance is combined with the given login, and IS_SRVROLEMEMBER('sysadmin') decides
        /// the reply: 1 gives status 0, anything else status 1. Any exception, including a
        /// connection failure, a failed cast or a missing argument, becomes a status-1 reply
        /// carrying its message.
        /// </summary>
        [CommandModule.ClientCommandAttribute("is-sqladmin", TargetNameParameter = 0)]
        private void IsSqlAdmin(ClusterCommand p, CommandContext r) {
            try {
                string username = p.Message.GetArguments()[0];
                string password = p.Message.GetArguments()[1];
                string vhostName = p.Message.GetArguments()[2];
                string instanceName = p.Message.GetArguments()[3];

                ClusterManager map = GetAccessChecker();
                CredentialRecord credentials = map.FindCredential(vhostName, instanceName);

                // Manage access is scheduled for the cluster and for the credential before
                // connecting.
                base.ScheduleCommand("", p, r, AccessFlags.Manage, null);
                ScheduleOperation((AuthenticatorEntry)credentials, p, r, AccessFlags.Manage, map, false);

                int np = 1;
                using (SqlSession con = CreateSession(map)) {
                    con.Connect(CreateConnectionSettings(map, username, password, credentials));

                    using (SqlCommand cmd = new SqlCommand("SELECT IS_SRVROLEMEMBER('sysadmin')", (SqlConnection)con)) {
                        np = (int)cmd.ExecuteScalar();
                    }
                }

                if (np == 1)
                    p.Reply(0, new string[] { vhostName + " is sysadmin" });
                else
                    p.Reply(1, new string[] { vhostName + " is NOT sysadmin" });
            }
            catch (Exception ex) {
                p.Reply(1, new string[] { ex.Message });
            }
        }

        /// <summary>
        /// Client entry for reload-aliases. A false s means the local handler was skipped, which is
        /// treated as an internal error; otherwise, after the Manage check, the command is
        /// forwarded by SendTo.
        /// </summary>
        [CommandModule.ClientCommandAttribute("reload-aliases")]
        private void ReloadAliasesClient(ClusterCommand p, CommandContext r, bool s) {
            if (!s)
                throw new Exception("Local command handler unexpectedly skipped");

            base.ScheduleCommand("", p, r, AccessFlags.Manage, null);
            base.SendTo(p, null, null);
        }

        [CommandModule.CommandAttribute("reload-aliases")]
        private void ReloadAliases(ClusterCommand p, CommandContext r)
        {
            // Stops if the aliases lock cannot be taken. Otherwise the lock is released again
            // before Dispatch, so Dispatch runs without it held.
            if (!TryAcquireLocks(new Condition[] { LockKeys.Aliases })) return;

            ((CommandModule)this).ReleaseLocks();

            base.Dispatch(p, r, null);
        }

        /// <summary>
        /// Client side of the cluster install commands. It splits the arguments into groups with
        /// the same strides as ClusterInstallSql and sends one cluster-run-installer per group,
        /// each with a new id, collecting replies through a SubcommandRouter. Unlike
        /// ClusterInstallSql, it rejects zero arguments.
        /// </summary>
        [CommandModule.ClientCommandAttribute("cluster-install-sql", DisallowRemote = true)]
        [CommandModule.ClientCommandAttribute("cluster-upgrade-sql", DisallowRemote = true)]
        [CommandModule.ClientCommandAttribute("cluster-upgrade-sql-cred", DisallowRemote = true)]
        private void ClusterInstallSqlClient(ClusterCommand p, CommandContext r, bool s) {
            if (!s) throw new CommandException("Command may only be executed directly by a client");

            base.ScheduleCommand("", p, r, AccessFlags.Manage, null);

            // The command name is lower-cased, so the stride and the switch below match the
            // commands in any casing.
            string action = p.Message.GetCommand().ToLower();
            int stride = action == "cluster-upgrade-sql-cred" ? 5 : 3;
            if (p.Message.GetArguments().Count < stride || (p.Message.GetArguments().Count % stride) != 0)
                throw new CommandException("Invalid parameters");

            SubcommandRouter results = new SubcommandRouter(p);
            for (int n = 0; n < p.Message.GetArguments().Count; n += stride) {
                CommandMessage command = new CommandMessage();
                command.SetId(Guid.NewGuid());
                command.SetCommand("cluster-run-installer");

                switch (action) {
                    case "cluster-install-sql":
                        command.GetArguments().Add(p.Message.GetArguments()[n + 1]);  // Pass-through targets
                        command.GetArguments().Add(p.Message.GetArguments()[n + 2]);  // Pass-through installer path
                        command.GetArguments().Add("");                // Credential user
                        command.GetArguments().Add("");                // Credential password
                        command.GetArguments().Add("");                // Active Directory
                        command.GetArguments().Add("SQL:");            // Pass-through query
                        break;
                    case "cluster-upgrade-sql":
                        command.GetArguments().Add(p.Message.GetArguments()[n + 1]);  // Pass-through targets
                        command.GetArguments().Add(p.Message.GetArguments()[n + 2]);  // Pass-through installer path
                        command.GetArguments().Add("");                // Credential user
                        command.GetArguments().Add("");                // Credential password
                        command.GetArguments().Add("");                // Active Directory
                        // For upgrades, the query carries the group's application name in upper
                        // case, after "SQL:". Each group uses its own application name.
                        command.GetArguments().Add("SQL:" + p.Message.GetArguments()[n].ToUpper());  // Pass-through query with upgrade vhost parameter
                        break;
                    case "cluster-upgrade-sql-cred":
                        command.GetArguments().Add(p.Message.GetArguments()[n + 1]);  // Pass-through targets
                        command.GetArguments().Add(p.Message.GetArguments()[n + 2]);  // Pass-through installer path
                        command.GetArguments().Add(p.Message.GetArguments()[n + 3]);  // Pass-through credential user
                        command.GetArguments().Add(p.Message.GetArguments()[n + 4]);  // Pass-through credential password
                        command.GetArguments().Add("");                // Active Directory
                        command.GetArguments().Add("SQL:" + p.Message.GetArguments()[n].ToUpper());  // Pass-through query with upgrade vhost parameter
                        break;
                    default:
                        throw new Exception("Unexpected command");
                }

                // Registered with the router before sending. If sending throws, the error is
                // logged and the announce itself gets a status-1 reply with the message; a socket
                // failure during that reply is ignored, so the remaining groups still go out.
                ClusterCommand announce = new ClusterCommand(command);

                results.SendWithSession(announce);
                try
                {
                    ((ComponentBase)this).Send(announce);
                }
                catch (Exception e)
                {
                    LogException(e);
                    try
                    {
                        announce.Reply(1, new string[] { e.Message });
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                    }
                }
            }

            results.Poll();
        }
    
        /// <summary>
        /// Takes the value after /INSTANCENAME= (case-insensitive) up to the next space and
        /// upper-cases it; e.g. "setup /INSTANCENAME=dev /Q" yields DEV. It returns false with null
        /// when the switch is absent or empty, or the name fails IsValidInstanceName. Unlike the
        /// parsing in TryGetInstanceVersion, it validates the name.
        /// </summary>
        private static bool TryGetInstanceName(string p, out string r) {
            int i = p.IndexOf("/INSTANCENAME=", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) {
                i += "/INSTANCENAME=".Length;
                int j = p.IndexOf(' ', i);
                if (j < 0) j = p.Length;
                if (j > i) {
                    string name = p.Substring(i, j - i).ToUpper();
                    if (ArgumentParser.IsValidInstanceName(name)) {
                        r = name;
                        return true;
                    }
                }
            }
            r = null;
            return false;
        }
        
        /// <summary>
        /// Local-only client entry for install-sql and upgrade-sql: a Manage check, then SendTo
        /// with the context.
        /// </summary>
        [CommandModule.ClientCommandAttribute("install-sql", DisallowRemote = true)]
        [CommandModule.ClientCommandAttribute("upgrade-sql", DisallowRemote = true)]
        private void InstallSqlClient(ClusterCommand p, CommandContext r, bool s) {
            if (!s) throw new Exception("Local command handler unexpectedly skipped");

            base.ScheduleCommand("", p, r, AccessFlags.Manage, null);

            SendTo(p, null, r);
        }

        /// <summary>
        /// Node handler. All arguments are joined with spaces into one installer command line, so
        /// the path and its switches may arrive as separate arguments. The instance name is
        /// optional; when it is absent or invalid, null goes to the launcher.
        /// </summary>
        [CommandModule.CommandAttribute("install-sql")]
        [CommandModule.CommandAttribute("upgrade-sql")]
        private void InstallSql(ClusterCommand p, CommandContext r) {
            if (p.Message.GetArguments().Count < 1) throw new CommandException("Command requires at least one parameter");

            RequireAnonymous(r);

            string installerPath = String.Join(" ", p.Message.GetArguments());

            TryGetInstanceName(installerPath, out string instanceName);
            InstallerLauncher.Run(this, p, CurrentApplication(), instanceName, installerPath, null, null, null);
        }

        /// <summary>
        /// run-installer INSTALLER USER PASSWORD DOMAIN QUERY (cluster-install-sql's, sent to the
        /// nodes it names) runs the installer line on this node as install-sql does; its status is
        /// the installer's (0; 3010, a restart is needed; else failed). cluster-run-installer
        /// reaches every node as run-installer TARGETS INSTALLER ...: the nodes named run it.
        /// </summary>
        [CommandModule.CommandAttribute("run-installer")]
        private void RunInstaller(ClusterCommand p, CommandContext r) {
            List<string> args = p.Message.GetArguments();
            if (args.Count > 5) {
                // Example: for the arguments "N1,N2", setup, user, pw, "", query, node N1 drops
                // the list and continues from the installer, while N3 replies 0 with "Not an
                // installation target". Node names compare case-insensitively.
                if (!args[0].Split(',').Contains(((CommandModule)this).NodeName(), StringComparer.OrdinalIgnoreCase)) {
                    p.Reply(0, "Not an installation target");
                    return;
                }
                args = args.Skip(1).ToList();
            }
            if (args.Count < 1) throw new CommandException("Command requires at least one parameter");

            RequireAnonymous(r);

            // Only args[0] is scanned for the instance name, unlike InstallSql, which joins all
            // arguments. User, password and the fourth argument are passed by position and become
            // null when missing.
            TryGetInstanceName(args[0], out string instanceName);
            InstallerLauncher.Run(this, p, CurrentApplication(), instanceName, args[0], args.ElementAtOrDefault(1), args.ElementAtOrDefault(2), args.ElementAtOrDefault(3));
        }

        private void RefreshStatus()
        {
        }

        private void RefreshRole()
        {
        }

        public override void OnStatusChanged(string p, string r, List<string> s_0)
        {
            this.RefreshStatus();
            this.RefreshRole();
        }

        /// <summary>
        /// Appends the value GetSqlValue returns for the first parameter to the outgoing message's
        /// arguments. If the lookup throws, the exception is logged and the message goes out
        /// unchanged, as it also does when the value is empty.
        /// </summary>
        public override void OnCommandSent(string p, string r, CommandMessage s_0, List<string> t)
        {
            string addr = null;
            try
            {
                addr = SqlResourceExtensions.GetSqlValue((ComponentBase)this, p);
            }
            catch (Exception e)
            {
                LogException(e);
            }
            if (!string.IsNullOrEmpty(addr))
                s_0.GetArguments().Add(addr);
        }

        /// <summary>
        /// Startup hook: records once whether the SQL feature can be used.
        /// </summary>
        [CommandModule.HookAttribute(ActionBinding.Startup)]
        private void InitializeSqlSupport()
        {
            sqlEnabled = CanUse("SQL");
        }

        /// <summary>
        /// Returns one filesystem volume for the instance's data path, or an empty list when the
        /// path is blank.
        /// </summary>
        protected override IEnumerable<VolumeRef> BuildPolicies(ClusterManager p, ClusterManager.VirtualHost r, ClusterManager.Resource s)
        {
            List<VolumeRef> items = new List<VolumeRef>();

            ClusterManager.ServiceInstance inst = s as ClusterManager.ServiceInstance;
            if (!string.IsNullOrWhiteSpace(inst.GetDataPath()))
                items.Add(new VolumeRef("fs", inst.GetDataPath()));

            return items;
        }

        /// <summary>
        /// After a successful start, add or rehost, the SQL value for the instance is placed as the
        /// second reply argument. A reply with no arguments first gets "Request completed", so
        /// index 1 always exists for the insert. For example, ["Request completed"] becomes
        /// ["Request completed", value], and any later arguments shift right.
        /// </summary>
        protected override void ResumeApplication(ClusterCommand p, CommandMessage r)
        {
            base.ResumeApplication(p, r);

            if (r.GetStatus() == 0)
            {
                string installerTarget = null;
                switch (p.Message.GetCommand()) {
                    case "start-instance":
                    case "add-instance":
                    case "rehost-instance":
                        // rehost-instance names the instance in argument 1 and the others in
                        // argument 0. An unparsable name leaves installerTarget null, and nothing
                        // is inserted.
                        int argIdx = (p.Message.GetCommand() == "rehost-instance") ? 1 : 0;
                        if (ArgumentParser.TryParseInstance(p.Message.GetArguments()[argIdx], out string vhostName, out string instanceName)) {
                            installerTarget = SqlResourceExtensions.GetSqlValue((ComponentBase)this, instanceName);
                        }
                        break;
                }
                if (r.GetArguments().Count == 0) {
                    r.GetArguments().Add("Request completed");
                }
                if (!string.IsNullOrEmpty(installerTarget)) {
                    r.GetArguments().Insert(1, installerTarget);
                }
            }
        }

        /// <summary>
        /// Returns null for resources that are not ServiceInstance. Otherwise it returns one
        /// any-address endpoint on the instance port when no node is given or the node is in the
        /// vhost's node map, and an empty list for a node outside it.
        /// </summary>
        public override IEnumerable<IPEndPoint> GetEndpoints(ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource inst, ClusterManager.HostEntry node)
        {
            ClusterManager.ServiceInstance sqlInst = inst as ClusterManager.ServiceInstance;
            if (sqlInst == null) return null;

            List<IPEndPoint> endPoints = new List<IPEndPoint>();
            if (node == null || vhost.GetNodeMap().ContainsKey(node.GetNodeId()))
            {
                endPoints.Add(new IPEndPoint(IPAddress.Any, sqlInst.GetPort()));
            }
            return endPoints;
        }

        /// <summary>
        /// Delegates to SqlAgResource with the instance name alone; the map, vhost and node do not
        /// affect the result.
        /// </summary>
        public override IEnumerable<string> GetNodes(ClusterManager map, ClusterManager.VirtualHost vhost, ClusterManager.Resource inst, ClusterManager.HostEntry node)
        {
            return SqlAgResource.FindClientCommand(inst.GetName());
        }
    }
}
