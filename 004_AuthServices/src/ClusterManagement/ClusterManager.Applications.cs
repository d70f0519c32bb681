using System.Collections.Generic;
using System.Xml;
using Cluster;
using Policy;

namespace ClusterManagement
{
	/// <summary>
	/// The names the application plugins (DockerPlugin: VirtualHostAppBase and its kinds) call this
	/// model by.
	/// </summary>
	public partial class ClusterManager : AuthenticatorEntry
	{
		public static string GetMnemonic(UnitState kind) => GetKindCode(kind);
		public static string GetTypeName(UnitState kind) => GetKindLabel(kind);
		public HostEntry GetHostEntry(VirtualHost vhost, HostEntry from) => ResolveLink(vhost, from);
		public void A(XmlWriter writer, Resource application, CommandContext context) => SaveApplication(writer, application, context);

		public partial class VirtualHost
		{
			public IReadOnlyList<HostEntry> GetEntries() => PostStopScript;
			public HostEntry GetOwner() => PrimaryNode;
			public bool IsSupergroup() => PreStopScript;
		}

		public abstract partial class Resource
		{
			public string GetDisplayName() => State;
			public string GetVhostName() => IsActive;
		}

		public partial class FileShare2
		{
			public new string a() => Name;
		}

		public partial class ResourceFilter
		{
			public string GetAppName() => ObjectName();
			public string GetId() => Id();
		}
	}

	public static class ResourceExtensions
	{
		/// <summary>
		/// The application is Active (Item's state; Resource.IsActive names its vhost).
		/// </summary>
		public static bool IsActive(this ClusterManager.Resource resource) => ((ClusterManager.Item)resource).IsActive;
	}
}
