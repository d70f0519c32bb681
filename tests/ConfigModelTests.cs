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
			Assert.Single(model.Entries);
			Assert.Equal("127.0.0.1", model.Context.Server);
			Assert.Equal(60, model.Intervals["disk"]);
			Assert.Equal("2", model.NameMappings["quorum.size"]);
			Assert.Equal(42UL, model.Revision);
			Assert.Equal(1, model.Connector.B());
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
			return Sample.Replace("<vhosts>", "<vhosts><acl><allow group='ops' privs='r,c'/></acl>")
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
	}
}
