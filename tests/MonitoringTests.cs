using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using App.Networking;
using Monitoring;
using Xunit;

namespace Tests
{
	public class MonitoringTests
	{
		private static ulong StatusKb(int pid, string field)
		{
			string line = File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith(field + ":"));
			return ulong.Parse(line.Substring(field.Length + 1).Trim().Split(' ')[0]);
		}

		/// <summary>
		/// Two samples a second apart over this machine's /proc: the whole system while 64 MB go over
		/// loopback, and a service whose one process (a busy shell) its systemd cgroup lists.
		/// </summary>
		[Fact]
		public void SamplerReadsSystemAndServiceFiguresFromProc()
		{
			string service = "clusterd-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string cgroup = "/sys/fs/cgroup/systemd/system.slice/" + service + ".service";
			Assert.True(Directory.Exists("/sys/fs/cgroup/systemd"), "the cgroup v1 systemd hierarchy the sampler reads is not mounted");
			bool madeSlice = !Directory.Exists(Path.GetDirectoryName(cgroup));
			Directory.CreateDirectory(cgroup);
			Process busy = Process.Start(new ProcessStartInfo("sh", "-c \"while :; do :; done\""));
			try
			{
				File.WriteAllText(Path.Combine(cgroup, "cgroup.procs"), busy.Id.ToString());
				using (PerformanceSampler sampler = new PerformanceSampler())
				{
					Thread.Sleep(200);
					sampler.TakeSample();
					Stopwatch watch = Stopwatch.StartNew();
					const int total = 64 << 20;
					TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
					listener.Start();
					using (TcpClient client = new TcpClient())
					{
						client.Connect((IPEndPoint)listener.LocalEndpoint);
						using (TcpClient server = listener.AcceptTcpClient())
						{
							Thread reader = new Thread(() => { byte[] b = new byte[65536]; int n = 0; while (n < total) n += server.GetStream().Read(b, 0, b.Length); });
							reader.Start();
							byte[] block = new byte[65536];
							for (int sent = 0; sent < total; sent += block.Length)
								client.GetStream().Write(block, 0, block.Length);
							reader.Join();
						}
					}
					listener.Stop();
					Thread.Sleep(Math.Max(0, 1000 - (int)watch.ElapsedMilliseconds));
					Assert.True(sampler.TakeSample());
					double seconds = watch.Elapsed.TotalSeconds;
					EndpointHelper system = sampler.ComputeSystemSample();
					Dictionary<string, EndpointHelper> services = sampler.ComputeServiceSamples(new[] { service });

					Assert.InRange(system.CpuPercent, 100.0 / PerformanceSampler.ProcessorCount() / 2, 100);
					ulong memTotal = ulong.Parse(File.ReadAllLines("/proc/meminfo")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
					Assert.InRange(system.WorkingSetKb, 1u, (uint)memTotal);
					Assert.True(system.bhj > 0);
					// loopback counts each byte received and sent: 2 x 64 MB within about a second
					Assert.InRange(system.NetworkBytes, (ulong)(2.0 * total / seconds / 2), (ulong)(2.0 * total / seconds * 2 + (16 << 20)));

					EndpointHelper figures = services[service];
					Assert.InRange(figures.CpuPercent, 100.0 / PerformanceSampler.ProcessorCount() / 2, 100);
					Assert.Equal(StatusKb(busy.Id, "VmSize"), (ulong)figures.PeakWorkingSetKb);
					Assert.InRange(figures.WorkingSetKb, StatusKb(busy.Id, "VmRSS") / 2, StatusKb(busy.Id, "VmRSS"));
				}
			}
			finally
			{
				File.WriteAllText("/sys/fs/cgroup/systemd/cgroup.procs", busy.Id.ToString());
				busy.Kill();
				busy.WaitForExit();
				Directory.Delete(cgroup);
				if (madeSlice)
					Directory.Delete(Path.GetDirectoryName(cgroup));
			}
		}

		private static EndpointHelper Cpu(double percent)
		{
			return new EndpointHelper { CpuPercent = percent, WorkingSetKb = (uint)percent };
		}

		/// <summary>
		/// Windows of 3 and 2 samples over one buffer; the second joins when four samples are stored.
		/// </summary>
		[Fact]
		public void WindowsAverageTheirLastSamples()
		{
			RingBuffer buffer = new RingBuffer(new string[0]);
			SampleWindow three = new SampleWindow { WindowSize = 3 };
			buffer.Subscribe(three);
			buffer.Push(Cpu(10));
			buffer.Push(Cpu(20));
			Assert.False(three.IsFull);
			Assert.Equal(15, three.Average.CpuPercent);
			buffer.Push(Cpu(30));
			buffer.Push(Cpu(40));
			Assert.True(three.IsFull);
			Assert.Equal(30, three.Average.CpuPercent);

			SampleWindow two = new SampleWindow { WindowSize = 2 };
			buffer.Subscribe(two);
			Assert.True(two.IsFull);
			Assert.Equal(35, two.Average.CpuPercent);
			buffer.Push(Cpu(50));
			buffer.Push(Cpu(60));
			Assert.Equal(55, two.Average.CpuPercent);
			Assert.Equal(55u, two.Average.WorkingSetKb);
			Assert.Equal(50, three.Average.CpuPercent);
		}

		/// <summary>
		/// The machine as PolicyManager's sampler sees it: the processor busy for the percentage of the
		/// last Step, all of it in process 1, which every service's cgroup lists. The sampler's thread
		/// takes one sample per step instead of one a second.
		/// </summary>
		public class ScriptedCounters : CounterProvider
		{
			public static readonly Queue<double> Steps = new Queue<double>();
			private ulong time, idle, used;
			private double busy;

			public override DateTime GetCurrentTime() { return DateTime.Now; }
			public override Dictionary<string, uint[]> MapProcessIds(IEnumerable<string> names) { return names.ToDictionary(n => n, n => new uint[] { 1 }); }
			public override Dictionary<uint, ThreadStat> ReadThreadStats(HashSet<uint> processIds) { return new Dictionary<uint, ThreadStat>(); }
			public override EndpointHelper ReadSystemSample() { return default(EndpointHelper); }
			public override SampleSink OpenHandle(string name, uint processId) { return null; }
			protected override void ReleaseResources(bool disposing) { }

			public override Dictionary<uint, ProcessRecord> ReadCounters(out ulong now)
			{
				time += 1000;
				idle += (ulong)(1000 - busy * 10);
				used += (ulong)(busy * 10);
				now = time;
				return new Dictionary<uint, ProcessRecord> {
					{ 0, new ProcessRecord { Snapshot = new ProcessSnapshot { CpuTime = idle } } },
					{ 1, new ProcessRecord { ProcessId = 1, Snapshot = new ProcessSnapshot { CpuTime = used } } } };
			}

			public override bool WaitForPulse(object syncRoot, int timeout)
			{
				while (!Monitor.Wait(syncRoot, 10))
					lock (Steps)
						if (Steps.Count > 0)
						{
							busy = Steps.Dequeue();
							return false;
						}
				return true;
			}
		}

		/// <summary>
		/// Hands the sampler one sample and returns once the policies have seen it.
		/// </summary>
		private static void Step(PolicyManager manager, double busy)
		{
			lock (ScriptedCounters.Steps)
				ScriptedCounters.Steps.Enqueue(busy);
			while (true)
			{
				lock (ScriptedCounters.Steps)
					if (ScriptedCounters.Steps.Count == 0)
						break;
				Thread.Sleep(5);
			}
			lock (manager.GetState()) { }
		}

		private const string Policies = "<dxvhost><vhosts><vhost name='v1'><nodes><node name='node1'/></nodes><service name='web'/></vhost></vhosts><policies>" +
			"<policy type='PERF' id='cpu' counter='processor-consumption' objectname='node1' threshold='{0}%' interval='2' />" +
			"<policy type='PERF' id='cpu-half' counter='processor-consumption' objectname='node1' threshold='80%' warnthreshold='50' interval='1' />" +
			"<policy type='PERF' id='cpu-other' counter='processor-consumption' objectname='node2' threshold='1%' interval='1' />" +
			"<policy type='ALLOC' id='web-cpu' counter='alloc-service-processor' objectname='web' vhost='v1' threshold='50%' interval='1' />" +
			"</policies></dxvhost>";

		private static ClusterManagement.ClusterManager Config(int threshold)
		{
			return ClusterManagement.ClusterManager.FromXmlString(string.Format(Policies, threshold));
		}

		/// <summary>
		/// Node-wide processor policies over scripted samples: a 2-sample average against 80% with the
		/// default warning factor (from 64%), one sample against 80% warning from 50%, and one for
		/// another node that never reports; then a raised threshold on reload gives the one return to
		/// Normal. The ALLOC policy of a service reports only while its application runs here, and
		/// the service's group gives its sample.
		/// </summary>
		[Fact]
		public void PolicyLevelsFollowAveragedSamplesAndWarnThreshold()
		{
			List<string> events = new List<string>();
			Type provider = PerformanceSampler.CounterProviderType;
			PerformanceSampler.CounterProviderType = typeof(ScriptedCounters);
			try
			{
				using (PolicyManager manager = new PolicyManager("NODE1"))
				{
					manager.AddEventHandler((type, id, target, level, message) => { lock (events) events.Add(type + " " + id + " " + target + " " + level); });
					manager.AddErrorHandler(ex => { lock (events) events.Add(ex.ToString()); });
					manager.AddSampleHandler((prefix, target, sample) => { });
					manager.LoadConfiguration(Config(80));
					Step(manager, 40);
					Step(manager, 40);
					Step(manager, 55);  // cpu averages 47.5; 55 is over 50% of 80
					Step(manager, 85);  // 70: warning; 85: critical
					Step(manager, 85);  // 85: critical, reported again
					Step(manager, 30);  // 57.5 and 30: normal, reported once
					Step(manager, 30);
					Assert.Equal(new[] {
						"PERF cpu-half NODE1 1",
						"PERF cpu NODE1 1", "PERF cpu-half NODE1 2",
						"PERF cpu NODE1 2", "PERF cpu-half NODE1 2",
						"PERF cpu NODE1 0", "PERF cpu-half NODE1 0" }, events);

					events.Clear();
					manager.LoadConfiguration(Config(60));
					Step(manager, 70);  // the window keeps the last 30: 50 is over 80% of 60
					Step(manager, 70);
					Assert.Equal(new[] { "PERF cpu NODE1 1", "PERF cpu NODE1 2" }, events.Where(e => e.StartsWith("PERF cpu ")));
					events.Clear();
					manager.LoadConfiguration(Config(100));
					Step(manager, 70);  // under 80% of 100
					Step(manager, 70);
					Assert.Equal(new[] { "PERF cpu NODE1 0" }, events.Where(e => e.StartsWith("PERF cpu ")));

					events.Clear();
					manager.EnableApplication("SVC:WEB");
					Step(manager, 45);
					Assert.Equal(45, manager.GetSample("SVC:WEB", "memory").CpuPercent);
					Assert.Equal(new[] { "ALLOC web-cpu WEB 1" }, events.Where(e => e.StartsWith("ALLOC")));
					manager.DisableApplication("SVC:WEB");
					Step(manager, 45);
					Assert.Equal(new[] { "ALLOC web-cpu WEB 1", "ALLOC web-cpu WEB 0" }, events.Where(e => e.StartsWith("ALLOC")));
				}
			}
			finally
			{
				PerformanceSampler.CounterProviderType = provider;
			}
		}

		[DllImport("libc.so.6")]
		private static extern int kill(int pid, int signal);

		/// <summary>
		/// run-service -f on a configuration with two node-wide free-memory policies: all of memory
		/// (this machine is below it) and 1 MB (it is above).
		/// </summary>
		[Fact]
		public void RunServiceLogsThePolicyThisNodeIsOver()
		{
			using (ProgramRun program = new ProgramRun("useDbus", "false", "nodeName", "node1"))
			{
				Directory.CreateDirectory(Path.Combine(program.Folder, "config"));
				File.WriteAllText(Path.Combine(program.Folder, "config", "DxVhost.xml"), "<dxvhost><policies>" +
					"<policy type='PERF' id='mem-over' counter='system-free-memory' objectname='node1' threshold='100%' />" +
					"<policy type='PERF' id='mem-under' counter='system-free-memory' objectname='node1' threshold='1' />" +
					"</policies></dxvhost>");
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("PERF policy mem-over on NODE1: level 2: Free memory: "), program.Output);
				Thread.Sleep(1500);
				kill(program.Process.Id, 15);
				Assert.True(program.Process.WaitForExit(30000), program.Output);
				Assert.Equal(0, program.Process.ExitCode);
				Assert.DoesNotContain("mem-under", program.Output);
				Assert.False(program.Output.Contains("Error"), program.Output);
			}
		}
	}
}
