using Authenticators;
using Cluster;
using Cluster.Clients;
using ClusterManagement;
using System.Collections.Generic;
using System.Threading;
using TunnelRoute = Cluster.Clients.HostListener;

namespace AuthServices {
	internal static class TunnelExtensions {
		public static void SendThroughTunnel(this ClusterCommandProcessor.ComponentBase component, CommandGroup group, string vhostName, ClusterManager manager, ClusterManager.VirtualHost vhost, IReadOnlyDictionary<string, TunnelRoute> routes, IEnumerable<string> listeners = null,
			bool force = false) {
			// The coordinator may not have a tunnel component, so a missing one is turned into an
			// exception here instead of a null dereference later.
			TunnelManager tunnels = component.Coordinator.GetComponent<TunnelManager>();
			if (tunnels == null)
				throw new System.NotImplementedException("Tunnel module is unavailable");

			// The issuer collects the planned tunnel commands, and they run only after Start.
			DependentCommandIssuer issuer = new(group, true);
			// Planning only queues the tunnel changes on the issuer; nothing has been sent yet.
			tunnels.PlanTunnelChanges(issuer, vhostName, manager, vhost, routes, listeners, false, force, null, false);
			issuer.Start();
			// A timeout of -1 means this blocks until every queued command finishes, so the
			// caller's thread is held for the whole change.
			issuer.Wait(-1, false);

			// This pauses for half a second after the commands finish and before listener
			// dependencies are built from the same routes.
			Thread.Sleep(500);

			// This runs only after the tunnel commands have completed and the pause has passed.
			tunnels.BuildListenerDependencies(vhostName, manager, vhost, routes, listeners);
		}

		/// <summary>
		/// Unlike SendThroughTunnel, this starts nothing and does not wait. The caller owns the
		/// issuer and must start it to run the returned jobs.
		/// </summary>
		public static IEnumerable<Job> OpenTunnelRoutes(this ClusterCommandProcessor.ComponentBase component, DependentCommandIssuer issuer, string vhostName, ClusterManager manager, ClusterManager.VirtualHost vhost, IReadOnlyDictionary<string, TunnelRoute> routes,
			IEnumerable<string> listeners, bool recreate, bool force = false, IEnumerable<Job> dependencies = null) {
			TunnelManager tunnels = component.Coordinator.GetComponent<TunnelManager>();
			if (tunnels == null)
				throw new System.NotImplementedException("Tunnel module is unavailable");

			return tunnels.SyncTunnelsForVhost(issuer, vhostName, manager, vhost, routes, listeners, recreate, force, dependencies);
		}

		/// <summary>
		/// As with OpenTunnelRoutes, the returned job only runs once the caller starts the issuer.
		/// remove asks for the tunnel's removal (revert-sqlag's).
		/// </summary>
		public static Job OpenTunnel(this ClusterCommandProcessor.ComponentBase component, TunnelDefinition definition, DependentCommandIssuer issuer, ClusterManager manager, bool remove = false, bool force = false, bool silent = false,
			IEnumerable<Job> dependencies = null) {
			TunnelManager tunnels = component.Coordinator.GetComponent<TunnelManager>();
			if (tunnels == null)
				throw new System.NotImplementedException("Tunnel module is unavailable");

			if (remove)
				definition.Action = Rank.Remove;
			return tunnels.ExecuteTunnelChange(definition, issuer, manager, remove, force, silent, dependencies);
		}
	}
}
