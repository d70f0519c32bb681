using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using AuthServices;
using ClusterManagement;
using Platform.Services;
using Policy;

namespace Cluster
{
    /// <summary>
    /// The coordinator's host, which the service creates: the node's names and folders, its log,
    /// its configuration (DxVhost.xml under E.LockedFile), the locks of the coordinator's
    /// dispatcher, requests through the coordinator's connection, the node workers that run the
    /// coordinator's node commands as child processes of this program, and the licence store.
    /// </summary>
    internal class CoordinatorHost : IConfigWriter
    {
        public delegate void LogHandler(int eventId, Severity severity, string format, object[] args);

        private readonly LogHandler log;
        private readonly ProcessDispatcher pump;
        private readonly ProcessScheduler workers;
        private bool stopping;

        /// <summary>
        /// The coordinator this host serves (set once it is created).
        /// </summary>
        public ClusterCommandProcessor Processor;

        public CoordinatorHost(LogHandler log)
        {
            this.log = log;
            pump = new ProcessDispatcher();
            pump.A();
            workers = new ProcessScheduler(new WorkerLog(this));
        }

        public string NodeName => ArgumentParser.J().ToUpper();

        public string ClusterName => GetConfiguration(false, false).DocumentElement.GetAttribute("name");

        public string InstallPath => HostUtilities.b();

        public bool IsRunning => Processor != null && Processor.IsConnected();

        public bool IsShuttingDown => stopping;

        public int ProcessId => Environment.ProcessId;

        public int Port => HostUtilities.D(7980);

        public void Log(int eventId, Severity severity, string source, bool notify, string format, object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            log(eventId, severity, string.IsNullOrEmpty(source) ? "{0}" : "[{1}] {0}", new object[] { text, source });
        }

        public bool CheckConditions(IEnumerable<Condition> conditions) => Processor.TryAcquireLocks(conditions.ToArray());

        public void SetConditions(IEnumerable<Condition> conditions) => Processor.KeepLocks(conditions);

        /// <summary>
        /// The configuration is read again, as after a change to it.
        /// </summary>
        public void Reload() => Processor.GetConfig().Changed("", null);

        /// <summary>
        /// DxVhost.xml under its write lock; a node's first one starts as the empty configuration,
        /// as the vhost worker seeds it.
        /// </summary>
        public IXmlSink CreateXmlSink()
        {
            E.LockedFile file = new E.LockedFile(HostUtilities.IniFile, true, 30000);
            if (file.A()) file.Write(EmptyConfiguration());
            return file;
        }

        private static XmlDocument EmptyConfiguration()
        {
            XmlDocument empty = new XmlDocument();
            empty.LoadXml("<rss version=\"2.0\"><vhosts/></rss>");
            return empty;
        }

        /// <summary>
        /// Saves the document; with notify the coordinator reads the changed section again, on
        /// the pump, once the writer has let the file go (its reader would wait for the lock).
        /// </summary>
        public void WriteDocument(IXmlSink sink, XmlDocument document, string name, bool notify, object state)
        {
            global::D.VhostWorkerBase.CountChange(document);
            sink.Write(document);
            // The configuration is taken now: by the time the pump runs, the coordinator may have closed its connection.
            ClusterConfig config = Processor.GetConfig();
            // A stopping coordinator reads nothing again (it is being let go).
            if (notify) pump.A(_ => { if (!stopping) config.Changed(name, state); }, null);
        }

        public ClusterManager GetClusterManager() => ClusterManager.LoadDefault();

        public XmlDocument GetConfiguration()
        {
            try
            {
                return E.LockedFile.Load(HostUtilities.IniFile, 30000);
            }
            catch (FileNotFoundException)
            {
                return EmptyConfiguration();
            }
        }

        /// <summary>
        /// The cluster's nodes (DxCluster.xml of the install folder): with details their addresses
        /// and ports, else their names and states; with settings the settings the cluster keeps.
        /// </summary>
        public XmlDocument GetConfiguration(bool details, bool settings)
        {
            XmlDocument document = E.LockedFile.Load(Path.Combine(InstallPath, "DxCluster.xml"), 30000);
            if (!details)
            {
                foreach (XmlElement node in document.DocumentElement.SelectNodes("nodes/node"))
                    foreach (string name in new[] { "address", "tcpPort", "udpPort" }) node.RemoveAttribute(name);
            }
            if (settings)
            {
                XmlElement list = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("globalsettings"));
                foreach (KeyValuePair<string, string> setting in Processor.GetCurrentResult().Settings)
                {
                    XmlElement element = (XmlElement)list.AppendChild(document.CreateElement("setting"));
                    element.SetAttribute("name", setting.Key);
                    element.SetAttribute("value", setting.Value);
                }
            }
            return document;
        }

        /// <summary>
        /// Runs a node command as the worker that has it (clusterd element command args...), a
        /// child process whose line protocol becomes the command's reply; a change it reports to
        /// DxVhost.xml is read again.
        /// </summary>
        public void Execute(ClusterCommand command, CommandContext context, ClusterCommand.MonitorCallback callback = null)
        {
            string name = command.Message.GetName();
            if (name == "test-smtp")
            {
                SendTestMail(command);
                return;
            }
            global::D.VhostWorkerBase.Kind kind = global::D.VhostWorkerBase.FindCommand(name);
            if (kind == null) throw new CommandException("Unknown command: {0}", name);
            List<string> args = new List<string>();
            string program = Environment.ProcessPath;
            if (Path.GetFileNameWithoutExtension(program) == "dotnet") args.Add(Assembly.GetEntryAssembly().Location);
            args.Add(kind.Element);
            args.Add(name);
            args.AddRange(command.Message.GetArguments());
            if (callback != null) command.TryRegisterCallback(callback);
            ExternalProcess process = new ExternalProcess(new WorkerLog(this), pump, command, program, ArgumentParser.A(args));
            process.CaptureOutput = true;
            process.LogErrors = true;
            // A worker's change (counted in the document's sequence as the worker saved it) is read again.
            ClusterConfig config = Processor.GetConfig();
            process.AddConfigUpdated(p => pump.A(_ => { if (!stopping) config.Changed("vhosts", null); }, null));
            workers.Enqueue(process);
        }

        /// <summary>
        /// Authenticator directories are read by the configuration commands' readers; this host
        /// has none.
        /// </summary>
        public IConfigReader GetReader(string name) => null;

        /// <summary>
        /// The licence check (CommandModule.CanUse): a feature ("DCK", "SQL", "TUN") is licensed
        /// when the program carries an enterprise licence (a Monitoring.LicenseAttribute on its
        /// assembly) that has not expired. Nothing here makes one, so every feature is refused.
        /// </summary>
        public bool HasReader(string name) => FindLicence() != null;

        /// <summary>
        /// The licence the program carries, as each node reports it (get-license); null: none.
        /// </summary>
        internal static Monitoring.LicenseAttribute FindLicence()
        {
            foreach (Monitoring.LicenseAttribute licence in typeof(CoordinatorHost).Assembly.GetCustomAttributes<Monitoring.LicenseAttribute>())
            {
                if (licence.IsEnterprise && !licence.IsEvaluation && (licence.ExpiryDate == DateTime.MinValue || licence.ExpiryDate >= DateTime.Today)) return licence;
            }
            return null;
        }

        /// <summary>
        /// A setting of the program's settings file.
        /// </summary>
        public string ResolvePath(string name) => ConfigurationManager.AppSettings[name];

        /// <summary>
        /// Sends the command to a member (null: this node); its reply comes to the command.
        /// </summary>
        public void Execute(ClusterCommand command, string target, CommandContext context) => Forward(target ?? NodeName, command.Message.Clone(), command, context, false);

        /// <summary>
        /// Hands the command to the group's coordinator.
        /// </summary>
        public void Execute(ClusterCommand command) => Processor.Forward(command);

        /// <summary>
        /// Relays a client's command to the member named; its replies go to the command.
        /// </summary>
        public void Forward(string target, CommandMessage message, ClusterCommand command, CommandContext context, bool wait)
        {
            message.SetId(Guid.NewGuid());
            Processor.SendTo(new ClusterCommand(message), target, command);
            if (wait) command.Wait(-1);
        }

        /// <summary>
        /// Withdraws the alerts raised under a name.
        /// </summary>
        public void Remove(string name) => Processor.GetConfig().Clear(name);

        /// <summary>
        /// Tells every member of the group.
        /// </summary>
        public void Send(CommandMessage message, MessageOptions options = null) => Processor.Broadcast(message);

        public void Notify(string message) => Log(1000, Severity.Information, null, false, message, null);

        /// <summary>
        /// The node's rank: its memory in MB, which memory shares of the placement are taken of.
        /// </summary>
        public int H()
        {
            string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            return (int)(long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
        }

        /// <summary>
        /// The node's order: its processors.
        /// </summary>
        public int g() => Environment.ProcessorCount;

        /// <summary>
        /// The service's start of the coordinator: created with this host, it joins group "app" of
        /// the node's monitor over loopback (again each second until the monitor takes it); the
        /// alerts it raises are logged and handed on.
        /// </summary>
        public static CoordinatorHost Start(LogHandler log, Action<AlertMessage> raise)
        {
            CoordinatorHost host = new CoordinatorHost(log);
            host.Processor = new ClusterCommandProcessor(host);
            host.Processor.ClientPort = HostUtilities.D(7980);
            host.Processor.GetConfig().A((alert, raised) =>
            {
                log(1005, raised && alert.Severity > 0 ? Severity.Warning : Severity.Information, "Alert {0} {1}: {2}", new object[] { alert.Type, alert.Id, alert.Message });
                // The alert is this node's: its alert actions take it as raised here.
                if (raised) raise(new AlertMessage(host.NodeName, alert.Type, alert.Id, alert.Severity, alert.Message));
            });
            new Thread(host.Join) { IsBackground = true, Name = "coordinator join" }.Start();
            return host;
        }

        private void Join()
        {
            while (!stopping)
            {
                try
                {
                    Processor.Connect();
                    return;
                }
                catch (Exception ex)
                {
                    Log(1006, Severity.Debug, null, false, "Coordinator: joining the monitor failed: {0}", new object[] { ex.Message });
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// test-smtp (add-smtp's arguments: server, port, email, password, protocol[, encode[,
        /// user]]): a test mail from the address to itself through the server; the command's reply
        /// is the outcome.
        /// </summary>
        private void SendTestMail(ClusterCommand command)
        {
            List<string> args = command.Message.GetArguments();
            try
            {
                if (args.Count < 5) throw new CommandException("Invalid parameters");
                HostUtilities.SendMail(args[0], int.Parse(args[1]), args.Count > 6 ? args[6] : args[2], args[3], args[2], args[2], "Test message from " + NodeName, "This is a test message sent by " + NodeName + " through " + args[0] + ".");
                command.SendResponse(0, "Test message sent to " + args[2]);
            }
            catch (Exception ex)
            {
                command.SendResponse(1, ex.Message);
            }
        }

        public void Stop()
        {
            stopping = true;
            // What the pump runs now (a change read again) ends before the coordinator goes.
            using (ManualResetEventSlim drained = new ManualResetEventSlim())
            {
                pump.A(_ => drained.Set(), null);
                drained.Wait(5000);
            }
            Processor.Dispose();
            pump.Dispose();
        }

        /// <summary>
        /// The workers' output goes to the host's log.
        /// </summary>
        private class WorkerLog : ILogger
        {
            private readonly CoordinatorHost host;

            public WorkerLog(CoordinatorHost host) => this.host = host;

            void ILogger.A(int code, Tier tier, string format, params object[] args) => host.Log(code, LogCategoryMapper.A(tier), "worker", false, format, args);
            void ILogger.A(string format, params object[] args) => host.Log(10000, Severity.Information, "worker", false, format, args);
            void ILogger.A(int code, string format, params object[] args) => host.Log(code, Severity.Debug, "worker", false, format, args);
            void ILogger.a(int code, string format, params object[] args) => host.Log(code, Severity.Warning, "worker", false, format, args);
            void ILogger.B(int code, string format, params object[] args) => host.Log(code, Severity.Error, "worker", false, format, args);
            void ILogger.A(Exception error) => host.Log(1001, Severity.Error, "worker", false, "{0}", new object[] { error.ToString() });
        }
    }
}
