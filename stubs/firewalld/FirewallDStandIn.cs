// Stand-in for firewalld on a private D-Bus (org.fedoraproject.FirewallD1): zones with their ports
// kept in memory; addPort/removePort change a zone's permanent ports, reload makes them the
// runtime ones. Only what the cluster monitor calls is here. Program.cs runs it on its own
// (firewalld-standin.csproj).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hashing;
using ObtaLio.FirewallD1;
using Tmds.DBus;

namespace Stubs
{
	public sealed class FirewallDStandIn : Intf
	{
		public const string Name = "org.fedoraproject.FirewallD1";

		private readonly Dictionary<string, ZoneStandIn> zones = new Dictionary<string, ZoneStandIn>();

		private readonly Connection bus;

		private FirewallDStandIn(Connection bus)
		{
			this.bus = bus;
		}

		ObjectPath IDBusObject.ObjectPath => new ObjectPath("/org/fedoraproject/FirewallD1");

		public static async Task<FirewallDStandIn> StartAsync(string address)
		{
			Connection bus = new Connection(address);
			await bus.ConnectAsync();
			FirewallDStandIn firewall = new FirewallDStandIn(bus);
			await bus.RegisterObjectAsync(firewall);
			await bus.RegisterObjectAsync(new ConfigObject(firewall));
			await bus.RegisterServiceAsync(Name);
			return firewall;
		}

		/// <summary>
		/// The ports in force in a zone since the last reload, as "port/protocol".
		/// </summary>
		public List<string> RuntimePorts(string zone)
		{
			lock (zones) return zones.TryGetValue(zone, out ZoneStandIn found) ? found.Runtime.ToList() : new List<string>();
		}

		public Task reloadAsync()
		{
			lock (zones)
				foreach (ZoneStandIn zone in zones.Values)
					zone.Runtime = zone.Permanent.Select(p => p.Port + "/" + p.Protocol).ToList();
			return Task.CompletedTask;
		}

		public async Task<ObjectPath> getZoneByNameAsync(string name)
		{
			ZoneStandIn zone;
			bool added = false;
			lock (zones)
			{
				if (!zones.TryGetValue(name, out zone))
				{
					zones[name] = zone = new ZoneStandIn(new ObjectPath("/org/fedoraproject/FirewallD1/config/zone/" + zones.Count));
					added = true;
				}
			}
			if (added) await bus.RegisterObjectAsync(zone);
			return zone.ObjectPath;
		}

		/// <summary>
		/// The config object lives at its own path.
		/// </summary>
		private sealed class ConfigObject : Config
		{
			private readonly FirewallDStandIn firewall;

			public ConfigObject(FirewallDStandIn firewall)
			{
				this.firewall = firewall;
			}

			public ObjectPath ObjectPath => new ObjectPath("/org/fedoraproject/FirewallD1/config");

			public Task<ObjectPath> getZoneByNameAsync(string name) => firewall.getZoneByNameAsync(name);
		}

		private sealed class ZoneStandIn : Zone
		{
			public readonly List<PortInfo> Permanent = new List<PortInfo>();
			public List<string> Runtime = new List<string>();

			public ZoneStandIn(ObjectPath path)
			{
				ObjectPath = path;
			}

			public ObjectPath ObjectPath { get; }

			public Task addPortAsync(string port, string protocol)
			{
				lock (Permanent)
				{
					if (Permanent.Any(p => p.Port == port && p.Protocol == protocol))
						throw new DBusException("org.fedoraproject.FirewallD1.Exception", "ALREADY_ENABLED: " + port + ":" + protocol);
					Permanent.Add(new PortInfo { Port = port, Protocol = protocol });
				}
				return Task.CompletedTask;
			}

			public Task removePortAsync(string port, string protocol)
			{
				lock (Permanent)
					if (Permanent.RemoveAll(p => p.Port == port && p.Protocol == protocol) == 0)
						throw new DBusException("org.fedoraproject.FirewallD1.Exception", "NOT_ENABLED: " + port + ":" + protocol);
				return Task.CompletedTask;
			}

			public Task<PortInfo[]> getPortsAsync()
			{
				lock (Permanent) return Task.FromResult(Permanent.ToArray());
			}
		}
	}
}
