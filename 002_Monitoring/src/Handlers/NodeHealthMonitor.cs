namespace Handlers
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using ClusterManagement;
	using Tmds.DBus;
	using LogLevel = ObtaLio.DxComLogSeverity;

	/// <summary>
	/// The node's health monitor in the running service: one HealthMonitor for each check
	/// ("TYPE:NAME") the node workers turn on, set up from the node's configuration (its global
	/// settings; a vhost's virtual IPs and load-balancer ports). Each status change is logged and
	/// goes to the alert actions as an APP alert of the check, about the node it names (this node
	/// when none). The workers reach it on the system bus (c.HealthMonitorConnection); their calls
	/// are taken in order on a thread of its own, so a worker that holds the configuration's lock is
	/// not waited for.
	/// </summary>
	internal sealed class NodeHealthMonitor : c.IHealthMonitor, IDisposable
	{
		private readonly Dictionary<string, HealthMonitor> monitors = new Dictionary<string, HealthMonitor>(StringComparer.OrdinalIgnoreCase);
		private readonly Cluster.ProcessDispatcher calls = new Cluster.ProcessDispatcher();
		private readonly HealthMonitor.LogHandler log;
		private readonly Monitoring.AlertMonitor alerts;

		public NodeHealthMonitor(HealthMonitor.LogHandler log, Monitoring.AlertMonitor alerts)
		{
			this.log = log;
			this.alerts = alerts;
			calls.A();
		}

		public ObjectPath ObjectPath => c.HealthMonitorConnection.Path;

		public Task AddAsync(string spec) => Queue(spec, true);

		public Task RemoveAsync(string spec) => Queue(spec, false);

		private Task Queue(string spec, bool on)
		{
			calls.A(state =>
			{
				try
				{
					if (on)
						Add(spec);
					else
						Remove(spec);
				}
				catch (Exception ex)
				{
					log(1031, LogLevel.Error, "Health check {0}: {1}", new object[] { spec, ErrorFormatter.Format(ex) });
				}
			}, null);
			return Task.CompletedTask;
		}

		public void Add(string spec)
		{
			ClusterManager config = ClusterManager.LoadDefault();
			HealthMonitor monitor = new HealthMonitor { CheckSpec = spec, Settings = config.NameMappings };
			if (monitor.CheckType == "VH" && config.TryGetEntity(monitor.CheckName, out ClusterManager.VirtualHost vhost))
			{
				monitor.VirtualIps = ClusterManager.VirtualIp.Format(vhost.State);
				monitor.PortList = string.Join(",", vhost.PreStartScript ?? new List<int>());
			}
			string node = Monitoring.HostInfo.GetLocalNodeName().ToUpper();
			monitor.LogMessage += log;
			monitor.UnhandledError += error => log(1031, LogLevel.Error, "Health check {0}: {1}", new object[] { spec, ErrorFormatter.Format(error) });
			monitor.StatusChanged += (target, level, source, reason) =>
			{
				log(1030, level >= 3 ? LogLevel.Critical : level > 0 ? LogLevel.Warning : LogLevel.Information, "Health check {0}{1}: level {2}: {3}", new object[] { source, target == null ? "" : " of " + target, level, reason });
				alerts.ProcessAlert(new App.Networking.Alert(target ?? node, "APP", source, level, reason));
			};
			lock (monitors)
			{
				if (!monitors.TryAdd(spec, monitor))
					return;
			}
			monitor.Start();
		}

		public void Remove(string spec)
		{
			HealthMonitor monitor;
			lock (monitors)
			{
				if (!monitors.Remove(spec, out monitor))
					return;
			}
			monitor.Stop();
		}

		/// <summary>
		/// Takes the calls queued, then stops every check.
		/// </summary>
		public void Dispose()
		{
			calls.Dispose();
			List<string> specs;
			lock (monitors)
				specs = new List<string>(monitors.Keys);
			foreach (string spec in specs)
				Remove(spec);
		}
	}
}
