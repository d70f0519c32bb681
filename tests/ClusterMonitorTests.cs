using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Clustering;
using Cluster;
using Stubs;
using Monitoring;
using Policy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The cluster monitor from the program's start: instances on loopback, each with its own
	/// folder, ports and settings file.
	/// </summary>
	public class ClusterMonitorTests
	{
		[DllImport("libc.so.6")]
		private static extern int kill(int pid, int signal);

		private static readonly HashSet<int> portsGiven = new HashSet<int>();

		/// <summary>
		/// A free port, none given before (the system may hand out a port just let go again: two
		/// instances of a test got one port).
		/// </summary>
		internal static int FreePort()
		{
			using (Socket tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				tcp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				int port = ((IPEndPoint)tcp.LocalEndPoint).Port;
				udp.Bind(new IPEndPoint(IPAddress.Any, port + 1));
				lock (portsGiven) if (portsGiven.Add(port)) return port;
			}
			return FreePort();
		}

		/// <summary>
		/// An instance named name; its UDP port is its TCP port + 1.
		/// </summary>
		internal static ProgramRun Node(string name, int port, string passkey = "secret", params string[] more)
		{
			return Settings(name, port, passkey, new[] { "useDtls", "false" }.Concat(more).ToArray()).Start(null, "run-service", "-f");
		}

		/// <summary>
		/// The instance's folder and settings, not started; useDtls unset.
		/// </summary>
		internal static ProgramRun Settings(string name, int port, string passkey = "secret", params string[] more)
		{
			return new ProgramRun(new[] { "useDbus", "false", "nodeName", name, "tcpPort", port.ToString(), "udpPort", (port + 1).ToString(), "passkey", passkey, "clusterName", "c1" }.Concat(more).ToArray());
		}

		/// <summary>
		/// Sends one command to a monitor's TCP port and returns its final reply; partial ones go
		/// to parts.
		/// </summary>
		internal static CommandMessage Ask(int port, List<CommandMessage> parts, string name, params string[] args)
		{
			using (Udp.DisposableResource client = Udp.DisposableResource.Connect(new IPEndPoint(IPAddress.Loopback, port)))
			{
				CommandMessage request = new CommandMessage();
				request.A(name);
				request.A(Guid.NewGuid());
				request.d().AddRange(args);
				ClusterCommand command = new ClusterCommand(request);
				client.A(new ProtocolHost.jw((packet, host) => { if (!packet.IsFinal() && parts != null) lock (parts) parts.Add(packet); command.a(packet); }));
				client.A();
				client.A(request);
				Assert.True(command.Wait(20000), "no reply to " + name);
				return command.ant;
			}
		}

		/// <summary>
		/// Waits until the monitor on the port has A, B and C active with A as the coordinator and
		/// no command under way; fails with the status it last gave.
		/// </summary>
		private static void Membership(int port)
		{
			string[] expected = { "c1", "A", "0", "A/active", "B/active", "C/active" }, status = null;
			for (int i = 0; i < 200 && !(status = Ask(port, null, "status").d().ToArray()).SequenceEqual(expected); i++) Thread.Sleep(100);
			Assert.Equal(expected, status);
		}

		internal static void WaitFor(Func<bool> condition, string what)
		{
			bool held = false;
			for (int i = 0; i < 200 && !(held = condition()); i++) Thread.Sleep(100);
			Assert.True(held, what);
		}

		/// <summary>
		/// Group app's members (the instances' coordinators) in order, then its coordinator, as a
		/// monitor has them.
		/// </summary>
		private static IEnumerable<string> GroupApp(int port)
		{
			List<string> reply = Ask(port, null, "members", "app").d();
			return reply.Count < 4 ? new string[0] : reply[2].Split(',').OrderBy(member => member).Append(reply[3]);
		}

		private static ClusterConnection Member(string node, int port)
		{
			// Group app has the coordinator of each instance as its member; these join a group of their own.
			ClusterConnection member = new ClusterConnection("test", node) { EndPoint = new IPEndPoint(IPAddress.Loopback, port) };
			member.aij = connection =>
			{
				ClusterCommand command;
				while ((command = connection.NextCommand(-1)) != null)
					command.SendResponse(0, command.ann.c() == "ping" ? "pong" : "done", node);
			};
			member.F();
			return member;
		}

		[Fact]
		public void ThreeInstancesJoinRelayLoseAMemberAndRefuseStrangers()
		{
			int a = FreePort(), b = FreePort(), c = FreePort(), d = FreePort();
			using (ProgramRun nodeA = Node("A", a))
			using (ProgramRun nodeB = Node("B", b))
			using (ProgramRun nodeC = Node("C", c))
			using (ProgramRun nodeD = Node("D", d, "other"))
			{
				foreach (ProgramRun run in new[] { nodeA, nodeB, nodeC, nodeD })
					Assert.True(run.WaitForOutput("Cluster coordinator"), run.Output);
				Assert.Equal(new[] { "Join successful", "127.0.0.1:" + a }, Ask(b, null, "join", "127.0.0.1:" + a).d());
				// C joins through B, which hands the new node to the coordinator.
				Assert.Equal("Join successful", Ask(c, null, "join", "127.0.0.1:" + b).d()[0]);
				// A pin that is no hex is refused, and C stays in its cluster.
				Assert.Contains("hex", Ask(c, null, "join", "127.0.0.1:" + a, "zz").d()[0]);
				CommandMessage refused = Ask(d, null, "join", "127.0.0.1:" + a);
				Assert.Equal(1, refused.D());
				Assert.Contains("remote cluster failed to add: node D has another cluster key", refused.d()[0]);
				refused = Ask(d, null, "join", "127.0.0.1:" + a, "0011");
				Assert.Contains("differs from the pinned one", refused.d()[0]);
				foreach (int port in new[] { a, b, c })
					Membership(port);

				using (ClusterConnection memberA = Member("A", a))
				using (ClusterConnection memberB = Member("B", b))
				using (ClusterConnection memberC = Member("C", c))
				{
					WaitFor(() => memberB.GetMemberNames().Count == 3 && memberC.GetMemberNames().Count == 3, "group test on every node");
					Assert.Equal("A", memberC.GetCoordinator());

					List<string> responders = new List<string>();
					CommandMessage ping = new CommandMessage();
					ping.A("ping");
					ClusterCommand relay = memberB.Relay("*", ping, "a");
					relay.TryRegisterCallback((command, response) => { if (!response.IsFinal()) lock (responders) responders.Add(response.d()[1] + "@" + response.d()[2]); });
					Assert.True(relay.Wait(20000));
					Assert.Equal(0, relay.ant.D());
					Assert.Equal(new[] { "A@A", "B@B", "C@C" }, responders.OrderBy(r => r));
					// The acks reach every target: no node keeps the command.
					foreach (int port in new[] { a, b, c })
						WaitFor(() => Ask(port, null, "status").d()[2] == "0", "acks on " + port);

					// An admin command at C goes to the coordinator of group app.
					WaitFor(() => GroupApp(c).Take(3).SequenceEqual(new[] { "A/0", "B/0", "C/0" }), "group app on C");
					CommandMessage reply = Ask(c, null, "refresh");
					Assert.Equal(new[] { "Refresh sent to every member by " + GroupApp(c).Last() }, reply.d());

					List<ClusterConnection.ClusterMembersChangedArgs> changes = new List<ClusterConnection.ClusterMembersChangedArgs>();
					memberA.A(change => { lock (changes) changes.Add(change); });
					kill(nodeC.Process.Id, 15);
					Assert.True(nodeC.WaitForExit(30000), nodeC.Output);
					WaitFor(() => memberA.GetMemberNames().SequenceEqual(new[] { "A", "B" }), "C leaves group test");
					WaitFor(() => { lock (changes) return changes.Any(change => change.a.Contains("C")); }, "C's loss reported");
					WaitFor(() => Ask(a, null, "status").d().Contains("C/lost"), "C lost");
				}

				// B removed, asked at B itself (A is the coordinator): it answers, and restarts as a cluster of its own.
				Assert.Equal(new[] { "Node B removed" }, Ask(b, null, "remove-node", "B").d());
				Assert.True(nodeB.WaitForOutput("Node B was removed from cluster c1: restarting out of it"), nodeB.Output);
				WaitFor(() => Ask(b, null, "status").d().SequenceEqual(new[] { "c1", "B", "0", "B/active" }), "B alone");
				Assert.True(File.Exists(Path.Combine(nodeB.Folder, "DxCluster.xml.1")));
			}
		}

		[Fact]
		public void WithDtlsByDefaultThreeInstancesJoinAndRelayAndAPeerWithAnotherCertificateFailsItsHandshake()
		{
			int a = FreePort(), b = FreePort(), c = FreePort(), d = FreePort();
			using (ProgramRun nodeA = Settings("A", a).Start(null, "run-service", "-f"))
			using (ProgramRun nodeB = Settings("B", b).Start(null, "run-service", "-f"))
			// C's clusterName is empty: it names its cluster key as an unset one does.
			using (ProgramRun nodeC = Settings("C", c, "secret", "clusterName", "").Start(null, "run-service", "-f"))
			using (ProgramRun nodeD = Settings("D", d, "other"))
			{
				// D, of another passkey, has A in its list: it says hello to A.
				File.WriteAllText(Path.Combine(nodeD.Folder, "DxCluster.xml"), string.Format(Cluster2, NodeXml("D", d, d + 1) + NodeXml("A", a, a + 1)));
				nodeD.Start(null, "run-service", "-f");
				foreach (ProgramRun run in new[] { nodeA, nodeB, nodeC })
					Assert.True(run.WaitForOutput("Cluster coordinator"), run.Output);
				Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				Assert.Equal("Join successful", Ask(c, null, "join", "127.0.0.1:" + b).d()[0]);
				foreach (int port in new[] { a, b, c })
					Membership(port);

				using (ClusterConnection memberA = Member("A", a))
				using (ClusterConnection memberB = Member("B", b))
				using (ClusterConnection memberC = Member("C", c))
				{
					WaitFor(() => memberB.GetMemberNames().Count == 3 && memberC.GetMemberNames().Count == 3, "group test on every node");
					List<string> responders = new List<string>();
					CommandMessage ping = new CommandMessage();
					ping.A("ping");
					ClusterCommand relay = memberC.Relay("*", ping, "a");
					relay.TryRegisterCallback((command, response) => { if (!response.IsFinal()) lock (responders) responders.Add(response.d()[1] + "@" + response.d()[2]); });
					Assert.True(relay.Wait(20000));
					Assert.Equal(new[] { "A@A", "B@B", "C@C" }, responders.OrderBy(r => r));
					WaitFor(() => GroupApp(c).Take(3).SequenceEqual(new[] { "A/0", "B/0", "C/0" }), "group app on C");
					Assert.Equal(new[] { "Refresh sent to every member by " + GroupApp(c).Last() }, Ask(c, null, "refresh").d());
				}

				// The handshake between D and A fails on both sides, each logging OpenSSL's error.
				Assert.True(nodeD.WaitForOutput("certificate verify failed"), nodeD.Output);
				Assert.True(nodeA.WaitForOutput("R:127.0.0.1:" + (d + 1) + " failed: error:"), nodeA.Output);
				Assert.DoesNotContain("Peer A is up", nodeD.Output);
			}
		}

		private static string LogText(UdpClient log)
		{
			IPEndPoint from = null;
			byte[] data = log.Receive(ref from);
			return new CommandMessage(CommandMessage.Decode(data, data.Length, 0, null, out int used)).d()[2];
		}

		[Fact]
		public async Task RunServiceOpensItsPortsInTheFirewallLogsToTheLogAddressAndClosesThemOnStop()
		{
			using (PrivateBus bus = new PrivateBus())
			using (UdpClient log = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				FirewallDStandIn firewall = await FirewallDStandIn.StartAsync(bus.Address);
				log.Client.ReceiveTimeout = 30000;
				int port = FreePort();
				using (ProgramRun run = new ProgramRun("useDtls", "false", "nodeName", "A", "tcpPort", port.ToString(), "udpPort", (port + 1).ToString(), "passkey", "secret", "clusterName", "c1", "logAddress", "127.0.0.1:" + ((IPEndPoint)log.Client.LocalEndPoint).Port) { BusAddress = bus.Address })
				{
					run.Start(null, "run-service", "-f");
					Assert.Equal("clusterd started.", LogText(log));
					Assert.Equal(new[] { port + "/tcp", port + 1 + "/udp" }, firewall.RuntimePorts("public").OrderBy(p => p));
					Assert.Contains("<node name=\"A\"", File.ReadAllText(Path.Combine(run.Folder, "DxCluster.xml")));
					kill(run.Process.Id, 15);
					Assert.Equal("clusterd is stopping.", LogText(log));
					Assert.True(run.WaitForExit(30000), run.Output);
					Assert.Empty(firewall.RuntimePorts("public"));
				}
			}
		}

		private const string Cluster2 = "<cluster id=\"6f1d1c52-38cb-4b8b-9a4c-0d4f2e1b7a10\" name=\"c1\" version=\"5\"><nodes>{0}</nodes></cluster>";

		private static string NodeXml(string name, int tcp, int udp) => string.Format("<node name=\"{0}\" address=\"127.0.0.1\" tcpPort=\"{1}\" udpPort=\"{2}\" status=\"active\" />", name, tcp, udp);

		[Fact]
		public void DxClusterXmlThatDoesNotLoadIsRestoredFromItsNewestBackupAndKept()
		{
			int port = FreePort();
			using (ProgramRun run = new ProgramRun("useDbus", "false", "useDtls", "false", "nodeName", "A", "tcpPort", port.ToString(), "udpPort", (port + 1).ToString(), "passkey", "secret", "clusterName", "c1"))
			{
				string file = Path.Combine(run.Folder, "DxCluster.xml");
				string backup = string.Format(Cluster2, NodeXml("A", port, port + 1) + NodeXml("B", 1, 1));
				File.WriteAllText(file, "<cluster");
				File.WriteAllText(file + ".1", backup);
				run.Start(null, "run-service", "-f");
				Assert.True(run.WaitForOutput("Cluster coordinator"), run.Output);
				Assert.Contains("Restoring backup DxCluster file", run.Output);
				// (The coordinator's own requests may be running for a moment.)
				WaitFor(() => Ask(port, null, "status").d().Take(4).SequenceEqual(new[] { "c1", "A", "0", "A/active" }), "status");
				// The save that follows keeps what it replaced as the newest backup (later saves push both on).
				List<string> backups = Enumerable.Range(1, 10).Select(i => file + "." + i).Where(File.Exists).Select(File.ReadAllText).ToList();
				int bad = backups.IndexOf("<cluster");
				Assert.True(bad >= 0 && bad + 1 < backups.Count, string.Join("\n", backups));
				Assert.Equal(backup, backups[bad + 1]);
				Assert.Contains("version=\"5\"", File.ReadAllText(file));
			}
		}

		/// <summary>
		/// A coordinator played by the test on a UDP socket of its own: it says hello with the
		/// cluster's certificate and answers what it is asked.
		/// </summary>
		private sealed class FakePeer : IDisposable
		{
			private readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			private readonly BlockingCollection<CommandMessage> received = new BlockingCollection<CommandMessage>();
			private readonly string name;
			private readonly byte[] certificate;
			public IPEndPoint Target;
			public volatile bool Hello = true;
			private volatile bool stopped;

			public FakePeer(string name, byte[] certificate)
			{
				this.name = name;
				this.certificate = certificate;
				new Thread(() =>
				{
					while (!stopped)
					{
						try
						{
							IPEndPoint from = null;
							byte[] data = socket.Receive(ref from);
							CommandMessage message = new CommandMessage(CommandMessage.Decode(data, data.Length, 0, null, out int used));
							if (message.c() != "hello" && message.c() != "ack") received.Add(message);
						}
						catch (Exception) { }
					}
				}) { IsBackground = true }.Start();
				new Thread(() =>
				{
					while (!stopped)
					{
						if (Hello && Target != null)
						{
							CommandMessage hello = Message("hello", name, "6f1d1c52-38cb-4b8b-9a4c-0d4f2e1b7a10", "5", "1", Port.ToString(), "");
							hello.SetBlobs(new List<byte[]> { certificate });
							try { Send(hello); } catch (ObjectDisposedException) { return; }
						}
						Thread.Sleep(200);
					}
				}) { IsBackground = true }.Start();
			}

			public int Port => ((IPEndPoint)socket.Client.LocalEndPoint).Port;

			public static CommandMessage Message(string name, params string[] args)
			{
				CommandMessage message = new CommandMessage(LogLevel.Data);
				message.A(name);
				message.A(Guid.NewGuid());
				message.d().AddRange(args);
				return message;
			}

			public void Send(CommandMessage message)
			{
				byte[] data = message.H();
				lock (socket) socket.Send(data, data.Length, Target);
			}

			public void Reply(CommandMessage request, params string[] args)
			{
				CommandMessage reply = request.B(true);
				reply.d().AddRange(args);
				Send(reply);
			}

			/// <summary>
			/// The next count commands and relays (other messages skipped), in their order.
			/// </summary>
			public List<CommandMessage> Replay(int count)
			{
				List<CommandMessage> list = new List<CommandMessage>();
				CommandMessage message;
				DateTime end = DateTime.Now.AddSeconds(15);
				while (list.Count < count && DateTime.Now < end && received.TryTake(out message, 1000))
					if (message.c() == "relay" || message.c() == "ihave") list.Add(message);
				return list;
			}

			public CommandMessage Next(string name)
			{
				CommandMessage message;
				DateTime end = DateTime.Now.AddSeconds(15);
				while (DateTime.Now < end)
					if (received.TryTake(out message, 1000) && message.c() == name) return message;
				throw new TimeoutException("no " + name + " from the monitor");
			}

			public void Dispose()
			{
				stopped = true;
				socket.Dispose();
			}
		}

		/// <summary>
		/// The coordinator passes over an ack entry that names a node its command has no target on
		/// (it threw, Error 6001).
		/// </summary>
		[Fact]
		public void TheCoordinatorPassesOverAnAckForANodeThatIsNoTarget()
		{
			byte[] certificate = new ClusterKey(Encoding.UTF8.GetBytes("secret"), "c1").Certificate.RawData;
			int port = FreePort();
			using (FakePeer peer = new FakePeer("C", certificate))
			using (ProgramRun run = Settings("B", port, "secret", "useDtls", "false"))
			{
				File.WriteAllText(Path.Combine(run.Folder, "DxCluster.xml"), string.Format(Cluster2, NodeXml("B", port, port + 1) + NodeXml("C", 1, peer.Port)));
				peer.Target = new IPEndPoint(IPAddress.Loopback, port + 1);
				run.Start(null, "run-service", "-f");
				Assert.True(run.WaitForOutput("Cluster coordinator: B"), run.Output);
				peer.Send(FakePeer.Message("join-group", "C", "test"));
				peer.Next("join-group");
				using (Udp.DisposableResource client = Udp.DisposableResource.Connect(new IPEndPoint(IPAddress.Loopback, port)))
				{
					CommandMessage relay = new CommandMessage();
					relay.A("relay");
					relay.A(Guid.NewGuid());
					relay.d().AddRange(new[] { "test", "", "*", "", "0", "", "job" });
					client.A(relay);
					Thread.Sleep(1000);
					CommandMessage ack = FakePeer.Message("ack", "Z,1");
					ack.A(relay.G());
					peer.Send(ack);
					Thread.Sleep(1000);
				}
				Assert.DoesNotContain("Error [6001]", run.Output);
			}
		}

		/// <summary>
		/// The relay engine's ordering rules, fed directly by coordinators the test plays: after a
		/// move to a new coordinator the node replays its commands in its order (with "ihave" for
		/// the one it runs), takes their new sequence numbers and puts them in that order once the
		/// sync id is committed; back with the committed id, the committed sequences come back.
		/// </summary>
		[Fact]
		public void ReplayAndResequencingFollowTheCoordinatorsSyncIds()
		{
			byte[] certificate = new ClusterKey(Encoding.UTF8.GetBytes("secret"), "c1").Certificate.RawData;
			int port = FreePort();
			using (FakePeer first = new FakePeer("A", certificate))
			using (FakePeer second = new FakePeer("A2", certificate))
			using (ProgramRun run = new ProgramRun("useDbus", "false", "useDtls", "false", "nodeName", "B", "tcpPort", port.ToString(), "udpPort", (port + 1).ToString(), "passkey", "secret", "clusterName", "c1"))
			{
				File.WriteAllText(Path.Combine(run.Folder, "DxCluster.xml"), string.Format(Cluster2, NodeXml("A", 1, first.Port) + NodeXml("A2", 1, second.Port) + NodeXml("B", port, port + 1)));
				first.Target = second.Target = new IPEndPoint(IPAddress.Loopback, port + 1);
				run.Start(null, "run-service", "-f");
				first.Reply(first.Next("sync"), "E1");
				first.Next("ready");
				first.Send(FakePeer.Message("commit", "E1"));

				ClusterConnection member = new ClusterConnection("test", "B") { EndPoint = new IPEndPoint(IPAddress.Loopback, port) };
				Task joined = Task.Run(member.F);
				// The node's coordinator asks to join group app too: only the test member's join is answered.
				CommandMessage join;
				while ((join = first.Next("join-group")).d()[1] != "test") { }
				first.Reply(join);
				Assert.True(joined.Wait(15000));
				first.Send(FakePeer.Message("group", "test", "s1", "B/0", "B"));
				CommandMessage deliver = FakePeer.Message("deliver", "test", "A", "B", "", "7", "s1", "work");
				first.Send(deliver);
				Assert.Equal("work", member.NextCommand(15000).ann.c());

				using (Udp.DisposableResource client = Udp.DisposableResource.Connect(new IPEndPoint(IPAddress.Loopback, port)))
				{
					List<Guid> ids = new List<Guid>();
					for (int i = 0; i < 3; i++)
					{
						CommandMessage relay = new CommandMessage();
						relay.A("relay");
						relay.A(Guid.NewGuid());
						relay.d().AddRange(new[] { "test", "", "*", "", "0", "", "job" + i });
						ids.Add(relay.G());
						client.A(relay);
						Assert.Equal(relay.G(), first.Next("relay").G());
					}

					// A leaves: A2 coordinates, with a new sync id.
					first.Hello = false;
					first.Send(FakePeer.Message("bye"));
					CommandMessage sync = second.Next("sync");
					Assert.Equal("E1", sync.d()[0]);
					second.Reply(sync, "E2");
					// In the node's order: the command it runs (ihave, started), then its own relays.
					List<CommandMessage> replayed = second.Replay(4);
					Assert.Equal(new[] { "ihave", "relay", "relay", "relay" }, replayed.Select(r => r.c()));
					Assert.Equal(new[] { deliver.G() }.Concat(ids), replayed.Select(r => r.G()));
					Assert.EndsWith("t", replayed[0].d()[3]);
					// A new sync id clears the sequences.
					Assert.Equal("0", replayed[0].d()[4]);
					second.Next("ready");
					string[] sequences = { "3", "1", "2" };
					for (int i = 0; i < 3; i++)
					{
						CommandMessage seq = FakePeer.Message("seq", sequences[i]);
						seq.A(ids[i]);
						second.Send(seq);
					}
					second.Send(FakePeer.Message("commit", "E2"));

					// A is back (first in the list) and answers with the committed sync id.
					Thread.Sleep(500);
					first.Hello = true;
					sync = first.Next("sync");
					Assert.Equal("E2", sync.d()[0]);
					first.Reply(sync, "E2");
					replayed = first.Replay(4);
					Assert.Equal(new[] { deliver.G(), ids[1], ids[2], ids[0] }, replayed.Select(r => r.G()));
					// With the committed sync id the committed sequence is back.
					Assert.Equal("7", replayed[0].d()[4]);
				}
			}
		}
	}
}
