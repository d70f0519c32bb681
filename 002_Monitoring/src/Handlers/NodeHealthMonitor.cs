namespace Handlers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using AuthServices;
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
			string node = Monitoring.HostInfo.GetLocalNodeName().ToUpper();
			switch (monitor.CheckType)
			{
				case "VH":
					if (config.TryGetEntity(monitor.CheckName, out ClusterManager.VirtualHost vhost))
					{
						monitor.VirtualIps = ClusterManager.VirtualIp.Format(vhost.State);
						monitor.PortList = string.Join(",", vhost.PreStartScript ?? new List<int>());
					}
					break;
				case "SQL":
					monitor.Target = new ConnectionSettings2(config, Find<ClusterManager.ServiceInstance>(config, monitor.CheckName, node));
					break;
				case "AGS":
				case "WLV":
					// The group's instance on this node, and its replicas as the ags application lists them.
					List<ClusterManager.AgsNode> replicas = Find<ClusterManager.AgsService>(config, monitor.CheckName, node).a();
					ClusterManager.AgsNode local = replicas.FirstOrDefault(replica => replica.NodeName().Equals(node, StringComparison.OrdinalIgnoreCase)) ?? throw new FormattedException("{0} has no replica on {1}", spec, node);
					monitor.Target = new ConnectionSettings2(config) { Credential = local.Credentials };
					monitor.AvailabilityGroup = new AvailabilityGroupConfig { Host = node, SqlInstance = local.InstanceName, LeaseTimeout = LeaseTimeout };
					monitor.Replicas = replicas.Select(replica => new ReplicaInfo { Name = replica.InstanceName == "MSSQLSERVER" ? replica.NodeName() : replica.NodeName() + "\\" + replica.InstanceName, AvailabilityMode = replica.AvailabilityMode }).ToList();
					break;
				case "PGR":
					// This node's member is the primary (its service checked), the others its standbys.
					ClusterManager.PgsqlReplication replication = Find<ClusterManager.PgsqlReplication>(config, monitor.CheckName, node);
					monitor.Target = new ConnectionSettings2(config, replication) { ServiceName = replication.a().Where(member => member.Node.Name().Equals(node, StringComparison.OrdinalIgnoreCase)).Select(member => member.ServiceName).FirstOrDefault() };
					monitor.StandbyNodes = replication.a().Select(member => member.Node.Name().ToUpper()).Where(name => name != node).ToList();
					break;
			}
			monitor.LogMessage += log;
			monitor.UnhandledError += error => log(1031, LogLevel.Error, "Health check {0}: {1}", new object[] { spec, ErrorFormatter.Format(error) });
			monitor.StatusChanged += (target, level, source, reason) =>
			{
				log(1030, level >= 3 ? LogLevel.Critical : level > 0 ? LogLevel.Warning : LogLevel.Information, "Health check {0}{1}: level {2}: {3}", new object[] { source, target == null ? "" : " of " + target, level, reason });
				alerts.ProcessAlert(new App.Networking.Alert(target ?? node, "APP", source, level, reason));
			};
			lock (monitors)
			{
				if (monitors.ContainsKey(spec))
					return;
			}
			// Registered once started: a check that does not start is not kept (the calls come in order, one at a time).
			monitor.Start();
			lock (monitors)
				monitors.Add(spec, monitor);
		}

		/// <summary>
		/// SQL Server's lease timeout of an availability group (seconds), its default.
		/// </summary>
		private const int LeaseTimeout = 20;

		/// <summary>
		/// The application of the check: the one of that kind and name in a vhost this node runs,
		/// else in any vhost.
		/// </summary>
		private static T Find<T>(ClusterManager config, string name, string node) where T : ClusterManager.Resource
		{
			T found = null;
			foreach (ClusterManager.VirtualHost vhost in config.Entities())
			{
				if (vhost.TryFindService(name, out T application) && (found == null || node.Equals(vhost.GetActiveNode()?.GetName(), StringComparison.OrdinalIgnoreCase)))
					found = application;
			}
			return found ?? throw new FormattedException("No application {0} in the configuration", name);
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
