using System.Collections.Generic;
using System.Xml;
using Cluster;
using Policy;

namespace ClusterManagement
{
	/// <summary>
	/// The short names ConfigCommandHandler calls for members the other pieces declare under
	/// readable names.
	/// </summary>
	public partial class ClusterManager : AuthenticatorEntry
	{
		public AccessList A() => Acl;
		public List<WitnessConfig> bor => Entries;
		public SerializationContext bot => Context;
		public static ConfigSetting[] bod => DefaultConverters;
		public C.CredentialRecord b(string user, string password) => GetCredential(user, password);
		public AuthenticatorEntry A(string path, bool strict) => FindNode(path, strict);
		public bool A(PolicyKey key, out ResourceFilter policy) => TryGetMetric(key, out policy);
		public ResourceFilter e(string name) => FindMetricByName(name);
		public bool A(string name, out AuthenticatorConfig authenticator) => FindAuthenticator(name, out authenticator);
		public AccessFlags A(string path, CommandContext context, AccessFlags requested) => GetPathPermissions(path, context, requested);
		public bool A(string setting, CommandContext context) => IsWitnessAllowed(setting, context);
		public static UnitState A(string category, string counter) => GetCounterKind(category, counter);
		public static bool A(string category, string counter, string value) => IsCounterValueValid(category, counter, value);
		public static string A(UnitState kind) => GetKindCode(kind);
		public static string a(UnitState kind) => GetKindLabel(kind);
		public static UnitState b(string name) => GetResourceKind(name);
		public static AclRule[] a(string path) => ParsePath(path);
		public static string C() => ExportCounterXml();
		public void a(XmlWriter writer, CommandContext context) => Save(writer, context);
		public void A(XmlWriter writer, VirtualHost vhost, CommandContext context) => SaveVhost(writer, vhost, context);
		public void A(XmlWriter writer, ResourceFilter policy, CommandContext context) => SavePolicy(writer, policy, context);
		public void B(XmlWriter writer, CommandContext context) => SaveContacts(writer, context);
		public void b(XmlWriter writer, CommandContext context) => SavePolicies(writer, context);
		public void C(XmlWriter writer, CommandContext context) => SaveAuthenticators(writer, context);
		public void c(XmlWriter writer, CommandContext context) => SaveSmtp(writer, context);
		public void D(XmlWriter writer, CommandContext context) => SaveCredentials(writer, context);

		public partial class WitnessConfig
		{
			public string brr => Path;
			public C.CredentialRecord brs => Credentials;
		}

		public partial class AuthenticatorConfig
		{
			public AuthenticatorKind brv => Kind;
			public string a => User;
			public Credential brw => Password;
		}

		public abstract partial class Resource
		{
			// ConfigCommandHandler asks a Resource for its kind and an Item for its name.
			public new UnitState a() => Name;
		}

		public partial class AclRule
		{
			public string A => Value;
			public string[] bua => Parts;
			public bool bub => IsValid;
		}
	}
}
