using System.Collections.Generic;
using Cluster;
using Policy;

namespace ClusterManagement
{
	/// <summary>
	/// The names 002's monitoring calls this model by (there Config.ClusterConfig, its Policy,
	/// Vhost, VhostNode and Application being ResourceFilter, VirtualHost, HostEntry and Resource).
	/// </summary>
	public partial class ClusterManager : AuthenticatorEntry
	{
		public static string GetTargetPrefix(UnitState kind) => GetKindCode(kind);
		public IEnumerable<VirtualHost> Vhosts() => Entities();
		public bool TryGetVhost(string name, out VirtualHost vhost) => TryGetEntity(name, out vhost);
		public IEnumerable<ResourceFilter> Policies() => Metrics();
		public Dictionary<string, string> globalSettingValues => NameMappings;
		public Dictionary<string, int> intervalSeconds => Intervals;
		public SerializationContext smtp => Context;
		public bool TryGetPolicy(PolicyKey key, out ResourceFilter policy) => TryGetMetric(key, out policy);
		public Resource FindAppOfType(string key, string node) => FindByType(key, node);
		public string GetPolicyDescription(PolicyKey key) => DescribeAlert(key);
		public static UnitState GetTargetKindByPrefix(string name) => GetKindByCode(name);
		public static UnitState GetTargetKind(string name) => GetResourceKind(name);
		public static string GetTargetDisplayName(UnitState kind) => GetKindLabel(kind);

		/// <summary>An address of a vhost's virtual IP list (VirtualIp.Parse), as text.</summary>
		public class AddressRule
		{
			public string Address;

			public static List<AddressRule> Parse(string vips) => VirtualIp.Parse(vips).ConvertAll(vip => new AddressRule { Address = vip.Address.ToString() });
		}

		public partial class VirtualHost
		{
			public bool TryGetNode(string name, out HostEntry node) => TryFindNode(name, out node);
			public void RemoveApplication(Resource app) => RemoveComponent(app);
			public bool TryFindApplication(UnitState kind, string name, out Resource app) => TryGetComponent(kind, name, out app);

			/// <summary>The node this vhost is active on (its primary node while Active), else null.</summary>
			public HostEntry ActiveNode() => PrimaryNode != null && PrimaryNode.Status() == EventKind.Active ? PrimaryNode : null;

			/// <summary>The summed sample of the vhost's active applications, as the alert actions' qos adds it up.</summary>
			private App.Networking.EndpointHelper sample;
			public App.Networking.EndpointHelper Status2() => sample;
			public void SetStatus(App.Networking.EndpointHelper value) => sample = value;
		}

		public abstract partial class Resource
		{
			public string Status() => State;
		}

		public partial class ResourceFilter
		{
			public string Category() => Type();
			public UnitState Kind() => Action();
			public string Vhost() => VhostName();
			public string Threshold() => PerfName();
			public bool Disabled() => IsBuiltIn();
			public string Description() => StatusKey();
		}

		public partial class NameValue
		{
			public string Type() => Name();
			public string Target() => Value();
		}

		public partial class SerializationContext
		{
			public string User => Credentials?.a();
			public string Password => Credentials?.B();
			public string Sender => Email;
		}
	}
}
