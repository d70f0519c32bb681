using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Policy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The configuration commands (004 ConfigCommandHandler) as an admin client sends them to three
	/// instances on 127.0.0.1 (A, B, C; vhost V1 on A and B with services WEB and DB), with a slapd
	/// of the test's own (Debian slapd) holding alice and bob, and group admins (alice).
	/// </summary>
	public class ConfigCommandTests : IClassFixture<ConfigCommandTests.Cluster>
	{
		public sealed class Cluster : IDisposable
		{
			public readonly int[] Ports = { ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort(), ClusterMonitorTests.FreePort() };
			public readonly ProgramRun[] Runs = new ProgramRun[3];
			public readonly int LdapPort = ClusterMonitorTests.FreePort();
			public readonly string Folder = Path.Combine(Path.GetTempPath(), "ldap-" + Guid.NewGuid().ToString("N"));
			private readonly Process slapd;

			public Cluster()
			{
				Directory.CreateDirectory(Path.Combine(Folder, "db"));
				string config = Path.Combine(Folder, "slapd.conf"), data = Path.Combine(Folder, "data.ldif");
				File.WriteAllText(config, string.Concat(new[] { "core", "cosine", "nis", "inetorgperson" }.Select(schema => "include /etc/ldap/schema/" + schema + ".schema\n")) +
					"modulepath /usr/lib/ldap\nmoduleload back_mdb\ndatabase mdb\nsuffix \"dc=example,dc=com\"\nrootdn \"cn=admin,dc=example,dc=com\"\nrootpw secret\ndirectory " + Path.Combine(Folder, "db") + "\n");
				File.WriteAllText(data, "dn: dc=example,dc=com\nobjectClass: dcObject\nobjectClass: organization\no: example\ndc: example\n\n" +
					"dn: uid=alice,dc=example,dc=com\nobjectClass: inetOrgPerson\nuid: alice\ncn: Alice\nsn: A\n\n" +
					"dn: uid=bob,dc=example,dc=com\nobjectClass: inetOrgPerson\nuid: bob\ncn: Bob\nsn: B\n\n" +
					"dn: cn=admins,dc=example,dc=com\nobjectClass: groupOfNames\ncn: admins\nmember: uid=alice,dc=example,dc=com\n");
				Process.Start("/usr/sbin/slapadd", new[] { "-f", config, "-l", data }).WaitForExit();
				slapd = Process.Start("/usr/sbin/slapd", new[] { "-d", "0", "-f", config, "-h", "ldap://127.0.0.1:" + LdapPort + "/" });
				string vhost = "<vhost name='V1' type='' priority='0'><vip></vip><nodes><node name='A' status=''/><node name='B' status=''/></nodes><service name='WEB' status=''/><service name='DB' status=''/></vhost>";
				for (int i = 0; i < 3; i++) Runs[i] = CoordinatorTests.Node("ABC"[i].ToString(), Ports[i], vhost);
				for (int i = 1; i < 3; i++) Assert.Equal("Join successful", ClusterMonitorTests.Ask(Ports[i], null, "join", "127.0.0.1:" + Ports[0]).d()[0]);
				foreach (ProgramRun run in Runs) Assert.True(run.WaitForOutput("Group app: members A,B,C"), run.Output);
				// B and C, brought in line by A, are told its quorum from then on.
				ClusterMonitorTests.WaitFor(() => "BC".All(node => Regex.Matches(Runs[0].Output, "Configuration of ([A-Z,]+) brought in line").Any(match => match.Groups[1].Value.Contains(node))), "B and C brought in line");
			}

			public void Dispose()
			{
				foreach (ProgramRun run in Runs) run?.Dispose();
				if (!slapd.HasExited) slapd.Kill();
				Directory.Delete(Folder, true);
			}
		}

		private readonly Cluster cluster;

		public ConfigCommandTests(Cluster cluster) => this.cluster = cluster;

		/// <summary>
		/// The command sent to B; its final reply's first string, asserting its status.
		/// </summary>
		private string Ask(int status, string name, params string[] args)
		{
			CommandMessage reply = ClusterMonitorTests.Ask(cluster.Ports[1], null, name, args);
			Assert.True(status == reply.D(), name + ": " + string.Join(" ", reply.d()));
			return reply.d().FirstOrDefault();
		}

		private string Read(int node, string name, params string[] args) => ClusterMonitorTests.Ask(cluster.Ports[node], null, name, args).d()[0];

		/// <summary>
		/// Waits until every member's DxVhost.xml holds the text (or, with present false, not).
		/// </summary>
		private void Stored(string text, bool present = true) =>
			ClusterMonitorTests.WaitFor(() => cluster.Runs.All(run => File.ReadAllText(Path.Combine(run.Folder, "config", "DxVhost.xml")).Contains(text) == present), text);

		[Fact]
		public void GlobalSettingsAreSetByKeyOrFriendlyNameAndRemovedOnEveryMember()
		{
			Ask(0, "set-globalsetting", "timeout.script", "301");
			Ask(0, "set-globalsetting", "DockerTimeout", "6");
			Stored("<setting name=\"timeout.docker\" value=\"6\" />");
			Assert.Contains("<setting name=\"timeout.script\" value=\"301\" />", Read(2, "get-globalsettings"));
			Ask(0, "remove-globalsetting", "ScriptTimeout");
			Stored("timeout.script", false);
			string listed = Read(0, "list-globalsettings-xml");
			Assert.Contains("key=\"timeout.docker\" name=\"DockerTimeout\"", listed);
			Assert.Contains("cluster=\"c1\"", listed);
			Assert.Contains("timeout.docker (DockerTimeout) int [5]", Read(2, "list-globalsettings"));
		}

		[Fact]
		public void AclEditsGrantDenyReplaceAndRevokeWhatTestAclAnswersOnEveryMember()
		{
			Ask(0, "edit-acl", "credentials", "grant", "carol", "r,c");
			Assert.Equal("r,c", Read(2, "test-acl", "credentials", "carol"));
			// A second grant adds to the rights allowed before (it replaced them).
			Ask(0, "edit-acl", "credentials", "grant", "carol", "e");
			Assert.Equal("r,c,e", Read(2, "test-acl", "credentials", "carol"));
			Ask(0, "edit-acl", "credentials", "grant", "g:ops", "f");
			Ask(0, "edit-acl", "credentials", "deny", "g:ops");
			Assert.Equal("", Read(0, "test-acl", "credentials", "g:ops"));
			Ask(0, "edit-acl", "credentials", "replace", "carol", "e");
			Assert.Equal("e", Read(2, "test-acl", "credentials", "carol"));
			Ask(0, "edit-acl", "credentials", "revoke", "carol");
			Assert.Equal("", Read(0, "test-acl", "credentials", "carol"));
			Ask(0, "set-acl", "credentials", "a:u:dave:w");
			Stored("<allow id=\"dave\" privs=\"w\" />");
			Assert.Equal("w", Read(2, "test-acl", "credentials", "dave"));
			Assert.Equal("Unrecognized ACL edit command", Ask(1, "edit-acl", "credentials", "drop", "dave"));
			Assert.Equal("Invalid ACL path", Ask(1, "edit-acl", "nowhere", "grant", "dave", "r"));
			Assert.Equal("Invalid privileges parameter", Ask(1, "edit-acl", "credentials", "grant", "dave", "x"));
		}

		/// <summary>
		/// Arguments: type id description counter object threshold email script qos enabled [vhost|filters].
		/// </summary>
		[Fact]
		public void PoliciesAreValidatedStoredOnEveryMemberAndThePolicyManagerPicksThemUp()
		{
			Assert.Equal("System policy ID must refer to existing cluster member", Ask(1, "add-policy", "SYSTEM", "X", "", "", "", "", "", "", "0", "true"));
			Assert.Equal("Unknown policy or counter type", Ask(1, "add-policy", "PERF", "P0", "", "cpu", "A", "1", "", "", "0", "true"));
			Assert.Equal("System policy must refer to existing cluster member", Ask(1, "add-policy", "ALLOC", "Q0", "", "alloc-node-memory", "X", "50", "", "", "0", "true"));
			Assert.Equal("Application does not exist", Ask(1, "add-policy", "ALLOC", "Q0", "", "alloc-service-memory", "NONE", "50", "", "", "0", "true"));
			Assert.Equal("Vhost does not exist", Ask(1, "add-policy", "ALLOC", "Q0", "", "alloc-service-memory", "WEB", "50", "", "", "0", "true", "V9"));
			Assert.Equal("Invalid threshold for policy type", Ask(1, "add-policy", "PERF", "P0", "", "processor-consumption", "A", "90", "", "", "0", "true"));
			Ask(0, "add-policy", "SYSTEM", "C", "lost", "", "", "", "", "", "0", "true");
			Ask(0, "add-policy", "ALLOC", "Q1", "web", "alloc-service-memory", "WEB", "50", "", "", "0", "true");
			Ask(0, "add-policy", "FILTER", "F1", "f", "", "", "", "", "", "0", "true", "disk*");
			Ask(0, "add-policy", "PERF", "P1", "mem", "system-free-memory", "A", "1", "", "", "0", "true");
			Assert.Equal("Policy already exists", Ask(1, "add-policy", "PERF", "P1", "mem", "system-free-memory", "A", "1", "", "", "0", "true"));
			Ask(0, "update-policy", "PERF", "P1", "mem", "system-free-memory", "A", "100%", "", "", "0", "true");
			Assert.True(cluster.Runs[0].WaitForOutput("PERF policy P1 on A: level 2: Free memory"), cluster.Runs[0].Output);
			Assert.Contains("threshold=\"100%\"", Read(2, "get-policy", "P1"));
			Assert.Contains("vhost=\"V1\"", Read(2, "get-policy", "Q1"));
			Assert.Contains("<filter>disk*</filter>", Read(0, "get-policies"));
			Ask(0, "remove-policy", "PERF", "P1");
			Stored("id=\"P1\"", false);
			Assert.Equal("Policy does not exist", Ask(1, "update-policy", "PERF", "P1", "mem", "system-free-memory", "A", "1", "", "", "0", "true"));
		}

		[Fact]
		public void TheSmtpTestMailReachesTheReceiverAndContactsAreKeptOnEveryMember()
		{
			string address = "ops-" + Guid.NewGuid().ToString("N") + "@localhost";
			ClusterMonitorTests.Ask(cluster.Ports[1], null, "add-smtp", "127.0.0.1", "2525", address, "", "none");
			Assert.Contains(Directory.GetFiles("/var/mail/clusterd/new").Select(File.ReadAllText), mail => mail.Contains("To: " + address) && mail.Contains("Subject: Test message from "));
			Ask(0, "add-contact", "eve", "eve@example.com", "");
			Assert.Equal("eve already exists. AddContact is ignored.", Ask(1, "add-contact", "eve", "eve@example.com", ""));
			Ask(0, "update-contact", "eve", "eve2@example.com", "");
			Assert.Contains("<contact email=\"eve2@example.com\" name=\"eve\" />", Read(2, "get-contacts"));
			Ask(0, "remove-contact", "eve");
			Stored("name=\"eve\"", false);
		}

		[Fact]
		public void ScriptsDependenciesAndDescriptionsChangeTheVhostOnEveryMember()
		{
			Ask(0, "set-script", "WEB", "start", "/opt/start.sh", "service");
			Stored("<script name=\"start\" filename=\"/opt/start.sh\" />");
			Ask(0, "set-script-embedded", "V1", "stop", "echo stop", "sh", "vhost");
			Stored("<script name=\"stop\" content=\"echo stop\" extension=\"sh\" />");
			Ask(0, "remove-script", "WEB", "start", "service");
			Stored("/opt/start.sh", false);
			Assert.Equal("No such application service NONE", Ask(1, "set-script", "NONE", "start", "/x", "service"));
			Ask(0, "set-depends", "V1", "SVC:WEB", "SVC:DB");
			Stored("depends=\"SVC:DB\"");
			Ask(0, "set-description", "V1", "SVC:WEB", "the web");
			Stored("description=\"the web\"");
			Assert.Contains("description=\"the web\"", Read(2, "get-vhost", "V1"));
			Assert.Equal("Unknown application", Ask(1, "set-description", "V1", "SVC:NONE", "x"));
		}

		[Fact]
		public void CredentialsAreStoredEncodedAndAuthenticatorsListTheDirectory()
		{
			Ask(0, "add-cred", "sql", "login", "sa", "Passw0rd");
			Stored("<credential name=\"sql\" login=\"sa\" password=\"" + ArgumentParser.b("Passw0rd") + "\" />");
			Assert.Equal("Credential already exists", Ask(1, "add-cred", "sql", "login", "sa", "x"));
			Ask(0, "update-cred", "sql", "login", "sa2", "other");
			Assert.Contains("login=\"sa2\"", Read(2, "get-cred"));
			Ask(0, "remove-cred", "sql");
			Stored("name=\"sql\"", false);
			Assert.Equal("Credential does not exist", Ask(1, "update-cred", "sql", "login", "a", "b"));

			string server = "127.0.0.1:" + cluster.LdapPort;
			Ask(0, "add-authenticator", "corp", "ldap", server, "cn=admin,dc=example,dc=com", "secret");
			Assert.Contains("<authenticator name=\"corp\" type=\"ldap\" server=\"" + server + "\"", Read(2, "get-authenticators"));
			Assert.Contains("<user name=\"alice\" /><user name=\"bob\" />", Read(2, "get-authenticator-users", "corp"));
			Assert.Contains("<group name=\"admins\" />", Read(0, "get-authenticator-groups", "corp"));
			Assert.Contains("<user name=\"alice\"><group name=\"admins\" /></user>", Read(2, "get-authenticator-user", "corp", "alice"));
			Assert.Contains("<group name=\"admins\"><user name=\"alice\" /></group>", Read(0, "get-authenticator-group", "corp", "admins"));
			Ask(0, "add-authenticator", "wrong", "ldap", server, "cn=admin,dc=example,dc=com", "bad");
			Assert.Equal("The supplied credential is invalid.", Ask(1, "get-authenticator-users", "wrong"));
		}

		[Fact]
		public void WitnessesAreTestedSetAndReadAndTheClusterIsDescribed()
		{
			string share = Path.Combine(cluster.Folder, "witness");
			Directory.CreateDirectory(share);
			Assert.Equal("All witness target paths are accessible", Ask(0, "test-witness", share, "", ""));
			Assert.Contains("cannot be reached", Ask(1, "test-witness", share + "-none", "", ""));
			Assert.Equal("Witness share " + share + " is redundant", Ask(1, "test-witness", share + "," + share, "", ""));
			Ask(0, "set-witness", share);
			Stored("<setting name=\"witness.path\" value=\"" + share + "\" />");
			// The quorum held is lost until the coordinator holds the witness, on every member.
			Assert.All(cluster.Runs, run => Assert.True(run.WaitForOutput("Cluster quorum lost"), run.Output));
			Assert.Equal(share + "||", Read(2, "get-witness"));

			XmlDocument nodes = new XmlDocument();
			nodes.LoadXml(Read(2, "get-cluster-nodes"));
			Assert.Equal(new[] { "A " + cluster.Ports[0], "B " + cluster.Ports[1], "C " + cluster.Ports[2] }, nodes.SelectNodes("cluster/nodes/node").Cast<XmlElement>().Select(node => node.GetAttribute("name") + " " + node.GetAttribute("tcpPort")));
			Assert.Contains("<vhost name=\"V1\"", Read(0, "get-vhosts"));
			Assert.Contains(">processor-consumption</counter>", Read(0, "get-counters"));
			Assert.Equal("LINUX", Read(0, "get-os", "C"));
		}
	}
}
