using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Cluster;
using ClusterManagement;
using Policy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The coordinator's jobs from the program's start (instances on 127.0.0.1, commands as an admin
	/// client sends them), and its placement rules on configurations fed directly.
	/// </summary>
	public class CoordinatorJobTests
	{
		[DllImport("libc.so.6")]
		private static extern int kill(int pid, int signal);

		private static string Vhost(string name, string nodes, string more = "") =>
			"<vhost name='" + name + "' type='' priority='0' " + more + "><vip></vip><nodes>" + string.Concat(nodes.Split(',').Select(node => "<node name='" + node.Split(':')[0] + "' status='" + (node.Contains(':') ? node.Split(':')[1] : "") + "'/>")) + "</nodes></vhost>";

		/// <summary>
		/// The vhost's nodes as the instance's DxVhost.xml has them: "A:Active,B:".
		/// </summary>
		private static string Nodes(ProgramRun run, string vhost)
		{
			XmlDocument document = new XmlDocument();
			document.Load(Path.Combine(run.Folder, "config", "DxVhost.xml"));
			return string.Join(",", document.SelectNodes("//vhost[@name='" + vhost + "']/nodes/node").Cast<XmlElement>().Select(node => node.GetAttribute("name") + ":" + node.GetAttribute("status")));
		}

		private static void Agree(string vhost, string nodes, params ProgramRun[] runs) =>
			ClusterMonitorTests.WaitFor(() => runs.All(run => Nodes(run, vhost) == nodes), vhost + " " + nodes + ": " + string.Join(" | ", runs.Select(run => Nodes(run, vhost))));

		/// <summary>
		/// Waits for the text in what the instance said after mark.
		/// </summary>
		private static void WaitAfter(ProgramRun run, int mark, string text) => ClusterMonitorTests.WaitFor(() => run.Output.IndexOf(text, mark) >= 0, text + "\n" + run.Output);

		private static CommandMessage Ask(int port, int status, string name, params string[] args)
		{
			CommandMessage reply = ClusterMonitorTests.Ask(port, null, name, args);
			Assert.True(status == reply.D(), name + ": " + string.Join(" ", reply.d()));
			return reply;
		}

		private static ProgramRun[] Start3(int[] ports, string vhosts, string more = "", params string[] appSettings)
		{
			ProgramRun[] runs = new ProgramRun[3];
			try
			{
				for (int i = 0; i < 3; i++) runs[i] = CoordinatorTests.Node("ABC"[i].ToString(), ports[i], vhosts, more: more, appSettings: appSettings);
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(ports[1], null, "join", "127.0.0.1:" + ports[0]).d()[0]);
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(ports[2], null, "join", "127.0.0.1:" + ports[0]).d()[0]);
				foreach (ProgramRun run in runs) Assert.True(run.WaitForOutput("Group app: members A,B,C"), run.Output);
				return runs;
			}
			catch
			{
				foreach (ProgramRun run in runs) run?.Dispose();
				throw;
			}
		}

		[Fact]
		public void VhostCommandsRunOnTheirNodesReportsGatherEveryMemberAndANodeIsPreparedForRemoval()
		{
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			ProgramRun[] runs = Start3(ports, "");
			try
			{
				int b = ports[1];
				Ask(b, 0, "add-vhost", "V1", "", "A,B");
				Assert.Equal("Unknown command: no-such-command", Ask(b, 1, "no-such-command", "x").d()[0]);
				Assert.Equal("Unknown member server: X", Ask(b, 1, "add-vhost", "V2", "", "A,X").d()[0]);
				Ask(b, 0, "update-vhost", "V1", "A,B,C");
				Ask(b, 0, "update-vhost", "V1", "C,A,B");
				Assert.Equal("Vhost member(s) omitted from priority list: B", Ask(b, 1, "update-vhost", "V1", "C,A").d()[0]);
				Ask(b, 0, "set-vhost-priority", "V1", "5");
				Ask(b, 0, "start-node", "V1", "B");
				Agree("V1", "C:,A:,B:Active", runs);
				Assert.All(runs, run => Assert.Contains("priority=\"5\"", File.ReadAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"))));
				Ask(b, 0, "freeze-vhost", "V1");
				Agree("V1", "C:,A:,B:Frozen", runs);
				Ask(b, 0, "unfreeze-vhost", "V1");
				Ask(b, 0, "freeze-node", "B");
				Agree("V1", "C:,A:,B:Frozen", runs);
				Ask(b, 0, "unfreeze-node", "B");
				Agree("V1", "C:,A:,B:Active", runs);
				string state = Ask(b, 0, "get-state").d()[0];
				Assert.Contains("<member>A</member><member>B</member><member>C</member>", state);
				Assert.Contains("<vhost name=\"V1\" state=\"\" node=\"B\" nodestate=\"Active\" />", state);
				Ask(b, 0, "stop-node", "V1");
				Agree("V1", "C:,A:,B:", runs);

				XmlDocument licences = new XmlDocument();
				licences.LoadXml(Ask(b, 0, "get-license").d()[0]);
				Assert.Equal(new[] { "A false", "B false", "C false" }, licences.SelectNodes("//node").Cast<XmlElement>().Select(node => node.GetAttribute("name") + " " + node.GetAttribute("valid")).OrderBy(text => text));
				XmlDocument status = new XmlDocument();
				status.LoadXml(Ask(b, 0, "cluster-get-license").d()[0]);
				Assert.Equal(new[] { "A 2 No licence", "B 2 No licence", "C 2 No licence" }, status.SelectNodes("//node").Cast<XmlElement>().Select(node => node.GetAttribute("name") + " " + node.GetAttribute("status") + " " + node.GetAttribute("response")).OrderBy(text => text));

				Ask(b, 0, "add-vhost", "V3", "", "C");
				Assert.Equal("Node(s) prepared for removal", Ask(b, 0, "prepare-node-removal", "C").d()[0]);
				Agree("V1", "A:,B:", runs);
				Assert.All(runs, run => Assert.DoesNotContain("V3", File.ReadAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"))));
			}
			finally
			{
				foreach (ProgramRun run in runs) run.Dispose();
			}
		}

		/// <summary>
		/// B runs V (priority B, C, A; autofailback); B stops: the others raise "Node is
		/// inaccessible", whose SYSTEM policy's script runs, and V moves to C; B back: V fails back.
		/// </summary>
		[Fact]
		public void AVhostFailsOverToTheNextNodeOfItsPriorityListAndBackAndTheLostNodesAlertRunsItsAction()
		{
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			string script = Path.Combine(Path.GetTempPath(), "alert-" + Guid.NewGuid().ToString("N") + ".sh");
			File.WriteAllText(script, "#!/bin/sh\nexit 7\n");
			File.SetUnixFileMode(script, (UnixFileMode)0x1ed);
			ProgramRun[] runs = Start3(ports, Vhost("V", "B,C,A", "autofailback='True'"), "<policies><policy type='SYSTEM' id='B' objectname='B'><action type='script' value='" + script + "'/></policy></policies>");
			try
			{
				Ask(ports[0], 0, "start-node", "V", "B");
				Agree("V", "B:Active,C:,A:", runs);
				kill(runs[1].Process.Id, 15);
				Assert.True(runs[1].WaitForExit(30000), runs[1].Output);
				Agree("V", "B:,C:Active,A:", runs[0], runs[2]);
				foreach (ProgramRun run in new[] { runs[0], runs[2] })
				{
					Assert.True(run.WaitForOutput("Alert SYSTEM B: Node is inaccessible"), run.Output);
					Assert.True(run.WaitForOutput("Script \"" + script + "\" for policy B terminated with exit code 7"), run.Output);
				}
				Assert.Matches("Coordinator: (Moving vhost V to|Starting vhost V on) C", runs[0].Output + runs[2].Output);
				runs[1].Start(null, "run-service", "-f");
				Agree("V", "B:Active,C:,A:", runs);
				Assert.Contains("Coordinator: Moving vhost V to B", string.Concat(runs.Select(run => run.Output)));
			}
			finally
			{
				foreach (ProgramRun run in runs) run.Dispose();
				File.Delete(script);
			}
		}

		/// <summary>
		/// Instances that start with no DxVhost.xml store what the coordinator is asked on every
		/// member; a node that joins with a configuration of its own takes the cluster's, a member
		/// that was down while a vhost was added is brought in line with the newest, and no vhost
		/// moves because of their old file.
		/// </summary>
		[Fact]
		public void ANewClusterStoresOnEveryMemberAndANodeThatJoinsOrReturnsIsBroughtInLine()
		{
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			Action<ProgramRun> fresh = run => File.Delete(Path.Combine(run.Folder, "config", "DxVhost.xml"));
			ProgramRun[] runs = new ProgramRun[3];
			try
			{
				runs[0] = CoordinatorTests.Node("A", ports[0], prepare: fresh);
				runs[1] = CoordinatorTests.Node("B", ports[1], prepare: fresh);
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(ports[1], null, "join", "127.0.0.1:" + ports[0]).d()[0]);
				Assert.True(runs[1].WaitForOutput("Group app: members A,B"), runs[1].Output);
				Ask(ports[1], 0, "set-globalsetting", "quorum.size", "1");
				Ask(ports[1], 0, "add-client", "alice", "s3cret");
				Ask(ports[1], 0, "add-tunnel", "T1", "true", "B", "127.0.0.1:9", "A/127.0.0.1:" + ClusterMonitorTests.FreePort());
				Ask(ports[1], 0, "add-vhost", "V1", "", "A,B");
				Ask(ports[1], 0, "add-vhost", "V2", "", "B,A");
				string[] stored = { "<setting name=\"quorum.size\" value=\"1\"", "<client user=\"alice\"", "<tunnel name=\"T1\"", "<vhost name=\"V1\"", "<vhost name=\"V2\"" };
				foreach (ProgramRun run in runs.Take(2))
					Assert.All(stored, text => Assert.Contains(text, File.ReadAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"))));

				// C joins with a configuration of its own, newer by seq, and A, the coordinator, stops at
				// once: C takes the cluster's, whichever coordinator brings it in line, and A, started again, agrees.
				runs[2] = CoordinatorTests.Node("C", ports[2], more: "<clients><client user='carol'/></clients><seq>1000</seq>");
				Assert.Equal("Join successful", ClusterMonitorTests.Ask(ports[2], null, "join", "127.0.0.1:" + ports[0]).d()[0]);
				kill(runs[0].Process.Id, 15);
				Assert.True(runs[0].WaitForExit(30000), runs[0].Output);
				ClusterMonitorTests.WaitFor(() => stored.All(File.ReadAllText(Path.Combine(runs[2].Folder, "config", "DxVhost.xml")).Contains), "C brought in line\n" + runs[1].Output);
				int mark = runs[0].Output.Length;
				runs[0].Start(null, "run-service", "-f");
				WaitAfter(runs[0], mark, "Group app: members A,B,C");
				Assert.All(runs, run => Assert.DoesNotContain("carol", File.ReadAllText(Path.Combine(run.Folder, "config", "DxVhost.xml"))));
				Ask(ports[0], 0, "start-node", "V1", "A");
				Agree("V1", "A:Active,B:", runs);

				kill(runs[1].Process.Id, 15);
				Assert.True(runs[1].WaitForExit(30000), runs[1].Output);
				Ask(ports[0], 0, "add-vhost", "V3", "", "A,C");
				runs[1].Start(null, "run-service", "-f");
				Agree("V3", "A:,C:", runs);
				Agree("V1", "A:Active,B:", runs);
				Assert.All(runs, run => Assert.DoesNotContain("Coordinator: Moving vhost", run.Output));
			}
			finally
			{
				foreach (ProgramRun run in runs) run?.Dispose();
			}
		}

		/// <summary>
		/// DTLS, V on A, B, C with autofailback, started on A. A stopped and started again, three
		/// times: V moves to B, then back to A, with one coordinator of group app and every member's
		/// DxVhost.xml agreeing; C stopped for 5 s and started again twice changes nothing. The
		/// coordinator's instance stopped, the next takes over and W, started elsewhere, stays started.
		/// </summary>
		[Fact]
		public void AnInstanceStoppedAndStartedAgainLeavesOneCoordinatorAndItsVhostsWhereTheyBelong()
		{
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			ProgramRun[] runs = Start3(ports, Vhost("V", "A,B,C", "autofailback='True'") + Vhost("W", "C,A,B"), "", "useDtls", "true");
			Func<ProgramRun, string> coordinator = run => Regex.Matches(run.Output, "Group app: members A,B,C, coordinator (\\w)").Last().Groups[1].Value;
			try
			{
				Ask(ports[0], 0, "start-node", "V", "A");
				for (int round = 0; round < 3; round++)
				{
					kill(runs[0].Process.Id, 15);
					Assert.True(runs[0].WaitForExit(30000), runs[0].Output);
					Agree("V", "A:,B:Active,C:", runs[1], runs[2]);
					runs[0].Start(null, "run-service", "-f");
					Agree("V", "A:Active,B:,C:", runs);
					Assert.Single(runs.Select(coordinator).Distinct());
				}
				for (int round = 0; round < 2; round++)
				{
					kill(runs[2].Process.Id, 15);
					Assert.True(runs[2].WaitForExit(30000), runs[2].Output);
					Thread.Sleep(5000);
					int mark = runs[2].Output.Length;
					runs[2].Start(null, "run-service", "-f");
					WaitAfter(runs[2], mark, "Group app: members A,B,C");
					Agree("V", "A:Active,B:,C:", runs);
					Assert.Single(runs.Select(coordinator).Distinct());
				}

				// W started on a node that is not the coordinator's; the coordinator's instance stops.
				int old = "ABC".IndexOf(coordinator(runs[0])), kept = old == 0 ? 1 : 0;
				Ask(ports[kept], 0, "start-node", "W", "ABC"[kept].ToString());
				int[] marks = runs.Select(run => run.Output.Length).ToArray();
				kill(runs[old].Process.Id, 15);
				Assert.True(runs[old].WaitForExit(30000), runs[old].Output);
				ProgramRun[] left = runs.Where((run, i) => i != old).ToArray();
				ClusterMonitorTests.WaitFor(() => Enumerable.Range(0, 3).Any(i => i != old && runs[i].Output.IndexOf("This node is the coordinator of group app", marks[i]) >= 0), "a new coordinator");
				Thread.Sleep(3000);
				Assert.All(left, run => Assert.Contains("ABC"[kept] + ":Active", Nodes(run, "W")));
				Assert.All(left, run => Assert.DoesNotContain("Stopping vhost W", run.Output));
			}
			catch (Exception e)
			{
				throw new Exception(e.Message + "\n" + string.Join("\n", runs.Select(run => run.Output)), e);
			}
			finally
			{
				foreach (ProgramRun run in runs) run.Dispose();
			}
		}

		/// <summary>
		/// DTLS, V1 (autofailback) and V2 on A, B, C, each running a container (the docker stand-in),
		/// started on A. A, then B, then A stopped and started again as soon as their vhosts move:
		/// every move ends, none is unwound, V1 is back on A, V2 runs on one node, and every
		/// member's DxVhost.xml has the same seq and contents.
		/// </summary>
		[Fact]
		public void InstancesStartedAgainAtOnceEndInLineAndTheMovesUnderWayEndOnOneNode()
		{
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			string[] docker = { ApplicationTests.Images("0123456789ab web sleep"), ApplicationTests.Images("0123456789ab web sleep"), ApplicationTests.Images("0123456789ab web sleep") };
			ProgramRun[] runs = new ProgramRun[3];
			// DxVhost.xml without its time of change and its layout.
			Func<ProgramRun, string> stored = run => Regex.Replace(Regex.Replace(File.ReadAllText(Path.Combine(run.Folder, "config", "DxVhost.xml")), "<last_updated>.*</last_updated>|(?<=>)\\s+(?=<)", ""), "<(\\w+)([^<>]*)></\\1>", "<$1$2 />");
			try
			{
				for (int i = 0; i < 3; i++)
				{
					string folder = docker[i];
					runs[i] = CoordinatorTests.Node("ABC"[i].ToString(), ports[i], Vhost("V1", "A,B,C", "autofailback='True'") + Vhost("V2", "A,B,C"), prepare: run =>
					{
						run.Environment["PATH"] = ApplicationTests.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
						run.Environment["DOCKER_STANDIN_DIR"] = folder;
					}, appSettings: new[] { "useDtls", "true" });
				}
				for (int i = 1; i < 3; i++) Assert.Equal("Join successful", ClusterMonitorTests.Ask(ports[i], null, "join", "127.0.0.1:" + ports[0]).d()[0]);
				foreach (ProgramRun run in runs) Assert.True(run.WaitForOutput("Group app: members A,B,C"), run.Output);
				Ask(ports[0], 0, "add-docker", "V1", "web1", "-image|web:1");
				Ask(ports[0], 0, "add-docker", "V2", "web2", "-image|web:1");
				Ask(ports[0], 0, "start-node", "V1", "A");
				Ask(ports[0], 0, "start-node", "V2", "A");
				Func<ProgramRun, long> seq = run => long.Parse(Regex.Match(stored(run), "<seq>(\\d+)</seq>").Groups[1].Value);
				foreach (int node in new[] { 0, 1, 0 })
				{
					long before = runs.Max(seq);
					Func<bool> settled = () => runs.All(run => seq(run) > before && stored(run) == stored(runs[0])) && Nodes(runs[0], "V1") == "A:Active,B:,C:" && Regex.Matches(Nodes(runs[0], "V2"), "Active").Count == 1;
					int[] marks = runs.Select(run => run.Output.Length).ToArray();
					kill(runs[node].Process.Id, 15);
					Assert.True(runs[node].WaitForExit(30000), runs[node].Output);
					ClusterMonitorTests.WaitFor(() => Enumerable.Range(0, 3).Any(i => i != node && runs[i].Output.IndexOf("Coordinator: Moving vhost", marks[i]) >= 0), "a move");
					runs[node].Start(null, "run-service", "-f");
					ClusterMonitorTests.WaitFor(settled, "in line after " + "ABC"[node] + " started again");
					Thread.Sleep(3000);
					Assert.True(settled(), "still in line");
				}
				Assert.All(runs, run => Assert.DoesNotContain("unwinding after command failure", run.Output));
			}
			catch (Exception e)
			{
				throw new Exception(e.Message + "\n" + string.Join("\n", runs.Select(run => stored(run) + run.Output)), e);
			}
			finally
			{
				foreach (ProgramRun run in runs) run?.Dispose();
				foreach (string folder in docker) ApplicationTests.RemoveContainer(folder, "WEB1 WEB2");
			}
		}

		/// <summary>
		/// The coordinator's instance sent SIGTERM, then the next one's as it takes the vhost over;
		/// then two instances sent SIGTERM at once: each exits within the stop time and logs no exception.
		/// </summary>
		[Fact]
		public void TwoInstancesStoppedAtOnceOrDuringATakeoverBothExit()
		{
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			ProgramRun[] runs = Start3(ports, Vhost("V", "A,B,C"));
			try
			{
				Ask(ports[0], 0, "start-node", "V", "A");
				for (int round = 0; round < 2; round++)
				{
					int mark = runs[1].Output.Length;
					kill(runs[0].Process.Id, 15);
					if (round == 0) WaitAfter(runs[1], mark, "Processing vhost relocation command: vhost-start-node V B");
					kill(runs[1].Process.Id, 15);
					Assert.True(runs[0].WaitForExit(30000), runs[0].Output);
					Assert.True(runs[1].WaitForExit(30000), runs[1].Output);
					Assert.All(runs.Take(2), run => Assert.DoesNotContain("Assertion failed", run.Output));
					Assert.All(runs.Take(2), run => Assert.DoesNotContain("NullReferenceException", run.Output));
					Assert.All(runs.Take(2), run => Assert.DoesNotContain("Stack overflow", run.Output));
					Assert.All(runs.Take(2), run => Assert.DoesNotContain("Caught exception", run.Output));
					Assert.All(runs.Take(2), run => Assert.DoesNotContain("Error [6001]", run.Output));
					mark = runs[2].Output.Length;
					runs[0].Start(null, "run-service", "-f");
					runs[1].Start(null, "run-service", "-f");
					WaitAfter(runs[2], mark, "Group app: members A,B,C");
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message + "\n" + string.Join("\n", runs.Select(run => run.Output)), e);
			}
			finally
			{
				foreach (ProgramRun run in runs) run.Dispose();
			}
		}

		/// <summary>
		/// Two instances of a cluster that are cut off from each other, sharing one witness folder:
		/// the coordinator's start of a vhost goes ahead only on the one that holds the witness,
		/// and on the other once the first has stopped.
		/// </summary>
		[Fact]
		public void AVhostStartsOnlyWhereTheWitnessIsHeld()
		{
			string share = Path.Combine(Path.GetTempPath(), "witness-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(share);
			string config = "<setting name='witness.interval' value='1'/>", witnesses = "<witnesses><witness path='" + share + "'/></witnesses>";
			int a = ClusterMonitorTests.FreePort(), b = ClusterMonitorTests.FreePort();
			// Two coordinators of one cluster (its id names the witness file) that do not see each other.
			string id = Guid.NewGuid().ToString();
			try
			{
				using (ProgramRun nodeA = CoordinatorTests.Node("A", a, Vhost("V", "A,B"), config, witnesses, id))
				{
					Assert.True(nodeA.WaitForOutput("Cluster quorum acquired"), nodeA.Output);
				Assert.True(File.Exists(Path.Combine(share, id + ".txt")), nodeA.Output);
					using (ProgramRun nodeB = CoordinatorTests.Node("B", b, Vhost("V", "A,B"), config, witnesses, id))
					{
						Assert.True(nodeB.WaitForOutput("Denied: " + share), nodeB.Output);
						Assert.Equal("Vhost started", Ask(a, 0, "vhost-start-node", "V", "A").d()[0]);
						Assert.Equal("Target is currently unable to accommodate virtual host: excluded by witness", Ask(b, 1, "vhost-start-node", "V", "B").d()[0]);
						nodeA.Dispose();
						Assert.True(nodeB.WaitForOutput("Cluster quorum acquired"), nodeB.Output);
						Assert.Equal("Vhost started", Ask(b, 0, "vhost-start-node", "V", "B").d()[0]);
						Assert.Equal("A:,B:Active", Nodes(nodeB, "V"));
					}
				}
			}
			finally
			{
				Directory.Delete(share, true);
			}
		}

		/// <summary>
		/// Members B and C; A is lost. V1 (A, C, B) goes to the first of its list that is left; V2,
		/// frozen on A, stays; V3 goes back to B (autofailback); V4, stopped, stays stopped; V5's
		/// service needs 100 MB, which B's ALLOC size (50 MB) has not, so it goes to C.
		/// </summary>
		[Fact]
		public void PlacementFollowsThePriorityListLeavesFrozenAndStoppedVhostsAndSizesNodes()
		{
			ClusterManager config = ClusterManager.FromXmlString("<rss version='2.0'><vhosts>" + Vhost("V1", "A:Active,C,B") + Vhost("V2", "A:Frozen,B,C") +
				Vhost("V3", "B,C:Active", "autofailback='True'") + Vhost("V4", "B,C") + Vhost("V5", "A:Active,B,C").Replace("</vhost>", "<service name='web' status='Active'/></vhost>") +
				"</vhosts><policies><policy type='ALLOC' id='n' counter='alloc-node-memory' objectname='B' threshold='50'/>" +
				"<policy type='ALLOC' id='s' counter='alloc-service-memory' objectname='web' vhost='V5' threshold='100'/></policies></rss>");
			CoordinatorHost host = new CoordinatorHost((id, severity, format, args) => { });
			ClusterCommandProcessor coordinator = host.Processor = new ClusterCommandProcessor(host, "B");
			try
			{
				ClusterConnection.ClusterMembersChangedArgs members = new ClusterConnection.ClusterMembersChangedArgs { ajt = true };
				members.A.AddRange(new[] { "B", "C" });
				typeof(ClusterCommandProcessor).GetMethod("A", BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(ClusterConnection.ClusterMembersChangedArgs) }).Invoke(coordinator, new object[] { members });
				typeof(ClusterCommandProcessor).GetField("hasDeferredSync", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(coordinator, true);
				ClusterSnapshot snapshot = coordinator.PlanPlacements(new RequestContext(coordinator, null, coordinator, "B"), config);
				Assert.Equal(new[] { "V1 C", "V3 B", "V5 C" }, snapshot.Moves.Select(move => move.Key + " " + move.Value).OrderBy(move => move));
			}
			finally
			{
				host.Stop();
			}
		}
	}
}
