using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using ObtaLio.Systemd1;
using Stubs;
using Tmds.DBus;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The applications of a vhost (003 ClusterService, DockerInstance, FileShareInstance) run from
	/// the program's start against the systemd and docker stand-ins. The node N1 runs V1 (no
	/// addresses to bind) and is a passive node of V2. Not beside NodeWorkerTests: their blocking
	/// runs delay ExternalProcess's output events past the child's exit, which it then handles with
	/// no Status line seen (a race of ExternalProcess, not mended here).
	/// </summary>
	public class NodeApplicationTests
	{
		private static ProgramRun Node()
		{
			ProgramRun run = new ProgramRun("nodeName", "N1");
			Assert.Equal(0, run.Run(null, "vhost", "add-vhost", "V1", "", "N1"));
			Assert.Equal(0, run.Run(null, "vhost", "add-vhost", "V2", "", "N1,N2"));
			Assert.Equal(0, run.Run(null, "vhost", "start-node", "V1", "N1"));
			return run;
		}

		/// <summary>
		/// Runs the program and returns its exit code and what this run printed.
		/// </summary>
		private static (int, string) Run(ProgramRun run, params string[] args)
		{
			int from = run.Output.Length;
			int code = run.Run(null, args);
			return (code, run.Output.Substring(from));
		}

		private static XmlElement Element(ProgramRun run, string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(run.Folder, "config", "DxVhost.xml"));
			return (XmlElement)doc.SelectSingleNode("rss/vhosts/vhost[@name='V1']/" + path);
		}

		[Fact]
		public async Task ServiceUnitIsInstalledStartedStoppedAndRemovedAndAnUnknownUnitFails()
		{
			string units = Directory.CreateTempSubdirectory("units-").FullName;
			Directory.CreateDirectory(Path.Combine(units, "multi-user.target.wants"));
			File.WriteAllText(Path.Combine(units, "web.service"), "[Service]\nExecStart=/bin/true\n");
			File.CreateSymbolicLink(Path.Combine(units, "multi-user.target.wants", "web.service"), "../web.service");
			using (PrivateBus bus = new PrivateBus())
			using (Connection client = new Connection(bus.Address))
			using (ProgramRun run = Node())
			{
				await SystemdStandIn.StartAsync(bus.Address, units);
				await client.ConnectAsync();
				ISystemdManager manager = client.CreateProxy<ISystemdManager>("org.freedesktop.systemd1", "/org/freedesktop/systemd1");
				Func<Task<object>> state = async () => await client.CreateProxy<ISystemdUnit>("org.freedesktop.systemd1", await manager.GetUnitAsync("web.service")).GetAsync("ActiveState");
				run.BusAddress = bus.Address;

				Assert.Equal(0, Run(run, "service", "add-service", "V1", "web", "Web server", "false").Item1);
				Assert.Equal("active", await state());
				Assert.False(File.Exists(Path.Combine(units, "multi-user.target.wants", "web.service")));
				Assert.Equal("Active", Element(run, "service[@name='WEB']").GetAttribute("status"));
				Assert.Contains("Health monitor off: SVC:WEB", Run(run, "vhost", "freeze-vhost", "V1").Item2);
				Assert.Contains("Health monitor on: SVC:WEB", Run(run, "vhost", "unfreeze-vhost", "V1").Item2);

				Assert.Equal(0, Run(run, "service", "stop-service", "V1", "web").Item1);
				Assert.Equal("inactive", await state());
				Assert.Equal("", Element(run, "service[@name='WEB']").GetAttribute("status"));
				Assert.Equal(0, Run(run, "service", "start-service", "V1", "web").Item1);
				Assert.Equal("active", await state());
				Assert.Equal(0, Run(run, "service", "stop-service", "V1", "web").Item1);
				Assert.Equal(0, Run(run, "service", "remove-service", "V1", "web").Item1);
				Assert.Null(Element(run, "service"));

				(int code, string output) = Run(run, "service", "add-service", "V1", "nope", "");
				Assert.Equal(99, code);
				Assert.Contains("Info: org.freedesktop.systemd1.NoSuchUnit: Unit file NOPE.service does not exist.", output);
			}
			Directory.Delete(units, true);
		}

		[Fact]
		public async Task DockerContainerGetsItsDecodedParameterAndPortAndItsLogIsKeptWhenStoppedAndAMissingImageFails()
		{
			using PrivateBus bus = new PrivateBus();
			FirewallDStandIn firewall = await FirewallDStandIn.StartAsync(bus.Address);
			string docker = Directory.CreateTempSubdirectory("docker-").FullName;
			Directory.CreateDirectory(Path.Combine(docker, "images"));
			File.WriteAllText(Path.Combine(docker, "images", "0123456789ab.json"), "{\"Repository\": \"web\", \"Tag\": \"1\", \"Cmd\": [\"sh\", \"-c\", \"echo started $X; exec sleep 600\"]}");
			string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/docker"));
			string mount = Path.Combine(docker, "mnt", "data");
			using (ProgramRun run = Node())
			try
			{
				run.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
				run.Environment["DOCKER_STANDIN_DIR"] = docker;
				run.BusAddress = bus.Address;
				string config = Path.Combine(run.Folder, "config", "DxVhost.xml");
				File.WriteAllText(config, File.ReadAllText(config).Replace("</rss>", "<globalsettings><setting name='timeout.docker' value='1'/></globalsettings></rss>"));

				string secret = WebUtility.UrlEncode(Policy.ArgumentParser.b("X=s3cret"));
				(int code, string output) = Run(run, "docker", "add-docker", "V1", "web1", "-image|web:1@0123456789ab", "-p|8080:80", "-v|" + mount + ":/data", "-e|" + secret + "|true");
				Assert.Equal(0, code);
				Assert.Contains("docker args: run --name WEB1 -p 8080:80 -v " + mount + ":/data -e **** -d 0123456789ab", output);
				Assert.True(Directory.Exists(mount));
				Assert.Contains("\"Running\": true", File.ReadAllText(Path.Combine(docker, "containers", "WEB1.json")));
				Assert.Equal("true", Element(run, "docker[@name='WEB1']/param[@name='-e']").GetAttribute("encrypted"));
				Assert.Equal(new[] { "8080/tcp" }, firewall.RuntimePorts("public"));

				Assert.Equal(0, Run(run, "docker", "stop-docker", "V1", "web1").Item1);
				Assert.False(File.Exists(Path.Combine(docker, "containers", "WEB1.json")));
				Assert.Empty(firewall.RuntimePorts("public"));
				Assert.Contains(Directory.GetFiles(Path.Combine(run.Folder, "config"), "docker_WEB1_*.log"), log => File.ReadAllText(log) == "started s3cret\n");

				(code, output) = Run(run, "docker", "set-docker-image", "V1", "web1", "web:2@fedcba987654");
				Assert.Equal(22, code);
				Assert.Contains("Info: docker failed with status 125: Unable to find image 'fedcba987654' locally", output);
				Assert.Equal("web:2@fedcba987654", Element(run, "docker[@name='WEB1']").GetAttribute("image"));
			}
			finally
			{
				run.Run(null, "docker", "remove-docker", "V1", "web1");
				Directory.Delete(docker, true);
			}
		}

		[Fact]
		public void UpdateShareWritesGrantsAndOptionsAndItsGrantCheckFailsOnLinux()
		{
			using (ProgramRun run = Node())
			{
				(int code, string output) = Run(run, "fileshare", "add-fileshare", "V1", "DOCS=/srv/docs");
				Assert.Equal(1, code);
				Assert.Contains("Info: [DOCS] File share is not supported on " + Path.Combine(run.Folder, "data"), output);

				Assert.Equal(0, Run(run, "share", "update-share", "V1", "docs", "/grant:everyone,full", "/grant:ops,read", "/users:5", "/remark:Team").Item1);
				XmlElement share = Element(run, "fileshare[@name='DOCS']");
				Assert.Equal(new[] { "/srv/docs", "Team", "False", "5", "True" }, new[] { "path", "comment", "allowmaximum", "maximumallowed", "writable" }.Select(share.GetAttribute));
				Assert.Equal(new[] { "everyone,FULL", "ops,READ" }, share.SelectNodes("grants/grant").Cast<XmlNode>().Select(grant => grant.InnerText));

				// On a passive node the grants' accounts are checked: NTAccount, which Linux lacks.
				run.Run(null, "share", "add-share", "V2", "PUB=/srv/pub");
				(code, output) = Run(run, "share", "update-share", "V2", "pub", "/grant:everyone,full");
				Assert.Equal(1, code);
				Assert.Contains("Info: Failed to resolve user/group account(s), please verify that the name(s) are valid: \"everyone\": Windows Principal functionality is not supported on this platform.\n", output.Replace("\r", ""));
			}
		}
	}
}
