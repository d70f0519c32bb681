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

		public partial class VirtualHost
		{
			public bool TryGetNode(string name, out HostEntry node) => TryFindNode(name, out node);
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
		}
	}
}
