// Runs the firewalld stand-in (FirewallDStandIn.cs) as a program of its own: `dotnet
// firewalld-standin.dll` on the bus DBUS_SYSTEM_BUS_ADDRESS names, until it is ended; it prints
// the runtime ports of the zone "public" each time they change.
using System;
using System.Threading.Tasks;

namespace Stubs
{
	public static class Program
	{
		public static async Task Main(string[] args)
		{
			FirewallDStandIn firewall = await FirewallDStandIn.StartAsync(Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS"));
			Console.WriteLine("firewalld stand-in on {0}", Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS"));
			for (string last = ""; ; await Task.Delay(500))
			{
				string ports = string.Join(" ", firewall.RuntimePorts("public"));
				if (ports != last)
					Console.WriteLine("zone public: {0}", (last = ports) == "" ? "no ports" : ports);
			}
		}
	}
}
