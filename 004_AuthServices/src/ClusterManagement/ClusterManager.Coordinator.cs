using System.Collections.Generic;
using System.Net;
using Cluster;
using Policy;

namespace ClusterManagement
{
    /// <summary>
    /// The names the coordinator (ClusterCommandProcessor and CommandModule) calls this model by.
    /// </summary>
    public partial class ClusterManager : AuthenticatorEntry
    {
        public Dictionary<string, string> bom => NameMappings;
        public static UnitState C(string elementName) => GetKindByCode(elementName);
        public static string GetStatusName(EventKind state) => FormatStatus(state);
        public bool a(string path, CommandContext context, AccessFlags requested) => HasPathPermissions(path, context, requested);
        public bool A(AuthenticatorEntry entry, CommandContext context, AccessFlags requested) => HasPermissions(entry, context, requested);
        public HostEntry a(VirtualHost vhost, HostEntry from) => ResolveLink(vhost, from);
        public IEnumerable<VirtualHost> GetVirtualHosts() => Entities();
        public bool TryGetVirtualHost(string name, out VirtualHost vhost) => TryGetEntity(name, out vhost);
        public IEnumerable<ResourceFilter> GetFilters() => Metrics();
        public IEnumerable<ResourceFilter> GetResourceFilters() => Metrics();
        public IEnumerable<Tunnel> GetTunnels() => Instances();
        public int GetNodeCount() => EntityCount();

        public abstract partial class Item
        {
            public string GetName() => Name;
            public EventKind GetState() => State;
        }

        public partial class VirtualHost
        {
            public IPAddress b() => IsActive;
            public IReadOnlyList<HostEntry> GetMembers() => PostStopScript;
            public IReadOnlyList<HostEntry> GetHostEntries() => PostStopScript;
            public IReadOnlyDictionary<string, HostEntry> GetNodes() => NodesByName;
            public IReadOnlyDictionary<string, Resource> GetResources() => PostStartScript;
            /// <summary>
            /// The vhosts that have this one as a subgroup, so may run on it.
            /// </summary>
            public IEnumerable<VirtualHost> GetParents() => Parents;
            public IEnumerable<VirtualHost> GetChildren() => Parents;
            /// <summary>
            /// The host entry it is active (or frozen) on, else null.
            /// </summary>
            public HostEntry GetCurrentHost() => PrimaryNode;
            public HostEntry GetPlacement() => PrimaryNode;
            public HostEntry GetParent() => PrimaryNode;
            public int GetPriority() => Priority;
            public List<VirtualIp> GetVirtualIps() => State;
            /// <summary>
            /// It has a subgroup among its members.
            /// </summary>
            public bool IsExtended() => PreStopScript;
            public bool TryGetMember(string name, out HostEntry entry) => TryFindNode(name, out entry);
            public bool TryGetHostEntry(string name, out HostEntry entry) => TryFindNode(name, out entry);
            public bool TryGetSubgroup(string name, out HostEntry entry) => TryGetVhost(name, out entry);
            public bool TryGetResource(UnitState kind, string name, out Resource resource) => TryGetComponent(kind, name, out resource);
        }

        public partial class HostEntry
        {
            /// <summary>
            /// As the vhost lists it: the node's name, or VHOST:name for a subgroup.
            /// </summary>
            public string GetName() => QualifiedName();
            public ObjectKind GetKind() => Kind();
            public string GetTarget() => Name();
            public string GetObjectName() => Name();
            public string GetTargetName() => Name();
            public EventKind GetState() => Status();
        }

        public abstract partial class Resource
        {
            public UnitState GetKey() => Name;
            public UnitState GetUnitState() => Name;
            public string[] GetDependencies() => PreStartScript;
        }

        public partial class ResourceFilter
        {
            public string GetCategory() => Type();
            public string GetKey() => PerfName();
            public Dictionary<string, string> GetSettings() => Attributes();
            public string GetValue() => Attributes().TryGetValue("threshold", out string threshold) ? threshold : null;
            public string GetTarget() => ObjectName();
            public string GetTargetName() => ObjectName();
            public UnitState GetUnitState() => Action();
            public string GetVhostName() => VhostName();
            public bool IsEnabled() => Enabled();
        }

        public partial class Tunnel
        {
            public string Source => DestNode;
            public List<TunnelEntry> Entries => Origins;
        }

        public partial class TunnelEntry
        {
            public string Target => Address;
        }
    }
}
