using System.Collections.Generic;
using System.Xml;
using Cluster;
using Policy;

namespace ClusterManagement
{
	/// <summary>
	/// The short names ClusterManager.2.cs and ClusterManager.5.cs call for members the other
	/// pieces declare under readable names.
	/// </summary>
	public partial class ClusterManager : AuthenticatorEntry
	{
		public bool A(string name, out VirtualHost vhost) => TryGetEntity(name, out vhost);
		public IEnumerable<VirtualHost> E() => Entities();
		public void a(VirtualHost vhost) => AddEntity(vhost);
		public bool d(string name) => RemoveEntity(name);
		public IEnumerable<ResourceFilter> F() => Metrics();
		public C.CredentialRecord B(string name, string key) => GetCredential(name, key);
		public bool A(string name, out Tunnel tunnel) => TryGetInstance(name, out tunnel);
		public void A(Tunnel tunnel) => AddInstance(tunnel);
		public bool E(string name) => RemoveInstance(name);
		public IEnumerable<Tunnel> H() => Instances();
		public void A(AddressFilter filter) => AddSettingRecord(filter);
		private bool HasSlot(Slot slot) => IsSlotAssigned(slot);
		public Dictionary<string, string> Settings => NameMappings;

		public partial class VirtualHost
		{
			public bool A(string name, out HostEntry node) => TryFindNode(name, out node);
			public bool a(string name, out HostEntry node) => TryGetPlainNode(name, out node);
			public HostEntry e() => PrimaryNode;
			public void A(HostEntry node) => PrimaryNode = node;
			public IReadOnlyDictionary<string, Resource> c() => PostStartScript;
			public IReadOnlyList<HostEntry> d() => PostStopScript;
			public List<VirtualIp> B() => State;
			public IEnumerable<VirtualHost> G() => Parents;
			public void g() => ClearNodes();
			public void a(HostEntry node) => AddNode(node);
			public void B(HostEntry node) => RemoveNode(node);
			public void A(bool autoFailback) => AutoFailback = autoFailback;
			public void A(int priority) => Priority = priority;
			public bool A(UnitState kind, string name, out Resource resource) => TryGetComponent(kind, name, out resource);
			public bool A<T>(string name, out T resource) where T : Resource => TryFindService(name, out resource);
			public void A(Resource resource) => AddComponent(resource);
			public void a(Resource resource) => RemoveComponent(resource);
			public static bool A(XmlReader reader, out VirtualHost vhost) => Parse(reader, out vhost);
		}

		public abstract partial class Item
		{
			public string a() => Name;
			public void A(string name) => SetName(name);
			public EventKind B() => State;
			public void A(EventKind state) => State = state;
		}

		public abstract partial class Resource
		{
			public new string B() => State;
			public new void A(string key) => SetName(key);
			public void a(string description) => Description = description;
		}

		public partial class ServiceInstance
		{
			public new void a(string dataRoot) => Description = dataRoot;
			public void B(string logRoot) => LogRoot = logRoot;
			public void A(int port) => TcpPort = port;
			public void A(C.CredentialRecord credentials) => Credentials = credentials;
		}

		public partial class FileShare2
		{
			public new void A(string path) => SetName(path);
			public void A(int maximum) => MaximumAllowed = maximum;
			public new void a(string comment) => Description = comment;
			public void B(string cache) => Cache = cache;
			public void A(bool allowMaximum) => AllowMaximum = allowMaximum;
			public void a(bool writable) => Writable = writable;
			public void A(string[] grants) => Dependencies = grants;
		}

		public partial class Service
		{
			public void A(bool assumeVhostName) => AssumeVhostName(assumeVhostName);
			public new void A(string regKey) => SetName(regKey);
			public new void a(string regPath) => Description(regPath);
		}

		public partial class DockerContainer
		{
			public string bsg { get => Image; set => Image = value; }
			public string bsh { get => Os; set => Os = value; }
			public List<System.Tuple<string, string, bool>> bsi => Parameters;
		}

		public partial class AgsService
		{
			public List<AgsNode> a() => Name();
			public new List<AgsNode> B() => State();
		}

		public partial class AgsNode
		{
			public HostEntry bsj => Node;
			public string B { get => AvailabilityMode; set => AvailabilityMode = value; }
			public static bool A(string text, ClusterManager manager, out AgsNode node) => TryParse(text, manager, out node);
		}

		public partial class PgsqlReplication
		{
			public C.CredentialRecord Credential => AdminCredential;
			public List<ReplicationNode> a() => Name();
			public new List<ReplicationNode> B() => State();
			public C.CredentialRecord bsx { get => AdminCredential; set => AdminCredential = value; }
			public C.CredentialRecord bsy { get => ReplicationCredential; set => ReplicationCredential = value; }
			public int bsz { get => Port; set => Port = value; }
			public int bta { get => TunnelPort; set => TunnelPort = value; }
		}

		public partial class PgsqlSharedDatabase
		{
			public string btb { get => BinPath; set => BinPath = value; }
			public string btc { get => DataPath; set => DataPath = value; }
			public C.CredentialRecord btd { get => AdminCredential; set => AdminCredential = value; }
			public ref int bte => ref Port;
		}

		public partial class ReplicationNode
		{
			public HostEntry bst => Node;
			public static bool A(string text, ClusterManager manager, out ReplicationNode node) => TryParse(text, manager, out node);
		}

		public partial class HostEntry
		{
			public string A() => Name();
			public EventKind a() => Status();
			public void A(EventKind status) => Status(status);
			public ObjectKind B() => Kind();
			public string b() => QualifiedName();
			public static List<HostEntry> A(string list) => ParseList(list);
		}

		public partial class ResourceFilter
		{
			public void A(bool enabled) => Enabled(enabled);
			public string d() => StatusKey();
		}

		public partial struct VirtualIp
		{
			public static List<VirtualIp> A(string spec) => Parse(spec);
			public static string A(IEnumerable<VirtualIp> spec) => Format(spec);
			public System.Net.IPAddress bgu => Address;
			public bool bgv => Permitted;
		}
	}
}
