using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AuthServices;
using C;
using Handlers;
using Microsoft.Data.SqlClient;
using Policy;
using Stubs;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A private system bus with the systemd stand-in (units web and pgtest). The program's DBusClient
	/// keeps the connection it makes first: it is made here, to this bus, while
	/// DBUS_SYSTEM_BUS_ADDRESS names it (for this fixture only: other tests' programs must not reach it).
	/// </summary>
	public sealed class SystemdFixture : IDisposable
	{
		public readonly PrivateBus Bus = new PrivateBus();
		public readonly SystemdStandIn Manager;
		private readonly string units = Directory.CreateTempSubdirectory("units-").FullName;

		public SystemdFixture()
		{
			foreach (string unit in new[] { "web", "pgtest" })
				File.WriteAllText(Path.Combine(units, unit + ".service"), "[Service]\nExecStart=/bin/true\n");
			Manager = SystemdStandIn.StartAsync(Bus.Address, units).Result;
			Manager.StartUnitAsync("pgtest.service", "replace").Wait();
			string address = Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS");
			Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", Bus.Address);
			Assert.True(c.ServiceManagerConnection.IsSupported());
			Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", address);
		}

		public void Dispose()
		{
			Bus.Dispose();
			Directory.Delete(units, true);
		}
	}

	/// <summary>
	/// 002's HealthMonitor, each check kind run as the node's health monitor runs it, against the
	/// systemd and docker stand-ins, this machine's PostgreSQL (Debian's cluster on 127.0.0.1:5432,
	/// user postgres, password postgres, as .ci/run sets it up) and the SQL Server stand-in.
	/// </summary>
	[Collection("docker stand-in")]
	public class HealthMonitorTests : IClassFixture<SystemdFixture>
	{
		private readonly SystemdFixture systemd;

		public HealthMonitorTests(SystemdFixture systemd)
		{
			this.systemd = systemd;
		}

		/// <summary>
		/// A monitor polling every second; its status changes, logged warnings and errors go to the list.
		/// </summary>
		private static HealthMonitor Checker(string spec, List<string> events, params string[] settings)
		{
			var values = new Dictionary<string, string>();
			for (int i = 0; i + 1 < settings.Length; i += 2)
				values[settings[i]] = settings[i + 1];
			var monitor = new HealthMonitor { CheckSpec = spec, CheckIntervalSeconds = 1, Settings = values };
			monitor.StatusChanged += (target, level, source, reason) => { lock (events) events.Add(target + "|" + level + "|" + reason); };
			monitor.LogMessage += (code, level, format, args) => { if (level >= ObtaLio.DxComLogSeverity.Warning) lock (events) events.Add("log|" + code); };
			monitor.UnhandledError += error => { lock (events) events.Add("error|" + error.GetType().Name + "|" + error.Message); };
			return monitor;
		}

		private static void WaitFor(List<string> events, string entry, int timeoutMs = 20000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!Has(events, entry))
			{
				Assert.True(watch.ElapsedMilliseconds < timeoutMs, entry + " not in:\n" + string.Join("\n", events));
				Thread.Sleep(100);
			}
		}

		private static bool Has(List<string> events, string entry)
		{
			lock (events) return events.Contains(entry);
		}

		private static CredentialRecord Login(string user, string password) => new CredentialRecord("", ListenMode.Enabled, new[] { user, password });

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// With sql.connectionredundancy 2, both connections may succeed in one retry pass; the first is
		/// taken (an assertion there ended the process).
		/// </summary>
		[Fact]
		public void RetryPassTakesOneOfTwoConnectionsThatBothSucceed()
		{
			using (var pool = new Monitoring.ResourcePool<MemoryStream>(2, () => new MemoryStream()))
				Assert.True(pool.ProcessSecondAsync((stream, index, retry) => true).Result);
		}

		[Fact]
		public void ServiceIsHealthyWhileItsUnitRunsAndFailsAfterTheConsecutiveFailCount()
		{
			var events = new List<string>();
			systemd.Manager.StartUnitAsync("web.service", "replace").Wait();
			HealthMonitor monitor = Checker("SVC:WEB", events, "svc.consecutivefailcount", "2");
			monitor.Start();
			WaitFor(events, "|0|Service is running");
			systemd.Manager.StopUnitAsync("web.service", "replace").Wait();
			WaitFor(events, "|3|Service is not running");
			monitor.Stop();
			lock (events)
			{
				// The first failed check only warns; the second reports the service down.
				Assert.True(events.IndexOf("log|8027") < events.IndexOf("|3|Service is not running"));
				Assert.Contains("error|UnresponsiveApplicationException|SVC:WEB: Service is not running", events);
				Assert.Equal("|0|Monitor stopped", events.Last());
			}
		}

		[Fact]
		public void ContainerIsHealthyWhileItRunsAndReportedWhenRemoved()
		{
			string state = Directory.CreateTempSubdirectory("docker-").FullName;
			string docker = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/docker"));
			Directory.CreateDirectory(Path.Combine(state, "images"));
			File.WriteAllText(Path.Combine(state, "images", "0123456789ab.json"), "{\"Repository\": \"web\", \"Cmd\": [\"sleep\", \"600\"]}");
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("DOCKER_STANDIN_DIR", state);
			Environment.SetEnvironmentVariable("PATH", docker + ":" + path);
			var events = new List<string>();
			HealthMonitor monitor = Checker("DCK:WEB1", events);
			try
			{
				NodeWorkerTests.Sh("docker run -d --name WEB1 0123456789ab");
				monitor.Start();
				WaitFor(events, "|0|Container is running");
				lock (DockerContainers.ContainerIds)
					Assert.Equal(64, DockerContainers.ContainerIds["WEB1"].Length);
				NodeWorkerTests.Sh("docker rm -f WEB1");
				WaitFor(events, "|3|Container has shut down");
			}
			finally
			{
				monitor.Stop();
				NodeWorkerTests.Sh("docker rm -f WEB1");
				Environment.SetEnvironmentVariable("PATH", path);
				Environment.SetEnvironmentVariable("DOCKER_STANDIN_DIR", null);
				Directory.Delete(state, true);
			}
		}

		[Fact]
		public void PostgresConnectionFailsAtOnceOnAWrongPasswordAndRetriesAClosedPortUntilItsTimeout()
		{
			using (var connection = new PostgresConnection())
			{
				var error = Assert.Throws<Npgsql.PostgresException>(() => connection.OpenWithRetry(new ConnectionSettings2 { Port = 5432, Credential = Login("postgres", "wrong") }));
				Assert.Equal("28P01", error.SqlState);
			}
			using (var connection = new PostgresConnection())
			{
				Stopwatch watch = Stopwatch.StartNew();
				Assert.ThrowsAny<Npgsql.NpgsqlException>(() => connection.OpenWithRetry(new ConnectionSettings2 { Port = FreePort(), TimeoutSeconds = 1 }));
				Assert.InRange(watch.ElapsedMilliseconds, 1500, 5000);
			}
		}

		/// <summary>
		/// From the program's start, in a network namespace: the service runs, and start-node of a
		/// vhost with a virtual IP, a load-balancer port and a service application turns on their
		/// checks in the service's health monitor; the port answers. Without the address, and with the
		/// unit stopped in the stand-in, both are reported in the service's log.
		/// </summary>
		[Fact]
		public void StartNodeTurnsOnTheVhostAndServiceChecksInTheRunningService()
		{
			string ns = "clusterd-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			NodeWorkerTests.Sh("ip netns add " + ns + " && ip netns exec " + ns + " sh -c 'ip link set lo up && ip link add va type veth peer name vb && ip link set va up && ip link set vb up && ip addr add 10.78.0.1/24 dev va'");
			Process service = null;
			try
			{
				using (ProgramRun run = new ProgramRun("nodeName", "N1"))
				{
					run.Prefix = new[] { "ip", "netns", "exec", ns };
					run.BusAddress = systemd.Bus.Address;
					service = run.Start(null, "run-service", "-f").Process;
					Assert.True(run.WaitForOutput("clusterd started"));
					Assert.Equal(0, run.Run(null, "vhost", "add-vhost", "V1", "10.78.0.50", "N1", "false", "1", "5999"));
					Assert.Equal(0, run.Run(null, "service", "add-service", "V1", "web", "Web server", "false"));
					Assert.Equal(0, run.Run(null, "vhost", "start-node", "V1", "N1"));
					run.Process = service;
					Assert.True(run.WaitForOutput("Health check SVC:WEB: level 0: Service is running"), run.Output);
					Assert.True(run.WaitForOutput("Health check VH:V1: level 0: Vhost is active"), run.Output);
					Assert.True(run.WaitForOutput("opened ILB listening port 5999"), run.Output);
					Assert.Equal("", NodeWorkerTests.Sh("ip netns exec " + ns + " bash -c 'exec 3<>/dev/tcp/10.78.0.50/5999' 2>&1"));

					NodeWorkerTests.Sh("ip netns exec " + ns + " ip addr del 10.78.0.50/24 dev va");
					systemd.Manager.StopUnitAsync("web.service", "replace").Wait();
					Assert.True(run.WaitForOutput("Health check VH:V1: level 3: Virtual IP 10.78.0.50 for vhost [V1] is not bound"), run.Output);
					Assert.True(run.WaitForOutput("Health check SVC:WEB: level 3: Service is not running"), run.Output);
				}
			}
			finally
			{
				if (service != null && !service.HasExited)
					service.Kill(true);
				NodeWorkerTests.Sh("ip netns del " + ns);
			}
		}

		/// <summary>
		/// The SQL Server stand-in on a free port with the facts given; killed on Dispose.
		/// </summary>
		internal sealed class SqlServer : IDisposable
		{
			public readonly string Facts = Path.GetTempFileName();
			public Process Process;
			public readonly int Port;

			public SqlServer(string facts)
			{
				File.WriteAllText(Facts, facts);
				Port = Start(0);
			}

			/// <summary>
			/// Starts the stand-in (again) on the port; returns the port it listens on.
			/// </summary>
			public int Start(int port)
			{
				Process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "sqlserver", "SqlServerStandIn.dll"), Facts, port.ToString() }, RedirectStandardOutput = true });
				return int.Parse(Process.StandardOutput.ReadLine().Split(':').Last());
			}

			public ConnectionSettings2 Target => new ConnectionSettings2 { Port = Port, Credential = Login("sa", "Secret-1"), TimeoutSeconds = 5 };

			public void Dispose()
			{
				if (!Process.HasExited)
					Process.Kill();
				Process.WaitForExit();
				File.Delete(Facts);
			}
		}

		private const string Facts = "{\"serverName\": \"NODE1\", \"productVersion\": \"16.0.4135.4\", \"logins\": [{\"name\": \"sa\", \"password\": \"Secret-1\", \"sysadmin\": true}], \"databases\": [{\"name\": \"db1\"}], \"availabilityGroups\": [{\"name\": \"AG1\", \"writeLease\": true, \"databases\": [\"db1\"], \"replicas\": [REPLICAS]}]}";

		private static HealthMonitor AgMonitor(string spec, List<string> events, ConnectionSettings2 target, params string[] replicas)
		{
			HealthMonitor monitor = Checker(spec, events);
			monitor.Target = target;
			monitor.AvailabilityGroup = new AvailabilityGroupConfig { Host = "NODE1", SqlInstance = "INST1", LeaseTimeout = 10 };
			monitor.Replicas = replicas.Select(name => new ReplicaInfo { Name = name, AvailabilityMode = name == "NODE3" ? "ASYNCHRONOUS_COMMIT" : "SYNCHRONOUS_COMMIT" });
			return monitor;
		}

		/// <summary>
		/// From the program's start: the checks turned on as TYPE:NAME over the bus, as a worker turns
		/// them on, take their targets from the configuration: SQL the instance's port and login, AGS and
		/// WLV the ags application's replicas and this node's login (the server on MSSQL_TCP_PORT), PGR
		/// the pgsql-replication application's port, admin login, this node's service (pgtest) and the
		/// other member as its standby (a streaming standby of this machine's PostgreSQL, stopped at the
		/// end).
		/// </summary>
		[Fact]
		public void FromTheStartTheSqlAgsWriteLeaseAndReplicationChecksReachTheirTargets()
		{
			string bin = Directory.GetDirectories("/usr/lib/postgresql").Max() + "/bin";
			string data = Path.Combine("/tmp", "standby-" + Guid.NewGuid().ToString("N"));
			NodeWorkerTests.Sh("su postgres -c 'PGPASSWORD=postgres " + bin + "/pg_basebackup -h 127.0.0.1 -p 5432 -U postgres -D " + data + " -R'");
			File.WriteAllText(data + "/postgresql.conf", "port = " + FreePort() + "\nlisten_addresses = ''\nunix_socket_directories = '" + data + "'\ncluster_name = 'n2'\n");
			File.WriteAllText(data + "/pg_hba.conf", "local all all trust\n");
			NodeWorkerTests.Sh("chown postgres " + data + "/*.conf && su postgres -c '" + bin + "/pg_ctl -D " + data + " -l " + data + "/log -w start'");
			using (var server = new SqlServer(Facts.Replace("REPLICAS", "{\"server\": \"N1\", \"role\": \"PRIMARY\"}, {\"server\": \"N2\", \"health\": \"NOT_HEALTHY\"}").Replace("NODE1", "N1")))
			using (ProgramRun run = new ProgramRun("nodeName", "N1"))
			{
				try
				{
					string replica = "<instance node='{0}' name='MSSQLSERVER' port='5022' availabilitymode='SYNCHRONOUS_COMMIT' sqllogin='sa' sqlpass='" + ArgumentParser.b("Secret-1") + "'/>";
					Directory.CreateDirectory(Path.Combine(run.Folder, "config"));
					File.WriteAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"), "<rss version='2.0'><globalsettings><setting name='diskwatcher.enable' value='false'/></globalsettings><vhosts><vhost name='V1'><nodes><node name='N1' status='Active'/><node name='N2'/></nodes>"
						+ "<instance name='MSSQLSERVER' status='Active'><tcpport>" + server.Port + "</tcpport><sqllogin>sa</sqllogin><sqlpass>" + ArgumentParser.b("Secret-1") + "</sqlpass></instance>"
						+ "<ags name='AG1'>" + string.Format(replica, "N1") + string.Format(replica, "N2") + "</ags>"
						+ "<pgsql-replication name='PG1' port='5432'><admin-credential user='postgres' pass='postgres'/><member name='N1' binpath='" + bin + "' servicename='pgtest'/><member name='N2' binpath='" + bin + "' servicename='pgtest'/></pgsql-replication>"
						+ "</vhost></vhosts></rss>");
					run.BusAddress = systemd.Bus.Address;
					run.Environment["MSSQL_TCP_PORT"] = server.Port.ToString();
					run.Start(null, "run-service", "-f");
					Assert.True(run.WaitForOutput("clusterd started"), run.Output);
					foreach (string spec in new[] { "SQL:MSSQLSERVER", "AGS:AG1", "WLV:AG1", "PGR:PG1" })
						ClusterMonitorTests.WaitFor(() => !NodeWorkerTests.Sh("dbus-send --print-reply --bus=" + systemd.Bus.Address + " --dest=com.obtalio.clusterd /com/obtalio/HealthMonitor com.obtalio.HealthMonitor.Add string:" + spec + " 2>&1").Contains("Error"), "the service on the bus");
					Assert.True(run.WaitForOutput("Health check SQL:MSSQLSERVER: level 0: SQL Server instance [MSSQLSERVER] is running"), run.Output);
					Assert.True(run.WaitForOutput("Health check AGS:AG1 of N1: level 0: AG1 is healthy"), run.Output);
					Assert.True(run.WaitForOutput("Health check AGS:AG1 of N2: level 3: A database of Availability Group [AG1] is not healthy"), run.Output);
					// The validity is one check interval (15 s) and two lease timeouts (20 s, SQL Server's), plus 2 s.
					Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(server.Facts).Contains("\"writeLeaseValidity\": 57"), 10000), File.ReadAllText(server.Facts));
					Assert.True(run.WaitForOutput("Health check PGR:PG1: level 0: Database replication is running"), run.Output);
					Assert.True(run.WaitForOutput("Health check PGR:PG1 of N2: level 0: PG1 is healthy"), run.Output);
					NodeWorkerTests.Sh("su postgres -c '" + bin + "/pg_ctl -D " + data + " -m fast -w stop'");
					Assert.True(run.WaitForOutput("Health check PGR:PG1 of N2: level 2: A standby node of PgsqlReplication [PG1] is disconnected"), run.Output);
				}
				finally
				{
					NodeWorkerTests.Sh("su postgres -c '" + bin + "/pg_ctl -D " + data + " -m immediate -w stop' 2>/dev/null; rm -rf " + data);
				}
			}
		}

		/// <summary>
		/// The AGS levels fed directly: an unhealthy synchronous secondary is level 3; an unhealthy
		/// asynchronous replica, an unhealthy primary whose database is online and a disconnected
		/// replica are level 2, as are missing and unexpected replicas, reported on the primary.
		/// The write lease is set from major version 15 on only.
		/// </summary>
		[Fact]
		public void AgsLevelsFollowReplicaRoleModeAndStateAndTheWriteLeaseNeedsVersion15()
		{
			var events = new List<string>();
			string replicas = "{\"server\": \"NODE1\", \"role\": \"PRIMARY\", \"health\": \"NOT_HEALTHY\"}, {\"server\": \"NODE2\", \"health\": \"NOT_HEALTHY\"}, "
				+ "{\"server\": \"NODE3\", \"availabilityMode\": \"ASYNCHRONOUS_COMMIT\", \"health\": \"NOT_HEALTHY\"}, {\"server\": \"NODE4\", \"connected\": \"DISCONNECTED\"}, {\"server\": \"NODE6\"}";
			using (var server = new SqlServer(Facts.Replace("REPLICAS", replicas)))
			using (var session = new SqlSession(null, server.Target))
			{
				HealthMonitor ags = AgMonitor("AGS:AG1", events, null, "NODE1", "NODE2", "NODE3", "NODE4", "NODE5");
				Assert.True(ags.CheckAgsHealth(session, 0, false));
				Assert.Contains("NODE1|2|A database of Availability Group [AG1] is not healthy\nMissing replicas: NODE5\nUnexpected replicas: NODE6", events);
				Assert.Contains("NODE2|3|A database of Availability Group [AG1] is not healthy", events);
				Assert.Contains("NODE3|2|A database of Availability Group [AG1] is not healthy", events);
				Assert.Contains("NODE4|2|Replica is disconnected", events);
				Assert.Contains("NODE6|0|AG1 is healthy", events);

				Assert.True(AgMonitor("WLV:AG1", events, null).UpdateWriteLease(session, 0, false));
				Assert.Contains("\"writeLeaseValidity\": 23", File.ReadAllText(server.Facts));
				File.WriteAllText(server.Facts, File.ReadAllText(server.Facts).Replace("16.0.4135.4", "14.0.3456.2").Replace("\"writeLeaseValidity\": 23", "\"writeLeaseValidity\": 5"));
				SqlConnection.ClearAllPools();
				session.Connect(server.Target);
				Assert.True(AgMonitor("WLV:AG1", events, null).UpdateWriteLease(session, 0, false));
				Assert.Contains("\"writeLeaseValidity\": 5", File.ReadAllText(server.Facts));
			}
		}

		/// <summary>
		/// A database offline on a replica of a group with automatic failover (db_failover, a bit) is
		/// level 3 on the primary too.
		/// </summary>
		[Fact]
		public void AnOfflineDatabaseOfAnAutomaticFailoverGroupIsUnhealthy()
		{
			var events = new List<string>();
			string facts = Facts.Replace("{\"name\": \"db1\"}", "{\"name\": \"db1\", \"state\": \"OFFLINE\"}").Replace("\"writeLease\": true", "\"dbFailover\": true")
				.Replace("REPLICAS", "{\"server\": \"NODE1\", \"role\": \"PRIMARY\"}");
			using (var server = new SqlServer(facts))
			using (var session = new SqlSession(null, server.Target))
			{
				Assert.True(AgMonitor("AGS:AG1", events, null, "NODE1").CheckAgsHealth(session, 0, false));
				Assert.Contains("NODE1|3|A database of Availability Group [AG1] is not healthy", events);
			}
		}
	}
}
