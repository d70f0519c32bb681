using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ClusterManagement;
using Cluster;
using Policy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The vhost configuration model (004 ClusterManagement): load, catalogues, access control,
	/// filtered save and the command interpreter.
	/// </summary>
	public class ConfigModelTests
	{
		public const string Sample = @"<rss>
  <acl><allow id='admin' privs='f'/><allow group='readers' privs='r'/></acl>
  <vhosts>
    <vhost name='v1' status='active' autofailback='true' priority='2' type='sql'>
      <vip>10.1.1.1,*10.1.1.2</vip>
      <ilbport>1433,1434</ilbport>
      <nodes><node name='n2' status='active'/><node name='n1'/><node name='vhost:v2'/><node name='vhost:gone'/></nodes>
      <instance name='sql1'><dataroot>/var/opt</dataroot><tcpport>1433</tcpport><sqllogin>sa</sqllogin><sqlpass>pw</sqlpass></instance>
      <service name='svc1' assumevhostname='true' regkey='k'/>
      <docker name='web' image='nginx'><param name='-e' value='A=1'/></docker>
      <fileshare name='sh1' path='/srv' comment='c' allowmaximum='true'/>
    </vhost>
    <vhost name='v2'><nodes><node name='n3' status='active'/></nodes></vhost>
  </vhosts>
  <contacts><contact email='a@b.c' name='A'/></contacts>
  <policies>
    <policy type='perf' id='cpu1' counter='processor-consumption' objectname='x'><action type='email' value='a@b.c'/></policy>
    <policy type='perf' id='mem1' counter='instance-working-set' objectname='sql1' vhost='v1'/>
    <policy type='perf' id='mem2' counter='instance-working-set' objectname='nosuch'/>
  </policies>
  <witnesses><witness path='/tmp/w' user='u' password='p'/></witnesses>
  <authenticators><authenticator name='obs' type='simple' user='observer' password='pbkdf2:10000:c2FsdA==:aGFzaA=='/><authenticator name='dir' type='ldap' server='127.0.0.1' binddn='cn=x' bindpassword='p'/></authenticators>
  <smtp server='127.0.0.1' port='25' user='u' pwd='p' email='x@y'/>
  <credentials><credential name='sa' login='sa' password='pw'/></credentials>
  <globalsettings><setting name='interval.disk' value='60'/><setting name='quorum.size' value='2'/></globalsettings>
  <clients><client user='Bob' max-sessions='2'/><group name='g1'><members>bob,ghost</members></group></clients>
  <tunnels>
    <tunnel name='t1' group='V1'><dest node='N1' addr='127.0.0.1:80'/><origin node='N2' addr='127.0.0.1:8080'/><client user='bob' defaultlisten='127.0.0.1:9000'/></tunnel>
    <tunnel name='t2' group='NOPE'/>
  </tunnels>
  <addressfilters><filter name='f1'><allow addr='127.0.0.0/8'/></filter></addressfilters>
  <sqlags><sqlag name='ag1' vhost='V1'><replica server='N1'/></sqlag></sqlags>
  <seq>42</seq>
</rss>";

		[Fact]
		public void LoadsEverySectionAndResolvesLinks()
		{
			string file = Path.Combine(ArgumentParser.ConfigDirectory(), "DxVhost.xml");
			File.WriteAllText(file, Sample);
			ClusterManager model;
			try
			{
				model = ClusterManager.LoadDefault();
			}
			finally
			{
				File.Delete(file);
			}
			Assert.Equal(0, ClusterManager.LoadDefault().EntityCount());

			Assert.Equal(2, model.EntityCount());
			Assert.True(model.TryGetEntity("v1", out ClusterManager.VirtualHost v1));
			Assert.True(model.TryGetEntity("V2", out ClusterManager.VirtualHost v2));
			// Node order is the file's; the dangling vhost:gone is dropped and v2 links back to v1.
			Assert.Equal(new[] { "N2", "N1", "VHOST:V2" }, v1.PostStopScript.Select(n => n.QualifiedName()));
			Assert.Equal("N2", v1.PrimaryNode.Name());
			Assert.Contains(v1, v2.Parents);
			Assert.Equal(2, v1.Priority);
			Assert.True(v1.Name);
			Assert.Equal(2, v1.State.Count);
			Assert.Equal(new[] { "DCK:WEB", "SQL:SQL1", "SVC:SVC1", "VFS:SH1" }, v1.PostStartScript.Keys.OrderBy(k => k));
			Assert.True(v1.TryFindService("sql1", out ClusterManager.ServiceInstance sql));
			Assert.Equal(1433, sql.PostStartScript);
			Assert.Equal("sa", sql.PreStopScript.a());
			// A policy whose target is missing keeps its place with no kind.
			Assert.Equal(3, model.MetricCount());
			Assert.Equal(UnitState.Instance, model.FindMetricByName("perf:mem1").Action());
			Assert.Equal(UnitState.None, model.FindMetricByName("mem2").Action());
			Assert.Equal(1, model.ServiceCount());
			Assert.Equal(2, model.AlertCount());
			Assert.True(model.FindAuthenticator("OBS", out ClusterManager.AuthenticatorConfig obs));
			Assert.Equal(ClusterManager.AuthenticatorKind.Full, obs.Kind);
			Assert.Single(model.Entries);
			Assert.Equal("127.0.0.1", model.Context.Server);
			Assert.Equal(60, model.Intervals["disk"]);
			Assert.Equal("2", model.NameMappings["quorum.size"]);
			Assert.Equal(42UL, model.Revision);
			Assert.Equal(1, model.Connector.B());

			// A node without a name is left out (the reader stayed on it for ever).
			var nameless = System.Threading.Tasks.Task.Run(() => ClusterManager.FromXmlString(Sample.Replace("<node name='n1'/>", "<node status='active'/><node name='n1'/>")));
			Assert.True(nameless.Wait(10000));
			Assert.True(nameless.Result.TryGetEntity("v1", out v1));
			Assert.Equal(new[] { "N2", "N1", "VHOST:V2" }, v1.PostStopScript.Select(n => n.QualifiedName()));
			// A policy with no id is left out (the whole load threw).
			Assert.Equal(3, ClusterManager.FromXmlString(Sample.Replace("<policies>", "<policies><policy type='system'/>")).MetricCount());
		}

		[Fact]
		public void CatalogueRefusesBadCounterValuesAndNames()
		{
			Assert.True(ClusterManager.IsCounterValueValid("perf", "processor-consumption", "85%"));
			Assert.False(ClusterManager.IsCounterValueValid("perf", "processor-consumption", "85"));
			Assert.False(ClusterManager.IsCounterValueValid("alloc", "alloc-node-disk", "-1"));
			Assert.True(ClusterManager.IsValidName("V1"));
			Assert.False(ClusterManager.IsValidName("SQL:X"));
			Assert.False(ClusterManager.IsValidName(new string('x', 33)));
			Assert.Equal(UnitState.Docker, ClusterManager.GetResourceKind("dck:web"));
			Assert.Equal("Docker WEB", ClusterManager.DescribeResource("DCK:WEB"));
			Assert.Equal("Application AB", ClusterManager.DescribeResource("AB"));
		}
		private static string Save(ClusterManager model, CommandContext context)
		{
			StringBuilder text = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
				model.Save(writer, context);
			return text.ToString();
		}

		private static string Secured()
		{
			return Sample.Replace("<vhosts>", "<vhosts><acl><allow group='ops' privs='r,c'/><allow id='hank' privs='w' inherit='n'/><allow id='ivy' privs='r' inherit='t'/></acl>")
				.Replace("<vhost name='v1' status='active' autofailback='true' priority='2' type='sql'>", "<vhost name='v1' status='active' autofailback='true' priority='2' type='sql'><acl><deny id='carol' privs='r'/></acl>")
				.Replace("<param name='-e' value='A=1'/>", "<param name='-e' value='A=1'/><param name='-p' value='" + ArgumentParser.b("secret") + "' encrypted='true'/>")
				.Replace("<credentials>", "<credentials><acl><deny group='readers' privs='r'/></acl><credential name='svc' login='SvcUser' password='" + ArgumentParser.b("s3cret") + "'/>")
				.Replace("<clients>", "<clients><acl><allow id='dave' privs='r'/></acl>")
				.Replace("<tunnels>", "<tunnels><acl><allow id='erin' privs='r'/></acl>")
				.Replace("<addressfilters>", "<addressfilters><acl><allow id='fred' privs='r'/></acl>")
				.Replace("<sqlags>", "<sqlags><acl><allow id='gina' privs='r'/></acl>");
		}

		[Fact]
		public void SaveThenLoadGivesTheSameModel()
		{
			ClusterManager model = ClusterManager.FromXmlString(Secured());
			string saved = Save(model, null);
			ClusterManager again = ClusterManager.FromXmlString(saved);
			Assert.Equal(saved, Save(again, null));
			// Each section keeps its own access list.
			foreach (string[] section in new[] { new[] { "clients", "dave" }, new[] { "tunnels", "erin" }, new[] { "addressfilters", "fred" }, new[] { "sqlags", "gina" } })
				Assert.Equal("a:u:" + section[1] + ":r", again.FindNode(section[0], true).Acl.ToString());
			Assert.Null(again.FindNode("witnesses", true).Acl);
			C.CredentialRecord stored = again.Connector.CredentialByName("svc");
			Assert.Equal("s3cret", ArgumentParser.C(stored.B()));
			Assert.Same(stored, again.GetCredentialIgnoringCase("svcuser", stored.B()));
			Assert.NotSame(stored, again.GetCredential("svcuser", stored.B()));
			Assert.Contains("<credentials><acl><deny group=\"readers\" privs=\"r\" /></acl>", saved);
			Assert.Contains("<addressfilters><acl><allow id=\"fred\" privs=\"r\" /></acl><filter name=\"f1\">", saved);
		}

		[Fact]
		public void DenyOverridesAnInheritedAllow()
		{
			ClusterManager model = ClusterManager.FromXmlString(Secured());
			CommandContext carol = new CommandContext("carol", new[] { "readers" });
			CommandContext dan = new CommandContext("dan", new[] { "Readers" });
			Assert.False(model.HasPathPermissions("vhosts/vhost=v1", carol, AccessFlags.Read));
			Assert.False(model.HasPathPermissions("vhosts/vhost=v1/docker=web", carol, AccessFlags.Read));
			Assert.True(model.HasPathPermissions("vhosts/vhost=v2", carol, AccessFlags.Read));
			Assert.True(model.HasPathPermissions("vhosts/vhost=v1/docker=web", dan, AccessFlags.Read));
			Assert.False(model.HasPathPermissions("vhosts/vhost=v1", dan, AccessFlags.Write));
			Assert.True(model.HasPathPermissions("vhosts/vhost=v1", new CommandContext("bob", new[] { "ops" }), AccessFlags.Control));
			// inherit='n' holds on the section only, inherit='t' on what is below it only.
			Assert.True(model.HasPathPermissions("vhosts", new CommandContext("hank", null), AccessFlags.Write));
			Assert.False(model.HasPathPermissions("vhosts/vhost=v2", new CommandContext("hank", null), AccessFlags.Write));
			Assert.False(model.HasPathPermissions("vhosts", new CommandContext("ivy", null), AccessFlags.Read));
			Assert.True(model.HasPathPermissions("vhosts/vhost=v2", new CommandContext("ivy", null), AccessFlags.Read));
			// The credentials section's own deny holds over the root's allow.
			Assert.False(model.HasPathPermissions("credentials/cred=sa", dan, AccessFlags.Read));
			Assert.False(model.HasPathPermissions("credentials", dan, AccessFlags.Read));
			Assert.Equal(new[] { "vhosts", "vhost", "docker" }, ClusterManager.ParsePath("vhosts/vhost=v1/docker=web").Select(r => r.Value));
			Assert.Throws<ClusterManager.InvalidAclPathException>(() => ClusterManager.ParsePath("nosuch"));
		}

		[Fact]
		public void ReadersSeeMaskedSecretsAndAdministratorsSeeThem()
		{
			ClusterManager model = ClusterManager.FromXmlString(Secured());
			string reader = Save(model, new CommandContext("dan", new[] { "readers" }));
			string admin = Save(model, new CommandContext("admin", null));
			Assert.Contains("<param name=\"-p\" value=\"xxx\" />", reader);
			Assert.Contains("<param name=\"-p\" value=\"" + ArgumentParser.b("secret") + "\" encrypted=\"true\" />", admin);
			Assert.DoesNotContain("<sqllogin>", reader);
			Assert.Contains("<smtp server=\"127.0.0.1\" port=\"25\" user=\"\" pwd=\"\"", reader);
			Assert.Contains("<smtp server=\"127.0.0.1\" port=\"25\" user=\"u\" pwd=\"p\"", admin);
			Assert.Contains("<sqllogin>sa</sqllogin><sqlpass>pw</sqlpass>", admin);
			Assert.DoesNotContain("login=\"sa\"", reader);
			Assert.Contains("<credential name=\"SA\" login=\"sa\" password=\"pw\"", admin);
			Assert.StartsWith("<rss privs=\"r\"><acl>", reader);
			Assert.StartsWith("<rss><acl>", admin);
		}
		private static bool Run(ClusterManager model, string verb, params string[] args)
		{
			return ClusterManager.ExecuteCommand(verb, args, model);
		}

		[Fact]
		public void VhostVerbsChangeTheModelAndSurviveAReload()
		{
			ClusterManager model = ClusterManager.FromXmlString(Sample);
			Assert.True(Run(model, "add-vhost", "v3", "10.0.0.3|*10.0.0.4", "n1,n2", "autofailback", "5"));
			Assert.True(Run(model, "update-vhost-vips", "v3", "10.0.0.5"));
			Assert.True(Run(model, "rename-vhost", "v2", "v4"));
			Assert.True(Run(model, "remove-vhost", "v4"));
			ClusterManager again = ClusterManager.FromXmlString(Save(model, null));
			Assert.True(again.TryGetEntity("V3", out ClusterManager.VirtualHost v3));
			Assert.Equal("10.0.0.5", ClusterManager.VirtualIp.Format(v3.State));
			Assert.Equal(new[] { "N1", "N2" }, v3.PostStopScript.Select(n => n.Name()));
			Assert.True(v3.Name);
			Assert.Equal(5, v3.Priority);
			Assert.Equal(EventKind.Disabled, ((ClusterManager.Item)v3).State);
			Assert.False(again.TryGetEntity("V2", out _));
			// The renamed vhost's entry in v1 followed the rename; removing it left a dangling entry
			// that the reload drops.
			Assert.True(model.TryGetEntity("V1", out ClusterManager.VirtualHost v1));
			Assert.Equal("VHOST:V4", v1.PostStopScript[2].QualifiedName());
			Assert.True(again.TryGetEntity("V1", out v1));
			Assert.Equal(2, v1.PostStopScript.Count);
		}

		[Fact]
		public void NodeVerbsMoveTheActiveNode()
		{
			ClusterManager model = ClusterManager.FromXmlString(Sample);
			Assert.True(model.TryGetEntity("V1", out ClusterManager.VirtualHost v1));
			Assert.True(Run(model, "freeze-node", "n2"));
			Assert.Equal(EventKind.Frozen, v1.PrimaryNode.Status());
			Assert.True(Run(model, "unfreeze-vhost", "v1"));
			Assert.True(Run(model, "add-node", "v1", "n5,n1"));
			Assert.Equal(4, v1.PostStopScript.Count);
			Assert.True(Run(model, "stop-node", "v1"));
			Assert.Null(v1.PrimaryNode);
			Assert.True(Run(model, "disable-node", "n5"));
			Assert.False(Run(model, "start-node", "v1", "n5"));
			Assert.True(Run(model, "enable-node", "n5"));
			Assert.True(Run(model, "start-node", "v1", "n5"));
			Assert.Equal("N5", v1.PrimaryNode.Name());
			Assert.True(Run(model, "remove-node", "v1", "n1"));
			Assert.Equal(new[] { "N2", "VHOST:V2", "N5" }, v1.PostStopScript.Select(n => n.QualifiedName()));
		}

		[Fact]
		public void ApplicationVerbsAddMoveAndStopApplications()
		{
			ClusterManager model = ClusterManager.FromXmlString(Sample);
			Assert.True(Run(model, "add-vhost", "v3", "10.0.0.3", "n1,n2"));
			Assert.True(Run(model, "start-node", "v3", "n1"));
			Assert.True(Run(model, "add-docker", "v3", "web2", "-image|nginx", "-e|X%3D1", "--name|web2"));
			Assert.True(Run(model, "add-service", "v3", "svc2", "the service", "true", "key", "path"));
			Assert.True(Run(model, "add-instance", "v3\\sql2", "1444", "/data", "/log"));
			Assert.True(Run(model, "add-share", "v3", "docs=/srv/docs", "/users:5", "/grant:everyone,full"));
			Assert.True(Run(model, "rehost-docker", "v3\\web2", "V1\\web2"));
			Assert.True(Run(model, "stop-service", "v3", "svc2", "disabled"));
			Assert.True(Run(model, "remove-instance", "v3\\sql2"));
			Assert.True(Run(model, "add-pgsql-replication", "v3", "pr1", "au", "ap", "ru", "rp", "5432", "", "n1|/bin|pg|/data|sync", "n2|/bin|pg|/data|async"));
			Assert.True(Run(model, "set-pgsql-replication-nodeparam", "v3", "pr1", "n9|/bin|pg|/data|async"));
			ClusterManager again = ClusterManager.FromXmlString(Save(model, null));
			Assert.True(again.TryGetEntity("V1", out ClusterManager.VirtualHost v1));
			Assert.True(v1.TryFindService("web2", out ClusterManager.DockerContainer web2));
			Assert.Equal("nginx", web2.Image);
			Assert.Equal(new[] { "-e=X=1" }, web2.Parameters.Select(p => p.Item1 + "=" + p.Item2));
			Assert.True(again.TryGetEntity("V3", out ClusterManager.VirtualHost v3));
			Assert.Equal(new[] { "PGR:PR1", "SVC:SVC2", "VFS:DOCS" }, v3.PostStartScript.Keys.OrderBy(k => k));
			Assert.True(v3.TryFindService("pr1", out ClusterManager.PgsqlReplication pr1));
			Assert.Equal(new[] { "N9" }, pr1.State().Select(n => n.Node.Name()));
			Assert.True(v3.TryFindService("svc2", out ClusterManager.Service svc2));
			Assert.Equal(EventKind.Disabled, ((ClusterManager.Item)svc2).State);
			Assert.True(svc2.Name());
			Assert.True(v3.TryFindService("docs", out ClusterManager.FileShare2 docs));
			Assert.Equal(5, docs.PreStartScript);
			Assert.Equal(new[] { "everyone,FULL" }, docs.PostStopScript);
		}

		[Fact]
		public void AgsVerbsSetReplicas()
		{
			ClusterManager model = ClusterManager.FromXmlString(Sample);
			Assert.True(Run(model, "add-vhost", "v3", "10.0.0.3", "n1,n2"));
			Assert.True(Run(model, "add-ags", "v3", "ag1", "n1|sql1|sa|pw|10.0.0.1:5022|SYNC", "n2|sql1|sa|pw|5022|ASYNC|18001"));
			Assert.True(Run(model, "set-ags-node-availability-mode", "v3", "ag1", "n2", "SYNC"));
			ClusterManager again = ClusterManager.FromXmlString(Save(model, null));
			Assert.True(again.TryGetEntity("V3", out ClusterManager.VirtualHost v3));
			Assert.True(v3.TryFindService("ag1", out ClusterManager.AgsService ag));
			Assert.Equal(new[] { "N1:SQL1:5022:SYNC:-1:10.0.0.1", "N2:SQL1:5022:SYNC:18001:" }, ag.Name().Select(n => string.Join(":", n.NodeName(), n.InstanceName, n.Port, n.AvailabilityMode, n.TunnelPort, n.DbmAddress)));
			Assert.Equal("sa", ag.Name()[0].Credentials.a());
		}

		[Fact]
		public void TunnelVerbsAddUpdateAndRemoveTunnels()
		{
			ClusterManager model = ClusterManager.FromXmlString(Sample);
			Assert.True(Run(model, "add-tunnel", "v2", "true", "n3", "127.0.0.1:1433", "n1/127.0.0.1:11433|n2/127.0.0.1:11434/f1", "v1"));
			Assert.True(Run(model, "update-tunnel", "v2", "false", "", "", ""));
			Assert.True(Run(model, "update-addressfilter", "<filters><filter name='f2'><allow addr='10.0.0.0/8'/></filter><filter name='f1'/></filters>"));
			Assert.True(Run(model, "remove-tunnel", "t1"));
			ClusterManager again = ClusterManager.FromXmlString(Save(model, null));
			Assert.False(again.TryGetInstance("t1", out _));
			Assert.True(again.TryGetInstance("V2", out ClusterManager.Tunnel tunnel));
			Assert.Equal(EventKind.Disabled, tunnel.State);
			Assert.Equal("N3", tunnel.DestNode);
			Assert.True(again.TryGetEntity("V1", out ClusterManager.VirtualHost v1));
			Assert.Same(v1, tunnel.Group);
			Assert.Equal(new[] { "N1 127.0.0.1:11433 ", "N2 127.0.0.1:11434 f1" }, tunnel.Origins.Select(o => o.Address + " " + o.EndPoint + " " + o.VirtualHostName));
			Assert.Equal(new[] { "F2" }, again.SettingRecords().Select(f => f.Key.ToUpper()));
		}

		[Fact]
		public void VerbsWithTooFewArgumentsChangeNothing()
		{
			ClusterManager model = ClusterManager.FromXmlString(Sample);
			string before = Save(model, null);
			foreach (string verb in new[] { "add-vhost", "remove-vhost", "rename-vhost", "update-vhost-vips", "add-node", "start-node", "stop-node", "freeze-vhost", "add-instance", "add-share", "add-service", "add-docker", "add-ags", "add-pgsql-shared", "add-pgsql-replication", "set-ags-nodeparam", "add-tunnel", "remove-tunnel", "rename-vhost-tunnels", "update-addressfilter", "rehost-docker", "start-service" })
				Assert.False(Run(model, verb), verb);
			Assert.False(Run(model, "add-vhost", "v3", "10.0.0.3"));
			Assert.False(Run(model, "add-tunnel", "v1", "true", "n3"));
			Assert.False(Run(model, "add-ags", "v1", "ag1", "n1|sql1|sa|pw|5022|SYNC"));
			Assert.Equal(before, Save(model, null));
		}

		[Fact]
		public void NestedVhostLinksResolveThroughTheInnerVhost()
		{
			ClusterManager model = ClusterManager.FromXmlString(Sample);
			Assert.True(model.TryGetEntity("V1", out ClusterManager.VirtualHost v1));
			Assert.True(model.TryGetEntity("V2", out ClusterManager.VirtualHost v2));
			ClusterManager.HostEntry link = model.FindLink(v1, "n3");
			Assert.Equal("VHOST:V2", link.QualifiedName());
			Assert.True(model.HasActiveLink(v1, "n3"));
			Assert.Equal("N3", model.ResolveLink(v1, link).Name());
			Assert.Null(model.FindLink(v2, "n1"));
			Assert.Equal("SQL1", ((ClusterManager.Item)model.FindByKind(UnitState.Instance, "sql1", "n2")).Name);
			Assert.Null(model.FindByKind(UnitState.Instance, "sql1", "n9"));
			Assert.NotNull(model.FindByType<ClusterManager.DockerContainer>("web", "n3"));
			// Detaching v1 clears its nodes and v2's link back to it.
			model.Detach(v1);
			Assert.Empty(v2.Parents);
			Assert.Empty(v1.PostStopScript);
		}
	}
}
