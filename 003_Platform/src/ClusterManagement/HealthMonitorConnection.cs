using System;
using System.Threading.Tasks;
using Platform.Services;
using Tmds.DBus;

namespace c
{
	/// <summary>
	/// The node's health monitor, which the running service (Handlers.q) serves on the system bus
	/// under its own name ("com.obtalio." and the service's name): a check ("TYPE:NAME") is added
	/// (started) or removed (stopped).
	/// </summary>
	[DBusInterface("com.obtalio.HealthMonitor")]
	public interface IHealthMonitor : IDBusObject
	{
		Task AddAsync(string spec);

		Task RemoveAsync(string spec);
	}

	/// <summary>
	/// A node worker's calls to the node's health monitor in the running service.
	/// </summary>
	public class HealthMonitorConnection : DBusClient
	{
		public static readonly ObjectPath Path = new ObjectPath("/com/obtalio/HealthMonitor");

		/// <summary>
		/// The service's bus name: its name is the LogName setting, else the program's.
		/// </summary>
		public static string ServiceName
		{
			get
			{
				string name = System.Configuration.ConfigurationManager.AppSettings["LogName"];
				return "com.obtalio." + (string.IsNullOrEmpty(name) ? System.IO.Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) : name);
			}
		}

		public static void Set(string spec, bool on)
		{
			IHealthMonitor monitor = GetConnection().CreateProxy<IHealthMonitor>(ServiceName, Path);
			(on ? monitor.AddAsync(spec) : monitor.RemoveAsync(spec)).GetAwaiter().GetResult();
		}
	}
}
