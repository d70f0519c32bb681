using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using ClusterManagement;
using Platform.Services;
using c;

namespace D
{
	/// <summary>
	/// The worker of an application on a vhost (ClusterService, DockerInstance, FileShareInstance):
	/// its add, remove, start and stop commands ("add-service VHOST NAME args..."), its element in
	/// the vhost's configuration, and the names those classes use for the base's members. Each pair
	/// of hooks is one hook under two names: the first calls the second unless overridden.
	/// </summary>
	public abstract partial class VhostWorkerBase
	{
		public delegate void EditCallback(XmlElement element);

		protected string targetnode;

		/// <summary>
		/// Whether this node is one of the vhost's, and the name of its Active or Frozen node.
		/// </summary>
		protected bool participatesInVirtualHost;
		protected string activeNode;

		public virtual string Name
		{
			get { return resourceName; }
			set { resourceName = value; }
		}

		protected string virtualHostName => bhc;
		protected string vhostId => bhc;
		protected string status => bhe;
		protected string statusText => bhe;
		protected bool isPassive => !bhl;
		protected bool vhostMode => !bhl;
		protected bool isControllerNode => participatesInVirtualHost;
		protected int exitCode { get => bhj; set => bhj = value; }
		protected int vstatus { get => bhj; set => bhj = value; }

		protected string GetResourceName() => Name;
		protected void SetResourceName(string name) => Name = name;
		protected void SetVirtualHost(string vhost) => C(vhost);
		protected void SetVhostName(string vhost) => C(vhost);
		public int GetStatus() => l();
		protected void ValidateArguments(IList<string> args, int count) => A(args, count);
		protected void CheckParamLimits(IList<string> args, int count) => A(args, count);
		protected void LogEvent(int id, string format, object[] args) => A(id, format, args);
		protected void LogD(int id, string format, params object[] args) => a(id, format, args);
		protected void LogDebug(string format, params object[] args) => a(0, format, args);
		protected void WriteOutput(string text) => d(text);
		protected void LogInfo(string text) => d(text);
		protected void LogException(Exception error) => A(error);
		protected void Log(Exception error) => A(error);
		protected void ReportProgress(string step, int weight, int seconds) => A(step, weight, seconds);
		protected void Progress(string step, int weight, int seconds) => A(step, weight, seconds);
		protected void CompleteProgress() => w();
		protected void done() => w();
		protected void ReportResult(int status, string[] lines) => a(status, lines);
		protected void LogStatus(int status, params string[] lines) => a(status, lines);
		protected void StartHealthMonitor(string key) => H(key);
		protected void HealthMonitorAdd(string key) => H(key);
		protected void StopHealthMonitor(string key) => h(key);
		protected void HealthMonitorRemove(string key) => h(key);
		protected bool CheckComponent(string component, int flags) => a(component, flags);
		protected bool prep(string component, int flags) => a(component, flags);
		protected bool IsComponentReady(string component) => biz(component);
		protected bool supported(string component) => biz(component);
		protected bool globalProp(string name, out string value) => A(name, out value);
		protected void ReadSettings(XmlElement element) => LoadSettings(element);
		protected void Arg(XmlElement element) => LoadSettings(element);
		protected void Node(ConfigOperations operation, EditCallback callback, bool announce) => EditConfiguration(operation, callback, announce);

		protected virtual void ApplyArguments(IList<string> args, IList<byte[]> data) => ApplyParameters(args, data);
		protected virtual void ApplyParameters(IList<string> args, IList<byte[]> data) { }
		protected virtual void OnInstall() => StartInstance();
		protected virtual void StartInstance() { }
		protected virtual void OnRemove() => StopInstance();
		protected virtual void StopInstance() { }
		protected virtual void OnStart() => StartContainer();
		protected virtual void StartContainer() { }
		protected virtual void OnStop() => StopContainer();
		protected virtual void StopContainer() { }
		public virtual void HandleFailureStop(bool localNode) => OnSuspend(localNode);
		public virtual void OnSuspend(bool localNode) { }
		public virtual void HandleFailureStart(bool localNode) => OnResume(localNode);
		public virtual void OnResume(bool localNode) { }
		public virtual void PrepareOnNewNode(bool localNodeAdded) => OnNodeAdded(localNodeAdded);
		public virtual void OnNodeAdded(bool localNodeAdded) { }
		protected virtual void SaveSettings(XmlElement element) => WriteConfig(element);
		protected virtual void WriteConfig(XmlElement element) { }
		protected virtual void ReadSettings() { }
		public virtual void OnReset() { }

		[Command("add")]
		internal void AddCommand(IList<string> args)
		{
			args = Select(Arguments(args));
			ApplyArguments(args.Skip(2).ToList(), new List<byte[]>());
			AddService();
			Completed("Add");
		}

		[Command("remove")]
		internal void RemoveCommand(IList<string> args)
		{
			Select(Arguments(args));
			Remove();
			Completed("Remove");
		}

		[Command("start")]
		internal void StartCommand(IList<string> args)
		{
			Select(Arguments(args));
			Start();
			Completed("Start");
		}

		[Command("stop")]
		internal void StopCommand(IList<string> args)
		{
			Select(Arguments(args));
			Stop();
			Completed("Stop");
		}

		/// <summary>
		/// Rehost ("V1\NAME" "V2\NAME"): the application stops where it ran, its element moves to
		/// the other vhost, and it starts on that vhost's node.
		/// </summary>
		[Command("rehost")]
		internal void RehostCommand(IList<string> args)
		{
			A(args, 2);
			if (!Policy.ArgumentParser.A(args[0], out string from, out string name) || !Policy.ArgumentParser.A(args[1], out string to, out _))
				throw new CommandException("Invalid application identifier");
			Select(new[] { from, name });
			Stop();
			if (l() != 0)
				return;
			using (var file = new ConfigFile(bhd, false, 30000))
			{
				var doc = new XmlDocument();
				file.A(doc);
				XmlElement element = Element(Vhost(doc), true);
				C(to);
				XmlElement vhost = Vhost(doc);
				vhost.AppendChild(Element(vhost, false) ?? element);
				A(doc, null, vhost);
				A(file, doc, true);
			}
			Start();
			Completed("Rehost");
		}

		/// <summary>
		/// The arguments of add, remove, start and stop as VHOST NAME args... (an application that
		/// is named "VHOST\NAME" splits it).
		/// </summary>
		protected virtual IList<string> Arguments(IList<string> args) => args;

		protected IList<string> Select(IList<string> args)
		{
			A(args, 2);
			C(args[0]);
			Name = args[1];
			return args;
		}

		protected void Completed(string verb) => a(l(), new string[] { string.Format("{0} {1} {2} completed with status {3}", verb, elementName, Name, l()) });

		/// <summary>
		/// Add: its element is written into the vhost, read back, and the application installed on
		/// this node. Add and start mark the application Active in its element, once they succeed,
		/// and stop marks it not (a vhost with an Active application is not stopped; freeze and
		/// unfreeze reach the Active ones).
		/// </summary>
		public void AddService()
		{
			Install();
			OnInstall();
			MarkActive();
		}

		public void Refresh() => AddService();

		public void Install() => EditConfiguration(ConfigOperations.Add, element => { SaveSettings(element); ReadSettings(element); }, true);

		public void Persist() => Install();

		public void Start()
		{
			Load();
			OnStart();
			MarkActive();
		}

		private void MarkActive()
		{
			if (l() == 0)
				EditConfiguration(ConfigOperations.Edit, element => element.SetAttribute("status", bhe = "Active"), true);
		}

		public void Activate() => Start();

		public void Stop()
		{
			Load();
			OnStop();
			EditConfiguration(ConfigOperations.Edit, element => element.SetAttribute("status", bhe = ""), true);
		}

		public void Deactivate() => Stop();

		public void Remove()
		{
			Load();
			OnRemove();
			EditConfiguration(ConfigOperations.Remove, null, true);
		}

		public void Halt() => Remove();

		protected void Load()
		{
			XmlDocument doc = ConfigFile.A(bhd, 30000);
			XmlElement vhost = Vhost(doc);
			A(doc, Element(vhost, true), vhost);
		}

		/// <summary>
		/// Changes the application's element under the configuration's lock and saves: Edit hands
		/// the element to the callback, Add a new one, Remove takes it out. The worker is loaded
		/// with the global settings and its node's role in the vhost first.
		/// </summary>
		protected void EditConfiguration(ConfigOperations operation, EditCallback callback, bool announce)
		{
			using (var file = new ConfigFile(bhd, false, 30000))
			{
				var doc = new XmlDocument();
				file.A(doc);
				XmlElement vhost = Vhost(doc);
				XmlElement element = Element(vhost, operation != ConfigOperations.Add);
				A(doc, null, vhost);
				if (operation == ConfigOperations.Add)
					element = (XmlElement)vhost.AppendChild(doc.CreateElement(elementName));
				if (operation == ConfigOperations.Remove)
					vhost.RemoveChild(element);
				else
					callback(element);
				A(file, doc, announce);
			}
		}

		private XmlElement Vhost(XmlDocument doc)
		{
			var vhost = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + bhc.ToUpper() + "\"]");
			if (vhost == null)
				throw new CommandException("Vhost does not exist");
			return vhost;
		}

		private XmlElement Element(XmlElement vhost, bool exists)
		{
			var element = (XmlElement)vhost.SelectSingleNode(elementName + "[@name = \"" + Name.ToUpper() + "\"]");
			if ((element != null) != exists)
				throw new CommandException("[{0}] {1}", Name.ToUpper(), exists ? "does not exist." : "already exists.");
			return element;
		}

		/// <summary>
		/// Runs a program to its end (timeoutMs -1: no limit), its output logged; RunProcess throws
		/// when it fails, with what it wrote to its errors.
		/// </summary>
		protected int ExternalProcess(string file, string arguments, int timeoutMs) => Execute(file, arguments, timeoutMs, new List<string>());

		protected void RunProcess(string file, string arguments, int timeoutMs)
		{
			var errors = new List<string>();
			int code = Execute(file, arguments, timeoutMs, errors);
			if (code != 0)
				throw new FormattedException("{0} failed with status {1}: {2}", file, code, string.Join(" ", errors));
		}

		private int Execute(string file, string arguments, int timeoutMs, List<string> errors)
		{
			return HostUtilities.Execute(file, arguments, timeoutMs, line => a(0, "{0}", line), line => { a(0, "{0}", line); errors.Add(line); });
		}

		/// <summary>
		/// Opens or closes the application's TCP port in the firewall; without firewalld it is
		/// left as it is, as the monitor does.
		/// </summary>
		protected void ControlFwUrl(bool open, int port, string name)
		{
			try { App.Clustering.i.A(true, port, open); }
			catch (App.Tunnels.C e) { B(0, "[{0}] firewall port {1} left as it is: {2}", name, port, e.Message); }
		}

		protected void infostart() => A(0, "[{0}] {1} started", Name, elementName);

		protected void infostop() => A(0, "[{0}] {1} stopping", Name, elementName);

		/// <summary>
		/// Steps of the applications' first platform that have nothing to do here: systemd stops
		/// the units that need a stopped one itself, the registry and the service environment are
		/// empty steps in ClusterService, and no file operation is left pending.
		/// </summary>
		protected bool VerifyNode() => bhl;
		protected void PrepareServiceStart() { }
		protected void NotifyServiceStarted() { }
		protected void NotifyServiceStopped() { }
		protected void StopDependencies() { }
		protected void DeleteEnvironment(string name) { }
		protected void StartRegistryMonitor() { }
		protected void StopRegistryMonitor() { }
		protected void checkSetup() { }
		protected void release() { }
		protected void removePendingDeleteFs(bool remove) { }
		protected void moveTargetFile(bool frompending) { }

		protected void ResetLog(bool reset)
		{
			if (reset)
				messages.Clear();
		}

		protected void ResetStatus(bool reset)
		{
			if (reset)
				bhj = 0;
		}

		protected void FinishOperation() => a((string)null);
	}
}
