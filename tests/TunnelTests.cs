using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Cluster;
using ClusterManagement;
using Policy;
using Xunit;
using static Tests.ClusterMonitorTests;

namespace Tests
{
	/// <summary>
	/// Tunnels between instances on loopback: the monitors get "set-tunnel" as TunnelManager sends
	/// it (hook,name,dest node,dest address,node/endpoint[/filter]|...,filters).
	/// </summary>
	[Collection("coordinator in the test process")]
	public class TunnelTests
	{
		/// <summary>
		/// A TCP echo server on a free loopback port.
		/// </summary>
		private static TcpListener Echo()
		{
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Socket client = server.AcceptSocket();
						new Thread(() =>
						{
							byte[] buffer = new byte[4096];
							int n;
							try { while ((n = client.Receive(buffer)) > 0) client.Send(buffer, n, SocketFlags.None); } catch (SocketException) { }
							client.Dispose();
						}) { IsBackground = true }.Start();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			return server;
		}

		/// <summary>
		/// What comes back for text sent to the port, until the far end closes ("" if it closes at once).
		/// </summary>
		private static string Through(int port, string text)
		{
			using (TcpClient client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, port);
				client.ReceiveTimeout = 10000;
				NetworkStream stream = client.GetStream();
				try { stream.Write(Encoding.ASCII.GetBytes(text)); } catch (IOException) { return ""; }
				byte[] buffer = new byte[text.Length];
				int got = 0, n;
				try { while (got < buffer.Length && (n = stream.Read(buffer, got, buffer.Length - got)) > 0) got += n; } catch (IOException) { }
				return Encoding.ASCII.GetString(buffer, 0, got);
			}
		}

		[Fact]
		public void NtopTunnelRelaysToAnEchoServerBehindTheDestinationNodeAndItsFilterRefuses()
		{
			int a = FreePort(), b = FreePort(), open = FreePort(), filtered = FreePort();
			TcpListener echo = Echo();
			int target = ((IPEndPoint)echo.LocalEndpoint).Port;
			using (ProgramRun nodeA = Node("A", a))
			using (ProgramRun nodeB = Node("B", b))
			{
				Directory.CreateDirectory(Path.Combine(nodeA.Folder, "config"));
				File.WriteAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml"), "<dxvhost><addressfilters><filter name='NOLOOP'><accept address='10.0.0.1'/><deny address='127.0.0.0/8'/></filter></addressfilters></dxvhost>");
				// Each coordinator, unlicensed, clears its monitor's tunnels once it has joined it.
				Assert.True(nodeA.WaitForOutput("Unhostable tunnels resolved") && nodeB.WaitForOutput("Unhostable tunnels resolved"));
				Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				WaitFor(() => Ask(a, null, "status").d().Contains("B/active"), "B joined");

				string tunnel = string.Format("CM,T1,B,127.0.0.1:{0},A/127.0.0.1:{1}|A/127.0.0.1:{2}/0,NOLOOP", target, open, filtered);
				var reply = Ask(a, null, "set-tunnel", tunnel);
				Assert.True(reply.D() == 0, string.Join(" ", reply.d()) + nodeA.Output + nodeB.Output);
				Assert.Equal("hello through the tunnel", Through(open, "hello through the tunnel"));
				Assert.Equal("", Through(filtered, "refused"));
				Assert.True(nodeA.WaitForOutput("Tunnel T1: client 127.0.0.1:"), nodeA.Output);

				// B got the tunnel from A and runs its pton end.
				Assert.Contains("<listener node=\"A\" addr=\"127.0.0.1:" + filtered + "\" sfilt=\"NOLOOP\" />", Ask(b, null, "get-tunnels", "CM").d()[0]);
				string status = Ask(a, null, "get-tunnel-status", "CM", "T1").d()[0];
				Assert.Contains("type=\"pton\" listen=\"local:" + target + "\" target=\"127.0.0.1:" + target, status);
				Assert.Contains("type=\"ntop\" listen=\"127.0.0.1:" + open + "\" target=\"B:" + target, status);

				Assert.Equal(0, Ask(a, null, "set-tunnel", "CM,T1,,,").D());
				Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, open));
				Assert.Equal("<tunnels />", Ask(b, null, "get-tunnels", "CM").d()[0]);
			}
			echo.Stop();
		}

		/// <summary>
		/// An instance with a configuration of its own (no disk watcher).
		/// </summary>
		private static ProgramRun Instance(string name, int port, string tunnels = "")
		{
			ProgramRun run = Settings(name, port, "secret", "useDtls", "false", "logAddress", "127.0.0.1:9");
			Directory.CreateDirectory(Path.Combine(run.Folder, "config"));
			File.WriteAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"), "<rss version=\"2.0\"><globalsettings><setting name=\"diskwatcher.enable\" value=\"false\"/></globalsettings><vhosts/><tunnels>" + tunnels + "</tunnels></rss>");
			return run.Start(null, "run-service", "-f");
		}

		/// <summary>
		/// From the program's start "TUN" is refused: no node may host tunnels, so the coordinator's
		/// sync-static-tunnels gives the monitor a clear for each configured tunnel, and add-tunnel is
		/// stored but sent to the monitor as a clear, with the TUNNEL alert naming the nodes unable to
		/// host it.
		/// </summary>
		[Fact]
		public void WithoutTheLicenceSyncClearsTheConfiguredTunnelsAndAddTunnelOpensNoListener()
		{
			int a = FreePort(), b = FreePort(), port = FreePort(), other = FreePort();
			string t1 = "<tunnel name=\"T1\"><dest node=\"B\" addr=\"127.0.0.1:9\"/><origin node=\"A\" addr=\"127.0.0.1:" + port + "\"/></tunnel>";
			using (ProgramRun nodeA = Instance("A", a, t1))
			using (ProgramRun nodeB = Instance("B", b))
			{
				Assert.True(nodeA.WaitForOutput("Reissuing tunnel settings for T1") && nodeB.WaitForOutput("Joined group app"), nodeA.Output);
				Assert.Equal("<tunnels />", Ask(a, null, "get-tunnels", "app").d()[0]);
				Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				WaitFor(() => Ask(a, null, "members", "app").d()[2] == "A/0,B/0", "B's coordinator in group app");

				Assert.Equal("Tunnel Updated", Ask(b, null, "add-tunnel", "T2", "1", "B", "127.0.0.1:9", "A/127.0.0.1:" + other).d()[0]);
				Assert.True(nodeA.WaitForOutput("Alert TUNNEL NODES: Node(s) unable to host tunnels: B, A"), nodeA.Output);
				Assert.Contains("<origin node=\"A\" addr=\"127.0.0.1:" + other + "\" />", Ask(a, null, "get-tunnels").d()[0]);
				Assert.Equal("<tunnels />", Ask(a, null, "get-tunnels", "app").d()[0]);
				Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, other));
				Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
			}
		}

		/// <summary>
		/// Node A's coordinator host, with A's configuration file in place of this process's settings.
		/// </summary>
		internal class NodeHost : CoordinatorHost, AuthServices.IConfigWriter
		{
			private readonly string file, folder;

			public NodeHost(string folder, StringBuilder log) : base((id, level, format, args) => { lock (log) log.AppendLine(string.Format(format, args)); })
			{
				file = Path.Combine(folder, "config", "DxVhost.xml");
				this.folder = folder;
			}

			public new string NodeName => "A";

			public new IXmlSink CreateXmlSink() => new E.LockedFile(file, true, 30000);

			public new XmlDocument GetConfiguration() => E.LockedFile.Load(file, 30000);

			// The group sync reads the instance's cluster, as its own coordinator does.
			public new XmlDocument GetConfiguration(bool details, bool settings) => E.LockedFile.Load(Path.Combine(folder, "DxCluster.xml"), 30000);

			public new ClusterManager GetClusterManager()
			{
				ClusterManager manager = new ClusterManager();
				using (XmlReader reader = E.LockedFile.OpenReadSync(file, 30000))
					manager.ReadConfig(reader);
				return manager;
			}
		}

		/// <summary>
		/// Behind the licence check: a coordinator for node A runs here, in a group of its own at A's
		/// monitor (group app has A's own coordinator), B's member in that group answers the stored
		/// changes, and the test does what TunnelManager's RegisterServices does once "TUN" is granted.
		/// </summary>
		[Fact]
		public void BehindTheLicenceCheckAddTunnelReachesTheDestinationAPortConflictIsRefusedAndRemoveClosesIt()
		{
			int a = FreePort(), b = FreePort(), port = FreePort(), moved = FreePort();
			TcpListener echo = Echo();
			int target = ((IPEndPoint)echo.LocalEndpoint).Port;
			string group = "tun" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (ProgramRun nodeA = Instance("A", a))
			using (ProgramRun nodeB = Instance("B", b))
			{
				// The instances' own coordinators have synced their monitors (they would clear T1).
				Assert.True(nodeA.WaitForOutput("Unhostable tunnels resolved") && nodeB.WaitForOutput("Unhostable tunnels resolved"));
				Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				WaitFor(() => Ask(a, null, "status").d().Contains("B/active"), "B joined");
				// A's own coordinator brings B in line first: later, B would reissue T1 as the file it takes had it.
				Assert.True(nodeA.WaitForOutput("Configuration of B brought in line"), nodeA.Output);

				StringBuilder log = new StringBuilder();
				NodeHost host = new NodeHost(nodeA.Folder, log);
				host.Processor = new ClusterCommandProcessor(host, "A") { ClientPort = a };
				host.Processor.GetConfig().A((alert, raised) => { lock (log) log.AppendLine(alert.Message); });
				ClusterConnection connection = (ClusterConnection)typeof(ClusterCommandProcessor).GetField("connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Processor);
				typeof(ClusterConnection).GetField("group", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connection, group);
				ClusterConnection member = new ClusterConnection(group, "B") { EndPoint = new IPEndPoint(IPAddress.Loopback, b) };
				member.aij = c => { ClusterCommand command; while ((command = c.NextCommand(-1)) != null) command.SendResponse(0); };
				try
				{
					host.Processor.Connect();
					WaitFor(() => { lock (log) return log.ToString().Contains("Cluster quorum acquired"); }, "the coordinator of " + group);
					host.Processor.SetFlag(AuthServices.ServiceFlags.Tunnel, true);
					member.F();
					WaitFor(() => connection.GetMemberNames().Count == 2, "B in " + group);
					// Its monitor's tunnel sync (MonitorStarted) has run: later, between add-tunnel's monitor and store jobs, it would clear T1.
					WaitFor(() => { lock (log) return log.ToString().Contains("Unhostable tunnels resolved"); }, "the tunnel sync of " + group);
					Func<string[], CommandMessage> coordinator = command => Ask(a, null, "relay", new[] { group, "", ".COORD", "", "0", "" }.Concat(command).ToArray());

					CommandMessage reply = coordinator(new[] { "add-tunnel", "T1", "1", "B", "127.0.0.1:" + target, "A/127.0.0.1:" + port });
					Assert.True(reply.D() == 0, string.Join(" ", reply.d()) + nodeA.Output);
					Assert.Equal("through T1", Through(port, "through T1"));
					Assert.Contains("<origin node=\"A\" addr=\"127.0.0.1:" + port + "\" />", coordinator(new[] { "get-tunnels" }).d()[0]);

					reply = coordinator(new[] { "add-tunnel", "T2", "1", "B", "127.0.0.1:" + target, "A/127.0.0.1:" + port });
					Assert.Equal(new[] { "Tunnel origin conflicts with existing tunnel(s): T1" }, reply.d());

					Assert.Equal("Tunnel Updated", coordinator(new[] { "update-tunnel", "T1", "", "", "", "A/127.0.0.1:" + moved }).d()[0]);
					Assert.Equal("moved", Through(moved, "moved"));
					Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
					Assert.Contains("type=\"ntop\" listen=\"127.0.0.1:" + moved + "\" target=\"B:" + target, coordinator(new[] { "get-tunnel-detail", "T1" }).d()[0]);

					Assert.Equal("Tunnel Updated", coordinator(new[] { "remove-tunnel", "T1" }).d()[0]);
					Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, moved));
					Assert.Equal("<tunnels />", Ask(b, null, "get-tunnels", group).d()[0]);
				}
				finally
				{
					member.Dispose();
					host.Stop();
				}
			}
			echo.Stop();
		}
	}
}
