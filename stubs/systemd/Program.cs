// Runs the systemd stand-in (SystemdStandIn.cs) as a program of its own: `dotnet
// systemd-standin.dll UNITFOLDER` on the bus DBUS_SYSTEM_BUS_ADDRESS names, until it is ended.
using System;
using System.Threading.Tasks;

namespace Stubs
{
	public static class Program
	{
		public static async Task Main(string[] args)
		{
			await SystemdStandIn.StartAsync(Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS"), args[0]);
			Console.WriteLine("systemd stand-in on {0}, units in {1}", Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS"), args[0]);
			await Task.Delay(-1);
		}
	}
}
