using System;
using System.Collections.Generic;
using System.Linq;
using ObtaLio.FirewallD1;
using Tmds.DBus;

namespace App.Clustering
{
	public partial class i
	{
		private static readonly Dictionary<string, int[]> openPorts = new Dictionary<string, int[]>();

		/// <summary>
		/// Opens the ports of a service in firewalld's public zone over the system bus: the ports
		/// it opened before and no longer asks for are closed, port 0 counts as none. Without the
		/// system bus (useDbus false) nothing is asked; with no firewalld on the bus it throws
		/// App.Tunnels.C.
		/// </summary>
		public static void A(bool tcp, string service, bool requiresAdmin, int[] ports)
		{
			if (avz) return;
			string key = service + (tcp ? "/tcp" : "/udp") + (requiresAdmin ? "/admin" : "");
			string protocol = tcp ? "tcp" : "udp";
			int[] wanted = ports.Where(port => port > 0).Distinct().ToArray();
			int[] opened;
			lock (openPorts)
				if (!openPorts.TryGetValue(key, out opened)) opened = new int[0];
			List<int> added = new List<int>();
			Change(zone =>
			{
				Hashing.PortInfo[] existing = zone.getPortsAsync().Result;
				foreach (int port in opened.Except(wanted))
					zone.removePortAsync(port.ToString(), protocol).Wait();
				foreach (int port in wanted)
					if (!existing.Any(entry => entry.Port == port.ToString() && entry.Protocol == protocol))
					{
						zone.addPortAsync(port.ToString(), protocol).Wait();
						added.Add(port);
					}
			});
			lock (openPorts) openPorts[key] = wanted.Where(port => opened.Contains(port) || added.Contains(port)).ToArray();
		}

		/// <summary>
		/// Opens or closes one port of a node's application (DockerInstance): the worker process
		/// that closes it is not the one that opened it.
		/// </summary>
		public static void A(bool tcp, int port, bool open)
		{
			if (avz) return;
			string protocol = tcp ? "tcp" : "udp";
			Change(zone => (open ? zone.addPortAsync(port.ToString(), protocol) : zone.removePortAsync(port.ToString(), protocol)).Wait());
		}

		private static void Change(Action<Zone> change)
		{
			try
			{
				using (Connection bus = new Connection(Address.System))
				{
					bus.ConnectAsync().Wait();
					Config config = bus.CreateProxy<Config>("org.fedoraproject.FirewallD1", "/org/fedoraproject/FirewallD1/config");
					Zone zone = bus.CreateProxy<Zone>("org.fedoraproject.FirewallD1", config.getZoneByNameAsync("public").Result);
					change(zone);
					bus.CreateProxy<Intf>("org.fedoraproject.FirewallD1", "/org/fedoraproject/FirewallD1").reloadAsync().Wait();
				}
			}
			catch (AggregateException ex) when (ex.InnerException is DBusException && ((DBusException)ex.InnerException).ErrorName == "org.freedesktop.DBus.Error.ServiceUnknown")
			{
				throw new App.Tunnels.C("firewalld is not on the system bus", ex.InnerException);
			}
		}
	}
}
