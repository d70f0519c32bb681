/*
 * Handles the cluster commands that set up, revert and report on SQL Server availability groups
 * that the cluster "boosts" with tunnels. boost-sqlag asks the primary's agent for the group's
 * replicas through get-ags-available. It gives each replica a tunnel port and opens a tunnel set
 * named SQLAG-<group>, then sends add-sqlag first to the primary and then to the other agents. If
 * either send fails, it sends remove-sqlag and reopens the tunnel routes in its finally block.
 * revert-sqlag can recheck the replicas, then sends remove-sqlag to every agent and removes the
 * tunnels whose names start with SQLAG-<group>-. get-sqlags and get-sqlag-detail return XML; the
 * detail command also queries the availability-group views on the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Data.SqlClient;
using AuthServices;
using Authenticators;
using C;
using ClusterManagement;
using Commands;
using Policy;
using ConnectionSettings = AuthServices.ConnectionSettings2;
using TunnelTarget = Cluster.Clients.HostListener;

namespace Cluster.Clients
{
    internal class SqlAgCommands : ClusterCommandProcessor.ComponentBase
    {
        public SqlAgCommands(ClusterCommandProcessor processor) : base(processor)
        {
        }

        /// <summary>
        /// Arguments, in order: server, instance name, group name, database credential name,
        /// certificate, and optionally a starting tunnel port. The server and both names are
        /// uppercased.
        /// </summary>
        [Command("boost-sqlag")]
        void Process_BoostSQLAG(CommandGroup parameters)
        {
            ClusterCommand context = parameters.Connection;

            var detail = new Dictionary<string, string>();
            var boostedTunnels = new Dictionary<string, TunnelTarget>();

            ClusterManager sqlag = null;
            // Set only after a failed add-sqlag has been answered with remove-sqlag. The finally
            // block reads it to reopen the tunnel routes.
            bool rollback = false;
            // Holds the server name of the group's CONFIGURATION_ONLY replica, not of the primary
            // role. That replica is left out of add-sqlag, and the value stays empty when there is
            // none.
            string primary = "";

            if (context.Request.GetArguments().Count < 5)
                throw new CommandException($"Invalid arguments");

            string name_instanceServer = context.Request.GetArguments()[0].ToUpper();
            string name_instanceName = context.Request.GetArguments()[1].ToUpper();
            string name_sqlag = context.Request.GetArguments()[2].ToUpper();
            string name_sqldb = context.Request.GetArguments()[3];
            string agent_certificate = context.Request.GetArguments()[4];

            // Builds the SQL Server name as it appears in replica_server_name. For example, "SQL1"
            // with "INST" gives "SQL1\INST", while an empty name or "MSSQLSERVER" gives just
            // "SQL1".
            string instance = $"{name_instanceServer}{(string.IsNullOrEmpty(name_instanceName) || name_instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "" : $"\\{name_instanceName}")}";

            int starttunnelport = 0;

            try
            {
                SendMessage(parameters, null, null);
                sqlag = GetAccessChecker();

                Dispatch(sqlag, parameters);
                Notify(parameters);

                // Access is requested for changes to "sqlags" and "tunnels" and for use of the
                // credential before anything is changed.
                ScheduleVhostCommand("sqlags", parameters, AccessFlags.Modify, sqlag);
                ScheduleVhostCommand("tunnels", parameters, AccessFlags.Modify, sqlag);
                ScheduleCommandFor(sqlag.GetCredential(name_sqldb, agent_certificate), parameters, AccessFlags.Use, sqlag);

                // A group name that is already boosted is rejected before any work is sent to
                // agents.
                if (sqlag.TryGetBoostedAgByName(name_sqlag, out _))
                    throw new CommandException("SQLAG {0} already exists", name_sqlag);

                // Collects each distinct endpoint port from every existing tunnel entry and sorts
                // them, so the last value is the highest.
                List<int> usedTunnelPorts = new List<int>();

                foreach (ClusterManager.Tunnel collection in sqlag.GetTunnels())
                {
                    foreach (ClusterManager.TunnelEntry ag in collection.Entries)
                        if (!usedTunnelPorts.Contains(ag.Endpoint.Port))
                            usedTunnelPorts.Add(ag.Endpoint.Port);
                }

                usedTunnelPorts.Sort();

                if (context.Request.GetArguments().Count > 5)
                    if (!int.TryParse(context.Request.GetArguments()[5], out starttunnelport))
                        throw new CommandException($"Invalid starting tunnel port");

                // This check runs before the default is chosen, so an explicit port that is
                // already in use is refused.
                if (usedTunnelPorts.Contains(starttunnelport))
                    throw new CommandException($"Invalid starting tunnel port");

                // With used ports 18001, 18002 and 18005, the start becomes 18006. With no tunnels
                // at all, it becomes 18001.
                if (starttunnelport == 0)
                {
                    if (usedTunnelPorts.Any())
                        starttunnelport = usedTunnelPorts.LastOrDefault() + 1;
                    else
                        starttunnelport = 18001;
                }

                // The primary agent is the active agent whose name matches the server argument,
                // ignoring case.
                var targetAgents = QueryVhosts(parameters.Context);
                var primaryAgent = targetAgents.FirstOrDefault(agent => agent.Name.Equals(name_instanceServer, StringComparison.OrdinalIgnoreCase));

                if (primaryAgent == null)
                    throw new CommandException(1, "Primary replica must be active and a part of the agent group to perform this operation.");

                // Raised before each Assign, so each step sent to agents carries its own operation
                // id.
                int operationId = 0;

                // Query current systems to construct the AG.

                {
                    CommandMessage arg = new CommandMessage();
                    arg.SetCommand("get-ags-available");
                    arg.GetArguments().Add(name_instanceServer);
                    arg.GetArguments().Add(name_instanceName);
                    arg.GetArguments().Add(name_sqldb);
                    arg.GetArguments().Add(agent_certificate);

                    Assign(context, arg, new[] { primaryAgent }, ++operationId);
                    CommandJob fulfillment = CreateTask(arg, operationId, new[] { primaryAgent }, context);
                    Delete(fulfillment);

                    // Primary must respond.

                    fulfillment.Wait(-1);

                    // Wait(-1) waits without a time limit. A missing response or a nonzero status
                    // aborts the command, using the response's first argument as the message when
                    // a response exists.
                    if (!fulfillment.Responses.TryGetValue(primaryAgent.Name, out CommandMessage arguments) || arguments.GetStatus() != 0)
                    {
                        LogWarningWithSource(1001, "", "Failed to retrieve SQLAG data.");

                        throw new CommandException(1, arguments != null ? arguments.GetArguments()[0] : "Failed to retrieve SQLAG data.");
                    }

                    List<ClusterManager.Replica> auditagents = new List<ClusterManager.Replica>();
                    List<string> hostsForRequest = new List<string>();

                    var doc = new XmlDocument();

                    // The primary's first response argument is XML. Each "detail" element
                    // describes one replica of an availability group on that instance.
                    doc.LoadXml(arguments.GetArguments()[0]);

                    var details = doc.DocumentElement.GetElementsByTagName("detail");

                    foreach (XmlNode hadrnode in details)
                    {
                        if (hadrnode.HasChildNodes)
                        {
                            string agname = "";
                            string role = "";
                            string transport = "";
                            // The replica starts with null name and URL and port -1, and is filled
                            // from the child elements. Unknown child elements are ignored.
                            ClusterManager.Replica node = new ClusterManager.Replica(null, null, -1);

                            foreach (XmlNode child in hadrnode.ChildNodes)
                            {
                                switch (child.Name)
                                {
                                    case "name":
                                        agname = child.InnerText.ToUpper();
                                        break;
                                    case "role_desc":
                                        role = child.InnerText;
                                        break;
                                    case "replica_server_name":
                                        node.ServerName = child.InnerText.ToUpper();
                                        break;
                                    case "endpoint_url":
                                        node.EndpointUrl = child.InnerText;
                                        break;
                                    case "availability_mode_desc":
                                        transport = child.InnerText;
                                        break;
                                }
                            }

                            // Add only the SQLAG available

                            if (agname.Equals(name_sqlag, StringComparison.OrdinalIgnoreCase))
                            {
                                // If this instance's own row for the group is not PRIMARY, the
                                // command aborts before any tunnel is opened.
                                if (node.ServerName.Equals(instance, StringComparison.OrdinalIgnoreCase) && role != "PRIMARY")
                                    throw new CommandException(1, $"Current [{node.ServerName}] is not the primary replica.");

                                // Ports are handed out in XML order. Starting at 18006 with three
                                // replicas gives 18006, 18007 and 18008.
                                node.TunnelPort = starttunnelport++;

                                auditagents.Add(node);

                                // Stores the host part before the backslash, so "SQL2\INST" gives
                                // "SQL2", without duplicates.
                                if (!(hostsForRequest.Contains(node.ServerName.Split('\\')[0])))
                                    hostsForRequest.Add(node.ServerName.Split('\\')[0]);
                            }

                            // Remember the configuration-only replica; it is left out of add-sqlag.

                            if (transport.Equals("CONFIGURATION_ONLY") && agname.Equals(name_sqlag, StringComparison.OrdinalIgnoreCase))
                                primary = node.ServerName;
                        }
                    }

                    foreach (ClusterManager.Replica node in auditagents)
                    {
                        int indexofPort = node.EndpointUrl.LastIndexOf(":");
                        int port = int.Parse(node.EndpointUrl.Substring(indexofPort + 1));

                        // Maps each replica host's tunnel port to its endpoint port. The
                        // dictionary is keyed by server name, so a repeated name throws from
                        // Dictionary.Add.
                        boostedTunnels.Add(node.ServerName, new TunnelTarget(new ClusterManager.HostEntry(node.ServerName, ClusterManager.ObjectKind.Host), node.TunnelPort, port));
                    }

                    // The tunnel set is created under "SQLAG-<group>" before any agent receives
                    // add-sqlag.
                    TunnelExtensions.SendThroughTunnel(this, parameters, $"SQLAG-{name_sqlag}", sqlag, null, boostedTunnels, null, false);

                    arg = new CommandMessage();
                    arg.SetCommand("add-sqlag");
                    arg.GetArguments().Add(name_instanceServer);
                    arg.GetArguments().Add(name_instanceName);
                    arg.GetArguments().Add(name_sqlag);
                    arg.GetArguments().Add(name_sqldb);
                    arg.GetArguments().Add(agent_certificate);

                    // Pass every replica except the configuration-only one.
                    foreach (ClusterManager.Replica node in auditagents)
                    {
                        if (primary != node.ServerName)
                            arg.GetArguments().Add(string.Join("|", node.ServerName, node.EndpointUrl, node.TunnelPort));
                    }

                    Assign(context, arg, new[] { primaryAgent }, ++operationId);
                    fulfillment = CreateTask(arg, operationId, new[] { primaryAgent }, context);
                    Delete(fulfillment);

                    fulfillment.Wait(-1);

                    // If add-sqlag fails on the primary, revert it there.
                    if (fulfillment.HasErrors())
                    {
                        // The undo on the primary is created without Assign and with operation id
                        // 0.
                        arg = new CommandMessage();
                        arg.SetCommand("remove-sqlag");
                        arg.GetArguments().Add(name_instanceServer);
                        arg.GetArguments().Add(name_instanceName);
                        arg.GetArguments().Add(name_sqlag);
                        arg.GetArguments().Add(name_sqldb);
                        arg.GetArguments().Add(agent_certificate);

                        CommandJob removal = CreateTask(arg, 0, new[] { primaryAgent }, context);
                        Delete(removal);

                        removal.Wait(-1);
                        // Makes the finally block reopen the routes for the tunnels opened above.
                        rollback = true;

                        Queue(fulfillment, "add-sqlag on primary failed");
                    }

                    List<PluginManifest> targetAgentList = new List<PluginManifest>();

                    foreach (PluginManifest target in targetAgents)
                    {
                        // The primary already received add-sqlag, so only the other agents are
                        // collected. primaryAgent cannot be null here after the earlier check.
                        if (primaryAgent != null && primaryAgent.Name == target.Name)
                            continue;

                        targetAgentList.Add(target);
                    }

                    if (targetAgentList.Any())
                    {
                        CommandMessage arg1 = new CommandMessage();
                        arg1.SetCommand("add-sqlag");
                        arg1.GetArguments().Add(name_instanceServer);
                        arg1.GetArguments().Add(name_instanceName);
                        arg1.GetArguments().Add(name_sqlag);
                        arg1.GetArguments().Add(name_sqldb);
                        arg1.GetArguments().Add(agent_certificate);

                        foreach (ClusterManager.Replica node in auditagents)
                        {
                            if (primary != node.ServerName)
                                arg1.GetArguments().Add(string.Join("|", node.ServerName, node.EndpointUrl, node.TunnelPort));
                        }

                        Assign(context, arg1, targetAgentList, ++operationId);
                        fulfillment = CreateTask(arg1, operationId, targetAgentList, context);
                        Delete(fulfillment);

                        fulfillment.Wait(-1);

                        // If any secondary fails, revert on all target agents.
                        if (fulfillment.HasErrors())
                        {
                            arg = new CommandMessage();
                            arg.SetCommand("remove-sqlag");
                            arg.GetArguments().Add(name_instanceServer);
                            arg.GetArguments().Add(name_instanceName);
                            arg.GetArguments().Add(name_sqlag);
                            arg.GetArguments().Add(name_sqldb);
                            arg.GetArguments().Add(agent_certificate);

                            // The undo after a secondary failure goes to every target agent, the
                            // primary included.
                            CommandJob removal = CreateTask(arg, 0, targetAgents, context);
                            Delete(removal);

                            removal.Wait(-1);
                            rollback = true;

                            Queue(fulfillment, "add-sqlag on one or more secondaries failed");
                        }
                    }

                    // The reply echoes the group name as the caller gave it, not uppercased.
                    context.SendResponse(0, $"boost-sqlag [{context.Request.GetArguments()[2]}] complete");
                }
            }
            finally
            {
                // Exceptions raised before rollback is set, such as a failed get-ags-available,
                // leave the tunnels untouched here. Otherwise a fresh access checker and issuer
                // process the same tunnel set, and the code waits for them to finish.
                if (rollback)
                {
                    sqlag = GetAccessChecker();

                    DependentCommandIssuer table = new DependentCommandIssuer(parameters, true);

                    TunnelExtensions.OpenTunnelRoutes(this, table, $"SQLAG-{name_sqlag}", sqlag, null, boostedTunnels, null, true, true, null);

                    table.Start();
                    table.Wait(-1, false);
                }
            }
        }

        /// <summary>
        /// Takes the same five arguments as boost-sqlag plus an optional sixth, which is read as a
        /// boolean force flag.
        /// </summary>
        [Command("revert-sqlag")]
        void Process_RevertSQLAG(CommandGroup parameters)
        {
            ClusterCommand context = parameters.Connection;

            var incidentIdForAudit = new Dictionary<string, Tuple<int, int>>();

            ClusterManager sqlag = null;
            string primary = "";

            if (context.Request.GetArguments().Count < 5)
                throw new CommandException($"Invalid arguments");

            string name_instanceServer = context.Request.GetArguments()[0].ToUpper();
            string name_instanceName = context.Request.GetArguments()[1].ToUpper();
            string name_sqlag = context.Request.GetArguments()[2].ToUpper();
            string name_sqldb = context.Request.GetArguments()[3];
            string agent_certificate = context.Request.GetArguments()[4];

            string instance = $"{name_instanceServer}{(string.IsNullOrEmpty(name_instanceName) || name_instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "" : $"\\{name_instanceName}")}";

            bool force = false;

            if (context.Request.GetArguments().Count > 5)
                force = ArgumentParser.ToBoolean(context.Request.GetArguments()[5]);

            int tunnelPort = 0;

            try
            {
                SendMessage(parameters, null, null);
                sqlag = GetAccessChecker();

                Dispatch(sqlag, parameters);
                Notify(parameters);

                // An unknown group aborts the revert before any agent is contacted.
                if (!sqlag.TryGetBoostedAgByName(name_sqlag, out ClusterManager.SqlAgConfig bag))
                    throw new CommandException("Unknown  SQLAG {0}. Revert operation aborted.", name_sqlag);

                ScheduleMessage(bag, parameters, AccessFlags.Modify, sqlag, false);
                ScheduleVhostCommand("tunnels", parameters, AccessFlags.Modify, sqlag);

                var targetAgents = QueryVhosts(parameters.Context);

                int operationId = 0;

                // Without force, the credential access, the primary's presence and its role are
                // all checked first. With force, these checks are skipped and remove-sqlag gets an
                // extra "1".
                if (!force)
                {
                    ScheduleCommandFor(sqlag.GetCredential(name_sqldb, agent_certificate), parameters, AccessFlags.Use, sqlag);

                    var primaryAgent = targetAgents.FirstOrDefault(agent => agent.Name.Equals(name_instanceServer, StringComparison.OrdinalIgnoreCase));

                    if (primaryAgent == null)
                        throw new CommandException(1, "Primary replica must be active and a part of the agent group to perform this operation.");

                    CommandMessage arg = new CommandMessage();
                    arg.SetCommand("get-ags-available");
                    arg.GetArguments().Add(name_instanceServer);
                    arg.GetArguments().Add(name_instanceName);
                    arg.GetArguments().Add(name_sqldb);
                    arg.GetArguments().Add(agent_certificate);

                    Assign(context, arg, new[] { primaryAgent }, ++operationId);
                    CommandJob fulfillment1 = CreateTask(arg, operationId, new[] { primaryAgent }, context);
                    Delete(fulfillment1);

                    // Primary must respond.
                    fulfillment1.Wait(-1);

                    if (!fulfillment1.Responses.TryGetValue(primaryAgent.Name, out CommandMessage arguments) || arguments.GetStatus() != 0)
                    {
                        LogWarningWithSource(1001, "", "Failed to retrieve SQLAG data.");

                        throw new CommandException(1, arguments != null ? arguments.GetArguments()[0] : "Failed to retrieve SQLAG data.");
                    }

                    List<ClusterManager.Replica> auditagents = new List<ClusterManager.Replica>();
                    List<string> hostsForRequest = new List<string>();

                    var doc = new XmlDocument();

                    doc.LoadXml(arguments.GetArguments()[0]);

                    var details = doc.DocumentElement.GetElementsByTagName("detail");

                    foreach (XmlNode hadrnode in details)
                    {
                        if (hadrnode.HasChildNodes)
                        {
                            string agname = "";
                            string role = "";
                            string transport = "";
                            ClusterManager.Replica node = new ClusterManager.Replica(null, null, -1);

                            foreach (XmlNode child in hadrnode.ChildNodes)
                            {
                                switch (child.Name)
                                {
                                    case "name":
                                        agname = child.InnerText.ToUpper();
                                        break;
                                    case "role_desc":
                                        role = child.InnerText;
                                        break;
                                    case "replica_server_name":
                                        node.ServerName = child.InnerText;
                                        break;
                                    case "endpoint_url":
                                        node.EndpointUrl = child.InnerText;
                                        break;
                                    case "availability_mode_desc":
                                        transport = child.InnerText;
                                        break;
                                }
                            }

                            // Add only the SQLAG available
                            if (agname.Equals(name_sqlag, StringComparison.OrdinalIgnoreCase))
                            {
                                // Unlike boost-sqlag, replica names are not uppercased here, but
                                // the comparison ignores case.
                                if (node.ServerName.Equals(instance, StringComparison.OrdinalIgnoreCase) && role != "PRIMARY")
                                    throw new CommandException(1, $"Current [{node.ServerName}] is not the primary replica.");

                                node.TunnelPort = tunnelPort++;

                                auditagents.Add(node);

                                if (!(hostsForRequest.Contains(node.ServerName.Split('\\')[0])))
                                    hostsForRequest.Add(node.ServerName.Split('\\')[0]);

                                if (transport.Equals("CONFIGURATION_ONLY"))
                                    primary = node.ServerName;
                            }
                        }
                    }
                }

                // Collect the tunnels created for this SQLAG so they can be removed.

                foreach (ClusterManager.Tunnel incident in sqlag.GetTunnels())
                {
                    // The prefix ends with a dash, so for group AG1 "SQLAG-AG1-SQL2" matches but
                    // "SQLAG-AG10-SQL2" does not. Two tunnels whose uppercased names are equal
                    // would make Add throw.
                    if (incident.Name.ToUpper().StartsWith($"SQLAG-{name_sqlag}-"))
                    {
                        incidentIdForAudit.Add(incident.Name.ToUpper(), new Tuple<int, int>(1, 1));
                    }
                }

                CommandMessage argment = new CommandMessage();
                argment.SetCommand("remove-sqlag");
                argment.GetArguments().Add(name_instanceServer);
                argment.GetArguments().Add(name_instanceName);
                argment.GetArguments().Add(name_sqlag);
                argment.GetArguments().Add(name_sqldb);
                argment.GetArguments().Add(agent_certificate);

                if (force)
                    argment.GetArguments().Add("1");

                // remove-sqlag goes to every target agent, the primary included.
                Assign(context, argment, targetAgents, ++operationId);

                var fulfillment = CreateTask(argment, operationId, targetAgents, context);

                Delete(fulfillment);

                fulfillment.Wait(-1);

                Schedule(fulfillment, null);

                // Remove each tunnel collected for this SQLAG.
                DependentCommandIssuer tunnelAuditEntry = new DependentCommandIssuer(parameters, true);

                foreach (var kvp in incidentIdForAudit)
                {
                    TunnelDefinition incident = null;
                    // Each tunnel is described only by its uppercased name, with no virtual host.
                    incident = new TunnelDefinition(kvp.Key, (ClusterManager.VirtualHost)null);
                    LogMessage($"Coordinator: Remove-tunnel {incident.Tunnel.Name}");

                    // A failure on one tunnel is logged and skipped, so the remaining tunnels are
                    // still processed.
                    try
                    {
                        TunnelExtensions.OpenTunnel(this, incident, tunnelAuditEntry, sqlag, true, false, false, null);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }

                // The queued tunnel commands start only after all of them have been added, and the
                // code waits for them to finish.
                tunnelAuditEntry.Start();
                tunnelAuditEntry.Wait(-1, false);

                context.SendResponse(0, $"revert-sqlag [{context.Request.GetArguments()[2]}] complete");
            }
            finally
            {
            }
        }

        /// <summary>
        /// Runs on agents for both add-sqlag and remove-sqlag. It releases the module's locks
        /// before dispatching the request.
        /// </summary>
        [CommandModule.Command("add-sqlag")]
        [CommandModule.Command("remove-sqlag")]
        void Process_AP(ClusterCommand arguments, string source, CommandContext responseTo)
        {
            ((CommandModule)this).ReleaseLocks();
            Dispatch(arguments, responseTo, null);
        }

        [ClientCommand("get-sqlags")]
        void Process_GATS(ClusterCommand arguments, CommandContext responseTo)
        {
            // Lists every boosted group as XML, after Read access on "sqlags" is checked.
            ClusterManager rules = GetAccessChecker();

            CheckAccess("sqlags", responseTo, AccessFlags.Read, rules);

            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlWriter xw = XmlWriter.Create(sw))
                {
                    rules.WriteBoostedGroups(xw, responseTo);
                }

                arguments.SendResponse(0, sw.ToString());
            }
        }

        /// <summary>
        /// Starts from the manager's timeout and encryption settings. Host keeps its loopback
        /// default.
        /// </summary>
        private ConnectionSettings CreateSettings(ClusterManager manager, string serverName, string instanceName, int port, CredentialRecord credential)
        {
            ConnectionSettings settings = new ConnectionSettings(manager);
            settings.ServerName = serverName;
            settings.InstanceName = instanceName;
            settings.Port = port;
            settings.Credential = credential;
            return settings;
        }

        /// <summary>
        /// Arguments: server, instance name, group name, credential name and certificate. Index 1
        /// is passed on as the instance name.
        /// </summary>
        [ClientCommand("get-sqlag-detail", TargetNameParameter = 0)]
        void Process_GetSqlag(ClusterCommand arguments, CommandContext responseTo)
        {
            if (arguments.Request.GetArguments().Count < 5)
                throw new CommandException($"Invalid parameters");

            string name_instanceServerName = arguments.Request.GetArguments()[0].ToUpper();
            string name_instanceServer = arguments.Request.GetArguments()[1].ToUpper();
            string name_sqlag = arguments.Request.GetArguments()[2].ToUpper();
            string name_sqldb = arguments.Request.GetArguments()[3];
            string cert_agnt = arguments.Request.GetArguments()[4];

            ClusterManager rules = GetAccessChecker();

            ClusterManager.SqlAgConfig sqlag;
            // The credential is looked up before the group's existence is checked.
            CredentialRecord agrule = rules.GetCredential(name_sqldb, cert_agnt);

            if (!rules.TryGetBoostedAgByName(name_sqlag, out sqlag))
                throw new CommandException("Unknown boosted AG {0}", name_sqlag);

            // Read access is required on the group and Use access on the credential before SQL
            // Server is queried.
            ScheduleOperation(sqlag, arguments, responseTo, AccessFlags.Read, rules, false);

            ScheduleOperation(agrule, arguments, responseTo, AccessFlags.Use, rules, false);

            // Get the sql queries
            string SQLQuery = "SELECT ars.role_desc,ar.replica_server_name,ar.endpoint_url,ar.availability_mode_desc, ar.seeding_mode_desc, ars.connected_state_desc,ars.operational_state_desc FROM sys.dm_hadr_availability_replica_states ars JOIN sys.availability_replicas ar on ars.replica_id = ar.replica_id JOIN sys.availability_groups ag on ar.group_id = ag.group_id WHERE ag.name = @agname; ";
            // Both queries filter by the @agname parameter. The first returns one row per replica
            // state, the second one row per database on each replica.
            string SQLQuery1 = "SELECT ar.replica_server_name, drs.database_id,db_name(drs.database_id)[database_name], drs.is_local, drs.is_primary_replica, drs.is_suspended, drs.suspend_reason_desc, drs.database_state_desc, drs.synchronization_state_desc,drs.synchronization_health_desc FROM sys.dm_hadr_database_replica_states drs JOIN sys.availability_replicas ar on drs.replica_id = ar.replica_id JOIN sys.availability_groups ag on ar.group_id = ag.group_id WHERE ag.name = @agname;";

            DataSet ds1 = new DataSet("details");
            DataTable dt1 = new DataTable("instancedetail");
            DataTable dt2 = new DataTable("databasedetail");

            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlWriter xw = XmlWriter.Create(sw))
                {
                    // Get information about the ag
                    using (SqlSession cn = new SqlSession(this, null))
                    {
                        cn.Setup(CreateSettings(rules, name_instanceServerName, name_instanceServer, 0, agrule));
                        using (SqlCommand errors2 = new SqlCommand(SQLQuery, cn))
                        {
                            errors2.Parameters.AddWithValue("@agname", name_sqlag);
                            // DataTable.Load reads the whole result set from the reader into the
                            // table.
                            dt1.Load(errors2.ExecuteReader());
                        }
                        using (SqlCommand errors2 = new SqlCommand(SQLQuery1, cn))
                        {
                            errors2.Parameters.AddWithValue("@agname", name_sqlag);
                            dt2.Load(errors2.ExecuteReader());
                        }
                    }

                    // The reply is one "details" element holding the replica rows, then the
                    // database rows, then the boosted group's own XML.
                    xw.WriteStartElement("details");

                    dt1.WriteXml(xw);
                    dt2.WriteXml(xw);

                    // Serialize the boosted AG
                    rules.WriteBoostedGroup(xw, sqlag, responseTo);

                    xw.WriteEndElement();
                }

                arguments.SendResponse(0, sw.ToString());
            }
        }

    }
}
