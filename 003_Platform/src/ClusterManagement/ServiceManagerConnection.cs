using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClusterManagement;
using ObtaLio.Systemd1;
using Platform.Services;
using Tmds.DBus;

namespace c
{
	/// <summary>
	/// A service unit of systemd's manager on the system bus (002 calls it ServiceChecker). A name
	/// without a suffix is a ".service" unit; it is found among the unit files whatever its case, as
	/// the configuration keeps application names upper-case.
	/// </summary>
	public class ServiceManagerConnection : DBusClient, IDisposable
	{
		private const string Systemd = "org.freedesktop.systemd1";

		private readonly string service;

		private string unit;

		public ServiceManagerConnection(string service, bool remote)
		{
			this.service = service.Contains('.') ? service : service + ".service";
		}

		private static ISystemdManager Manager => GetConnection().CreateProxy<ISystemdManager>(Systemd, "/org/freedesktop/systemd1");

		private string Unit => unit ??= Manager.ListUnitFilesAsync().GetAwaiter().GetResult().Select(file => Path.GetFileName(file.Path)).FirstOrDefault(name => name.Equals(service, StringComparison.OrdinalIgnoreCase)) ?? service;

		/// <summary>
		/// Manual start: the unit is not started at boot, only when it is started here.
		/// </summary>
		public void SetManualStart() => Manager.DisableUnitFilesAsync(new[] { Unit }, false).GetAwaiter().GetResult();

		public void Start() => Run(Manager.StartUnitAsync(Unit, "replace"), true);

		/// <summary>
		/// A unit that does not exist is a stopped one.
		/// </summary>
		public void Stop()
		{
			try { Run(Manager.StopUnitAsync(Unit, "replace"), false); }
			catch (DBusException e) when (e.ErrorName == "org.freedesktop.systemd1.NoSuchUnit") { }
		}

		/// <summary>
		/// systemd takes a stop job at any time, even while it shuts down.
		/// </summary>
		public static bool CanStopService() => true;

		/// <summary>
		/// systemd answers with a job; the unit is started (active) or stopped (inactive, or failed)
		/// once the job has run. Waits 30 s at most for that; a start that fails, or either that
		/// does not end, throws.
		/// </summary>
		private void Run(Task<ObjectPath> job, bool start)
		{
			job.GetAwaiter().GetResult();
			for (int i = 0; ; i++)
			{
				string state = ActiveState();
				if (start ? state == "active" : state == "inactive" || state == "failed")
					return;
				if (i == 300 || start && state == "failed")
					throw new FormattedException("Unit {0} is {1}", Unit, state);
				Thread.Sleep(100);
			}
		}

		private string ActiveState() => (string)GetConnection().CreateProxy<ISystemdUnit>(Systemd, Manager.LoadUnitAsync(Unit).GetAwaiter().GetResult()).GetAsync("ActiveState").GetAwaiter().GetResult();

		public enum ServiceStatus
		{
			Stopped,
			Running,
		}

		/// <summary>
		/// Running while systemd has the unit active.
		/// </summary>
		public ServiceStatus GetState() => ActiveState() == "active" ? ServiceStatus.Running : ServiceStatus.Stopped;

		public ServiceStatus GetStatus() => GetState();

		public static bool IsAvailable() => IsSupported();

		/// <summary>
		/// Whether systemd's manager is on the system bus (it is not in a container, for example).
		/// </summary>
		public static bool IsSupported()
		{
			try
			{
				return GetConnection().IsServiceActiveAsync(Systemd).GetAwaiter().GetResult();
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Dispose()
		{
		}
	}
}
