using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using AuthServices;
using Xunit;

namespace Tests
{
	public class NodeWorkerTests
	{
		private static XmlDocument Vhosts(ProgramRun run)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(run.Folder, "config", "DxVhost.xml"));
			return doc;
		}

		internal static string Sh(string command)
		{
			using (Process process = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { RedirectStandardOutput = true }))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void VhostCommandsEditDxVhostAndAnUnknownVhostFails()
		{
			using (ProgramRun run = new ProgramRun("nodeName", "N1"))
			{
				Assert.Equal(0, run.Run(null, "vhost", "add-vhost", "v1", "10.0.0.5,*10.0.0.6", "n1,n2"));
				Assert.Equal(0, run.Run(null, "vhost", "add-vhost", "v2", "10.0.0.7", "VHOST:V1,n2"));
				Assert.Equal(0, run.Run(null, "vhost", "add-node", "v1", "n3"));
				Assert.Equal(0, run.Run(null, "vhost", "set-vhost-priority", "v1", "7"));
				Assert.Equal(0, run.Run(null, "vhost", "rename-vhost", "v1", "v3"));
				XmlDocument doc = Vhosts(run);
				XmlElement renamed = (XmlElement)doc.SelectSingleNode("rss/vhosts/vhost[@name='V3']");
				Assert.Equal("7", renamed.GetAttribute("priority"));
				Assert.Equal("10.0.0.5,*10.0.0.6", renamed.SelectSingleNode("vip").InnerText);
				Assert.Equal(new[] { "N1", "N2", "N3" }, renamed.SelectNodes("nodes/node").Cast<XmlElement>().Select(node => node.GetAttribute("name")));
				Assert.NotNull(doc.SelectSingleNode("rss/vhosts/vhost[@name='V2']/nodes/node[@name='VHOST:V3']"));
				Assert.Contains("Status: 0\nInfo: RenameVhost completed with status 0\nOperation Finished", run.Output.Replace("\r", ""));
				// N1 does not run V1: no vhost check is turned on.
				Assert.DoesNotContain("Health monitor on: VH:", run.Output);

				Assert.Equal(1, run.Run(null, "vhost", "add-node", "nope", "n4"));
				Assert.Contains("Info: Vhost does not exist", run.Output);
				Assert.Equal(1, run.Run(null, "vhost", "add-vhost", "v2", "10.0.0.8", "n1"));
				Assert.Contains("Info: [V2] already exists.", run.Output);
				Assert.Equal(1, run.Run(null, "vhost", "set-vhost-ilbports", "nope", "1433"));
				Assert.Contains("Info: Vhost nope was not found in the configuration", run.Output);
			}
		}

		[Fact]
		public void StartNodeBindsTheVirtualIpInANamespaceAndStopNodeUnbindsIt()
		{
			string ns = "clusterd-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Sh("ip netns add " + ns + " && ip netns exec " + ns + " sh -c 'ip link set lo up && ip link add va type veth peer name vb && ip link set va up && ip link set vb up && ip addr add 10.77.0.1/24 dev va'");
			try
			{
				using (ProgramRun run = new ProgramRun("nodeName", "N1"))
				{
					run.Prefix = new[] { "ip", "netns", "exec", ns };
					Assert.Equal(0, run.Run(null, "vhost", "add-vhost", "V1", "10.77.0.50", "N1,N2"));
					Assert.Equal(0, run.Run(null, "vhost", "start-node", "V1", "N1"));
					Assert.Contains("inet 10.77.0.50/24", Sh("ip netns exec " + ns + " ip -o addr show dev va"));
					Assert.Equal("Active", ((XmlElement)Vhosts(run).SelectSingleNode("//node[@name='N1']")).GetAttribute("status"));
					Assert.Contains("Configuration change: 0,4,N1,0,V1", run.Output);
					Assert.Contains("Info: Task: V1 is started.", run.Output);

					// A frozen vhost is not stopped, and the stop says so.
					Assert.Equal(0, run.Run(null, "vhost", "freeze-vhost", "V1"));
					Assert.Equal(1, run.Run(null, "vhost", "stop-node", "V1"));
					Assert.Contains("Info: Vhost V1 is frozen", run.Output);
					Assert.Contains("inet 10.77.0.50/24", Sh("ip netns exec " + ns + " ip -o addr show dev va"));
					Assert.Equal(0, run.Run(null, "vhost", "unfreeze-vhost", "V1"));
					Assert.Equal(0, run.Run(null, "vhost", "stop-node", "V1"));
					Assert.DoesNotContain("10.77.0.50", Sh("ip netns exec " + ns + " ip -o addr show dev va"));
					Assert.Equal("", ((XmlElement)Vhosts(run).SelectSingleNode("//node[@name='N1']")).GetAttribute("status"));
				}
			}
			finally
			{
				Sh("ip netns del " + ns);
			}
		}

		/// <summary>
		/// The log of the processes under test: not read.
		/// </summary>
		private sealed class Logger : Cluster.ILogger
		{
			void Cluster.ILogger.Log(string format, params object[] args) { }
			void Cluster.ILogger.Log(int code, string format, params object[] args) { }
			void Cluster.ILogger.Warning(int code, string format, params object[] args) { }
			void Cluster.ILogger.Error(int code, string format, params object[] args) { }
			void Cluster.ILogger.Error(Exception exc) { }
			void Cluster.ILogger.Log(int code, Cluster.Tier source, string format, params object[] args) { }
		}

		[Fact]
		public void SchedulerRunsWorkerCommandsOneAtATimeAndParsesTheirResults()
		{
			using (ProgramRun run = new ProgramRun())
			using (Cluster.ProcessDispatcher dispatcher = new Cluster.ProcessDispatcher())
			{
				dispatcher.A();
				Logger logger = new Logger();
				ProcessScheduler scheduler = new ProcessScheduler(logger);
				List<string> events = new List<string>();
				var results = new Dictionary<string, Policy.CommandMessage>();
				var processes = new List<ExternalProcess>();
				foreach (string command in new[] { "add-vhost V1 10.0.0.5 N1", "add-node NOPE N2" })
				{
					ExternalProcess process = new ExternalProcess(logger, dispatcher, null, "dotnet", Path.Combine(run.Folder, "clusterd.dll") + " vhost " + command);
					process.CaptureOutput = true;
					process.AddStarted(p => { lock (events) events.Add("start " + command); });
					process.AddConfigUpdated(p => { lock (events) events.Add("updated " + command); });
					process.AddCompleted((p, result) => { lock (events) { events.Add("done " + command); results[command] = result; } });
					processes.Add(process);
				}
				foreach (ExternalProcess process in processes)
					scheduler.Enqueue(process);
				foreach (ExternalProcess process in processes)
					process.WaitForClosed();

				Assert.Equal(new[] { "start add-vhost V1 10.0.0.5 N1", "updated add-vhost V1 10.0.0.5 N1", "done add-vhost V1 10.0.0.5 N1", "start add-node NOPE N2", "done add-node NOPE N2" }, events);
				Assert.Equal(0, results["add-vhost V1 10.0.0.5 N1"].GetStatus());
				Assert.Equal(new[] { "AddVhost completed with status 0" }, results["add-vhost V1 10.0.0.5 N1"].GetArguments());
				Assert.Equal(1, results["add-node NOPE N2"].GetStatus());
				Assert.Equal(new[] { "Vhost does not exist", "AddNode completed with status 1" }, results["add-node NOPE N2"].GetArguments());
			}
		}

		[Fact]
		public void ClosingAJobEndsWhatItsChildLeftRunning()
		{
			string pidFile = Path.Combine(Path.GetTempPath(), "job-" + Guid.NewGuid().ToString("N"));
			using (Cluster.ProcessDispatcher dispatcher = new Cluster.ProcessDispatcher())
			{
				dispatcher.A();
				ExternalProcess process = new ExternalProcess(new Logger(), dispatcher, null, "sh", "-c \"sleep 60 >/dev/null & echo $! > " + pidFile + "; echo Status: 0\"");
				process.JobHandle = new Cluster.JobHandle();
				process.CaptureOutput = true;
				process.Start();
				process.WaitForClosed();
			}
			string pid = File.ReadAllText(pidFile).Trim();
			File.Delete(pidFile);
			string stat = "/proc/" + pid + "/stat";
			Stopwatch watch = Stopwatch.StartNew();
			while (File.Exists(stat) && File.ReadAllText(stat).Split(' ')[2] != "Z" && watch.ElapsedMilliseconds < 5000)
				System.Threading.Thread.Sleep(50);
			Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Split(' ')[2] == "Z", "the job's sleep still runs");
		}
	}
}
