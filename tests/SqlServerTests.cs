using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Cluster;
using Cluster.Clients;
using ObtaLio.Systemd1;
using Policy;
using Stubs;
using Tmds.DBus;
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

		private static string Xml(ProgramRun run) => File.ReadAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"));

		private static readonly string StubsFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

		/// <summary>
		/// A member with V1 and V2 (A, B), its own system bus (useDbus on), SQL Server the stand-in
		/// (MSSQL_TCP_PORT), and its mssql-conf stand-in first on PATH.
		/// </summary>
		private static ProgramRun Member(string name, int port, string bus, HealthMonitorTests.SqlServer server)
		{
			ProgramRun run = new ProgramRun("useDtls", "false", "nodeName", name, "tcpPort", port.ToString(), "udpPort", (port + 1).ToString(), "passkey", "secret", "clusterName", "c1") { BusAddress = bus };
			run.Environment["MSSQL_TCP_PORT"] = server.Port.ToString();
			run.Environment["MSSQL_STANDIN_FACTS"] = server.Facts;
			run.Environment["PATH"] = Path.Combine(StubsFolder, "sqlserver") + ":" + Environment.GetEnvironmentVariable("PATH");
			Directory.CreateDirectory(Path.Combine(run.Folder, "config"));
			File.WriteAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"), "<rss version=\"2.0\"><globalsettings><setting name=\"diskwatcher.enable\" value=\"false\"/></globalsettings><vhosts>"
				+ "<vhost name=\"V1\" type=\"\" priority=\"0\"><vip></vip><nodes><node name=\"A\" status=\"\"/><node name=\"B\" status=\"\"/></nodes></vhost>"
				+ "<vhost name=\"V2\" type=\"\" priority=\"0\"><vip></vip><nodes><node name=\"A\" status=\"\"/><node name=\"B\" status=\"\"/></nodes></vhost></vhosts></rss>");
			run.Start(null, "run-service", "-f");
			Assert.True(run.WaitForOutput("Cluster quorum acquired"), run.Output);
			return run;
		}

		private static string Reply(int port, int status, string name, params string[] args)
		{
			CommandMessage reply = Ask(port, null, name, args);
			Assert.True(status == reply.D(), name + ": " + string.Join(" ", reply.d()));
			return string.Join(" ", reply.d());
		}

		/// <summary>
		/// From the program's start: two instances, each with a system bus of its own and the systemd
		/// stand-in on it (the unit file stubs/systemd/mssql-server.service), V1 run by A and V2 by B,
		/// and the SQL Server stand-in. add-instance keeps the instance on every member and starts its
		/// unit on A (added again, to V1 or V2, it is refused and keeps running), where SQL:MSSQLSERVER
		/// checks the server (level 3 while it is stopped); a wrong login is refused by the check on A,
		/// another one kept; relocate-systemdatabases moves msdb's files (none when an unknown database
		/// is named too); enable-/disable-hadr set SQL Server's hadr.hadrenabled (mssql-conf);
		/// set-instance-down marks it Down; stop, start, rehost to V2 (its unit stopped on A, started on B) and remove. An
		/// instance the vhost does not hold is refused before any node.
		/// </summary>
		[Fact]
		public async Task FromTheStartAnInstanceIsKeptOnEveryMemberRunsWhereItsVhostRunsAndTakesItsCommands()
		{
			string units = Directory.CreateTempSubdirectory("units-").FullName;
			Directory.CreateDirectory(Path.Combine(units, "multi-user.target.wants"));
			File.Copy(Path.Combine(StubsFolder, "systemd", "mssql-server.service"), Path.Combine(units, "mssql-server.service"));
			PrivateBus[] buses = { new PrivateBus(), new PrivateBus() };
			Connection[] clients = buses.Select(bus => new Connection(bus.Address)).ToArray();
			for (int i = 0; i < 2; i++)
			{
				await SystemdStandIn.StartAsync(buses[i].Address, units);
				await clients[i].ConnectAsync();
			}
			Func<Task<string[]>> states = async () => await Task.WhenAll(clients.Select(async client =>
			{
				ObjectPath unit = await client.CreateProxy<ISystemdManager>("org.freedesktop.systemd1", "/org/freedesktop/systemd1").LoadUnitAsync("mssql-server.service");
				return (string)await client.CreateProxy<ISystemdUnit>("org.freedesktop.systemd1", unit).GetAsync("ActiveState");
			}));
			Func<ProgramRun, string> where = run =>
			{
				XmlDocument document = new XmlDocument();
				document.LoadXml(Xml(run).TrimStart('\uFEFF'));
				XmlElement found = (XmlElement)document.SelectSingleNode("//vhost/instance[@name='MSSQLSERVER']");
				return found == null ? "-" : ((XmlElement)found.ParentNode).GetAttribute("name") + " " + found.GetAttribute("status");
			};
			string facts = "{\"serverName\": \"A\", \"productVersion\": \"16.0.4135.4\", \"logins\": [{\"name\": \"sa\", \"password\": \"Secret-1\", \"sysadmin\": true}, {\"name\": \"dba\", \"password\": \"Secret-2\", \"sysadmin\": true}], "
				+ "\"databases\": [{\"name\": \"msdb\", \"files\": [{\"name\": \"MSDBData\", \"physical\": \"/var/opt/mssql/data/MSDBData.mdf\"}, {\"name\": \"MSDBLog\", \"type\": \"LOG\", \"physical\": \"/var/opt/mssql/data/MSDBLog.ldf\"}]}]}";
			int a = FreePort(), b = FreePort();
			ProgramRun[] runs = new ProgramRun[2];
			using (var server = new HealthMonitorTests.SqlServer(facts))
			{
				try
				{
					runs[0] = Member("A", a, buses[0].Address, server);
					runs[1] = Member("B", b, buses[1].Address, server);
					Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
					foreach (ProgramRun run in runs)
						Assert.True(run.WaitForOutput("Group app: members A,B"), run.Output);
					Reply(b, 0, "start-node", "V1", "A");
					Reply(b, 0, "start-node", "V2", "B");

					Reply(b, 0, "add-instance", "V1\\MSSQLSERVER", server.Port.ToString(), "/var/opt/mssql/data", "/var/opt/mssql/log", "sa", "Secret-1");
					Assert.All(runs, run => Assert.Contains("<tcpport>" + server.Port + "</tcpport>", Xml(run)));
					WaitFor(() => runs.All(run => Xml(run).Contains("version=\"16.0.4135.4\"")), "the version on every member");
					Assert.Equal("MSSQLSERVER is already managed in vhost V1", Reply(b, 1, "add-instance", "V1\\MSSQLSERVER", server.Port.ToString()));
					Assert.StartsWith("Refusing to add application MSSQLSERVER to vhost V2", Reply(b, 1, "add-instance", "V2\\MSSQLSERVER", server.Port.ToString()));
					Assert.Equal(new[] { "active", "inactive" }, await states());
					Assert.True(runs[0].WaitForOutput("Health check SQL:MSSQLSERVER: level 0: SQL Server instance [MSSQLSERVER] is running"), runs[0].Output);
					server.Process.Kill();
					Assert.True(runs[0].WaitForOutput("Health check SQL:MSSQLSERVER: level 3: SQL Server instance [MSSQLSERVER] is not responding"), runs[0].Output);
					server.Start(server.Port);
					WaitFor(() => Regex.Matches(runs[0].Output, Regex.Escape("Health check SQL:MSSQLSERVER: level 0: SQL Server instance [MSSQLSERVER] is running")).Count == 2, "the server back");

					Assert.Equal("Login check for A\\MSSQLSERVER user sa failed: Login failed for user 'sa'.", Reply(a, 1, "set-sqlcred", "V1\\MSSQLSERVER", "sa", "wrong"));
					Reply(a, 0, "set-sqlcred", "V1\\MSSQLSERVER", "dba", "Secret-2");
					Assert.All(runs, run => Assert.Contains("<sqllogin>dba</sqllogin>", Xml(run)));
					Reply(a, 1, "relocate-systemdatabases", "V1\\MSSQLSERVER", "/srv/data", "/srv/log", "msdb,nosuchdb");
					Assert.DoesNotContain("/srv/", File.ReadAllText(server.Facts));
					Reply(a, 0, "relocate-systemdatabases", "V1\\MSSQLSERVER", "/srv/data", "/srv/log", "msdb");
					Assert.Contains("\"physical\": \"/srv/log/MSDBLog.ldf\"", File.ReadAllText(server.Facts));
					Assert.All(runs, run => Assert.Contains("<dataroot>/srv/data</dataroot>", Xml(run)));
					Reply(a, 0, "enable-hadr", "V1\\MSSQLSERVER");
					Assert.Contains("\"hadr.hadrenabled\": \"1\"", File.ReadAllText(server.Facts));
					Reply(a, 0, "disable-hadr", "V1\\MSSQLSERVER");
					Assert.Contains("\"hadr.hadrenabled\": \"0\"", File.ReadAllText(server.Facts));
					Reply(a, 0, "set-instance-down", "V1\\MSSQLSERVER");
					Assert.Equal(new[] { "V1 Down", "V1 Down" }, runs.Select(where));

					Reply(a, 0, "start-instance", "V1\\MSSQLSERVER");
					Reply(a, 0, "stop-instance", "V1\\MSSQLSERVER");
					Assert.Equal(new[] { "inactive", "inactive" }, await states());
					Reply(a, 0, "start-instance", "V1\\MSSQLSERVER");
					Assert.Equal(new[] { "V1 Active", "V1 Active" }, runs.Select(where));
					Assert.Equal("Rehost complete", Reply(a, 0, "rehost-instance", "V1\\MSSQLSERVER", "V2\\MSSQLSERVER"));
					Assert.Equal(new[] { "inactive", "active" }, await states());
					Assert.Equal(new[] { "V2 Active", "V2 Active" }, runs.Select(where));
					Reply(a, 0, "remove-instance", "V2\\MSSQLSERVER");
					Assert.Equal(new[] { "inactive", "inactive" }, await states());
					Assert.Equal(new[] { "-", "-" }, runs.Select(where));
					Assert.Equal("Unknown instance NOPE in vhost V2", Reply(a, 1, "stop-instance", "V2\\NOPE"));
				}
				catch (Exception e)
				{
					throw new Exception(e.Message + "\n" + string.Join("\n", runs.Where(run => run != null).Select(run => run.Output)), e);
				}
				finally
				{
					foreach (ProgramRun run in runs)
						run?.Dispose();
					foreach (IDisposable item in clients.Concat<IDisposable>(buses))
						item.Dispose();
					Directory.Delete(units, true);
				}
			}
		}

		/// <summary>
		/// From the program's start, through the monitor's admin port: the instance query reports the
		/// server's version, a node's groups come from that node, and install-sql runs the installer on
		/// the node (there is none). boost-sqlag reads the group from the primary, opens its SQLAG
		/// tunnels (stored; no node may host them: "TUN" is not licensed) and has every node keep the
		/// group, the primary pointing the replicas' endpoints at their tunnel ports; get-sqlags and
		/// get-sqlag-detail list it; revert-sqlag sets the endpoints back and removes the group and its
		/// tunnels. A primary that is not the group's primary replica is refused before any tunnel.
		/// cluster-install-sql runs the installer line on each node named and counts the statuses
		/// (A 3010: a warning, B 1: a failure); cluster-run-installer runs it on the nodes it names.
		/// </summary>
		[Fact]
		public void FromTheStartBoostSqlagIsKeptListedAndRevertedAndTheInstallerRunsOnEachNode()
		{
			int a = FreePort(), b = FreePort(), tunnel = FreePort();
			string installer = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));
			File.WriteAllText(installer, "#!/bin/sh\necho \"Status: $(cat code)\"\necho \"Info: installed in $(pwd)\"\necho \"Operation Finished\"\n");
			File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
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

				Assert.Equal(new[] { "boost-sqlag [AG1] complete" }, Ask(a, null, "boost-sqlag", "A", "MSSQLSERVER", "AG1", "sa", "Secret-1", tunnel.ToString()).d().Where(line => !line.StartsWith(".CM")));
				Assert.Contains("Alert TUNNEL NODES: Node(s) unable to host tunnels", nodeA.Output);
				string tunnels = Ask(a, null, "get-tunnels").d()[0];
				Assert.Contains("<tunnel name=\"SQLAG-AG1-A\"", tunnels);
				Assert.Contains("<origin node=\"A\" addr=\"0.0.0.0:" + (tunnel + 1) + "\" />", tunnels);
				Assert.Contains("\"endpointUrl\": \"TCP://127.0.0.1:" + (tunnel + 1) + "\"", File.ReadAllText(server.Facts));
				Assert.All(new[] { nodeA, nodeB }, run => Assert.Contains("<replica server=\"B\" endpointurl=\"TCP://b:5022\" tunnelport=\"" + (tunnel + 1) + "\" />", Xml(run)));
				Assert.Contains("<sqlag name=\"AG1\" server=\"A\" instance=\"MSSQLSERVER\">", Ask(b, null, "get-sqlags").d()[0]);
				string detail = Ask(a, null, "get-sqlag-detail", "A", "MSSQLSERVER", "AG1", "sa", "Secret-1").d()[0];
				Assert.Contains("<replica_server_name>B</replica_server_name><endpoint_url>TCP://127.0.0.1:" + (tunnel + 1) + "</endpoint_url>", detail);
				Assert.Contains("<sqlag name=\"AG1\"", detail);

				Assert.Equal(new[] { "revert-sqlag [AG1] complete" }, Ask(a, null, "revert-sqlag", "A", "MSSQLSERVER", "AG1", "sa", "Secret-1").d().Where(line => !line.StartsWith(".CM")));
				Assert.Contains("\"endpointUrl\": \"TCP://b:5022\"", File.ReadAllText(server.Facts));
				Assert.DoesNotContain("AG1", Ask(b, null, "get-sqlags").d()[0]);
				Assert.DoesNotContain("SQLAG", Ask(a, null, "get-tunnels").d()[0]);
				Assert.All(new[] { nodeA, nodeB }, run => Assert.DoesNotContain("<sqlag ", Xml(run)));

				File.WriteAllText(server.Facts, Facts.Replace("ROLE", "SECONDARY"));
				Assert.Equal(new[] { "Current [A] is not the primary replica." }, Ask(a, null, "boost-sqlag", "A", "MSSQLSERVER", "AG1", "sa", "Secret-1", tunnel.ToString()).d());
				Assert.Equal(new[] { "Error: Not supported on LINUX" }, Ask(a, null, "get-sql-paths", "V1\\MSSQLSERVER").d());

				File.WriteAllText(Path.Combine(nodeA.Folder, "code"), "3010");
				File.WriteAllText(Path.Combine(nodeB.Folder, "code"), "1");
				CommandMessage reply = Ask(b, null, "cluster-install-sql", "SQL1", "A,B", installer);
				Assert.Equal(1, reply.D());
				Assert.Equal(new[] { "Installer finished, 1 successful installation(s), 1 warning(s), 1 failures(s)" }, reply.d());
				string run = Ask(a, null, "cluster-run-installer", "B", installer, "", "", "", "SQL:").d()[0];
				Assert.Contains("<node name=\"A\" status=\"0\" response=\"Not an installation target\" />", run);
				Assert.Contains("<node name=\"B\" status=\"1\" response=\"installed in " + nodeB.Folder + "\" />", run);
			}
			File.Delete(installer);
		}

		/// <summary>
		/// Behind the "TUN" check (as TunnelTests does once it is granted): a coordinator for node A runs
		/// here in a group of its own at A's monitor; B's member answers as the primary (the group's
		/// replicas as get-ags-available gives them, then refuses add-sqlag). boost-sqlag opens the
		/// replicas' tunnels (their listeners bound), the primary cannot add the group, remove-sqlag goes
		/// to it and the tunnels are removed again.
		/// </summary>
		[Fact]
		public void BehindTheTunnelLicenceBoostOpensTheReplicaTunnelsAndRemovesThemWhenThePrimaryFails()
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
						command.SendResponse(command.Message.GetName() == "add-sqlag" ? 1 : 0, command.Message.GetName() == "get-ags-available" ? replicas : command.Message.GetName() == "add-sqlag" ? "refused" : "done");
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
					Assert.Equal(new[] { "add-sqlag on primary failed: refused" }, reply.d());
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
