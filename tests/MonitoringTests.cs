using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
	}
}
