using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Cluster;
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

		internal static int FreePort()
		{
			using (Socket tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				tcp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				int port = ((IPEndPoint)tcp.LocalEndPoint).Port;
				udp.Bind(new IPEndPoint(IPAddress.Any, port + 1));
				return port;
			}
		}

		/// <summary>
		/// An instance named name; its UDP port is its TCP port + 1.
		/// </summary>
		internal static ProgramRun Node(string name, int port, string passkey = "secret", params string[] more)
		{
			ProgramRun run = new ProgramRun(new[] { "useDbus", "false", "useDtls", "false", "nodeName", name, "tcpPort", port.ToString(), "udpPort", (port + 1).ToString(), "passkey", passkey, "clusterName", "c1" }.Concat(more).ToArray());
			return run.Start(null, "run-service", "-f");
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

		private static void WaitFor(Func<bool> condition, string what)
		{
			for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
			Assert.True(condition(), what);
		}

		private static ClusterConnection Member(string node, int port)
		{
			ClusterConnection member = new ClusterConnection("app", node) { EndPoint = new IPEndPoint(IPAddress.Loopback, port) };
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
				CommandMessage refused = Ask(d, null, "join", "127.0.0.1:" + a);
				Assert.Equal(1, refused.D());
				Assert.Contains("remote cluster failed to add: node D has another cluster key", refused.d()[0]);
				refused = Ask(d, null, "join", "127.0.0.1:" + a, "0011");
				Assert.Contains("differs from the pinned one", refused.d()[0]);
				foreach (int port in new[] { a, b, c })
					WaitFor(() => Ask(port, null, "status").d().SequenceEqual(new[] { "c1", "A", "0", "A/active", "B/active", "C/active" }), "membership on " + port);

				using (ClusterConnection memberA = Member("A", a))
				using (ClusterConnection memberB = Member("B", b))
				using (ClusterConnection memberC = Member("C", c))
				{
					WaitFor(() => memberB.GetMemberNames().Count == 3 && memberC.GetMemberNames().Count == 3, "group app on every node");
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

					// An admin command at C goes to the coordinator of group app (A's member).
					CommandMessage reply = Ask(c, null, "get-info", "x");
					Assert.Equal(new[] { "done", "A" }, reply.d());

					List<ClusterConnection.ClusterMembersChangedArgs> changes = new List<ClusterConnection.ClusterMembersChangedArgs>();
					memberA.A(change => { lock (changes) changes.Add(change); });
					kill(nodeC.Process.Id, 15);
					Assert.True(nodeC.WaitForExit(30000), nodeC.Output);
					WaitFor(() => memberA.GetMemberNames().SequenceEqual(new[] { "A", "B" }), "C leaves group app");
					lock (changes) Assert.Contains(changes, change => change.a.Contains("C"));
					WaitFor(() => Ask(a, null, "status").d().Contains("C/lost"), "C lost");
				}

				// B removed: it restarts as a cluster of its own.
				Assert.Equal(0, Ask(a, null, "remove-node", "B").D());
				Assert.True(nodeB.WaitForOutput("Node B was removed from cluster c1: restarting out of it"), nodeB.Output);
				WaitFor(() => Ask(b, null, "status").d().SequenceEqual(new[] { "c1", "B", "0", "B/active" }), "B alone");
				Assert.True(File.Exists(Path.Combine(nodeB.Folder, "DxCluster.xml.1")));
			}
		}
	}
}
