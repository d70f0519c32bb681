using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

using ClusterManagement;
using Platform.Services;
using c;

namespace D
{
	public enum ComponentType
	{
		vHost,
		vService,
		vDocker,
		vFileShare,
		vNodes,
		cNodes,
		vInstance,
	}

	public enum ConfigOperations
	{
		Edit,
		Add,
		Remove,
	}

	public enum NodeStatus
	{
		Active,
		Disabled,
		Inactive,
		NoService,
	}

	/// <summary>
	/// A node-side worker: one command of one element ("vhost", and the application kinds on a
	/// vhost), run as a process of its own. Its [Command] handlers edit the node's vhost
	/// configuration (HostUtilities.IniFile) under a ConfigFile lock; their result is printed on
	/// stdout in the line protocol AuthServices.ExternalProcess reads: "Configuration Updated" after
	/// a save that announces it, then "Status: N", one "Info: text" line for each message and
	/// "Operation Finished". N is also the process's exit code. Log lines go to stdout too (errors
	/// to stderr), none of them starting like a protocol line.
	/// </summary>
	public abstract partial class VhostWorkerBase : IDisposable
	{
		[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
		public sealed class CommandAttribute : Attribute
		{
			public readonly string Name;

			public CommandAttribute(string name)
			{
				Name = name;
			}
		}

		/// <summary>
		/// An element whose worker this program has. bjc: the element is an application on a vhost,
		/// one that must be stopped before its vhost is.
		/// </summary>
		public sealed class Kind
		{
			public string Element;
			public string Mnemonic;
			public bool bjc;
			public Func<VhostWorkerBase> Create;
		}

		private static readonly Kind[] kinds =
		{
			new Kind { Element = "vhost", Mnemonic = "VH", Create = () => new VhostWorker() },
			new Kind { Element = "service", Mnemonic = "SVC", bjc = true, Create = () => new ClusterService() },
			new Kind { Element = "docker", Mnemonic = "DCK", bjc = true, Create = () => new DockerInstance() },
			new Kind { Element = "fileshare", Mnemonic = "VFS", bjc = true, Create = () => new FileShareInstance() },
			new Kind { Element = "share", Mnemonic = "VFS", bjc = true, Create = () => new FileShareInstance() },
			new Kind { Element = "instance", Mnemonic = "SQL", bjc = true, Create = () => new SqlInstance() },
		};

		private readonly string mnemonic;
		private readonly string elementName;
		private readonly ComponentType componentType;
		private readonly bool alwaysSupported;
		private readonly bool alwaysControllerNode;

		/// <summary>
		/// The vhost the command is about, the new name of a rename, the status text, the
		/// configuration file, the exit status, and whether this node runs the vhost.
		/// </summary>
		protected string bhc;
		protected string bhg;
		protected string bhe;
		protected string bhd;
		protected int bhj;
		protected bool bhl;

		private string resourceName;
		private string operation;
		private VhostWorkerBase owner;
		private readonly Dictionary<string, string> globals = new Dictionary<string, string>();
		private readonly List<string> messages = new List<string>();

		protected VhostWorkerBase(string mnemonic, string elementName, ComponentType componentType, bool alwaysSupported, bool alwaysControllerNode)
		{
			this.mnemonic = mnemonic;
			this.elementName = elementName;
			this.componentType = componentType;
			this.alwaysSupported = alwaysSupported;
			this.alwaysControllerNode = alwaysControllerNode;
			this.bhd = HostUtilities.IniFile;
		}

		public static Kind b(string elementName)
		{
			return kinds.FirstOrDefault(kind => kind.Element.Equals(elementName, StringComparison.OrdinalIgnoreCase));
		}

		private static Dictionary<string, Kind> commandKinds;

		/// <summary>
		/// The element whose worker has the command (as the coordinator's node jobs name it).
		/// </summary>
		public static Kind FindCommand(string command)
		{
			if (commandKinds == null)
			{
				Dictionary<string, Kind> found = new Dictionary<string, Kind>();
				foreach (Kind kind in kinds)
				{
					using (VhostWorkerBase worker = kind.Create())
					{
						foreach (MethodInfo method in worker.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
							foreach (CommandAttribute attribute in method.GetCustomAttributes<CommandAttribute>())
							{
								found.TryAdd(attribute.Name, kind);
								if (kind.bjc) found.TryAdd(attribute.Name + "-" + kind.Element, kind);
							}
					}
				}
				commandKinds = found;
			}
			return commandKinds.TryGetValue(command, out Kind result) ? result : null;
		}

		/// <summary>
		/// The program's start for "element command args...": runs the element's [Command] handler
		/// and prints its result; returns the status. An application's add, remove, start and stop are
		/// named after its element ("add-service").
		/// </summary>
		public static int Run(string[] args)
		{
			Kind kind = b(args[0]);
			using (VhostWorkerBase worker = kind.Create())
			{
				string name = args.Length > 1 ? args[1] : "";
				MethodInfo handler = worker.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					.FirstOrDefault(method => method.GetCustomAttributes<CommandAttribute>().Any(command => command.Name == name || kind.bjc && command.Name + "-" + kind.Element == name));
				try
				{
					if (handler == null)
						throw new CommandException("Unknown {0} command: {1}", worker.elementName, name);
					handler.Invoke(worker, new object[] { args.Skip(2).ToList() });
				}
				catch (Exception ex)
				{
					Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
					worker.A(error);
					worker.a(1, new string[] { ErrorFormatter.A(error) });
				}
				Console.WriteLine("Status: {0}", worker.l());
				foreach (string message in worker.messages)
					Console.WriteLine("Info: {0}", message);
				Console.WriteLine("Operation Finished");
				return worker.l();
			}
		}

		public void Dispose()
		{
			ReleaseProcess(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void ReleaseProcess(bool disposing)
		{
		}

		/// <summary>
		/// Throws unless at least count arguments were given.
		/// </summary>
		protected void A(IList<string> args, int count)
		{
			if (args.Count < count)
				throw new CommandException("Invalid number of arguments: {0} needs {1}", elementName, count);
		}

		public void C(string vhost) => bhc = vhost;

		public void D(string newName) => bhg = newName;

		protected string M() => bhg;

		public string J() => resourceName;

		public void c(string status) => bhe = status;

		public int l() => bhj;

		/// <summary>
		/// Begins an operation under the name: the health monitor calls that follow are for it.
		/// </summary>
		protected void a(string name) => operation = name;

		protected string O() => HostUtilities.a();

		/// <summary>
		/// Whether the component (this worker's when null) is one this program runs.
		/// </summary>
		protected bool a(string component, int flags)
		{
			return kinds.Any(kind => kind.Mnemonic == (component ?? mnemonic));
		}

		protected bool biz(string component) => a(component, 0);

		/// <summary>
		/// bhl: this node holds the vhost's Active or Frozen node, directly or through the vhost a
		/// "VHOST:NAME" node names.
		/// </summary>
		protected void B(XmlElement vhost)
		{
			string active = ActiveNode(vhost);
			if (active.StartsWith("VHOST:", StringComparison.OrdinalIgnoreCase))
			{
				var target = vhost.ParentNode.SelectSingleNode("vhost[@name = \"" + active.Substring(6).ToUpper() + "\"]") as XmlElement;
				active = target == null ? "" : ActiveNode(target);
			}
			bhl = active.Equals(O(), StringComparison.OrdinalIgnoreCase);
			activeNode = active;
			participatesInVirtualHost = bhl || vhost.SelectSingleNode("nodes/node[@name = \"" + O().ToUpper() + "\"]") != null;
		}

		private static string ActiveNode(XmlElement vhost)
		{
			var node = vhost.SelectSingleNode("nodes/node[@status = \"Active\" or @status = \"Frozen\"]") as XmlElement;
			return node == null ? "" : node.GetAttribute("name");
		}

		protected void A(int id, string format, params object[] args) => Log(id, LogSeverity.Information, format, args);

		protected void B(int id, string format, params object[] args) => Log(id, LogSeverity.Warning, format, args);

		protected void a(int id, string format, params object[] args) => Log(id, LogSeverity.Debug, format, args);

		protected void A(Exception error) => Log(0, LogSeverity.Error, "{0}", ErrorFormatter.A(error));

		private static void Log(int id, LogSeverity severity, string format, params object[] args)
		{
			string text = args == null || args.Length == 0 ? format : string.Format(format, args);
			(severity >= LogSeverity.Error ? Console.Error : Console.Out).WriteLine("{0} [{1}] {2}", severity, id, text);
		}

		/// <summary>
		/// A step of the operation, logged; the numbers are its weight and its time in seconds.
		/// </summary>
		protected void A(string step, int weight, int seconds) => Log(0, LogSeverity.Debug, step, null);

		/// <summary>
		/// The end of a step: the log has no end marker, so there is nothing to write.
		/// </summary>
		protected void w()
		{
		}

		/// <summary>
		/// A line of the result. An application run for a vhost command writes to that command's.
		/// </summary>
		protected void d(string text)
		{
			if (owner != null)
				owner.d(text);
			else
				messages.Add(text);
		}

		/// <summary>
		/// The result: the first failing status becomes the worker's, the messages its lines.
		/// </summary>
		protected void a(int status, string[] lines)
		{
			if (status != 0 && bhj == 0)
				bhj = status;
			if (owner != null)
				owner.a(status, lines);
			else
				messages.AddRange(lines);
		}

		private string MonitorKey(string key) => key ?? mnemonic + ":" + (operation ?? resourceName ?? bhc);

		/// <summary>
		/// Starts (H) and stops (h) the node's health check of the key, this operation's when null,
		/// in the running service's health monitor (HealthMonitorConnection). A worker run where
		/// the service does not run (or without the bus) only logs that it could not reach it.
		/// </summary>
		protected void H(string key) => Health(4090, "on", MonitorKey(key), true);

		protected void h(string key) => Health(4091, "off", MonitorKey(key), false);

		private void Health(int id, string state, string spec, bool on)
		{
			A(id, "Health monitor {0}: {1}", state, spec);
			try
			{
				if (HostUtilities.SkipDBus)
					throw new Exception("useDbus is off");
				HealthMonitorConnection.Set(spec, on);
			}
			catch (Exception ex)
			{
				B(4092, "The node's health monitor was not reached: {0}", ErrorFormatter.A(ex));
			}
		}

		/// <summary>
		/// A global setting of the configuration last loaded.
		/// </summary>
		protected bool A(string name, out string value) => globals.TryGetValue(name, out value);

		/// <summary>
		/// Loads the worker from the configuration: the global settings, then its element (a vhost,
		/// or an application) and the vhost that holds it.
		/// </summary>
		public void A(XmlDocument doc, XmlElement element, XmlElement vhost)
		{
			globals.Clear();
			foreach (XmlElement setting in doc.DocumentElement.SelectNodes("globalsettings/setting"))
				if (setting.HasAttribute("value") && !globals.ContainsKey(setting.GetAttribute("name")))
					globals.Add(setting.GetAttribute("name"), setting.GetAttribute("value"));
			LoadSettings();
			if (vhost != null)
				B(vhost);
			if (element != null)
			{
				LoadSettings(element);
				OnConfigLoaded(element);
			}
		}

		protected virtual void LoadSettings() => ReadSettings();

		protected virtual void LoadSettings(XmlElement element) => ReadConfig(element);

		protected virtual void ReadConfig(XmlElement element)
		{
			if (element.HasAttribute("name"))
				Name = element.GetAttribute("name");
			if (element.HasAttribute("status"))
				bhe = element.GetAttribute("status");
		}

		protected virtual void OnConfigLoaded(XmlElement element)
		{
		}

		/// <summary>
		/// This process's command has counted its change.
		/// </summary>
		private static bool changeCounted;

		/// <summary>
		/// A change counts in the document's sequence (seq), as it is saved, on every member alike:
		/// a member that missed one is behind.
		/// </summary>
		internal static void CountChange(XmlDocument doc)
		{
			XmlElement sequence = (XmlElement)doc.DocumentElement.SelectSingleNode("seq") ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("seq"));
			sequence.InnerText = (long.TryParse(sequence.InnerText, out long value) ? value + 1 : 1).ToString();
		}

		/// <summary>
		/// Saves the configuration. announce prints "Configuration Updated"; a change record
		/// (operation, component type, node, node status, vhost) is logged.
		/// </summary>
		protected void A(ConfigFile file, XmlDocument doc, bool announce, string[] change = null)
		{
			// The command's change counts once, as on every member that runs it, however often it saves.
			if (!changeCounted) CountChange(doc);
			changeCounted = true;
			file.Write(doc);
			if (change != null)
				A(4100, "Configuration change: {0}", string.Join(",", change));
			if (announce)
				Console.WriteLine("Configuration Updated");
		}

		/// <summary>
		/// The worker of an application element on the vhost, loaded from it; null for other
		/// elements.
		/// </summary>
		protected VhostWorkerBase A(XmlNode child, XmlElement vhost)
		{
			Kind kind = b(child.Name);
			if (kind == null || !kind.bjc)
				return null;
			VhostWorkerBase application = kind.Create();
			application.C(vhost.GetAttribute("name"));
			application.A(child.OwnerDocument, (XmlElement)child, vhost);
			return application;
		}

		/// <summary>
		/// An application run within this command: its result lines and status go to this one's.
		/// </summary>
		protected void A(VhostWorkerBase application, bool nested)
		{
			application.owner = nested ? this : null;
		}

		/// <summary>
		/// Hooks around a vhost's start (T, t) and stop (U, u) on the node that runs it.
		/// </summary>
		protected virtual void T()
		{
		}

		protected virtual void t()
		{
		}

		protected virtual void U()
		{
		}

		protected virtual void u()
		{
		}

		// What a vhost command asks of each application on the vhost. Start (H), stop (A), a node
		// added (b), freeze (a) and unfreeze (B) reach the application's hooks (VhostWorkerBase.
		// Applications.cs); no application kind here takes part in the others.

		/// <summary>
		/// Rename of its vhost: the element before the save, c() after it.
		/// </summary>
		public virtual void A(XmlElement element, bool continueOnError)
		{
		}

		public virtual void c()
		{
		}

		/// <summary>
		/// A vhost it depends on ("VHOST:old" node) is renamed: the element before the save, A(old,
		/// new) after it.
		/// </summary>
		public virtual void A(XmlElement element, string oldName, string newName, bool continueOnError)
		{
		}

		public virtual void A(string oldName, string newName)
		{
		}

		/// <summary>
		/// Nodes added to its vhost: the element before the save, b(this node is new) after it.
		/// </summary>
		public virtual void A(XmlElement element, HashSet<string> added)
		{
		}

		public virtual void b(bool localNodeAdded) => PrepareOnNewNode(localNodeAdded);

		/// <summary>
		/// Nodes removed from its vhost: the element before the save, A(nodes, local) after it.
		/// </summary>
		public virtual void A(XmlElement element, string[] nodes, bool localNodeRemoved)
		{
		}

		public virtual void A(string[] nodes, bool localNodeRemoved)
		{
		}

		/// <summary>
		/// Its vhost starts (H) or stops (A, with the vhost's status) on this node.
		/// </summary>
		public virtual void H() => Start();

		public virtual void A(string status) => Stop();

		/// <summary>
		/// A node of its vhost is enabled (C) or disabled (c); the flag tells this node from others.
		/// </summary>
		public virtual void C(bool localNode)
		{
		}

		public virtual void c(bool localNode)
		{
		}

		/// <summary>
		/// Its vhost is frozen (a) or unfrozen (B): the element before the save, the flag (this node
		/// runs it) after it.
		/// </summary>
		public virtual void a(XmlElement element, bool localNode)
		{
		}

		public virtual void a(bool localNode) => HandleFailureStop(localNode);

		public virtual void B(XmlElement element, bool localNode)
		{
		}

		public virtual void B(bool localNode) => HandleFailureStart(localNode);
	}
}
