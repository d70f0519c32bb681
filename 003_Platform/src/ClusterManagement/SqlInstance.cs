namespace ClusterManagement
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using AuthServices;
    using Microsoft.Data.SqlClient;
    using Platform.Services;
    using Policy;
    using c;
    using D;

    /// <summary>
    /// A SQL Server instance as an application of a vhost (element "instance", health check
    /// "SQL:NAME"): the node side of 004's SqlInstanceHandler. Its commands name it "VHOST\NAME":
    /// add-instance VHOST\NAME PORT [DATAROOT LOGROOT [LOGIN PASSWORD]] (kept in the element as the
    /// configuration model reads it: dataroot, logroot, tcpport, sqllogin, sqlpass encoded), remove-,
    /// start-, stop- and rehost-instance, set-sqlcred, relocate-systemdatabases, set-instance-down,
    /// enable-hadr and disable-hadr. Its service is a systemd unit (UnitName) that starts only when
    /// the cluster starts it; on the node that runs the vhost it is started, SQL Server is asked for
    /// its version with the instance's login (the reply's second line) and the health check turned
    /// on. add-sqlag and remove-sqlag keep boost-sqlag's availability group in sqlags.
    /// </summary>
    public class SqlInstance : VhostWorkerBase
    {
        private int port;
        private string dataRoot = "";
        private string logRoot = "";
        private string login = "";
        private string password = "";

        public SqlInstance() : base("SQL", "instance", ComponentType.vInstance, true, false)
        {
        }

        /// <summary>
        /// The instance's systemd unit: SQL Server on Linux's mssql-server for the default instance
        /// MSSQLSERVER, mssql-server-NAME for another.
        /// </summary>
        public static string UnitName(string instance) => instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "mssql-server" : "mssql-server-" + instance.ToLower();

        private ServiceManagerConnection Unit() => new ServiceManagerConnection(UnitName(Name), false);

        private bool Running => !isPassive && "Active".Equals(status, StringComparison.OrdinalIgnoreCase);

        protected override IList<string> Arguments(IList<string> args)
        {
            A(args, 1);
            if (!ArgumentParser.A(args[0], out string vhost, out string name))
                throw new CommandException("Invalid SQL Server instance identifier, please use the form VHOST\\INSTANCE");
            return new[] { vhost, name }.Concat(args.Skip(1)).ToList();
        }

        protected override void ApplyArguments(IList<string> args, IList<byte[]> data)
        {
            A(args, 1);
            if (!ArgumentParser.A(args[0], out port))
                throw new CommandException("Invalid port {0}", args[0]);
            if (args.Count > 2)
            {
                dataRoot = args[1];
                logRoot = args[2];
            }
            if (args.Count > 4)
                SetLogin(args[3], args[4]);
        }

        /// <summary>
        /// The password is stored encoded (one the coordinator took from a stored credential is so
        /// already).
        /// </summary>
        private void SetLogin(string user, string secret)
        {
            login = user;
            try
            {
                ArgumentParser.C(secret);
                password = secret;
            }
            catch (FormatException)
            {
                password = ArgumentParser.b(secret);
            }
        }

        protected override void SaveSettings(XmlElement element)
        {
            element.SetAttribute("name", Name.ToUpper());
            element.SetAttribute("status", status ?? "");
            Child(element, "dataroot", dataRoot);
            Child(element, "logroot", logRoot);
            Child(element, "tcpport", port.ToString());
            if (login != "")
            {
                Child(element, "sqllogin", login);
                Child(element, "sqlpass", password);
            }
        }

        private static void Child(XmlElement element, string name, string value)
        {
            (element[name] ?? element.AppendChild(element.OwnerDocument.CreateElement(name))).InnerText = value;
        }

        protected override void LoadSettings(XmlElement element)
        {
            base.LoadSettings(element);
            dataRoot = element["dataroot"]?.InnerText ?? "";
            logRoot = element["logroot"]?.InnerText ?? "";
            int.TryParse(element["tcpport"]?.InnerText, out port);
            login = element["sqllogin"]?.InnerText ?? "";
            password = element["sqlpass"]?.InnerText ?? "";
        }

        /// <summary>
        /// Every node: the unit starts only when the cluster starts it, and is stopped; the node that
        /// runs the vhost starts it.
        /// </summary>
        protected override void OnInstall()
        {
            try
            {
                PrepareOnNewNode(true);
                if (!isPassive)
                    Run();
            }
            catch (Exception ex)
            {
                A(ex);
                a(99, new[] { ex.Message });
            }
        }

        protected override void OnStart()
        {
            try
            {
                if (!isPassive)
                    Run();
            }
            catch (Exception ex)
            {
                A(ex);
                a(98, new[] { ex.Message });
            }
        }

        protected override void OnStop()
        {
            if (isPassive)
                return;
            h(null);
            using (ServiceManagerConnection unit = Unit())
                unit.Stop();
        }

        protected override void OnRemove()
        {
            if (!isPassive)
                h(null);
            using (ServiceManagerConnection unit = Unit())
                unit.Stop();
        }

        public override void HandleFailureStop(bool failed)
        {
            if (failed)
                h(null);
        }

        public override void HandleFailureStart(bool failed)
        {
            if (failed)
                H(null);
        }

        public override void PrepareOnNewNode(bool prepare)
        {
            if (!prepare)
                return;
            A(4554, "[{0}] Setting service {1} to manual...", Name, UnitName(Name));
            using (ServiceManagerConnection unit = Unit())
            {
                unit.SetManualStart();
                unit.Stop();
            }
        }

        /// <summary>
        /// Starts the unit, waits for SQL Server to answer (its version is the result's second
        /// line) and turns the health check on.
        /// </summary>
        private void Run()
        {
            using (ServiceManagerConnection unit = Unit())
                unit.Start();
            string version = Version();
            d(string.Format("Instance {0}\\{1} is running", virtualHostName, Name));
            if (version != null)
                d(version);
            H(null);
        }

        private void Restart()
        {
            h(null);
            using (ServiceManagerConnection unit = Unit())
                unit.Stop();
            Run();
        }

        /// <summary>
        /// SQL Server's version, asked with the instance's login (none: not asked); a server that
        /// does not take connections yet is asked again until timeout.sql.startup (seconds, 0: no
        /// limit) has passed.
        /// </summary>
        private string Version()
        {
            if (login == "")
                return null;
            int timeout = A("timeout.sql.startup", out string value) && int.TryParse(value, out int seconds) ? seconds : 300;
            for (Stopwatch watch = Stopwatch.StartNew(); ; Thread.Sleep(1000))
            {
                try
                {
                    using (SqlSession session = Connect(global::C.CredentialRecord.Create("", login, password), port))
                    using (SqlCommand command = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", session))
                        return (string)command.ExecuteScalar();
                }
                catch (SqlException e) when (e.Number != 18456 && (timeout == 0 || watch.Elapsed.TotalSeconds < timeout))
                {
                    a(0, "[{0}] SQL Server does not answer yet: {1}", Name, e.Message);
                }
            }
        }

        /// <summary>
        /// This host's SQL Server on the port (0: MSSQL_TCP_PORT), with the global settings
        /// timeout.sql and sql.encrypt.
        /// </summary>
        private SqlSession Connect(global::C.CredentialRecord credential, int port)
        {
            SqlSession session = new SqlSession(this, null);
            try
            {
                session.Connect(new ConnectionSettings2(A) { Port = port, Credential = credential });
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// set-sqlcred VHOST\NAME LOGIN PASSWORD: the instance's login, tried first where it runs;
        /// its health check then takes it.
        /// </summary>
        [Command("set-sqlcred")]
        internal void SetSqlCredentials(IList<string> args)
        {
            args = Select(Arguments(args));
            A(args, 4);
            Load();
            SetLogin(args[2], args[3]);
            if (Running)
                Version();
            EditConfiguration(ConfigOperations.Edit, SaveSettings, true);
            if (Running)
            {
                h(null);
                H(null);
            }
            Completed("Set credentials");
        }

        /// <summary>
        /// relocate-systemdatabases VHOST\NAME DATAROOT LOGROOT DATABASES: the instance's roots; where
        /// it runs, SQL Server is told the databases' (msdb,model,tempdb ...) new file places, data
        /// files under DATAROOT and logs under LOGROOT, and is restarted with the files moved there.
        /// </summary>
        [Command("relocate-systemdatabases")]
        internal void RelocateSystemDatabases(IList<string> args)
        {
            args = Select(Arguments(args));
            A(args, 4);
            Load();
            if (Running)
            {
                List<Tuple<string, string>> moves = new List<Tuple<string, string>>();
                using (SqlSession session = Connect(global::C.CredentialRecord.Create("", login, password), port))
                {
                    List<string[]> files = new List<string[]>();
                    foreach (string database in (args.Count > 4 ? args[4] : "msdb,model,tempdb").Split(','))
                    {
                        int count = files.Count;
                        using (SqlCommand command = new SqlCommand("SELECT name, type_desc, physical_name FROM sys.master_files WHERE database_id = DB_ID(@database)", session))
                        {
                            command.Parameters.AddWithValue("@database", database);
                            using (SqlDataReader reader = command.ExecuteReader())
                                while (reader.Read())
                                    files.Add(new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2), database });
                        }
                        if (files.Count == count)
                            throw new CommandException("Database {0} does not exist", database);
                    }
                    foreach (string[] file in files)
                    {
                        string target = Path.Combine(file[1] == "LOG" ? args[3] : args[2], Path.GetFileName(file[2]));
                        using (SqlCommand command = new SqlCommand("DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@database) + N' MODIFY FILE (NAME = ' + QUOTENAME(@file, '''') + N', FILENAME = N''' + REPLACE(@path, '''', '''''') + N''')'; EXEC (@sql)", session))
                        {
                            command.Parameters.AddWithValue("@database", file[3]);
                            command.Parameters.AddWithValue("@file", file[0]);
                            command.Parameters.AddWithValue("@path", target);
                            command.ExecuteNonQuery();
                        }
                        moves.Add(Tuple.Create(file[2], target));
                    }
                }
                h(null);
                using (ServiceManagerConnection unit = Unit())
                    unit.Stop();
                foreach (Tuple<string, string> move in moves.Where(move => move.Item1 != move.Item2 && File.Exists(move.Item1)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(move.Item2));
                    File.Move(move.Item1, move.Item2);
                }
                Run();
            }
            dataRoot = args[2];
            logRoot = args[3];
            EditConfiguration(ConfigOperations.Edit, SaveSettings, true);
            Completed("Relocate");
        }

        /// <summary>
        /// set-instance-down VHOST\NAME: the instance is marked Down, its health check off; its
        /// service is left as it is.
        /// </summary>
        [Command("set-instance-down")]
        internal void SetInstanceDown(IList<string> args)
        {
            Select(Arguments(args));
            Load();
            if (!isPassive)
                h(null);
            EditConfiguration(ConfigOperations.Edit, element => element.SetAttribute("status", bhe = "Down"), true);
            Completed("Set down");
        }

        /// <summary>
        /// enable-hadr and disable-hadr VHOST\NAME: SQL Server's setting hadr.hadrenabled through
        /// its mssql-conf (/opt/mssql/bin, else the one on PATH) on every node; where the instance
        /// runs it is restarted to take it.
        /// </summary>
        [Command("enable-hadr")]
        internal void EnableHadr(IList<string> args) => SetHadr(args, "1");

        [Command("disable-hadr")]
        internal void DisableHadr(IList<string> args) => SetHadr(args, "0");

        private void SetHadr(IList<string> args, string value)
        {
            Select(Arguments(args));
            Load();
            RunProcess(File.Exists("/opt/mssql/bin/mssql-conf") ? "/opt/mssql/bin/mssql-conf" : "mssql-conf", "set hadr.hadrenabled " + value, 60000);
            if (Running)
                Restart();
            Completed(value == "1" ? "Enable HADR" : "Disable HADR");
        }

        /// <summary>
        /// add-sqlag SERVER INSTANCE GROUP LOGIN PASSWORD REPLICA|ENDPOINTURL|TUNNELPORT...:
        /// boost-sqlag's availability group, kept in sqlags with its replicas' endpoints; on SERVER,
        /// the primary, each replica's endpoint is then its tunnel's port on this host (every node
        /// but the replica's own listens there).
        /// </summary>
        [Command("add-sqlag")]
        internal void AddSqlag(IList<string> args)
        {
            A(args, 5);
            string group = args[2].ToUpper();
            Sqlags(sqlags =>
            {
                if (Sqlag(sqlags, group) != null)
                    throw new CommandException("SQLAG {0} already exists", group);
                XmlElement sqlag = (XmlElement)sqlags.AppendChild(sqlags.OwnerDocument.CreateElement("sqlag"));
                sqlag.SetAttribute("name", group);
                sqlag.SetAttribute("server", args[0].ToUpper());
                sqlag.SetAttribute("instance", args[1].ToUpper());
                foreach (string[] fields in args.Skip(5).Select(replica => replica.Split('|')))
                {
                    XmlElement replica = (XmlElement)sqlag.AppendChild(sqlags.OwnerDocument.CreateElement("replica"));
                    replica.SetAttribute("server", fields[0]);
                    replica.SetAttribute("endpointurl", fields[1]);
                    replica.SetAttribute("tunnelport", fields[2]);
                }
            });
            SetEndpoints(args, args.Skip(5).Select(replica => replica.Split('|')).Select(fields => Tuple.Create(fields[0], "TCP://127.0.0.1:" + fields[2])));
            a(0, new[] { string.Format("add-sqlag [{0}] completed", group) });
        }

        /// <summary>
        /// remove-sqlag SERVER INSTANCE GROUP LOGIN PASSWORD [1]: on the primary the replicas'
        /// endpoints are set back (not with 1, force), then the group is no longer kept.
        /// </summary>
        [Command("remove-sqlag")]
        internal void RemoveSqlag(IList<string> args)
        {
            A(args, 5);
            string group = args[2].ToUpper();
            XmlDocument doc = ConfigFile.A(bhd, 30000);
            XmlElement sqlag = doc.DocumentElement["sqlags"] == null ? null : Sqlag(doc.DocumentElement["sqlags"], group);
            if (sqlag != null && !(args.Count > 5 && args[5] == "1"))
                SetEndpoints(args, sqlag.SelectNodes("replica").Cast<XmlElement>().Select(replica => Tuple.Create(replica.GetAttribute("server"), replica.GetAttribute("endpointurl"))));
            Sqlags(sqlags => Sqlag(sqlags, group)?.ParentNode.RemoveChild(Sqlag(sqlags, group)));
            a(0, new[] { string.Format("remove-sqlag [{0}] completed", group) });
        }

        private static XmlElement Sqlag(XmlElement sqlags, string group) => sqlags.SelectNodes("sqlag").Cast<XmlElement>().FirstOrDefault(sqlag => sqlag.GetAttribute("name").Equals(group, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Changes sqlags (made when missing) under the configuration's lock and saves.
        /// </summary>
        private void Sqlags(EditCallback edit)
        {
            using (ConfigFile file = new ConfigFile(bhd, false, 30000))
            {
                XmlDocument doc = new XmlDocument();
                file.A(doc);
                edit(doc.DocumentElement["sqlags"] ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("sqlags")));
                A(file, doc, true);
            }
        }

        /// <summary>
        /// On the group's primary (SERVER is this node): each replica's endpoint URL, with the login
        /// given, on this host's SQL Server.
        /// </summary>
        private void SetEndpoints(IList<string> args, IEnumerable<Tuple<string, string>> endpoints)
        {
            if (!args[0].Equals(O(), StringComparison.OrdinalIgnoreCase))
                return;
            XmlDocument doc = ConfigFile.A(bhd, 30000);
            A(doc, null, null);
            using (SqlSession session = Connect(global::C.CredentialRecord.Create("", args[3], args[4]), 0))
            {
                foreach (Tuple<string, string> endpoint in endpoints)
                {
                    A(4760, "[{0}] Endpoint of replica {1}: {2}", args[2], endpoint.Item1, endpoint.Item2);
                    using (SqlCommand command = new SqlCommand("DECLARE @sql nvarchar(max) = N'ALTER AVAILABILITY GROUP ' + QUOTENAME(@group) + N' MODIFY REPLICA ON ' + QUOTENAME(@replica, '''') + N' WITH (ENDPOINT_URL = ' + QUOTENAME(@url, '''') + N')'; EXEC (@sql)", session))
                    {
                        command.Parameters.AddWithValue("@group", args[2]);
                        command.Parameters.AddWithValue("@replica", endpoint.Item1);
                        command.Parameters.AddWithValue("@url", endpoint.Item2);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
