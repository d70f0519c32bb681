using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using App.Networking;
using ClusterManagement;
using Monitoring;
using Xunit;

namespace Tests
{
	/// <summary>
	/// 002's alert actions (AlertMonitor): mail, script, qos and FILTER digests. Mail goes to the
	/// SMTP receiver .ci/run starts on 127.0.0.1:2525, which keeps each message in the Maildir
	/// /var/mail/clusterd; each test names its cluster (cluster.description) with a token of its own
	/// and reads back the mails that carry it.
	/// </summary>
	public class AlertActionTests
	{
		private const string Maildir = "/var/mail/clusterd/new";

		private const string NodeOver = "counter='system-free-memory' objectname='node1' threshold='100%'";

		[DllImport("libc.so.6")]
		private static extern int kill(int pid, int signal);

		private static string Token() => "c" + Guid.NewGuid().ToString("N");

		/// <summary>
		/// The mails that carry the token, folded header lines joined and quoted-printable line ends undone.
		/// </summary>
		private static List<string> Mails(string token)
		{
			return Directory.GetFiles(Maildir).Select(File.ReadAllText).Where(m => m.Contains(token))
				.Select(m => m.Replace("\n ", " ").Replace("=\n", "").Replace("=0A", "\n")).ToList();
		}

		private static string Settings(string token, int smtpPort, string policies, string extra = "")
		{
			return "<dxvhost><smtp server='127.0.0.1' port='" + smtpPort + "' email='cluster@localhost'/>" +
				"<globalsettings><setting name='cluster.description' value='" + token + "'/><setting name='interval.eventfilter' value='1'/></globalsettings>" +
				extra + "<policies>" + policies + "</policies></dxvhost>";
		}

		/// <summary>
		/// run-service -f as node1 of a cluster whose XML has NODE1 and NODE3 active, NODE2 down.
		/// </summary>
		private static ProgramRun Service(string settings)
		{
			ProgramRun program = new ProgramRun("useDbus", "false", "nodeName", "node1");
			Directory.CreateDirectory(Path.Combine(program.Folder, "config"));
			File.WriteAllText(Path.Combine(program.Folder, "config", "DxVhost.xml"), settings.Replace("{folder}", program.Folder));
			File.WriteAllText(Path.Combine(program.Folder, "DxCluster.xml"), "<cluster><nodes><node name='NODE1' status='active'/><node name='NODE2' status='down'/><node name='NODE3' status='Active'/></nodes></cluster>");
			return program;
		}

		private static void Stop(ProgramRun program)
		{
			kill(program.Process.Id, 15);
			Assert.True(program.WaitForExit(30000), program.Output);
			Assert.Equal(0, program.Process.ExitCode);
		}

		[Fact]
		public void PerfPolicyOverItsThresholdMailsItsContactOnceAtOnce()
		{
			string token = Token();
			using (ProgramRun program = Service(Settings(token, 2525, "<policy type='PERF' id='mem-over' " + NodeOver + "><action type='email' value='ops@localhost'/></policy>")))
			{
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("PERF policy mem-over on NODE1: level 2"), program.Output);
				Assert.True(program.WaitForOutput("Message sent to ops@localhost", 3000), program.Output);
				Thread.Sleep(2500); // more level-2 events, no more mail
				Stop(program);
				string mail = Assert.Single(Mails(token));
				Assert.Contains("To: ops@localhost", mail);
				Assert.Contains("Subject: " + token + " Alert: MEMORY policy for host NODE1 was raised or triggered", mail);
			}
		}

		[Fact]
		public void RefusingSmtpServerIsLoggedAndTheServiceGoesOn()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			using (ProgramRun program = Service(Settings(Token(), closed, "<policy type='PERF' id='mem-over' " + NodeOver + "><action type='email' value='ops@localhost'/></policy>")))
			{
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("Could not send alert email: "), program.Output);
				int sampled = program.Output.Split("level 2").Length;
				Thread.Sleep(1500);
				Assert.True(program.Output.Split("level 2").Length > sampled, program.Output);
				Stop(program);
			}
		}

		[Fact]
		public void ScriptActionRunsInItsFolderAndLogsItsExitCode()
		{
			using (ProgramRun program = Service(Settings(Token(), 2525,
				"<policy type='PERF' id='mem-over' " + NodeOver + "><action type='script' value='{folder}/scripts/on-alert.sh mem-over'/></policy>" +
				"<policy type='PERF' id='mem-gone' " + NodeOver + "><action type='script' value='{folder}/gone.sh'/></policy>")))
			{
				string scripts = Path.Combine(program.Folder, "scripts");
				Directory.CreateDirectory(scripts);
				File.WriteAllText(Path.Combine(scripts, "on-alert.sh"), "#!/bin/sh\necho \"$(pwd) $1\" > ran.txt\nexit 3\n");
				File.SetUnixFileMode(Path.Combine(scripts, "on-alert.sh"), (UnixFileMode)0x1ed);
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("Script \"" + scripts + "/on-alert.sh mem-over\" for policy mem-over terminated with exit code 3"), program.Output);
				Assert.True(program.WaitForOutput("Could not start script \"" + program.Folder + "/gone.sh\""), program.Output);
				Stop(program);
				Assert.Equal(scripts + " mem-over", File.ReadAllText(Path.Combine(scripts, "ran.txt")).Trim());
			}
		}

		/// <summary>
		/// v1 and v2 are active here, v3 on NODE3; only v1 has another node (NODE3) that is active.
		/// </summary>
		[Fact]
		public void QosNamesTheVhostActiveHereThatAnotherActiveNodeCanTake()
		{
			string vhosts = "<vhosts>" +
				"<vhost name='v1'><nodes><node name='node1' status='active'/><node name='node3'/></nodes><service name='web' status='active'/></vhost>" +
				"<vhost name='v2'><nodes><node name='node1' status='active'/><node name='node2'/></nodes><service name='db' status='active'/></vhost>" +
				"<vhost name='v3'><nodes><node name='node3' status='active'/><node name='node1'/></nodes><service name='x' status='active'/></vhost></vhosts>";
			using (ProgramRun program = Service(Settings(Token(), 2525, "<policy type='PERF' id='mem-over' " + NodeOver + "><action type='qos' value='1'/></policy>", vhosts)))
			{
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("QoS: vhost V1 is to move to another node"), program.Output);
				Thread.Sleep(1000);
				Stop(program);
				Assert.DoesNotContain("vhost V2", program.Output);
				Assert.DoesNotContain("vhost V3", program.Output);
			}
		}

		[Fact]
		public void FilterDigestMailsMatchingEventsWithTheActiveNodes()
		{
			string token = Token();
			using (ProgramRun program = Service(Settings(token, 2525, "<policy type='PERF' id='mem-over' " + NodeOver + "/>" +
				"<policy type='FILTER' id='digest'><action type='email' value='digest@localhost'/><filter>alerttype=PERF,severity&gt;1</filter></policy>" +
				"<policy type='FILTER' id='other'><action type='email' value='other@localhost'/><filter>alerttype=SYSTEM</filter></policy>")))
			{
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("Message sent to digest@localhost"), program.Output);
				Thread.Sleep(2000);
				Stop(program);
				string mail = Assert.Single(Mails(token));
				Assert.Contains("To: digest@localhost", mail);
				Assert.Contains("Subject: " + token + " Event: Performance alert for ", mail);
				Assert.Contains("on system NODE1: Free memory: ", mail);
				Assert.Contains("Current active node(s): NODE1, NODE3\n", mail);
			}
		}

		/// <summary>
		/// A SYSTEM alert raised, cleared and raised again within 5 s gives one mail, 5 s after the
		/// last raise.
		/// </summary>
		[Fact]
		public void SystemAlertMailIsDebouncedFiveSeconds()
		{
			string token = Token();
			using (AlertMonitor monitor = new AlertMonitor("NODE1"))
			{
				monitor.Reload(ClusterManager.FromXmlString(Settings(token, 2525, "<policy type='SYSTEM' id='NODE2'><action type='email' value='ops@localhost'/></policy>")));
				monitor.ProcessAlert(new Alert("NODE1", "SYSTEM", "NODE2", 2, "down"));
				monitor.ProcessAlert(new Alert("NODE1", "SYSTEM", "NODE2", 0, ""));
				monitor.ProcessAlert(new Alert("NODE1", "SYSTEM", "NODE2", 2, "down"));
				Thread.Sleep(4000);
				Assert.Empty(Mails(token));
				for (int i = 0; i < 40 && Mails(token).Count == 0; i++)
					Thread.Sleep(100);
				Thread.Sleep(500);
				Assert.Contains("Subject: " + token + " Alert: NODE2 is DOWN", Assert.Single(Mails(token)));
			}
		}

		private class Recorder : HandlerBase
		{
			public readonly List<string> Seen = new List<string>();
			public override void OnAdded(Alert alert, ClusterManager.ResourceFilter policy) => Seen.Add(policy.Id() + " " + alert.Id);
			public override void OnRemoved(Alert alert, ClusterManager.ResourceFilter policy) => Seen.Add(policy.Id() + " clear " + alert.Id);
			public override void OnStatEvent(LogCategoryNames entry, ClusterManager.ResourceFilter policy) => Seen.Add(policy.Id() + " log " + entry.Text);
			public override void Flush() { }
			protected override void DisposeManaged(bool disposing) { }
		}

		/// <summary>
		/// Wildcards (unanchored), a kind name matching the "app" tag too, numeric &lt; and &gt;,
		/// filter elements that must all match, and log entries (Debug ones have no severity).
		/// </summary>
		[Fact]
		public void FilterRulesMatchTagsOfAlertsAndLogEntries()
		{
			string policies = "<policy type='FILTER' id='wild'><action type='email' value='a@b'/><filter>app=SQL:DB*</filter></policy>" +
				"<policy type='FILTER' id='inst'><action type='email' value='a@b'/><filter>instance=db?</filter></policy>" +
				"<policy type='FILTER' id='sev'><action type='email' value='a@b'/><filter>severity&gt;1</filter><filter>alerttype=APP,alerttype=APPSTARTUP</filter></policy>" +
				"<policy type='FILTER' id='low'><action type='email' value='a@b'/><filter>severity&lt;1</filter></policy>";
			Recorder recorder = new Recorder();
			using (AlertMonitor monitor = new AlertMonitor("NODE1"))
			{
				monitor.handlersByCategory["FILTER"]["email"] = recorder;
				monitor.Reload(ClusterManager.FromXmlString(Settings(Token(), 2525, policies)));
				monitor.ProcessAlert(new Alert("NODE2", "APP", "SQL:DB1", 2, "down"));
				monitor.ProcessAlert(new Alert("NODE2", "APP", "SQL:DB1", 1, "up"));
				monitor.ProcessAlert(new Alert("NODE2", "APPSTARTUP", "SVC:WEB", 3, "starting"));
				monitor.ProcessAlert(new Alert("NODE2", "PERF", "cpu", 2, "busy"));
				monitor.ProcessLogEntry(new LogCategoryNames { Level = ObtaLio.DxComLogSeverity.Information, Text = "i", Tags = "instance=MYDB1" });
				monitor.ProcessLogEntry(new LogCategoryNames { Level = ObtaLio.DxComLogSeverity.Debug, Text = "d", Tags = "vhost=V1" });
			}
			Assert.Equal(new[] {
				"wild SQL:DB1", "inst SQL:DB1", "sev SQL:DB1",
				"wild clear SQL:DB1", "inst clear SQL:DB1",
				"sev SVC:WEB",
				"wild log i", "inst log i", "low log i" }, recorder.Seen);
		}

		/// <summary>
		/// A per-application policy's qos action reports its application and vhost.
		/// </summary>
		[Fact]
		public void QosOfAnApplicationPolicyReportsItsApplication()
		{
			List<string> reported = new List<string>();
			using (AlertMonitor monitor = new AlertMonitor("NODE1"))
			{
				monitor.Reported += (name, value) => reported.Add(name + " " + value);
				monitor.Reload(ClusterManager.FromXmlString(Settings(Token(), 2525,
					"<policy type='PERF' id='web-cpu' counter='service-processor' objectname='web' vhost='v1' threshold='50%'><action type='qos' value='1'/></policy>",
					"<vhosts><vhost name='v1'><nodes><node name='node1' status='active'/></nodes><service name='web' status='active'/></vhost></vhosts>")));
				monitor.ProcessAlert(new Alert("NODE1", "PERF", "web-cpu", 2, "busy"));
			}
			Assert.Equal(new[] { "V1 SVC:WEB" }, reported);
		}
	}
}
