using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Policy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The coordinator from the program's start: each instance's coordinator joins group "app" of
	/// its monitor; commands come to it as an admin client (the example's classes) sends them.
	/// </summary>
	public class CoordinatorTests
	{
		[DllImport("libc.so.6")]
		private static extern int kill(int pid, int signal);

		internal static ProgramRun Node(string name, int port, string vhosts = "", string settings = "", string more = "", string clusterId = null, Action<ProgramRun> prepare = null, params string[] appSettings)
		{
			ProgramRun run = new ProgramRun(new[] { "useDbus", "false", "useDtls", "false", "nodeName", name, "tcpPort", port.ToString(), "udpPort", (port + 1).ToString(), "passkey", "secret", "clusterName", "c1", "logAddress", "127.0.0.1:9" }.Concat(appSettings).ToArray());
			if (clusterId != null)
				File.WriteAllText(Path.Combine(run.Folder, "DxCluster.xml"), string.Format("<cluster id=\"{0}\" name=\"c1\" version=\"1\"><nodes><node name=\"{1}\" address=\"127.0.0.1\" tcpPort=\"{2}\" udpPort=\"{3}\" status=\"active\" /></nodes></cluster>", clusterId, name, port, port + 1));
			Directory.CreateDirectory(Path.Combine(run.Folder, "config"));
			File.WriteAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"), "<rss version=\"2.0\"><globalsettings><setting name=\"diskwatcher.enable\" value=\"false\"/>" + settings + "</globalsettings><vhosts>" + vhosts + "</vhosts>" + more + "</rss>");
			prepare?.Invoke(run);
			run.Start(null, "run-service", "-f");
			Assert.True(run.WaitForOutput("Joined group app of the cluster monitor as " + name), run.Output);
			// Alone and without witnesses, the coordinator takes requests once it has quorum (before, they are cancelled).
			if (clusterId == null) Assert.True(run.WaitForOutput("Cluster quorum acquired"), run.Output);
			return run;
		}

		private static int Count(ProgramRun run, string text) => Regex.Matches(run.Output, Regex.Escape(text)).Count;

		private static void WaitForCount(ProgramRun run, string text, int count)
		{
			for (int i = 0; i < 300 && Count(run, text) < count; i++) Thread.Sleep(100);
			Assert.True(Count(run, text) >= count, text + "\n" + run.Output);
		}

		[Fact]
		public void ThreeInstancesHaveOneCoordinatorReadTheirConfigurationAgainAndFollowALostMember()
		{
			int a = ClusterMonitorTests.FreePort(), b = ClusterMonitorTests.FreePort(), c = ClusterMonitorTests.FreePort();
			string vhost = "<vhost name=\"V1\"><nodes><node name=\"A\"/><node name=\"B\"/><node name=\"C\"/></nodes></vhost>";
			using (ProgramRun nodeA = Node("A", a, vhost))
			using (ProgramRun nodeB = Node("B", b, vhost))
			using (ProgramRun nodeC = Node("C", c, vhost))
			{
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(c, null, "join", "127.0.0.1:" + a).d()[0]);
				foreach (ProgramRun run in new[] { nodeA, nodeB, nodeC })
					WaitForCount(run, "Group app: members A,B,C", 1);
				foreach (ProgramRun run in new[] { nodeA, nodeB })
					WaitForCount(run, "Alert SYSTEM C: Node is accessible", 1);
				// B and C have taken the cluster's configuration (together, or one at a time: it would replace the edit below).
				foreach (string name in new[] { "B", "C" })
					ClusterMonitorTests.WaitFor(() => Regex.IsMatch(nodeA.Output, "Configuration of [ABC,]*" + name + "[ABC,]* brought in line"), name + " brought in line");
				// quorum.size 3 reaches each member's coordinator only through the refresh it hears (the file is replaced, as an editor saves it).
				foreach (ProgramRun run in new[] { nodeA, nodeB, nodeC })
				{
					string path = Path.Combine(run.Folder, "config", "DxVhost.xml");
					File.WriteAllText(path + ".new", File.ReadAllText(path).Replace("</globalsettings>", "<setting name=\"quorum.size\" value=\"3\"/></globalsettings>"));
					File.Move(path + ".new", path, true);
				}
				// Asked at C or at B, one coordinator answers.
				string coordinator = ClusterMonitorTests.Ask(c, null, "refresh").d()[0];
				Assert.Matches("^Refresh sent to every member by [ABC]$", coordinator);
				Assert.Equal(coordinator, ClusterMonitorTests.Ask(b, null, "refresh").d()[0]);
				foreach (ProgramRun run in new[] { nodeA, nodeB, nodeC })
					WaitForCount(run, "Quorum: 3 members needed", 1);

				kill(nodeC.Process.Id, 15);
				Assert.True(nodeC.WaitForExit(30000), nodeC.Output);
				foreach (ProgramRun run in new[] { nodeA, nodeB })
				{
					WaitForCount(run, "Alert SYSTEM C: Node is inaccessible", 1);
					WaitForCount(run, "Cluster quorum lost", 1);
				}

				nodeC.Start(null, "run-service", "-f");
				foreach (ProgramRun run in new[] { nodeA, nodeB })
				{
					WaitForCount(run, "Alert SYSTEM C: Node is accessible", 2);
					WaitForCount(run, "Cluster quorum acquired", 2);
				}
			}
		}

		/// <summary>
		/// A vhost listed twice, in two cases, counts as one in the repair pass (its Add threw, and
		/// the service stopped).
		/// </summary>
		[Fact]
		public void AVhostListedTwiceInTwoCasesCountsAsOneInTheRepairPass()
		{
			int a = ClusterMonitorTests.FreePort();
			using (ProgramRun nodeA = Node("A", a, "<vhost name=\"V1\"><nodes><node name=\"GONE\" status=\"Active\"/></nodes></vhost><vhost name=\"v1\"><nodes><node name=\"A\"/></nodes></vhost>"))
			{
				Assert.False(nodeA.WaitForOutput("Unhandled exception", 5000), nodeA.Output);
			}
		}

		[Fact]
		public void AJobChainThatFailsOnOneNodeIsUndoneOnTheNodeWorkers()
		{
			int a = ClusterMonitorTests.FreePort(), b = ClusterMonitorTests.FreePort();
			using (ProgramRun nodeA = Node("A", a))
			using (ProgramRun nodeB = Node("B", b))
			{
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				WaitForCount(nodeB, "Group app: members A,B", 1);
				// B, once it has taken the cluster's configuration, has a V2 of its own.
				WaitForCount(nodeA, "Configuration of B brought in line", 1);
				string path = Path.Combine(nodeB.Folder, "config", "DxVhost.xml");
				File.WriteAllText(path + ".new", Regex.Replace(File.ReadAllText(path), "<vhosts\\s*/>", "<vhosts></vhosts>").Replace("<vhosts>", "<vhosts><vhost name=\"V2\"><nodes><node name=\"B\"/></nodes></vhost>"));
				File.Move(path + ".new", path, true);
				// add-vhost runs on both nodes; B already has V2, so the chain unwinds: remove-vhost on both.
				CommandMessage reply = ClusterMonitorTests.Ask(b, null, "add-vhost", "V2", "10.0.0.9", "A,B");
				Assert.Equal(1, reply.D());
				Assert.Equal("B: [V2] already exists.", reply.d()[0]);
				Assert.Contains("vhost add-vhost V2 10.0.0.9 A,B exited with code 0", nodeA.Output);
				WaitForCount(nodeA, "vhost remove-vhost V2 exited with code 0", 1);
				Assert.DoesNotContain("V2", File.ReadAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml")));
			}
		}

		[Fact]
		public void ACommandWaitsForALockAnotherHoldsAndRunsAgainWhenMoreItAsksForIsTaken()
		{
			Cluster.Dispatcher dispatcher = new Cluster.Dispatcher(null, null);
			List<string> ran = new List<string>();
			ManualResetEvent release = new ManualResetEvent(false);
			ClusterCommand first = Command("first"), second = Command("second"), third = Command("third");
			dispatcher.Enqueue(first, null, (command, state, d) => { lock (ran) ran.Add("first"); release.WaitOne(); command.SendResponse(0); }, Cluster.LockKeys.ForVhost("V1", true));
			dispatcher.Enqueue(second, null, (command, state, d) => { lock (ran) ran.Add("second"); command.SendResponse(0); }, Cluster.LockKeys.ForVhost("v1", false));
			// third starts (its node lock is free), asks for V1 too, and goes back to wait for it.
			dispatcher.Enqueue(third, null, (command, state, d) =>
			{
				lock (ran) ran.Add("third");
				if (d.TryAcquire(new[] { Cluster.LockKeys.ForVhost("V1", false) })) command.SendResponse(0);
			}, Cluster.LockKeys.ForNode("N1", true));
			Assert.False(second.Wait(300));
			lock (ran) Assert.Equal(new[] { "first", "third" }, ran.OrderBy(name => name));
			release.Set();
			Assert.True(first.Wait(5000) && second.Wait(5000) && third.Wait(5000));
			lock (ran) Assert.Equal(new[] { "first", "second", "third", "third" }, ran.OrderBy(name => name));
		}

		private static ClusterCommand Command(string name)
		{
			CommandMessage message = new CommandMessage();
			message.A(name);
			return new ClusterCommand(message);
		}
	}
}
