/*
 * Cluster component that answers commands about the SQL Server instance on a node and its
 * availability-group mirroring endpoint. FindSyncCommand finds the version from a per-instance
 * override, then a query run as sa, then the OS package manager. The get-sql-instances handler
 * uses that version, and cluster-get-sql-instances sends get-sql-instances to the nodes and merges
 * their replies into one XML document. The get-ags-* handlers share one order: read arguments,
 * check access, resolve the server name, require the service to be running, run one query and
 * reply with the rows as DataSet XML. get-instance-cert and set-instance-cert move the ags
 * certificate and its private key between instances as two blobs. ProbeLogin wraps a
 * get-ags-dbmirror request in a job for SqlResourceExtensions.GetProbeResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using AuthServices;
using ClusterManagement;
using Commands;
using Microsoft.Data.SqlClient;
using Policy;
using ServiceHandle = c.ServiceManagerConnection;
using ConnectionSettings = AuthServices.ConnectionSettings2;

namespace Cluster.Clients
{
    /// <summary>
    /// Handlers are private methods tagged with command names; none of them is called from inside
    /// this class except through ProbeLogin's message.
    /// </summary>
    internal class SqlAgResource : ClusterCommandProcessor.ComponentBase
    {
        public SqlAgResource(ClusterCommandProcessor processor) : base(processor)
        {
        }
        
        /// <summary>
        /// Parses the XML and keys each "instance" child of the root element by its name attribute.
        /// Malformed XML makes LoadXml throw, and an instance element without a name attribute
        /// throws when .Value is read on the missing attribute.
        /// </summary>
        public static Dictionary<string, XmlNode> FindLocalCommand(string xml)
        {
            var instances = new Dictionary<string, XmlNode>();
            var document = new XmlDocument();
            document.LoadXml(xml);
            foreach (XmlNode node in document.DocumentElement.SelectNodes("instance"))
            {
                var name = node.Attributes["name"].Value;
                // On duplicate names the first element wins: two instance elements named "A" give
                // one entry holding the first node, and the later one's attributes are dropped.
                if (!instances.ContainsKey(name))
                    instances.Add(name, node);
            }
            return instances;
        }
        
        /// <summary>
        /// Service names for an instance. The default instance name, matched without regard to
        /// case, gives five fixed names including "mssql-server". Any other name, for example
        /// "PROD", gives four prefixed names: "MSSQL$PROD", "SQLAGENT$PROD", "MSFTESQL$PROD" and
        /// "MSSQLFDLAUNCHER$PROD".
        /// </summary>
        internal static IEnumerable<string> FindClientCommand(string instanceName)
        {
            if (instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                return new[]
                {
                    "MSSQLSERVER", "SQLSERVERAGENT", "MSFTESQL", "MSSQLFDLAUNCHER", "mssql-server"
                };
            else
                return new[]
                {
                    string.Format("MSSQL${0}", instanceName), string.Format("SQLAGENT${0}", instanceName), string.Format("MSFTESQL${0}", instanceName),
                    string.Format("MSSQLFDLAUNCHER${0}", instanceName)
                };
        }

        /// <summary>
        /// The manager argument is accepted but not used: every session is built from this
        /// component with a null second argument.
        /// </summary>
        private SqlSession CreateSession(ClusterManager manager = null)
        {
            return new SqlSession(this, null);
        }

        /// <summary>
        /// Every get-ags-* and cert handler passes port 0. FindSyncCommand passes a null server and
        /// instance, with the port taken from MSSQL_TCP_PORT or 0.
        /// </summary>
        private ConnectionSettings CreateSettings(ClusterManager manager, string server, string instance, int port, global::C.CredentialRecord credential)
        {
            var settings = new ConnectionSettings(manager);
            settings.Server = server;
            settings.Instance = instance;
            settings.Port = port;
            settings.Credential = credential;
            return settings;
        }
        
        /// <summary>
        /// Returns the first version found, or an empty string. A non-empty value in
        /// sqlServerVersion_&lt;instanceName&gt;, for example
        /// sqlServerVersion_MSSQLSERVER=15.0.4153.1, is returned as it stands, with no connection
        /// and no process run.
        /// </summary>
        internal string FindSyncCommand(string instanceName)
        {
            string version = string.Empty;

            // First check environment variable, then config file
            string sqlFromEnv = Environment.GetEnvironmentVariable($"sqlServerVersion_{instanceName}");
            // An unset and an empty environment variable are treated alike, so an empty value
            // still falls through to the config file.
            if (string.IsNullOrEmpty(sqlFromEnv))
                sqlFromEnv = System.Configuration.ConfigurationManager.AppSettings[$"sqlServerVersion_{instanceName}"];
            if (!string.IsNullOrEmpty(sqlFromEnv))
                return sqlFromEnv;

            // Otherwise connect and query the server version:
            // 'SELECT SERVERPROPERTY('ProductVersion')'

            string saPassword = Environment.GetEnvironmentVariable("MSSQL_SA_PASSWORD");
            // Without MSSQL_SA_PASSWORD the server is never queried, and the lookup goes straight
            // to the package manager.
            if (!string.IsNullOrEmpty(saPassword))
            {
                // The TCP port is taken from MSSQL_TCP_PORT when set
                int port = 0;
                var tcpPort = Environment.GetEnvironmentVariable("MSSQL_TCP_PORT");
                // Only values from 1 to 65535 are used. "abc", "0" or "70000" leave port at 0.
                if (!string.IsNullOrEmpty(tcpPort) && int.TryParse(tcpPort, out var parsedPort) && parsedPort > 0 && parsedPort <= 65535)
                    port = parsedPort;

                try
                {
                    using (var session = CreateSession())
                    {
                        // The credential uses an empty first field and user "sa". The settings
                        // carry no server or instance name, only the port.
                        session.Open(CreateSettings(null, null, null, port, global::C.CredentialRecord.Create("", "sa", saPassword)));
                        using (var command = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", session))
                        {
                            // The query's single value goes back to the caller at once, and the
                            // package lookup is skipped.
                            return (string)command.ExecuteScalar();
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failed connection or query is only logged, so the lookup goes on to the
                    // package manager.
                    LogMessage("Error querying version from local SQL Server instance: {0}", e.Message);
                }
            }

            // Try to query the installed package version from the operating system and return it, if available.
            try
            {
                // The output handler adds each line of the tool's output to this list, and the
                // list is scanned once the process call returns.
                var lines = new List<string>();
                // Choose format appropriate for the OS type.
                string tool;
                string packQuery;
                // rpm is checked before dpkg. On a system with neither, the empty version is
                // returned without running a process.
                if (ArgumentParser.IsRpmSystem())
                {
                    tool = "rpm";
                    packQuery = "-qi mssql-server";
                }
                else if (ArgumentParser.IsDebSystem())
                {
                    tool = "dpkg";
                    packQuery = "-s mssql-server";
                }
                else
                {
                    return version;
                }
                var handler = new ArgumentParser.OutputHandler(lines.Add);

                // The tool, its arguments and a limit of 30000 are passed to RunProcess. Any
                // exception it throws is caught below and logged.
                ArgumentParser.RunProcess(tool, packQuery, 30000, handler);
                foreach (string line in lines)
                {
                    // The first line whose text before the first ':' trims to "Version" decides
                    // the result. For "Version     : 15.0.4153.1-1", parts[1] trims to
                    // "15.0.4153.1-1", and the part before '-' is "15.0.4153.1". Lines without ':'
                    // give one part and are skipped.
                    string[] parts = line.Split(':');
                    if (parts[0].Trim() == "Version")
                    {
                        var versionParts = parts[1].Trim().Split('-');
                        return versionParts[0];
                    }
                }
            }
            catch (Exception e)
            {
                // A failed package query is logged and the empty version is returned, so callers
                // never see an exception from this step.
                LogException(e);
            }

            return version;
        }
        
        /// <summary>
        /// Sends get-sql-instances as a job and builds &lt;nodes&gt;&lt;node
        /// name="key"&gt;&lt;instance .../&gt;&lt;/node&gt;&lt;/nodes&gt;, with one node element
        /// per non-null reply in job.Results. Access is checked with ClusterRead before the job is
        /// created.
        /// </summary>
        [Command("cluster-get-sql-instances")]
        private void ClusterGetSqlInstances(CommandGroup group)
        {
            var connection = group.Connection;
            CommandJob job = null;
            Notify(group);
            var manager = GetAccessChecker();
            ScheduleVhostCommand("", group, AccessFlags.ClusterRead, manager);
            try
            {
                var message = new CommandMessage();
                message.SetCommand("get-sql-instances");
                job = CreateTaskFromRequest(message, -1, group.Context);
                Delete(job);
                job.Wait(-1);
                Schedule(job, "Failed to query available SQL instances");
                var output = new StringBuilder();
                using (var writer = XmlWriter.Create(output))
                {
                    writer.WriteStartElement("nodes");

                    foreach (var entry in job.Results)
                    {
                        var reply = entry.Value;
                        if (reply == null)
                            continue;

                        // The reply's first argument is the XML written by GetSqlInstances.
                        // Passing it through FindLocalCommand merges instance elements of the same
                        // name, and each one's attributes are copied unchanged.
                        var instances = FindLocalCommand(reply.Arguments()[0]);

                        writer.WriteStartElement("node");
                        writer.WriteAttributeString("name", entry.Key);
                        foreach (var instance in instances.Values)
                        {
                            writer.WriteStartElement("instance");
                            foreach (XmlAttribute attribute in instance.Attributes)
                                writer.WriteAttributeString(attribute.Name, attribute.Value);
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                connection.Reply(0, output.ToString());
            }
            catch
            {
                // If any step fails after the job exists, the job is waited on before the
                // exception is rethrown, so it has finished before the error leaves this handler.
                if (job != null)
                    job.Wait(-1);
                throw;
            }
        }

        /// <summary>
        /// Runs on the node that receives get-sql-instances or get-ags-instances. It reports only
        /// the default instance, with the data path /var/opt/mssql, for example
        /// &lt;instances&gt;&lt;instance name="MSSQLSERVER" data="/var/opt/mssql"
        /// version="15.0.4153.1"/&gt;&lt;/instances&gt;. If no version is found, the reply is an
        /// empty instances element.
        /// </summary>
        [ClientCommand("get-sql-instances")]
        [ClientCommand("get-ags-instances")]
        private void GetSqlInstances(ClusterCommand command, CommandContext context)
        {
            ScheduleCommand("", command, context, AccessFlags.Read, null);
            var result = string.Empty;
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var writer = XmlWriter.Create(stringWriter))
                {
                    writer.WriteStartElement("instances");
                    try
                    {
                        var instances = new List<Tuple<string, string, string>>();
                        // The version lookup can connect as sa or run a package query, so this
                        // reply can take as long as those steps.
                        var version = FindSyncCommand("MSSQLSERVER");
                        if (!string.IsNullOrEmpty(version))
                            instances.Add(new Tuple<string, string, string>("MSSQLSERVER", "/var/opt/mssql", version));
                        
                        foreach (var info in instances)
                        {
                            writer.WriteStartElement("instance");
                            writer.WriteAttributeString("name", info.Item1);
                            writer.WriteAttributeString("data", info.Item2);
                            writer.WriteAttributeString("version", info.Item3);
                            writer.WriteEndElement();
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are reported inside the XML as errorcode -1 and a message, and
                        // the reply status stays 0, so callers must look in the body for failure.
                        writer.WriteElementString("errorcode", "-1");
                        writer.WriteElementString("message", e.Message);
                    }

                    writer.WriteEndElement();
                }

                // Read only after the XmlWriter is disposed, because disposing it flushes the
                // closing tags into the string writer.
                result = stringWriter.ToString();
            }

            command.Reply(0, result);
        }
        
        /// <summary>
        /// The check runs only when the service API is available; otherwise it passes without
        /// checking. The service is the instance's (OpenService: its systemd unit).
        /// </summary>
        private static void EnsureServiceRunning(string instanceName)
        {
            if (ServiceHandle.IsAvailable())
            {
                using (var service = ArgumentParser.OpenService(instanceName, false))
                {
                    // Any status other than Running, such as stopped, fails the command before a
                    // connection is tried.
                    if (service.GetStatus() != ServiceHandle.ServiceStatus.Running)
                        throw new CommandException("Service is not running for SQL instance {0}", instanceName);
                }
            }
        }

        /// <summary>
        /// Arguments are resource name, instance, SQL user and SQL password, and at least four are
        /// required. The reply is the mirroring endpoint's name, state, listener port,
        /// authentication and certificate as DataSet XML.
        /// </summary>
        [ClientCommand("get-ags-dbmirror", TargetNameParameter = 0)]
        private void GetAgsDbMirror(ClusterCommand command, CommandContext context)
        {
            if (command.Message.Arguments().Count < 4)
                throw new CommandException("Invalid parameters");

            // Unlike get-ags-available and get-ags-onprimary, the resource and instance names are
            // upper-cased here before the lookup and the connection.
            var resourceName = command.Message.Arguments()[0].ToUpper();
            var instance = command.Message.Arguments()[1].ToUpper();
            var user = command.Message.Arguments()[2];                  // sql user
            var password = command.Message.Arguments()[3];              // sql password

            // Both sides of the type_desc join are forced to database_default so the two catalog
            // views compare under one collation. The left join keeps an endpoint that has no
            // certificate, with NULL certificate columns.
            var sql = "select dbm.name as dbm_name, dbm.state_desc, tls.port, dbm.connection_auth_desc, c.name as cert_name, c.thumbprint from sys.database_mirroring_endpoints dbm join sys.dm_tcp_listener_states tls on dbm.type_desc collate database_default = tls.type_desc collate database_default left join sys.certificates c on dbm.certificate_id = c.certificate_id where dbm.type_desc = 'DATABASE_MIRRORING'";

            // The resource name is the fallback server. When the manager knows a service instance
            // for this pair, its server name is used instead.
            var server = resourceName;

            var manager = GetAccessChecker();
            var credential = manager.CreateCredential(user, password);
            ScheduleCommand("", command, context, AccessFlags.Read, null);
            // Access is checked first for the command and then for the supplied SQL credential,
            // both before the service check and the connection.
            ScheduleOperation(credential, command, context, AccessFlags.Read, manager, false);

            var resource = manager.FindResource<ClusterManager.ServiceInstance>(instance, resourceName);
            if (resource != null)
                server = resource.GetServerName();

            // A stopped service fails here with a CommandException naming the instance, so no
            // connection is tried.
            EnsureServiceRunning(instance);
            var details = new DataSet("details");
            var detail = new DataTable("detail");
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var writer = XmlWriter.Create(stringWriter))
                {
                    using (var session = CreateSession(manager))
                    {
                        session.Open(CreateSettings(manager, server, instance, 0, credential));
                        using (var sqlCommand = new SqlCommand(sql, session))
                        {
                            // SingleRow loads at most one endpoint row. With none, the table holds
                            // only the columns, and the XML has no detail element.
                            detail.Load(sqlCommand.ExecuteReader(CommandBehavior.SingleRow));
                        }
                    }

                    details.Tables.Add(detail);
                    // The output looks like
                    // <details><detail><dbm_name>...</dbm_name>...</detail></details>. Columns
                    // that are NULL, such as cert_name for an endpoint without a certificate, are
                    // left out of the row's XML.
                    details.WriteXml(writer);
                }

                command.Reply(0, stringWriter.ToString());
            }
        }

        /// <summary>
        /// Same steps as get-ags-dbmirror, but names keep their case and the command check uses the
        /// Query flag. Every replica of every availability group is loaded, ordered by group name.
        /// </summary>
        [ClientCommand("get-ags-available", TargetNameParameter = 0)]
        private void GetAgsAvailable(ClusterCommand command, CommandContext context)
        {
            if (command.Message.Arguments().Count < 4)
                throw new CommandException("Invalid parameters");

            var resourceName = command.Message.Arguments()[0];
            var instance = command.Message.Arguments()[1];
            var user = command.Message.Arguments()[2];                  // sql user
            var password = command.Message.Arguments()[3];              // sql password

            var sql = "SELECT ag.name, ars.role_desc,ar.replica_server_name,ar.endpoint_url,ar.availability_mode_desc,ars.connected_state_desc,ars.synchronization_health_desc FROM sys.dm_hadr_availability_replica_states ars JOIN sys.availability_replicas ar ON ars.replica_id = ar.replica_id JOIN sys.availability_groups ag ON ar.group_id = ag.group_id ORDER BY ag.name";

            var server = resourceName;

            var manager = GetAccessChecker();
            var credential = manager.CreateCredential(user, password);
            ScheduleCommand("", command, context, AccessFlags.Query, null);
            ScheduleOperation(credential, command, context, AccessFlags.Read, manager, false);

            var resource = manager.FindResource<ClusterManager.ServiceInstance>(instance, resourceName);
            if (resource != null)
                server = resource.GetServerName();

            EnsureServiceRunning(instance);
            var details = new DataSet("details");
            var detail = new DataTable("detail");
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var writer = XmlWriter.Create(stringWriter))
                {
                    using (var session = CreateSession(manager))
                    {
                        session.Open(CreateSettings(manager, server, instance, 0, credential));
                        using (var sqlCommand = new SqlCommand(sql, session))
                        {
                            detail.Load(sqlCommand.ExecuteReader());
                        }
                    }

                    details.Tables.Add(detail);
                    details.WriteXml(writer);
                }

                command.Reply(0, stringWriter.ToString());
            }
        }
        
        /// <summary>
        /// Lists the availability groups where this server's own replica is PRIMARY. Unlike the
        /// other two get-ags handlers, it passes the manager to ScheduleCommand.
        /// </summary>
        [ClientCommand("get-ags-onprimary", TargetNameParameter = 0)]
        private void GetAgsOnPrimary(ClusterCommand command, CommandContext context)
        {
            if (command.Message.Arguments().Count < 4)
                throw new CommandException("Invalid parameters");

            var resourceName = command.Message.Arguments()[0];
            var instance = command.Message.Arguments()[1];
            var user = command.Message.Arguments()[2];                  // sql user
            var password = command.Message.Arguments()[3];              // sql password

            // is_local = 1 limits the rows to the replica on the connected server. A secondary
            // returns no rows, and the XML then has no detail element.
            var sql = "SELECT ag.name FROM sys.dm_hadr_availability_replica_states ars JOIN sys.availability_groups ag ON ars.group_id = ag.group_id AND ars.is_local = 1 AND ars.role_desc = 'PRIMARY'";

            var server = resourceName;

            var manager = GetAccessChecker();
            var credential = manager.CreateCredential(user, password);
            ScheduleCommand("", command, context, AccessFlags.Read, manager);
            ScheduleOperation(credential, command, context, AccessFlags.Read, manager, false);

            var resource = manager.FindResource<ClusterManager.ServiceInstance>(instance, resourceName);
            if (resource != null)
                server = resource.GetServerName();

            EnsureServiceRunning(instance);
            var details = new DataSet("details");
            var detail = new DataTable("detail");
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var writer = XmlWriter.Create(stringWriter))
                {
                    using (var session = CreateSession(manager))
                    {
                        session.Open(CreateSettings(manager, server, instance, 0, credential));
                        using (var sqlCommand = new SqlCommand(sql, session))
                        {
                            detail.Load(sqlCommand.ExecuteReader());
                        }
                    }

                    details.Tables.Add(detail);
                    details.WriteXml(writer);
                }

                command.Reply(0, stringWriter.ToString());
            }
        }

        /// <summary>
        /// Arguments are target, instance, then optional user, password and key password. It
        /// connects to this node by its own name and returns two blobs, the encoded certificate and
        /// its private key encrypted with the key password. The mirroring endpoint's certificate is
        /// tried first, then the certificate named ags_cert.
        /// </summary>
        [ClientCommand("get-instance-cert", TargetNameParameter = 0)]
        private void GetInstanceCert(ClusterCommand command, CommandContext context)
        {
            if (command.Message.Arguments().Count < 2)
                throw new CommandException("Invalid parameters");

            var manager = GetAccessChecker();
            
            var instance = command.Message.Arguments()[1].ToUpper();    // local node instance

            string user = null;
            string password = null;
            // User and password are read only when at least four arguments are present. With
            // exactly three, the third is ignored and the credential is built from nulls.
            if (command.Message.Arguments().Count > 3)
            {
                user = command.Message.Arguments()[2];
                password = command.Message.Arguments()[3];
            }

            var keyPassword = "<ags-key-password>";
            // An empty fifth argument counts as missing, so the default key password is used.
            if (command.Message.Arguments().Count > 4 && !string.IsNullOrEmpty(command.Message.Arguments()[4]))
                keyPassword = command.Message.Arguments()[4];
            
            var credential = manager.CreateCredential(user, password);

            // The command check requires Export, but the credential check uses Read.
            ScheduleCommand("", command, context, AccessFlags.Export, null);
            ScheduleOperation(credential, command, context, AccessFlags.Read, manager, false);

            EnsureServiceRunning(instance);

            var reply = command.Message.CreateReply(true);
            // Single quotes are doubled so the password stays inside the T-SQL string literal. For
            // example, a'b becomes a''b.
            var escapedKeyPassword = keyPassword.Replace("'", "''");
            var query = $"SELECT certenc = CERTENCODED(dbm.certificate_id), certpvk = CERTPRIVATEKEY(dbm.certificate_id, '{escapedKeyPassword}') from sys.database_mirroring_endpoints dbm ";
            
            using (var session = CreateSession(manager))
            {
                // No resource lookup is done here: the server is always this node's own name.
                session.Open(CreateSettings(manager, ((CommandModule)this).NodeName(), instance, 0, credential));

                using (var sqlCommand = new SqlCommand(query, session))
                {
                    using (var reader = sqlCommand.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        // A missing endpoint makes Read return false, and that also leaves Blobs
                        // unset. A null Blobs() is the marker the later checks use for "not
                        // found".
                        if (reader.Read() && !reader.IsDBNull(reader.GetOrdinal("certenc")) && !reader.IsDBNull(reader.GetOrdinal("certpvk")))
                        {
                            reply.SetBlobs(new List<byte[]>());
                            // A row with a NULL column, for example when the endpoint has no
                            // certificate, is skipped so the sys.certificates lookup runs.
                            reply.Blobs().Add((byte[])reader["certenc"]);
                            // The order is the encoded certificate, then the private key.
                            // SetInstanceCert reads Blobs()[0] and Blobs()[1] in that same order.
                            reply.Blobs().Add((byte[])reader["certpvk"]);
                        }
                    }
                }

                // if not found check sys.certificates
                if (reply.Blobs() == null)
                {
                    // Unlike the first query, the columns are not checked for NULL here. A NULL
                    // value makes the byte[] cast throw, so the command fails with an
                    // InvalidCastException.
                    query = $"SELECT CERTENCODED(certificate_id) AS certenc, CERTPRIVATEKEY(certificate_id, '{escapedKeyPassword}') AS certpvk FROM sys.certificates WHERE name = 'ags_cert'";
                    using (var sqlCommand = new SqlCommand(query, session))
                    {
                        using (var reader = sqlCommand.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (reader.Read())
                            {
                                reply.SetBlobs(new List<byte[]>());
                                reply.Blobs().Add((byte[])reader["certenc"]);
                                reply.Blobs().Add((byte[])reader["certpvk"]);
                            }
                        }
                    }
                }

                if (reply.Blobs() == null)
                    throw new CommandException("AGS cert not found in sys.database_mirroring_endpoints.");
            }

            // The reply keeps its blobs and also carries status 0 and a short text argument.
            reply.SetStatus(0);
            reply.Arguments().Add("SQL certificate blobs enclosed.");

            command.ReplyWith(reply);
        }
        
        /// <summary>
        /// Arguments are target, instance, then optional user, password, key password and overwrite
        /// flag. At least two blobs are required: the certificate and its private key. A
        /// certificate whose thumbprint matches is left alone. Without overwrite, a different
        /// certificate fails the command. With overwrite, the old endpoint and ags_cert are
        /// dropped, the master key is set and ags_cert is created from the blobs.
        /// </summary>
        [ClientCommand("set-instance-cert", TargetNameParameter = 0)]
        private void SetInstanceCert(ClusterCommand command, CommandContext context)
        {
            if (command.Message.Arguments().Count < 2)
                throw new CommandException("Invalid parameters");
            
            // Extra blobs after the first two are ignored.
            if (command.Message.Blobs() == null || command.Message.Blobs().Count < 2)
                throw new CommandException("No AGS certificate blobs attached.");
            
            var instance = command.Message.Arguments()[1].ToUpper();
            var manager = GetAccessChecker();

            string user = null;
            string password = null;
            if (command.Message.Arguments().Count > 3)
            {
                user = command.Message.Arguments()[2];
                password = command.Message.Arguments()[3];
            }

            var keyPassword = "<ags-key-password>";
            if (command.Message.Arguments().Count > 4 && !string.IsNullOrEmpty(command.Message.Arguments()[4]))
                keyPassword = command.Message.Arguments()[4];

            // Ignore an ags_cert mismatch
            var overwrite = false;
            // An empty sixth argument leaves overwrite false. A value is turned into the flag by
            // ArgumentParser.Convert.
            if (command.Message.Arguments().Count > 5 && !string.IsNullOrEmpty(command.Message.Arguments()[5]))
                overwrite = ArgumentParser.Convert(command.Message.Arguments()[5]);

            var credential = manager.CreateCredential(user, password);

            ScheduleCommand("", command, context, AccessFlags.Write, null);
            ScheduleOperation(credential, command, context, AccessFlags.Read, manager, false);

            EnsureServiceRunning(instance);

            // This is the same endpoint query as get-ags-dbmirror, but it keeps only the
            // certificate name, endpoint name and thumbprint.
            var sql = "select c.name as cert_name, dbm.name as ep_name, c.thumbprint as cert_thumbprint from sys.database_mirroring_endpoints dbm join sys.dm_tcp_listener_states tls on dbm.type_desc collate database_default = tls.type_desc collate database_default left join sys.certificates c on dbm.certificate_id = c.certificate_id where dbm.type_desc = 'DATABASE_MIRRORING'";
            using (var session = CreateSession(manager))
            {
                string certName = null;
                string epName = null;
                byte[] certThumbprint = null;

                session.Open(CreateSettings(manager, ((CommandModule)this).NodeName(), instance, 0, credential));

                using (var sqlCommand = new SqlCommand(sql, session))
                {
                    using (var reader = sqlCommand.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        // With no endpoint row, all three values stay null. The endpoint branch is
                        // then skipped, and ags_cert is looked up by name.
                        if (reader.Read())
                        {
                            certName = reader["cert_name"] as string;
                            epName = reader["ep_name"] as string;
                            certThumbprint = reader["cert_thumbprint"] as byte[];
                        }
                    }
                }

                // if there's an existing endpoint, remove it
                if (!string.IsNullOrEmpty(epName))
                {
                    // Compare thumbprint to new cert
                    var cert = new X509Certificate2(command.Message.Blobs()[0]);
                    // The stored thumbprint bytes are turned into a string and compared with the
                    // new certificate's thumbprint, ignoring case. A match replies with status 0
                    // and returns before anything is dropped or created.
                    if (cert.Thumbprint.Equals(ArgumentParser.Convert(certThumbprint), StringComparison.OrdinalIgnoreCase))
                    {
                        command.Reply(0, "Existing certificate with matching thumbprint found");
                        return;
                    }

                    // Without overwrite, a different certificate on an existing endpoint ends the
                    // command before anything is changed.
                    if (!overwrite)
                        throw new CommandException(
                            "Certificate \"{0}\" found in sys.database_mirroring_endpoints \"{1}\". Skipping set-instance-cert operation.",
                            certName, epName);

                    try
                    {
                        // A ']' in the endpoint name is doubled inside the brackets, so "ep]1"
                        // becomes [ep]]1]. A failed drop is only logged, and the certificate steps
                        // still run.
                        var dropEndpoint = $"DROP ENDPOINT [{epName.Replace("]", "]]")}]";
                        LogWarningWithSource(4758, null, "{0}", dropEndpoint);
                        using (var sqlCommand = new SqlCommand(dropEndpoint, session))
                        {
                            sqlCommand.ExecuteNonQuery();
                        }
                    }
                    catch (SqlException e)
                    {
                        LogException(e);
                    }
                }

                // otherwise check for an existing cert
                if (certName != "ags_cert")
                {
                    // When the endpoint's certificate is not ags_cert, or there was no endpoint,
                    // certThumbprint is replaced by ags_cert's thumbprint. If no such certificate
                    // exists, ExecuteScalar gives null, and the drop below is skipped.
                    try
                    {
                        var thumbprintQuery = $"SELECT thumbprint FROM sys.certificates WHERE name='ags_cert'";
                        using (var sqlCommand = new SqlCommand(thumbprintQuery, session))
                        {
                            certThumbprint = (byte[])sqlCommand.ExecuteScalar();
                        }
                    }
                    catch (SqlException e)
                    {
                        LogException(e);
                    }
                }

                // This second comparison checks ags_cert itself. A match returns success here even
                // if an endpoint was dropped above, and ags_cert stays in place.
                if (certThumbprint != null)
                {
                    var cert = new X509Certificate2(command.Message.Blobs()[0]);
                    if (cert.Thumbprint.Equals(ArgumentParser.Convert(certThumbprint), StringComparison.OrdinalIgnoreCase))
                    {
                        command.Reply(0, "Existing certificate with matching thumbprint found");
                        return;
                    }

                    if (!overwrite)
                        throw new CommandException("Existing certificate found, not overwriting");

                    try
                    {
                        // A failed drop is only logged. CREATE CERTIFICATE below then runs while
                        // the old ags_cert may still exist.
                        var dropCertificate = $"DROP CERTIFICATE {"ags_cert"}";
                        LogWarningWithSource(4759, null, "{0}", dropCertificate);
                        using (var sqlCommand = new SqlCommand(dropCertificate, session))
                        {
                            sqlCommand.ExecuteNonQuery();
                        }
                    }
                    catch (SqlException e)
                    {
                        LogException(e);
                    }
                }
                
                // The master key is created when the check finds none and regenerated otherwise.
                // Either way it uses the password written in the statement, not the key password
                // argument.
                sql =
                    "IF NOT EXISTS (SELECT * FROM sys.symmetric_keys WHERE symmetric_key_id = 101) BEGIN  CREATE MASTER KEY ENCRYPTION BY PASSWORD = '<ags-key-password>' END ELSE BEGIN ALTER MASTER KEY REGENERATE WITH ENCRYPTION BY PASSWORD = '<ags-key-password>' END";
                using (var sqlCommand = new SqlCommand(sql, session))
                {
                    sqlCommand.ExecuteNonQuery();
                }

                // BitConverter gives "0A-1B" for bytes {0x0A, 0x1B}. Removing the dashes yields
                // the literal 0x0A1B. The key password is the one the private key blob was
                // encrypted with, with quotes doubled.
                sql =
                    $"CREATE CERTIFICATE [{"ags_cert"}] FROM BINARY = 0x{BitConverter.ToString(command.Message.Blobs()[0]).Replace("-", "")} WITH PRIVATE KEY (BINARY = 0x{BitConverter.ToString(command.Message.Blobs()[1]).Replace("-", "")}, DECRYPTION BY PASSWORD = '{keyPassword.Replace("'", "''")}')";

                // Don't log the full command
                var loggedSql =
                    $"CREATE CERTIFICATE [{"ags_cert"}] FROM BINARY = 0x{"***"} WITH PRIVATE KEY (BINARY = 0x{"***"}, DECRYPTION BY PASSWORD = '{"***"}')";
                // Only the masked statement is logged, so the key material and password are not
                // written to the log.
                LogDebugWithSource(4757, null, "{0}", loggedSql);
                using (var sqlCommand = new SqlCommand(sql, session))
                {
                    sqlCommand.ExecuteNonQuery();
                }
            }

            // Errors from the master key or CREATE CERTIFICATE steps are not caught, so this
            // success reply is sent only after both statements have run.
            command.Reply(0, "SQL certificate blobs set.");
        }

        /// <summary>
        /// Returns null when TryGetVhost finds nothing for the instance. Otherwise it returns a job
        /// that sends get-ags-dbmirror to the node named by the instance. The caller decides when
        /// to wait on the job and reads any failure from its Error.
        /// </summary>
        internal Job ProbeLogin(string instance, string upn, global::C.CredentialRecord credential)
        {
            PluginManifest manifest;
            if (!TryGetVhost(instance, out manifest))
                return null;
            
            var message = new CommandMessage(LogLevel.Normal);
            message.SetCommand("get-ags-dbmirror");
            message.Arguments().Add(instance);
            message.Arguments().Add(upn);
            message.Arguments().Add(credential.GetUserName());
            message.Arguments().Add(credential.GetPassword());
            // The get-ags-dbmirror handler reads these four arguments in order as resource name,
            // instance, user and password.
            var job = CreateNode(message, true, new[] { instance });
            job.AddReceived((sender, source, reply) =>
            {
                // A null reply or status 0 leaves Error unchanged. Any other status sets an error
                // such as "Login check for <instance>\<upn> user <name> failed: <reply text>",
                // using the reply's first argument.
                if (reply != null && reply.Status() != 0)
                    sender.Error = new CommandException(reply.Status(), string.Format("{0}: {1}", "Login check for " + instance + "\\" + upn + " user " + credential.GetUserName() + " failed", reply.Arguments()[0]));
            });
            return job;
        }
    }
}
