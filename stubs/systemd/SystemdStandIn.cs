// Stand-in for systemd's manager on a private D-Bus (org.freedesktop.systemd1): the unit files are
// the files of one folder, enabled while a link to them stands in its multi-user.target.wants; units
// are started, stopped and queried, their state kept in memory (no process is run). Only what the
// program and the tests call is here. Program.cs runs it on its own (systemd-standin.csproj).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Tmds.DBus;

namespace Stubs
{
	[DBusInterface("org.freedesktop.systemd1.Manager")]
	public interface IManagerStandIn : IDBusObject
	{
		Task<ObjectPath> GetUnitAsync(string name);
		Task<ObjectPath> LoadUnitAsync(string name);
		Task<ObjectPath> StartUnitAsync(string name, string mode);
		Task<ObjectPath> StopUnitAsync(string name, string mode);
		Task<UnitFile[]> ListUnitFilesAsync();
		Task<UnitFileChange[]> DisableUnitFilesAsync(string[] files, bool runtime);
	}

	public struct UnitFile
	{
		public string Path;
		public string State;
	}

	public struct UnitFileChange
	{
		public string Type;
		public string FileName;
		public string Destination;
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

		private readonly string folder;

		private readonly Dictionary<string, Unit> units = new Dictionary<string, Unit>();

		private uint jobs;

		public SystemdStandIn(Connection bus, string folder)
		{
			this.bus = bus;
			this.folder = folder;
		}

		private string Wants(string name) => System.IO.Path.Combine(folder, "multi-user.target.wants", name);

		public ObjectPath ObjectPath => Path;

		public static async Task<SystemdStandIn> StartAsync(string address, string folder)
		{
			Connection bus = new Connection(address);
			await bus.ConnectAsync();
			SystemdStandIn manager = new SystemdStandIn(bus, folder);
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

		public async Task<ObjectPath> LoadUnitAsync(string name)
		{
			await SetState(name, null);
			return await GetUnitAsync(name);
		}

		public Task<UnitFile[]> ListUnitFilesAsync()
		{
			return Task.FromResult(Directory.GetFiles(folder).Select(file => new UnitFile { Path = file, State = File.Exists(Wants(System.IO.Path.GetFileName(file))) ? "enabled" : "disabled" }).ToArray());
		}

		public Task<UnitFileChange[]> DisableUnitFilesAsync(string[] files, bool runtime)
		{
			List<UnitFileChange> changes = new List<UnitFileChange>();
			foreach (string name in files)
			{
				if (!File.Exists(System.IO.Path.Combine(folder, name)))
					throw new DBusException("org.freedesktop.systemd1.NoSuchUnit", "Unit file " + name + " does not exist.");
				if (File.Exists(Wants(name)))
				{
					File.Delete(Wants(name));
					changes.Add(new UnitFileChange { Type = "unlink", FileName = Wants(name), Destination = "" });
				}
			}
			return Task.FromResult(changes.ToArray());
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

		/// <summary>
		/// A unit is loaded from its file when first named; a null state leaves it as it is.
		/// </summary>
		private async Task SetState(string name, string state)
		{
			Unit unit;
			bool added = false;
			lock (units)
			{
				if (!units.TryGetValue(name, out unit))
				{
					if (!File.Exists(System.IO.Path.Combine(folder, name)))
						throw new DBusException("org.freedesktop.systemd1.NoSuchUnit", "Unit " + name + " not found.");
					unit = new Unit(new ObjectPath("/org/freedesktop/systemd1/unit/" + name.Replace(".", "_2e").Replace("-", "_2d")));
					units.Add(name, unit);
					added = true;
				}
				unit.State = state ?? unit.State ?? "inactive";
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
