namespace Handlers
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using ClusterManagement;
	using Platform.Services;
	using Tmds.DBus;

	/// <summary>
	/// The node's health monitor: one HealthMonitor for each check ("TYPE:NAME") the node workers
	/// turn on, set up from the node's configuration (its global settings; a vhost's virtual IPs
	/// and load-balancer ports). Each status change is logged and goes to the alert actions as an
	/// APP alert of the check, about the node it names (this node when none). The workers reach it
	/// on the system bus (c.HealthMonitorConnection); their calls are taken in order on a thread of
	/// its own, so a worker that holds the configuration's lock is not waited for.
	/// </summary>
	public partial class q
	{
		private readonly Dictionary<string, HealthMonitor> health = new Dictionary<string, HealthMonitor>(StringComparer.OrdinalIgnoreCase);

		private readonly Cluster.ProcessDispatcher healthCalls = new Cluster.ProcessDispatcher();

		private sealed class HealthMonitorObject : c.IHealthMonitor
		{
			private readonly q service;

			public HealthMonitorObject(q service) => this.service = service;

			public ObjectPath ObjectPath => c.HealthMonitorConnection.Path;

			public Task AddAsync(string spec) => service.QueueHealthCall(spec, true);

			public Task RemoveAsync(string spec) => service.QueueHealthCall(spec, false);
		}

		private void StartHealthMonitor()
		{
			healthCalls.A();
			if (DbusConnection != null)
				DbusConnection.RegisterObjectAsync(new HealthMonitorObject(this)).Wait();
		}

		private Task QueueHealthCall(string spec, bool on)
		{
			healthCalls.A(state =>
			{
				try
				{
					if (on)
						AddHealthMonitor(spec);
					else
						RemoveHealthMonitor(spec);
				}
				catch (Exception ex)
				{
					Log(1031, LogSeverity.Error, "Health check {0}: {1}", spec, ErrorFormatter.Format(ex));
				}
			}, null);
			return Task.CompletedTask;
		}

		public void AddHealthMonitor(string spec)
		{
			ClusterManager config = ClusterManager.LoadDefault();
			HealthMonitor monitor = new HealthMonitor { CheckSpec = spec, Settings = config.NameMappings };
			if (monitor.CheckType == "VH" && config.TryGetEntity(monitor.CheckName, out ClusterManager.VirtualHost vhost))
			{
				monitor.VirtualIps = ClusterManager.VirtualIp.Format(vhost.State);
				monitor.PortList = string.Join(",", vhost.PreStartScript ?? new List<int>());
			}
			string node = Monitoring.HostInfo.GetLocalNodeName().ToUpper();
			monitor.LogMessage += (code, level, format, args) => Log(code, level, format, args);
			monitor.UnhandledError += error => Log(1031, LogSeverity.Error, "Health check {0}: {1}", spec, ErrorFormatter.Format(error));
			monitor.StatusChanged += (target, level, source, reason) =>
			{
				Log(1030, level >= 3 ? LogSeverity.Critical : level > 0 ? LogSeverity.Warning : LogSeverity.Information, "Health check {0}{1}: level {2}: {3}", source, target == null ? "" : " of " + target, level, reason);
				alerts.ProcessAlert(new App.Networking.Alert(target ?? node, "APP", source, level, reason));
			};
			lock (health)
			{
				if (!health.TryAdd(spec, monitor))
					return;
			}
			monitor.Start();
		}

		public void RemoveHealthMonitor(string spec)
		{
			HealthMonitor monitor;
			lock (health)
			{
				if (!health.Remove(spec, out monitor))
					return;
			}
			monitor.Stop();
		}

		private void StopHealthMonitors()
		{
			healthCalls.Dispose();
			List<string> specs;
			lock (health)
				specs = new List<string>(health.Keys);
			foreach (string spec in specs)
				RemoveHealthMonitor(spec);
		}
	}
}
