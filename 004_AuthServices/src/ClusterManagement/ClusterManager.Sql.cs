using System.Collections.Generic;
using System.Net;
using System.Xml;
using Cluster;
using Policy;

namespace ClusterManagement
{
	/// <summary>
	/// The names the SQL Server components (SqlInstanceHandler, SqlAgCommands, SqlAgResource) call
	/// this model by.
	/// </summary>
	public partial class ClusterManager : AuthenticatorEntry
	{
		public HostEntry FindActiveNode(VirtualHost vhost, HostEntry from) => ResolveLink(vhost, from);
		public C.CredentialRecord FindCredential(string name, string key) => GetCredential(name, key);
		public void WriteInstance(XmlWriter writer, Resource application, CommandContext context) => SaveApplication(writer, application, context);
		public bool TryGetBoostedAgByName(string name, out SqlAgConfig sqlag) => FindSqlag(name, out sqlag);
		public void WriteBoostedGroups(XmlWriter writer, CommandContext context) => SaveSqlags(writer, context);
		public void WriteBoostedGroup(XmlWriter writer, SqlAgConfig sqlag, CommandContext context) => SaveSqlag(writer, sqlag, context);

		/// <summary>The application named instance on the vhost named vhostName, else null.</summary>
		public T FindResource<T>(string instance, string vhostName) where T : Resource => TryGetEntity(vhostName, out VirtualHost vhost) && vhost.TryFindService(instance, out T resource) ? resource : null;

		/// <summary>A replica of an availability group as boost-sqlag reads it, with its tunnel port.</summary>
		public class Replica
		{
			public string ServerName;
			public string EndpointUrl;
			public int TunnelPort;

			public Replica(string serverName, string endpointUrl, int tunnelPort)
			{
				ServerName = serverName;
				EndpointUrl = endpointUrl;
				TunnelPort = tunnelPort;
			}
		}

		public partial class VirtualHost
		{
			public HostEntry GetActiveNode() => PrimaryNode;
			public IReadOnlyDictionary<string, HostEntry> GetNodeMap() => NodesByName;
			public bool TryGetResource<T>(string name, out T resource) where T : Resource => TryFindService(name, out resource);
		}

		public partial class HostEntry
		{
			public string GetNodeId() => Key;
		}

		public abstract partial class Resource
		{
			public string GetVirtualHostName() => GetVhostName();
			public UnitState GetApplicationName() => Name;
		}

		public partial class ServiceInstance
		{
			public string GetVersion() => State;
			public string GetDataPath() => IsActive;
			public int GetPort() => PostStartScript;
			public EventKind GetStatus() => ((Item)this).State;
			/// <summary>The instance's server: the vhost whose network name it answers on.</summary>
			public string GetServerName() => GetVhostName();
		}

		public partial class TunnelEntry
		{
			public IPEndPoint Endpoint => EndPoint;
		}
	}

	internal static class ClusterManagerSqlExtensions
	{
		/// <summary>The stored credential with this login and password, or a record of its own for them.</summary>
		public static C.CredentialRecord CreateCredential(this ClusterManager manager, string name, string key) => manager.GetCredential(name, key);
	}
}
