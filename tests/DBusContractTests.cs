using System.Threading.Tasks;
using ObtaLio.FirewallD1;
using ObtaLio.Systemd1;
using Stubs;
using Tmds.DBus;
using Xunit;

namespace Tests
{
	public class DBusContractTests
	{
		[Fact]
		public async Task SystemdProxiesAreMadeAndAnswerOnThePrivateBus()
		{
			using (PrivateBus bus = new PrivateBus())
			using (Connection client = new Connection(bus.Address))
			{
				string units = System.IO.Directory.CreateTempSubdirectory("units-").FullName;
				System.IO.File.WriteAllText(System.IO.Path.Combine(units, "clusterd-test.service"), "[Service]\n");
				SystemdStandIn standIn = await SystemdStandIn.StartAsync(bus.Address, units);
				await client.ConnectAsync();
				ObjectPath root = new ObjectPath("/org/freedesktop/systemd1");
				// Every contract must give a proxy; one with a member Tmds.DBus cannot carry throws here.
				client.CreateProxy<ISystemdJob>("org.freedesktop.systemd1", root);
				client.CreateProxy<ISystemdService>("org.freedesktop.systemd1", root);
				client.CreateProxy<Zone>("org.fedoraproject.FirewallD1", "/org/fedoraproject/FirewallD1/config/zone/0");
				client.CreateProxy<Config>("org.fedoraproject.FirewallD1", "/org/fedoraproject/FirewallD1/config");
				client.CreateProxy<Intf>("org.fedoraproject.FirewallD1", "/org/fedoraproject/FirewallD1");
				ISystemdManager manager = client.CreateProxy<ISystemdManager>("org.freedesktop.systemd1", root);

				await manager.StartUnitAsync("clusterd-test.service", "replace");
				ISystemdUnit unit = client.CreateProxy<ISystemdUnit>("org.freedesktop.systemd1", await manager.GetUnitAsync("clusterd-test.service"));
				Assert.Equal("active", await unit.GetAsync("ActiveState"));
				await manager.StopUnitAsync("clusterd-test.service", "replace");
				Assert.Equal("inactive", (await unit.GetAllAsync())["ActiveState"]);
			}
		}
	}
}
