using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using AuthServices;
using Cluster;
using DockerPlugin;
using ObtaLio.Systemd1;
using Policy;
using Stubs;
using Tmds.DBus;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A vhost's applications (004 VirtualHostAppBase and its plugins) from the program's start: two
	/// instances on 127.0.0.1, A running V1 and B running V2, commands sent as the admin client sends
	/// them; the coordinator runs the node workers on the members. The "dck" re-check with the
	/// licence granted is called directly, behind the check.
	/// </summary>
	public class ApplicationTests
	{
		private const string Vhosts = "<vhost name='V1' type='' priority='0'><vip></vip><nodes><node name='A' status=''/><node name='B' status=''/></nodes>{0}</vhost><vhost name='V2' type='' priority='0'><vip></vip><nodes><node name='A' status=''/><node name='B' status=''/></nodes>{0}</vhost>";

		private static ProgramRun[] Start2(int[] ports, Action<ProgramRun> prepare, string v1 = "", string settings = "")
		{
			ProgramRun[] runs = { CoordinatorTests.Node("A", ports[0], string.Format(Vhosts, v1), settings, prepare: prepare), null };
			runs[1] = CoordinatorTests.Node("B", ports[1], string.Format(Vhosts, v1), settings, prepare: prepare);
			Assert.Equal("Join successful", ClusterMonitorTests.Ask(ports[1], null, "join", "127.0.0.1:" + ports[0]).d()[0]);
			foreach (ProgramRun run in runs) Assert.True(run.WaitForOutput("Group app: members A,B"), run.Output);
			Ask(ports[1], 0, "start-node", "V1", "A");
			Ask(ports[1], 0, "start-node", "V2", "B");
			return runs;
		}

		private static string Ask(int port, int status, string name, params string[] args)
		{
			CommandMessage reply = ClusterMonitorTests.Ask(port, null, name, args);
			Assert.True(status == reply.D(), name + ": " + string.Join(" ", reply.d()));
			return string.Join(" ", reply.d());
		}

		/// <summary>
		/// The application's element in each instance's DxVhost.xml ("vhost/element" or "-").
		/// </summary>
		private static string[] Where(ProgramRun[] runs, string element, string name, string vhost = null)
		{
			return runs.Select(run =>
			{
				XmlDocument document = new XmlDocument();
				document.Load(Path.Combine(run.Folder, "config", "DxVhost.xml"));
				XmlElement found = (XmlElement)document.SelectSingleNode("//vhost" + (vhost == null ? "" : "[@name='" + vhost + "']") + "/" + element + "[@name='" + name + "']");
				return found == null ? "-" : ((XmlElement)found.ParentNode).GetAttribute("name") + " " + found.OuterXml;
			}).ToArray();
		}

		private static void Logged(ProgramRun[] runs, string text) =>
			ClusterMonitorTests.WaitFor(() => runs.Any(run => run.Output.Contains(text)), text + "\n" + string.Join("\n", runs.Select(run => run.Output)));

		[Fact]
		public async Task ServiceIsAddedStoppedStartedRehostedAndRemovedOnItsVhostsNodeAndAFailedAddOrStartIsUndone()
		{
			string units = Directory.CreateTempSubdirectory("units-").FullName;
			Directory.CreateDirectory(Path.Combine(units, "multi-user.target.wants"));
			File.WriteAllText(Path.Combine(units, "web.service"), "[Service]\nExecStart=/bin/true\n");
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			// Each node has its own systemd: a bus with the stand-in on it.
			PrivateBus[] buses = { new PrivateBus(), new PrivateBus() };
			Connection[] clients = buses.Select(bus => new Connection(bus.Address)).ToArray();
			for (int i = 0; i < 2; i++)
			{
				await SystemdStandIn.StartAsync(buses[i].Address, units);
				await clients[i].ConnectAsync();
			}
			Func<int, Task<string>> state = async node =>
			{
				try
				{
					ObjectPath unit = await clients[node].CreateProxy<ISystemdManager>("org.freedesktop.systemd1", "/org/freedesktop/systemd1").GetUnitAsync("web.service");
					return (string)await clients[node].CreateProxy<ISystemdUnit>("org.freedesktop.systemd1", unit).GetAsync("ActiveState");
				}
				catch (DBusException) { return "not loaded"; }
			};
			int next = 0;
			ProgramRun[] runs = Start2(ports, run => run.BusAddress = buses[next++].Address);
			try
			{
				int b = ports[1];
				Ask(b, 0, "add-service", "V1", "web", "Web server", "false");
				Assert.Equal("active", await state(0));
				Assert.NotEqual("active", await state(1));
				Assert.All(Where(runs, "service", "WEB"), where => Assert.StartsWith("V1 <service name=\"WEB\" status=\"Active\"", where));
				Logged(runs, "Alert APPSTARTUP V1\\SVC:WEB: Service WEB virtualization complete");
				Ask(b, 0, "stop-service", "V1", "web");
				Assert.Equal("inactive", await state(0));
				Ask(b, 0, "start-service", "V1", "web");
				Assert.Equal("active", await state(0));

				Assert.Equal("Rehost complete", Ask(b, 0, "rehost-service", "V1\\web", "V2\\web"));
				Assert.All(Where(runs, "service", "WEB"), where => Assert.StartsWith("V2 <service name=\"WEB\"", where));
				Assert.Equal(new[] { "inactive", "active" }, new[] { await state(0), await state(1) });
				Ask(b, 0, "remove-service", "V2", "web");
				Assert.Equal("inactive", await state(1));
				Assert.Equal(new[] { "-", "-" }, Where(runs, "service", "WEB"));

				// No unit NOPE: the add fails and is undone by a remove, which leaves no element; the
				// start of GONE (in V1, its unit gone) then fails on V1's node and is undone by a stop
				// on every member.
				Assert.Contains("Unit file NOPE.service does not exist.", Ask(b, 1, "add-service", "V1", "nope", "x", "false"));
				Logged(runs, "unwinding after command failure for add-service V1 nope");
				Assert.All(runs, run => Assert.True(run.WaitForOutput("service remove-service V1 nope exited with code 0"), run.Output));
				Assert.Equal(new[] { "-", "-" }, Where(runs, "service", "NOPE"));
				foreach (string file in runs.Select(run => Path.Combine(run.Folder, "config", "DxVhost.xml")))
					File.WriteAllText(file, new Regex("</nodes>").Replace(File.ReadAllText(file), "</nodes><service name=\"GONE\" status=\"\" />", 1));
				Ask(b, 0, "refresh");
				Ask(b, 1, "start-service", "V1", "gone");
				Logged(runs, "unwinding after command failure for start-service V1 gone");
				Assert.All(runs, run => Assert.True(run.WaitForOutput("service stop-service V1 gone started"), run.Output));
			}
			catch (Exception e)
			{
				throw new Exception(e.Message + "\n" + string.Join("\n", runs.Select(run => run.Output)), e);
			}
			finally
			{
				foreach (ProgramRun run in runs) run.Dispose();
				foreach (IDisposable item in clients.Concat<IDisposable>(buses)) item.Dispose();
			}
		}

		internal static string Images(params string[] images)
		{
			string folder = Directory.CreateTempSubdirectory("docker-").FullName;
			Directory.CreateDirectory(Path.Combine(folder, "images"));
			foreach (string image in images)
			{
				string[] parts = image.Split(' ');
				File.WriteAllText(Path.Combine(folder, "images", parts[0] + ".json"), "{\"Repository\": \"" + parts[1] + "\", \"Tag\": \"1\", \"Cmd\": [\"" + parts[2] + "\", \"60\"]}");
			}
			return folder;
		}

		internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/docker"));

		/// <summary>
		/// A has the images web, bad (its command exits) and db; B has web and bad.
		/// </summary>
		[Fact]
		public void DockerImagesAreThoseOfEveryMemberAnImageIsSetAndUndoneOnFailureAndUnlicensedImagesAreReported()
		{
			string[] docker = { Images("0123456789ab web sleep", "bbbbbbbbbbbb bad false", "dddddddddddd db sleep"), Images("0123456789ab web sleep", "bbbbbbbbbbbb bad false") };
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			int next = 0;
			ProgramRun[] runs = Start2(ports, run =>
			{
				run.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
				run.Environment["DOCKER_STANDIN_DIR"] = docker[next++];
			}, "", "<setting name='timeout.docker' value='1'/>");
			try
			{
				int a = ports[0];
				string images = Ask(a, 0, "vhost-get-docker-images", "V2");
				Assert.Contains("name=\"web\"", images);
				Assert.Contains("name=\"bad\"", images);
				Assert.DoesNotContain("name=\"db\"", images);

				Ask(a, 0, "add-docker", "V2", "web1", "-image|web:1");
				Assert.All(Where(runs, "docker", "WEB1"), where => Assert.Contains("image=\"web@0123456789ab\"", where));
				// V2 runs on B, not on the coordinator: the command is relayed to B.
				Assert.Contains("\"Running\": true", Ask(a, 0, "get-docker-detail", "V2", "web1"));
				// The licence check ("DCK") is refused: the re-check reports the image unlicensed.
				Logged(runs, "Volume dck:web@0123456789ab: Docker feature not licensed");

				Assert.Equal("db:1 image does not exist on all nodes.", Ask(a, 5, "vhost-set-docker-image", "V2", "web1", "db:1"));
				Assert.Equal("Set docker image failed", Ask(a, 1, "vhost-set-docker-image", "V2", "web1", "bad:1"));
				Logged(runs, "Set image (bad:1) of docker WEB1 failed");
				Assert.True(runs[1].WaitForOutput("docker set-docker-image V2 web1 web@0123456789ab started"), runs[1].Output);
				Assert.All(Where(runs, "docker", "WEB1"), where => Assert.Contains("image=\"web@0123456789ab\"", where));
			}
			catch (Exception e)
			{
				throw new Exception(e.Message + "\n" + string.Join("\n", runs.Select(run => run.Output)), e);
			}
			finally
			{
				foreach (ProgramRun run in runs) run.Dispose();
				foreach (string folder in docker) RemoveContainer(folder);
			}
		}

		internal static void RemoveContainer(string folder, string names = "WEB1")
		{
			System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Stubs, "docker"), "rm -f " + names) { RedirectStandardError = true };
			start.Environment["DOCKER_STANDIN_DIR"] = folder;
			using (System.Diagnostics.Process remove = System.Diagnostics.Process.Start(start)) remove.WaitForExit();
		}

		[Fact]
		public void ShareUpdateRunsOnTheMembersAndFailsWhereAGrantCannotBeResolvedAndNoShareIsListed()
		{
			int[] ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			ProgramRun[] runs = Start2(ports, null, "<fileshare name='DATA' path='/srv/data' comment='old' cache='auto' writable='True'/>");
			try
			{
				int b = ports[1];
				Assert.Equal("Update share completed", Ask(b, 0, "update-share", "V1", "data", "/remark:hello"));
				Assert.All(Where(runs, "fileshare", "DATA"), where => Assert.Contains("comment=\"hello\" cache=\"auto\"", where));
				// A, V2's passive node, checks the account of the grant named and fails: V2's DATA, which
				// lacked options the update writes, is put back as it was, and V1's DATA is untouched.
				string[] before = Where(runs, "fileshare", "DATA").Concat(Where(runs, "fileshare", "DATA", "V2")).ToArray();
				Assert.StartsWith("Update share failed: A: Failed to resolve user/group account(s)", Ask(b, 1, "update-share", "V2", "data", "/remark:new", "/users:2", "/grant:bob,full"));
				Assert.Equal(before, Where(runs, "fileshare", "DATA").Concat(Where(runs, "fileshare", "DATA", "V2")));
				Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><fileshares />", Ask(b, 0, "get-fileshares"));
				Assert.Equal("false", Ask(b, 0, "is-fileshare", "V1"));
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
	}

	/// <summary>
	/// The process's PATH and DOCKER_STANDIN_DIR lead to the docker stand-in meanwhile.
	/// </summary>
	[Collection("docker stand-in")]
	public class DockerRecheckTests
	{
		/// <summary>
		/// Behind the licence check: DockerCommands with "DCK" granted lists the engine's images
		/// (the docker stand-in) and reports the referenced image it lacks.
		/// </summary>
		[Fact]
		public void BehindTheLicenceCheckTheRecheckReportsOnlyTheMissingImage()
		{
			string docker = ApplicationTests.Images("0123456789ab web sleep");
			StringBuilder log = new StringBuilder();
			CoordinatorHost host = new CoordinatorHost((id, severity, format, args) => { lock (log) log.AppendLine(string.Format(format, args)); });
			ClusterCommandProcessor coordinator = host.Processor = new ClusterCommandProcessor(host, "A");
			DockerCommands commands = new DockerCommands(coordinator);
			string path = Environment.GetEnvironmentVariable("PATH");
			try
			{
				Environment.SetEnvironmentVariable("PATH", ApplicationTests.Stubs + ":" + path);
				Environment.SetEnvironmentVariable("DOCKER_STANDIN_DIR", docker);
				typeof(DockerCommands).GetField("isLicensed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(commands, true);
				HashSet<string> names = (HashSet<string>)typeof(DockerCommands).GetField("imageNames", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(commands);
				names.UnionWith(new[] { "web@0123456789ab", "gone@aaaaaaaaaaaa" });
				typeof(DockerCommands).GetMethod("RefreshImagePresence", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(commands, null);
				Assert.Contains("Volume dck:gone@aaaaaaaaaaaa: Missing container image: gone@aaaaaaaaaaaa", log.ToString());
				Assert.DoesNotContain("web@", log.ToString());
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
				Environment.SetEnvironmentVariable("DOCKER_STANDIN_DIR", null);
			}
		}
	}
}
