using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Monitoring;
using Policy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Remote clients from the program's start: a client of an instance's client port
	/// logs in as the example client does (request-pap answered, attach), admin commands go to the
	/// instance's TCP port.
	/// </summary>
	public class ClientTests
	{
		/// <summary>
		/// A remote client: answers request-pap with its user and password, attaches once logged in
		/// and keeps what it receives.
		/// </summary>
		private sealed class Client : IDisposable
		{
			private readonly Udp.DisposableResource connection;
			private readonly List<CommandMessage> received = new List<CommandMessage>();
			public volatile bool Closed;

			public Client(int port, string user, string password)
			{
				connection = Udp.DisposableResource.Connect(new IPEndPoint(IPAddress.Loopback, port));
				connection.A(new ProtocolHost.jw((message, host) =>
				{
					lock (received) received.Add(message);
					if (message.B() || password == null) return;
					if (message.d().FirstOrDefault() == "request-pap") Send("", "response-pap", user, password);
					else if (message.d().FirstOrDefault() == "success") Send("attach");
				}));
				connection.A(new ProtocolHost.jy(host => Closed = true));
				connection.A();
			}

			public void Send(string name, params string[] args)
			{
				CommandMessage message = new CommandMessage(LogLevel.B);
				message.A(name);
				message.A(Guid.NewGuid());
				message.d().AddRange(args);
				connection.A(message);
			}

			/// <summary>
			/// The first message received of that name whose first argument starts so.
			/// </summary>
			public CommandMessage Get(string name, string first = "")
			{
				CommandMessage found = null;
				ClusterMonitorTests.WaitFor(() => { lock (received) return (found = received.FirstOrDefault(m => (m.c() ?? "") == name && (m.d().FirstOrDefault() ?? "").StartsWith(first))) != null; }, "client message " + name + " " + first);
				return found;
			}

			public int Count(string name) { lock (received) return received.Count(m => m.c() == name); }

			public bool Any(string name, string text) { lock (received) return received.Any(m => m.c() == name && string.Join(" ", m.d()).Contains(text)); }

			/// <summary>
			/// An admin command sent over the client's connection; its final reply.
			/// </summary>
			public CommandMessage Admin(string name)
			{
				CommandMessage request = new CommandMessage();
				request.A(name);
				request.A(Guid.NewGuid());
				connection.A(request);
				CommandMessage reply = null;
				ClusterMonitorTests.WaitFor(() => { lock (received) return (reply = received.FirstOrDefault(m => m.G() == request.G() && m.IsFinal())) != null; }, "reply to " + name);
				return reply;
			}

			public void Dispose() => connection.C();
		}

		private static ProgramRun Start(string name, int port, int clientPort, string more = "") => CoordinatorTests.Node(name, port, "", "<setting name=\"timeout.clientlogin\" value=\"2\"/><setting name=\"cluster.description\" value=\"Lab\"/>", more, null, null, "ClusterClients", "2", "clientPort", clientPort.ToString());

		private static CommandMessage Ask(int port, int status, string name, params string[] args)
		{
			CommandMessage reply = ClusterMonitorTests.Ask(port, null, name, args);
			Assert.True(status == reply.D(), name + ": " + string.Join(" ", reply.d()));
			return reply;
		}

		[Fact]
		public void AClientLogsInWithItsStoredPasswordAndAWrongOneAnIdleOneAndOnePastTheLimitAreDropped()
		{
			int a = ClusterMonitorTests.FreePort(), client = ClusterMonitorTests.FreePort();
			using (ProgramRun nodeA = Start("A", a, client))
			{
				Assert.True(nodeA.WaitForOutput("Remote clients enabled on TCP port " + client), nodeA.Output);
				Assert.Equal("Client Updated", Ask(a, 0, "add-client", "alice", "s3cret").d()[0]);
				Ask(a, 0, "add-client", "bob", "pw2");
				using (Client alice = new Client(client, "alice", "s3cret"))
				using (Client wrong = new Client(client, "bob", "nope"))
				using (Client idle = new Client(client, "alice", null))
				{
					alice.Get("", "request-pap");
					Assert.Equal(new[] { "Session granted" }, alice.Get("attach").d());
					Assert.Equal(new[] { "failure", "Authentication failed" }, wrong.Get("", "failure").d());
					ClusterMonitorTests.WaitFor(() => wrong.Closed, "wrong password dropped");
					Assert.Contains("Remote client bob authentication failed", nodeA.Output);
					// timeout.clientlogin 2 s: one request-pap, then the idle login is dropped; it
					// has no admin port meanwhile.
					idle.Get("", "request-pap");
					Assert.Equal(new[] { "Not logged in" }, idle.Admin("get-client-limit").d());
					ClusterMonitorTests.WaitFor(() => idle.Closed, "idle login dropped");
					using (Client second = new Client(client, "bob", "pw2"))
					{
						second.Get("attach", "Session granted");
						using Client third = new Client(client, "alice", "s3cret");
						ClusterMonitorTests.WaitFor(() => third.Closed, "third login past ClusterClients 2 dropped");
						Assert.Equal(0, third.Count("attach"));
						Assert.Matches("Remote client alice 127.0.0.1:\\d+ dropped due to capacity limitation", nodeA.Output);
					}
					// Logged in, the client's admin port (7979|ADM) takes admin commands.
					Assert.Equal(new[] { "2" }, alice.Admin("get-client-limit").d());
				}
			}
		}

		/// <summary>
		/// Sessions of a user are counted over the members, and a logout frees one; a member
		/// restarted inside the cluster listens on its client port again and reissues its tunnels;
		/// once the coordinator's instance stops, the session held on a member still counts on the
		/// new coordinator.
		/// </summary>
		[Fact]
		public void SessionsOfAUserAreCountedOverTheMembersOnEveryCoordinatorAndARestartedMemberTakesClientsAgain()
		{
			int a = ClusterMonitorTests.FreePort(), b = ClusterMonitorTests.FreePort(), c = ClusterMonitorTests.FreePort();
			int client = ClusterMonitorTests.FreePort(), clientB = ClusterMonitorTests.FreePort(), clientC = ClusterMonitorTests.FreePort();
			using (ProgramRun nodeA = Start("A", a, client))
			using (ProgramRun nodeB = Start("B", b, clientB))
			using (ProgramRun nodeC = Start("C", c, clientC))
			{
				Assert.True(nodeA.WaitForOutput("Remote clients enabled on TCP port " + client), nodeA.Output);
				Assert.True(nodeB.WaitForOutput("Remote clients enabled on TCP port " + clientB), nodeB.Output);
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(c, null, "join", "127.0.0.1:" + a).d()[0]);
				foreach (ProgramRun run in new[] { nodeA, nodeB, nodeC })
					Assert.True(run.WaitForOutput("Group app: members A,B,C"), run.Output);
				// Asked at B, the client is stored on every member; one session at a time.
				Ask(b, 0, "add-client", "alice", "s3cret", "", "1");
				Ask(b, 0, "add-tunnel", "T1", "true", "B", "127.0.0.1:9", "C/127.0.0.1:" + ClusterMonitorTests.FreePort());
				ClusterMonitorTests.WaitFor(() => File.ReadAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml")).Contains("max-sessions=\"1\""), "client stored on A");
				using (Client first = new Client(client, "alice", "s3cret"))
				{
					Assert.Equal("Session granted", first.Get("attach").d()[0]);
					using (Client second = new Client(clientB, "alice", "s3cret"))
						Assert.Equal(new[] { "Session limit exceeded" }, second.Get("attach").d());
				}
				// The first client's disconnect logs it out: its session is free again.
				ClusterMonitorTests.WaitFor(() => Regex.Matches(ClusterMonitorTests.Ask(a, null, "get-client-connections").d()[0], "<client ").Count == 0, "clients gone");

				// A tunnel with an origin on C added while C is down: C, brought in line, reissues it too.
				int left = nodeA.Output.Length;
				nodeC.Process.Kill();
				nodeC.WaitForExit(30000);
				ClusterMonitorTests.WaitFor(() => nodeA.Output.IndexOf("Member C left group app", left) >= 0, "C gone");
				Ask(b, 0, "add-tunnel", "T2", "true", "B", "127.0.0.1:9", "C/127.0.0.1:" + ClusterMonitorTests.FreePort());
				int mark = nodeC.Output.Length;
				nodeC.Start(null, "run-service", "-f");
				Func<bool> restarted = () => nodeC.Output.IndexOf("Remote clients enabled on TCP port " + clientC, mark) >= 0 && nodeC.Output.IndexOf("Reissuing tunnel settings for T1,T2", mark) >= 0;
				for (int i = 0; i < 200 && !restarted(); i++) Thread.Sleep(100);
				Assert.True(restarted(), nodeC.Output.Substring(mark));
				using (Client held = new Client(clientC, "alice", "s3cret"))
				{
					Assert.Equal("Session granted", held.Get("attach").d()[0]);
					nodeA.Process.Kill();
					Assert.True(nodeB.WaitForOutput("This node is the coordinator of group app"), nodeB.Output);
					ClusterMonitorTests.WaitFor(() => nodeC.Output.IndexOf("Group app: members B,C, coordinator B", mark) >= 0, "C follows B");
					Thread.Sleep(3000);
					using (Client again = new Client(clientB, "alice", "s3cret"))
						Assert.True(new[] { "Session limit exceeded" }.SequenceEqual(again.Get("attach").d()), string.Join("\n", new[] { nodeA, nodeB, nodeC }.Select(run => run.Output)));
				}
			}
		}

		[Fact]
		public void AChangeOfTunnelClientsOrGroupsUpdatesTheClientsPortsAndTheNatAlertFollowsTheClients()
		{
			int a = ClusterMonitorTests.FreePort(), client = ClusterMonitorTests.FreePort();
			using (ProgramRun nodeA = Start("A", a, client, "<tunnels><tunnel name=\"T1\"><dest node=\"A\" addr=\"127.0.0.1:9\"/></tunnel></tunnels>"))
			{
				Assert.True(nodeA.WaitForOutput("Remote clients enabled on TCP port " + client), nodeA.Output);
				Ask(a, 0, "add-client", "Alice", "s3cret");
				Assert.True(nodeA.WaitForOutput("Alert CLIENT NAT: Remote clients are unable to find this server"), nodeA.Output);
				using (Client alice = new Client(client, "alice", "s3cret"))
				{
					alice.Get("attach", "Session granted");
					alice.Send("get-endpoints");
					Assert.Equal("<endpoints />", Xml(alice.Get("get-endpoints").d()[0]));
					alice.Send("get-hubs");
					Assert.Equal("descr=Lab\r\n", alice.Get("get-hubs").d()[0]);
					Assert.Equal("Tunnel configuration updated", Ask(a, 0, "add-tunnel-clients", "T1", "alice:5000").d()[0]);
					alice.Get("refresh-endpoints");
					Assert.Contains("<map port=\"1024\" svc=\"TUN|T1\" />", Ask(a, 0, "client-getinfo-xml", "alice").d()[0]);
					Assert.Contains("<map port=\"7979\" svc=\"ADM\" />", Ask(a, 0, "client-getinfo-xml", "alice").d()[0]);
					// Through a group (the stored spelling Alice): its listener joins the tunnel's port.
					Ask(a, 0, "add-client-group", "G1");
					Ask(a, 0, "add-tunnel-clients", "T1", "", "G1:5001");
					Ask(a, 0, "update-client-group", "G1", "+alice");
					ClusterMonitorTests.WaitFor(() => { alice.Send("get-endpoints"); System.Threading.Thread.Sleep(300); return alice.Any("get-endpoints", "listen=\"5000,5001\""); }, "group listener");
					Ask(a, 0, "remove-tunnel-clients", "T1", "alice");
					Ask(a, 0, "remove-client-group", "G1");
					ClusterMonitorTests.WaitFor(() => !Ask(a, 0, "client-getinfo-xml", "alice").d()[0].Contains("TUN|T1"), "tunnel port deleted");
					// The client removed: its session is dropped and no client is left to warn about.
					Ask(a, 0, "remove-client", "alice");
					ClusterMonitorTests.WaitFor(() => alice.Closed, "removed client dropped");
				}
				ClusterMonitorTests.WaitFor(() => nodeA.Output.TrimEnd().Split('\n').Last(l => l.Contains("Alert CLIENT NAT")).TrimEnd().EndsWith("Alert CLIENT NAT:"), "NAT alert cleared");
			}
		}

		private static string Xml(string text) => text.Substring(text.IndexOf("?>") + 2);

		[Fact]
		public void ClientsGroupsAndTunnelMembersAreAdministeredAndQueried()
		{
			int a = ClusterMonitorTests.FreePort(), client = ClusterMonitorTests.FreePort();
			using (ProgramRun nodeA = Start("A", a, client, "<tunnels><tunnel name=\"T1\"><dest node=\"A\" addr=\"127.0.0.1:9\"/></tunnel></tunnels>"))
			{
				Assert.True(nodeA.WaitForOutput("Remote clients enabled on TCP port " + client), nodeA.Output);
				Ask(a, 0, "add-client", "alice", "s3cret", "first", "2", "OPS");
				Assert.Equal("Client already exists", Ask(a, 1, "add-client", "Alice", "x").d()[0]);
				Ask(a, 0, "update-client", "alice", "", "second", "3");
				Ask(a, 0, "add-client-group", "DEV", "alice", "developers");
				Ask(a, 0, "update-client-group", "DEV", "-alice");
				Ask(a, 0, "add-tunnel-clients", "T1", "alice:5000", "OPS:127.0.0.1:5001");
				string clients = Ask(a, 0, "get-clients").d()[0];
				Assert.Matches("<client user=\"alice\" pass=\"[^\"]+\" desc=\"second\" max-sessions=\"3\" />", clients);
				Assert.Contains("<group name=\"OPS\"><members>alice</members></group>", clients);
				Assert.Matches("<group name=\"DEV\" desc=\"developers\"><members ?/?>(</members>)?</group>", clients);
				Assert.Equal(new[] { "2" }, Ask(a, 0, "get-client-limit").d());
				Assert.Contains("<node name=\"A\" status=\"0\" response=\"2\" />", Ask(a, 0, "cluster-get-client-limit").d()[0]);
				using (Client alice = new Client(client, "alice", "s3cret"))
				{
					alice.Get("attach", "Session granted");
					Assert.Matches("<node name=\"A\"><client id=\"\\d+\" user=\"alice\" raddr=\"127.0.0.1:\\d+\" ctrl=\"[0-9A-F]+\" /></node>", Ask(a, 0, "get-client-connections").d()[0]);
					string detail = Ask(a, 0, "get-client-detail", "alice").d()[0];
					Assert.Contains("Configured tunnels for user alice:", detail);
					Assert.Contains("Listen on 127.0.0.1:5001 (via group OPS)", detail);
					Assert.Contains("\tUsername: alice", detail);
					Assert.Matches("<client id=\"A:\\d+\" node=\"A\" user=\"alice\" raddr=\"[^\"]+\"><tunnel name=\"T1\" /></client>", Ask(a, 0, "get-client-detail-xml", "alice").d()[0]);
				}
				Ask(a, 0, "remove-tunnel-clients", "T1", "alice", "OPS");
				Ask(a, 0, "remove-client-group", "DEV");
				Ask(a, 0, "remove-client", "alice");
				Assert.Equal("Client does not exist", Ask(a, 1, "remove-client", "alice").d()[0]);
				string left = Ask(a, 0, "get-clients").d()[0];
				Assert.DoesNotContain("alice", left);
				Assert.DoesNotContain("DEV", left);
				Assert.DoesNotContain("<client ", File.ReadAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml")).Split("<tunnels>")[1]);
			}
		}

		/// <summary>
		/// The rules behind the jobs, fed to one instance's coordinator: the session grant (limit
		/// per user, none for an unknown user or a limit of 0, a client id once per node, logout),
		/// and the checks on tunnel members.
		/// </summary>
		[Fact]
		public void SessionGrantsAndTunnelMemberChangesFollowTheirRules()
		{
			int a = ClusterMonitorTests.FreePort();
			using (ProgramRun nodeA = Start("A", a, ClusterMonitorTests.FreePort(), "<tunnels><tunnel name=\"T1\"><dest node=\"A\" addr=\"127.0.0.1:9\"/></tunnel></tunnels>"))
			{
				Ask(a, 0, "add-client", "alice", "s3cret", "", "2");
				Ask(a, 0, "add-client", "nobody", "s3cret", "", "0");
				Ask(a, 0, "client-grant-session", "alice", "1");
				Assert.Equal("Session granted", Ask(a, 0, "client-grant-session", "ALICE", "2").d()[0]);
				Assert.Equal("Session limit exceeded", Ask(a, 1, "client-grant-session", "alice", "3").d()[0]);
				Ask(a, 1, "client-grant-session", "nobody", "4");
				Ask(a, 1, "client-grant-session", "stranger", "5");
				Ask(a, 0, "client-logout", "2,9");
				Ask(a, 1, "client-grant-session", "alice", "1");
				Ask(a, 0, "client-grant-session", "alice", "3");
				Assert.Equal("Invalid parameters", Ask(a, 1, "client-grant-session", "alice", "x").d()[0]);

				Assert.Equal("A default listener port must be specified for new tunnel members", Ask(a, 1, "add-tunnel-clients", "T1", "alice").d()[0]);
				Assert.Equal("Invalid listener port", Ask(a, 1, "add-tunnel-clients", "T1", "alice:70000").d()[0]);
				Assert.Equal("Refusing to remove entries", Ask(a, 1, "add-tunnel-clients", "T1", "-alice").d()[0]);
				Assert.Equal("Refusing to add entries", Ask(a, 1, "remove-tunnel-clients", "T1", "+alice").d()[0]);
				Assert.Equal("Client 'carol' does not exist", Ask(a, 1, "add-tunnel-clients", "T1", "carol:5000").d()[0]);
				Assert.Equal("Group 'NOPE' does not exist", Ask(a, 1, "add-tunnel-clients", "T1", "", "NOPE:5000").d()[0]);
				Assert.Equal("Unknown tunnel 'T9'", Ask(a, 1, "add-tunnel-clients", "T9", "alice:5000").d()[0]);
				// A removal names no listener: every listener of the member goes.
				Ask(a, 0, "add-tunnel-clients", "T1", "alice:5000,alice:127.0.0.1:5001");
				Ask(a, 0, "update-tunnel-clients", "T1", "-alice:5000");
				Assert.Contains("<client user=\"alice\" defaultlisten=\"127.0.0.1:5001\" />", File.ReadAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml")));
				Assert.DoesNotContain("127.0.0.1:5000", File.ReadAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml")));
				Ask(a, 0, "remove-tunnel-clients", "T1", "alice");
				Assert.DoesNotContain("defaultlisten", File.ReadAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml")));
			}
		}
	}
}
