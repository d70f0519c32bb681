namespace Handlers
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;

	using Platform.Services;

	/// <summary>
	/// The program's service: the cluster monitor's daemon (its name, log and monitor come from
	/// DxClusterMonitorService) that starts the parts of this node.
	/// </summary>
	public class q : DxCluster.Monitor.DxClusterMonitorService
	{
		public q()
		{
			Usage.AddCommand("Command-line tool", "config", "Modify the CLI configuration: set-value --key K --value V, export [--active-only], delete <target>");
			Usage.AddCommand("Command-line tool", "documentation", "Create documentation for the CLI: create-markdown [--template T] [--folder F], create-json [--merge old.json]");
			Usage.AddCommand("Node workers", "vhost", "Edit this node's vhosts (DxVhost.xml): add-vhost V vips nodes [autofailback] [priority] [ilbports],\nremove-vhost V, rename-vhost V new, update-vhost V nodes, update-vhost-vips V vips, set-vhost-priority V n,\nset-failback V bool, set-vhost-ilbports V ports, add-node V nodes, remove-node V nodes, start-node V node,\nstop-node V, enable-/disable-/freeze-/unfreeze-node node, freeze-/unfreeze-vhost V, add-ip vips, remove-ip vips");
		}

		/// <summary>
		/// config and documentation (after any [directive]) go to the command-line tool; an element
		/// with a worker ("vhost add-vhost ...") runs that worker's command.
		/// </summary>
		protected override bool TryParseArgs(string[] args, ref int exitCode)
		{
			if (args.Length > 0 && D.VhostWorkerBase.b(args[0]) != null)
			{
				exitCode = D.VhostWorkerBase.Run(args);
				return true;
			}
			string command = args.SkipWhile(arg => arg.StartsWith("[") && arg.EndsWith("]")).FirstOrDefault();
			if (command == "config" || command == "documentation")
			{
				exitCode = DxCmd.Builder.Invoke(args);
				return true;
			}
			return base.TryParseArgs(args, ref exitCode);
		}

		private Monitoring.PolicyManager policies;

		/// <summary>
		/// Samples this node against the performance and allocation policies of its loaded
		/// configuration, whose node names are upper case, and logs each policy event.
		/// </summary>
		protected override void OnConfigure(string[] args)
		{
			Log(1000, LogSeverity.Information, "{0} started", ServiceName);
			base.OnConfigure(args);
			policies = new Monitoring.PolicyManager(Monitoring.HostInfo.GetLocalNodeName().ToUpper());
			policies.AddFilter((id, format, values) => Log(id, LogSeverity.Error, format, values));
			policies.AddErrorHandler(ex => Log(1002, LogSeverity.Error, "Policy error: {0}", ex.Message));
			policies.AddSampleHandler((prefix, target, sample) => { }); // group samples: no reader yet
			policies.AddEventHandler((type, id, target, level, text) => Log(1003, level == 2 ? LogSeverity.Critical : level == 1 ? LogSeverity.Warning : LogSeverity.Information, "{0} policy {1} on {2}: level {3}: {4}", type, id, target, level, text));
			StartAlerts(Monitoring.HostInfo.GetLocalNodeName().ToUpper());
			policies.LoadConfiguration();
			StartDiskWatcher();
			// The node's health monitor, which the node workers reach on the bus.
			health = new NodeHealthMonitor((id, level, format, values) => Log(id, level, format, values), alerts);
			DbusConnection?.RegisterObjectAsync(health).Wait();
			coordinator = Cluster.CoordinatorHost.Start((id, level, format, values) => Log(id, level, format, values), alerts.ProcessAlert);
			// A configuration change the coordinator stores reaches the policies and the alert actions.
			coordinator.Processor.GetConfig().A(new Cluster.ClusterConfig.ConfigChangeHandler((section, state) => { policies.LoadConfiguration(); alerts.Reload(); }));
		}

		private Cluster.CoordinatorHost coordinator;

		private NodeHealthMonitor health;

		private App.Net.UdevMonitor disks;

		/// <summary>
		/// With the global setting diskwatcher.enable on (its default), watches the block devices and
		/// SCSI disks through udev and logs each change of each batch it sends.
		/// </summary>
		private void StartDiskWatcher()
		{
			string enable;
			if (ClusterManagement.ClusterManager.LoadDefault().NameMappings.TryGetValue("diskwatcher.enable", out enable) && !string.IsNullOrEmpty(enable) && !HostUtilities.C(enable))
				return;
			disks = new App.Net.UdevMonitor();
			disks.LogHandler += (message, level) => Log(1021, LogSeverity.Critical, "Device monitor: {0}", message);
			disks.DeviceChanged += change =>
			{
				Log(1020, LogSeverity.Information, "Device change: kind {0} {1} {2}{3}", change.Kind, change.Class, change.Path, change.Code == null ? "" : " " + change.Code);
				return 0;
			};
			disks.EnableClass(App.Net.DeviceClass.ScsiDisk);
			disks.EnableClass(App.Net.DeviceClass.Block);
		}

		protected override void OnStop()
		{
			Log(1000, LogSeverity.Information, "{0} stopping", ServiceName);
			// The coordinator first: what it still stores reaches the policies and the alert actions.
			coordinator.Stop();
			health.Dispose();
			policies.Dispose();
			alerts.Dispose();
			disks?.Dispose();
			base.OnStop();
		}

		private Monitoring.AlertMonitor alerts;

		/// <summary>
		/// The alert actions (mail, script, qos, FILTER digests) on the loaded configuration: each
		/// policy event of this node and each entry the policies log reach them.
		/// </summary>
		private void StartAlerts(string node)
		{
			alerts = new Monitoring.AlertMonitor(node);
			alerts.LogMessage += (id, level, format, values) => Log(id, level, format, values);
			alerts.Notify += vhost => Log(1004, LogSeverity.Warning, "QoS: vhost {0} is to move to another node", vhost);
			alerts.Reported += (vhost, app) => Log(1004, LogSeverity.Information, "QoS: {1} of vhost {0} reported", vhost, app);
			alerts.lookupProvider = policies.GetSample;
			alerts.Reload();
			policies.AddEventHandler((type, id, target, level, text) => alerts.ProcessAlert(new App.Networking.Alert(node, type, id, level, text)));
			policies.AddFilter((id, format, values) => alerts.ProcessLogEntry(new App.Networking.LogCategoryNames { Level = LogSeverity.Error, Time = DateTime.Now, Source = "policies", Text = values == null || values.Length == 0 ? format : string.Format(format, values) }));
		}
	}
}
