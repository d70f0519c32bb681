using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Cluster;
using Cluster.Clients;
using Policy;
using Xunit;
using static Tests.ClusterMonitorTests;

namespace Tests
{
	/// <summary>
	/// The SQL Server components against the SQL Server stand-in (stubs/sqlserver): instances of the
	/// program on loopback whose SQL Server is the stand-in (MSSQL_TCP_PORT, MSSQL_SA_PASSWORD).
	/// </summary>
	[Collection("coordinator in the test process")]
	public class SqlServerTests
	{
		private const string Facts = "{\"serverName\": \"A\", \"productVersion\": \"16.0.4135.4\", \"logins\": [{\"name\": \"sa\", \"password\": \"Secret-1\", \"sysadmin\": true}], \"databases\": [{\"name\": \"db1\"}], \"availabilityGroups\": [{\"name\": \"AG1\", \"databases\": [\"db1\"], \"replicas\": [{\"server\": \"A\", \"endpointUrl\": \"TCP://a:5022\", \"role\": \"ROLE\"}, {\"server\": \"B\", \"endpointUrl\": \"TCP://b:5022\"}]}]}";

		/// <summary>
		/// An instance whose vhost V1 (A, B) is active on A with the SQL instance MSSQLSERVER.
		/// </summary>
		private static ProgramRun Instance(string name, int port, HealthMonitorTests.SqlServer server)
		{
			ProgramRun run = Settings(name, port, "secret", "useDtls", "false", "logAddress", "127.0.0.1:9");
			run.Environment["MSSQL_TCP_PORT"] = server.Port.ToString();
			run.Environment["MSSQL_SA_PASSWORD"] = "Secret-1";
			Directory.CreateDirectory(Path.Combine(run.Folder, "config"));
			File.WriteAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"), "<rss version=\"2.0\"><globalsettings><setting name=\"diskwatcher.enable\" value=\"false\"/></globalsettings><vhosts><vhost name=\"V1\" status=\"active\"><nodes><node name=\"A\" status=\"active\"/><node name=\"B\"/></nodes><instance name=\"MSSQLSERVER\" status=\"active\"/></vhost></vhosts></rss>");
			return run.Start(null, "run-service", "-f");
		}

		/// <summary>
		/// From the program's start, through the monitor's admin port: the instance query reports the
		/// server's version, a node's groups come from that node, install-sql runs the installer on the
		/// node (there is none), set-sqlcred's login probe is refused by the server, and boost-sqlag reads
		/// the group from the primary, opens its SQLAG tunnels (no node may host them: "TUN" is not
		/// licensed), fails to add the group on the primary and removes the tunnels again; a primary
		/// that is not the group's primary replica is refused before any tunnel.
		/// </summary>
		[Fact]
		public void FromTheStartTheInstanceIsReportedALoginIsRefusedAndAFailedBoostRemovesItsTunnels()
		{
			int a = FreePort(), b = FreePort(), tunnel = FreePort();
			using (var server = new HealthMonitorTests.SqlServer(Facts.Replace("ROLE", "PRIMARY")))
			using (ProgramRun nodeA = Instance("A", a, server))
			using (ProgramRun nodeB = Instance("B", b, server))
			{
				Assert.True(nodeA.WaitForOutput("Unhostable tunnels resolved") && nodeB.WaitForOutput("Unhostable tunnels resolved"), nodeA.Output);
				Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				WaitFor(() => Ask(a, null, "members", "app").d()[2] == "A/0,B/0", "B's coordinator in group app");

				Assert.Contains("<instance name=\"MSSQLSERVER\" data=\"/var/opt/mssql\" version=\"16.0.4135.4\" />", Ask(a, null, "get-sql-instances").d()[0]);
				// A node command for the member that is not the coordinator goes to it under an id of its own.
				string other = Ask(a, null, "members", "app").d()[3] == "A" ? "B" : "A";
				Assert.Contains("<name>AG1</name>", Ask(a, null, "get-ags-onprimary", other, "MSSQLSERVER", "sa", "Secret-1").d()[0]);
				Assert.StartsWith("Failed to start process", Ask(b, null, "install-sql", "/nonexistent/setup", "/INSTANCENAME=I2").d()[0]);

				CommandMessage reply = Ask(a, null, "set-sqlcred", "V1\\MSSQLSERVER", "sa", "wrong");
				Assert.Equal(1, reply.D());
				Assert.EndsWith("failed: Login failed for user 'sa'.", reply.d()[0]);

				reply = Ask(a, null, "boost-sqlag", "A", "MSSQLSERVER", "AG1", "sa", "Secret-1", tunnel.ToString());
				Assert.Equal(new[] { "add-sqlag on primary failed: Unknown command: add-sqlag" }, reply.d());
				Assert.True(nodeA.WaitForOutput("Coordinator: remove-tunnel SQLAG-AG1-B"), nodeA.Output);
				Assert.Contains("Coordinator: add-tunnel SQLAG-AG1-A", nodeA.Output);
				Assert.Contains("Alert TUNNEL NODES: Node(s) unable to host tunnels", nodeA.Output);
				Assert.DoesNotContain("SQLAG", Ask(a, null, "get-tunnels").d()[0]);

				File.WriteAllText(server.Facts, Facts.Replace("ROLE", "SECONDARY"));
				Assert.Equal(new[] { "Current [A] is not the primary replica." }, Ask(a, null, "boost-sqlag", "A", "MSSQLSERVER", "AG1", "sa", "Secret-1", tunnel.ToString()).d());
				Assert.Equal(new[] { "Error: Not supported on LINUX" }, Ask(a, null, "get-sql-paths", "V1\\MSSQLSERVER").d());
			}
		}

		/// <summary>
		/// Behind the "TUN" check (as TunnelTests does once it is granted): a coordinator for node A runs
		/// here in a group of its own at A's monitor; B's member answers as the primary (the group's
		/// replicas as get-ags-available gives them, then add-sqlag). boost-sqlag opens the replicas'
		/// tunnels (their listeners bound), the secondary A cannot add the group, remove-sqlag goes to
		/// both and the tunnels are removed again.
		/// </summary>
		[Fact]
		public void BehindTheTunnelLicenceBoostOpensTheReplicaTunnelsAndRemovesThemWhenASecondaryFails()
		{
			int a = FreePort(), b = FreePort(), tunnel = FreePort();
			// The second replica's tunnel listens on the next port.
			while (System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(listener => listener.Port == tunnel + 1))
				tunnel = FreePort();
			string group = "sql" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string replicas = "<details><detail><name>AG1</name><role_desc>PRIMARY</role_desc><replica_server_name>B</replica_server_name><endpoint_url>TCP://b:5022</endpoint_url><availability_mode_desc>SYNCHRONOUS_COMMIT</availability_mode_desc></detail>"
				+ "<detail><name>AG1</name><role_desc>SECONDARY</role_desc><replica_server_name>A</replica_server_name><endpoint_url>TCP://a:5023</endpoint_url><availability_mode_desc>SYNCHRONOUS_COMMIT</availability_mode_desc></detail></details>";
			var received = new System.Collections.Concurrent.ConcurrentQueue<string>();
			using (var server = new HealthMonitorTests.SqlServer(Facts.Replace("ROLE", "PRIMARY")))
			using (ProgramRun nodeA = Instance("A", a, server))
			using (ProgramRun nodeB = Instance("B", b, server))
			{
				Assert.True(nodeA.WaitForOutput("Unhostable tunnels resolved") && nodeB.WaitForOutput("Unhostable tunnels resolved"), nodeA.Output);
				Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				WaitFor(() => Ask(a, null, "status").d().Contains("B/active"), "B joined");

				StringBuilder log = new StringBuilder();
				TunnelTests.NodeHost host = new TunnelTests.NodeHost(nodeA.Folder, log);
				host.Processor = new ClusterCommandProcessor(host, "A") { ClientPort = a };
				ClusterConnection connection = (ClusterConnection)typeof(ClusterCommandProcessor).GetField("connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Processor);
				typeof(ClusterConnection).GetField("group", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connection, group);
				ClusterConnection member = new ClusterConnection(group, "B") { EndPoint = new IPEndPoint(IPAddress.Loopback, b) };
				member.aij = c =>
				{
					ClusterCommand command;
					while ((command = c.NextCommand(-1)) != null)
					{
						received.Enqueue(command.Message.GetName());
						command.SendResponse(0, command.Message.GetName() == "get-ags-available" ? replicas : "done");
					}
				};
				try
				{
					host.Processor.Connect();
					WaitFor(() => { lock (log) return log.ToString().Contains("Cluster quorum acquired"); }, "the coordinator of " + group);
					host.Processor.SetFlag(AuthServices.ServiceFlags.Tunnel, true);
					member.F();
					WaitFor(() => connection.GetMemberNames().Count == 2, "B in " + group);

					CommandMessage reply = Ask(a, null, "relay", group, "", ".COORD", "", "0", "", "boost-sqlag", "B", "MSSQLSERVER", "AG1", "sa", "Secret-1", tunnel.ToString());
					Assert.Equal(new[] { "add-sqlag on one or more secondaries failed: Unknown command: add-sqlag" }, reply.d());
					// Each replica's tunnel listens on the other node and leads to the replica's endpoint port.
					Assert.True(nodeA.WaitForOutput("Tunnel SQLAG-AG1-B N->P, Listen:0.0.0.0:" + tunnel + " Target:B:5022"), nodeA.Output);
					Assert.True(nodeB.WaitForOutput("Tunnel SQLAG-AG1-A N->P, Listen:0.0.0.0:" + (tunnel + 1) + " Target:A:5023"), nodeB.Output);
					Assert.True(nodeA.WaitForOutput("Tunnel SQLAG-AG1-B removed") && nodeB.WaitForOutput("Tunnel SQLAG-AG1-A removed"), nodeA.Output);
					Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, tunnel));
					Assert.Equal(new[] { "get-ags-available", "add-sqlag", "remove-sqlag" }, received.Where(name => name.Contains("sqlag") || name.StartsWith("get-ags")).ToArray());
				}
				finally
				{
					member.Dispose();
					host.Stop();
				}
			}
		}

		/// <summary>
		/// The instance's version: sqlServerVersion_NAME in the environment first, else the server's
		/// SERVERPROPERTY('ProductVersion') as sa (with MSSQL_SA_PASSWORD), else the mssql-server
		/// package, which this machine does not have.
		/// </summary>
		[Fact]
		public void TheVersionComesFromTheEnvironmentThenTheServerThenThePackage()
		{
			using (var server = new HealthMonitorTests.SqlServer(Facts.Replace("ROLE", "PRIMARY")))
			{
				SqlAgResource resource = new SqlAgResource(null);
				try
				{
					Environment.SetEnvironmentVariable("MSSQL_TCP_PORT", server.Port.ToString());
					Environment.SetEnvironmentVariable("MSSQL_SA_PASSWORD", "Secret-1");
					Environment.SetEnvironmentVariable("sqlServerVersion_INST2", "15.0.1");
					Assert.Equal("15.0.1", resource.FindSyncCommand("INST2"));
					Assert.Equal("16.0.4135.4", resource.FindSyncCommand("MSSQLSERVER"));
					Environment.SetEnvironmentVariable("MSSQL_SA_PASSWORD", null);
					Assert.Equal("", resource.FindSyncCommand("MSSQLSERVER"));
				}
				finally
				{
					Environment.SetEnvironmentVariable("MSSQL_TCP_PORT", null);
					Environment.SetEnvironmentVariable("MSSQL_SA_PASSWORD", null);
					Environment.SetEnvironmentVariable("sqlServerVersion_INST2", null);
				}
			}
		}
	}
}
