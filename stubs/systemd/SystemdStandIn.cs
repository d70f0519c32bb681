// Stand-in for systemd's manager on a private D-Bus (org.freedesktop.systemd1): units are started,
// stopped and queried, and kept in memory. Only what the tests call is here.
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Stubs
{
	[DBusInterface("org.freedesktop.systemd1.Manager")]
	public interface IManagerStandIn : IDBusObject
	{
		Task<ObjectPath> GetUnitAsync(string name);
		Task<ObjectPath> StartUnitAsync(string name, string mode);
		Task<ObjectPath> StopUnitAsync(string name, string mode);
	}

	[DBusInterface("org.freedesktop.systemd1.Unit")]
	public interface IUnitStandIn : IDBusObject
	{
		Task<object> GetAsync(string prop);
		Task<IDictionary<string, object>> GetAllAsync();
	}

	public sealed class SystemdStandIn : IManagerStandIn
	{
		public static readonly ObjectPath Path = new ObjectPath("/org/freedesktop/systemd1");

		private readonly Connection bus;

		private readonly Dictionary<string, Unit> units = new Dictionary<string, Unit>();

		private uint jobs;

		public SystemdStandIn(Connection bus)
		{
			this.bus = bus;
		}

		public ObjectPath ObjectPath => Path;

		public static async Task<SystemdStandIn> StartAsync(string address)
		{
			Connection bus = new Connection(address);
			await bus.ConnectAsync();
			SystemdStandIn manager = new SystemdStandIn(bus);
			await bus.RegisterObjectAsync(manager);
			await bus.RegisterServiceAsync("org.freedesktop.systemd1");
			return manager;
		}

		public Task<ObjectPath> GetUnitAsync(string name)
		{
			lock (units)
			{
				if (!units.TryGetValue(name, out Unit unit))
					throw new DBusException("org.freedesktop.systemd1.NoSuchUnit", "Unit " + name + " not loaded.");
				return Task.FromResult(unit.ObjectPath);
			}
		}

		public async Task<ObjectPath> StartUnitAsync(string name, string mode)
		{
			await SetState(name, "active");
			return new ObjectPath("/org/freedesktop/systemd1/job/" + ++jobs);
		}

		public async Task<ObjectPath> StopUnitAsync(string name, string mode)
		{
			await SetState(name, "inactive");
			return new ObjectPath("/org/freedesktop/systemd1/job/" + ++jobs);
		}

		private async Task SetState(string name, string state)
		{
			Unit unit;
			bool added = false;
			lock (units)
			{
				if (!units.TryGetValue(name, out unit))
				{
					unit = new Unit(new ObjectPath("/org/freedesktop/systemd1/unit/" + name.Replace(".", "_2e").Replace("-", "_2d")));
					units.Add(name, unit);
					added = true;
				}
				unit.State = state;
			}
			if (added)
				await bus.RegisterObjectAsync(unit);
		}

		private sealed class Unit : IUnitStandIn
		{
			public string State;

			public Unit(ObjectPath path)
			{
				ObjectPath = path;
			}

			public ObjectPath ObjectPath { get; }

			public Task<object> GetAsync(string prop) => Task.FromResult<object>(prop == "ActiveState" ? State : "");

			public Task<IDictionary<string, object>> GetAllAsync() => Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object> { { "ActiveState", State } });
		}
	}
}
