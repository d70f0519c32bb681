using System;
using System.IO;
using System.Threading.Tasks;
using Platform.Services;
using Tmds.DBus;

namespace c
{
	/// <summary>
	/// The node's health monitor, which the running service (Handlers.q) serves on the system bus
	/// under its own name, "com.obtalio." and the program's name: a check ("TYPE:NAME") is added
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

		public static string ServiceName => "com.obtalio." + System.IO.Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

		public static void Set(string spec, bool on)
		{
			IHealthMonitor monitor = GetConnection().CreateProxy<IHealthMonitor>(ServiceName, Path);
			(on ? monitor.AddAsync(spec) : monitor.RemoveAsync(spec)).GetAwaiter().GetResult();
		}
	}
}
