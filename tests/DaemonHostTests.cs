using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ObtaLio.FirewallD1;
using Stubs;
using Tmds.DBus;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A private system bus in a temporary folder; the program reaches it through
	/// DBUS_SYSTEM_BUS_ADDRESS.
	/// </summary>
	public sealed class PrivateBus : IDisposable
	{
		public readonly string Address;

		private readonly Process daemon;

		private readonly string folder;

		public PrivateBus()
		{
			folder = Path.Combine(Path.GetTempPath(), "bus-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string socket = Path.Combine(folder, "bus.sock");
			File.WriteAllText(Path.Combine(folder, "bus.conf"), "<busconfig><type>system</type><listen>unix:path=" + socket + "</listen><auth>EXTERNAL</auth><policy context=\"default\"><allow user=\"*\"/><allow own=\"*\"/><allow send_destination=\"*\"/><allow receive_sender=\"*\"/></policy></busconfig>");
			daemon = Process.Start(new ProcessStartInfo("dbus-daemon", "--nofork --config-file=" + Path.Combine(folder, "bus.conf")));
			for (int i = 0; i < 100 && !File.Exists(socket); i++)
				Thread.Sleep(50);
			Address = "unix:path=" + socket;
		}

		public string Call(string method, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo("dbus-send", "--bus=" + Address + " --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus org.freedesktop.DBus." + method + " " + string.Join(" ", args)) { RedirectStandardOutput = true };
			using (Process send = Process.Start(start))
			{
				string text = send.StandardOutput.ReadToEnd();
				send.WaitForExit();
				return text;
			}
		}

		public void Dispose()
		{
			daemon.Kill();
			daemon.WaitForExit();
			Directory.Delete(folder, true);
		}
	}

	public class DaemonHostTests
	{
		[DllImport("libc.so.6")]
		private static extern int kill(int pid, int signal);

		/// <summary>
		/// Its TCP port already in firewalld's public zone, the monitor leaves it there at its stop.
		/// </summary>
		[Fact]
		public async Task RunServiceTakesItsBusNameLogsToConsoleAndStopsOnSigterm()
		{
			int port = ClusterMonitorTests.FreePort();
			using (PrivateBus bus = new PrivateBus())
			using (Connection client = new Connection(bus.Address))
			using (ProgramRun program = new ProgramRun("tcpPort", port.ToString(), "udpPort", "0"))
			{
				FirewallDStandIn firewall = await FirewallDStandIn.StartAsync(bus.Address);
				await client.ConnectAsync();
				await client.CreateProxy<Zone>(FirewallDStandIn.Name, await firewall.getZoneByNameAsync("public")).addPortAsync(port.ToString(), "tcp");
				program.BusAddress = bus.Address;
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("clusterd started"), program.Output);
				// The bus name is taken after the start is logged.
				for (int i = 0; i < 100 && !bus.Call("ListNames").Contains("com.obtalio.clusterd"); i++)
					Thread.Sleep(100);
				Assert.Contains("com.obtalio.clusterd", bus.Call("ListNames"));
				kill(program.Process.Id, 15);
				Assert.True(program.WaitForExit(30000), program.Output);
				Assert.Equal(0, program.Process.ExitCode);
				Assert.Contains("clusterd stopping", program.Output);
				Assert.Equal(new[] { port + "/tcp" }, firewall.RuntimePorts("public"));
			}
		}

		[Fact]
		public void RunServiceWithoutBusWhenUseDbusIsFalse()
		{
			using (ProgramRun program = new ProgramRun("useDbus", "false"))
			{
				program.BusAddress = "unix:path=/nonexistent/bus";
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("clusterd started"), program.Output);
				kill(program.Process.Id, 15);
				Assert.True(program.WaitForExit(30000), program.Output);
				Assert.Equal(0, program.Process.ExitCode);
			}
		}

		[Fact]
		public void FormatXmlIndentsStdin()
		{
			using (ProgramRun program = new ProgramRun())
			{
				Assert.Equal(0, program.Run("<a><b>x</b></a>", "format-xml"));
				Assert.Contains("<a>\n  <b>x</b>\n</a>", program.Output);
			}
		}

		[Theory]
		[InlineData("-x")]
		[InlineData("-u")]
		public void BadOptionPrintsUsage(string option)
		{
			using (ProgramRun program = new ProgramRun())
			{
				program.Run(null, "run-service", option);
				Assert.Contains("run-service", program.Output);
				Assert.Contains("Usage", program.Output);
				Assert.DoesNotContain("started", program.Output);
			}
		}
	}
}
