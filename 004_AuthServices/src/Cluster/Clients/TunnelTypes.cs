using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Cluster;
using ClusterManagement;
using Policy;

using Tunnel = ClusterManagement.ClusterManager.Tunnel;
using TunnelEntry = ClusterManagement.ClusterManager.TunnelEntry;
using VirtualHost = ClusterManagement.ClusterManager.VirtualHost;
using HostEntry = ClusterManagement.ClusterManager.HostEntry;
using ObjectKind = ClusterManagement.ClusterManager.ObjectKind;

namespace Cluster.Clients
{
	/// <summary>
	/// A tunnel change as a command gives it: add-tunnel, update-tunnel (also the stored local
	/// update-tunnel) and remove-tunnel take NAME [ENABLED DESTNODE DESTADDR ORIGINS [GROUP]],
	/// ORIGINS "node/address:port[/filter]|...", empty fields kept as they are.
	/// </summary>
	internal class TunnelDefinition
	{
		public Tunnel Tunnel = new Tunnel();
		public Rank Action = Rank.Update;
		public bool Strict;
		public bool SetGroup;
		public bool SetStatus;

		public TunnelDefinition(CommandMessage message)
		{
			List<string> args = message.GetArguments();
			if (args.Count < 1 || string.IsNullOrEmpty(args[0]))
				throw new CommandException("Invalid parameters");
			string name = message.GetName();
			Action = name.StartsWith("add-") ? Rank.Add : name.StartsWith("remove-") ? Rank.Remove : Rank.Update;
			Tunnel.Name = args[0].ToUpper();
			SetStatus = args.Count > 1 && args[1] != "";
			Tunnel.State = !SetStatus || ArgumentParser.c(args[1]) ? EventKind.a : EventKind.b;
			if (args.Count > 2 && args[2] != "")
				Tunnel.DestNode = args[2].ToUpper();
			if (args.Count > 3 && args[3] != "")
				Tunnel.DestAddress = args[3];
			try
			{
				if (args.Count > 4)
					Tunnel.Origins = args[4].Split('|', StringSplitOptions.RemoveEmptyEntries).Select(TunnelEntry.A).ToList();
			}
			catch (FormatException error)
			{
				throw new CommandException(error.Message);
			}
			SetGroup = args.Count > 5;
			if (SetGroup && args[5] != "")
				Tunnel.Group = new VirtualHost(args[5].ToUpper());
		}

		public TunnelDefinition(string name, List<TunnelEntry> origins)
		{
			Tunnel.Name = name;
			Tunnel.Origins = new List<TunnelEntry>(origins);
		}

		public TunnelDefinition(string name, VirtualHost vhost)
		{
			Tunnel.Name = name;
			Tunnel.Group = vhost;
			SetGroup = vhost != null;
		}

		/// <summary>
		/// The destination node and address: ".ACTIVE" is the node the tunnel's vhost is active on
		/// (the host given, when it is being activated there).
		/// </summary>
		public static Tuple<string, string> GetDestination(ClusterManager manager, Tunnel tunnel, HostEntry host)
		{
			string node = tunnel.DestNode;
			if (node == ".ACTIVE")
				node = host != null ? host.GetTarget() : tunnel.Group == null || tunnel.Group.GetOwner() == null ? null : tunnel.Group.GetOwner().GetNodeName();
			return Tuple.Create(node, tunnel.DestAddress);
		}

		/// <summary>
		/// The listeners of the tunnel's origins, node by node. An origin names a node (a member
		/// of the tunnel's vhost, a subgroup's nodes), or all nodes (.ALL), all but the
		/// destination (.NONDEST), the vhost's active node (.ACTIVE), its other nodes (.INACTIVE),
		/// all its nodes (.PART) or the others (.NONPART). Nodes of the cluster that can't host
		/// tunnels now get none and go to state.Offline. exclude gives a vhost's members in place
		/// of its own.
		/// </summary>
		public static IEnumerable<ListenerSpec> GetListeners(ClusterManager manager, Tunnel tunnel, TunnelState state, HostEntry host, IReadOnlyDictionary<string, IEnumerable<HostEntry>> exclude)
		{
			HashSet<string> all = new HashSet<string>();
			if (state != null)
			{
				all.UnionWith(state.Online);
				if (state.Members != null) all.UnionWith(state.Members);
			}
			string destination = GetDestination(manager, tunnel, host).Item1;
			string active = GetDestination(manager, new Tunnel { DestNode = ".ACTIVE", Group = tunnel.Group }, host).Item1;
			List<string> part = tunnel.Group == null ? new List<string>() : Nodes(manager, tunnel.Group, exclude);
			List<ListenerSpec> listeners = new List<ListenerSpec>();
			foreach (TunnelEntry origin in tunnel.Origins)
			{
				IEnumerable<string> nodes;
				switch (origin.Node)
				{
					case ".ALL": nodes = all; break;
					case ".NONDEST": nodes = all.Where(n => n != destination); break;
					case ".ACTIVE": nodes = active == null ? new string[0] : new[] { active }; break;
					case ".INACTIVE": nodes = part.Where(n => n != active); break;
					case ".PART": nodes = part; break;
					case ".NONPART": nodes = all.Except(part); break;
					default:
						HostEntry entry = null;
						if (tunnel.Group != null && tunnel.Group.TryGetMember(origin.Node, out entry) && entry.GetKind() == ObjectKind.VirtualHost)
							nodes = manager.TryGetVhost(entry.GetTarget(), out VirtualHost nested) ? Nodes(manager, nested, exclude) : new List<string>();
						else
							nodes = new[] { origin.Node };
						break;
				}
				foreach (string node in nodes.Distinct())
				{
					if (state == null || state.Online.Contains(node))
						listeners.Add(new ListenerSpec(node, origin.EndPoint, origin.Filter));
					else if (state.Members != null && state.Members.Contains(node))
						(state.Offline = state.Offline ?? new HashSet<string>()).Add(node);
				}
			}
			return listeners;
		}

		/// <summary>
		/// The nodes of a vhost, with the direct nodes of its subgroups.
		/// </summary>
		private static List<string> Nodes(ClusterManager manager, VirtualHost vhost, IReadOnlyDictionary<string, IEnumerable<HostEntry>> exclude)
		{
			List<string> nodes = new List<string>();
			IEnumerable<HostEntry> members = exclude != null && exclude.TryGetValue(vhost.GetName(), out IEnumerable<HostEntry> given) ? given : vhost.GetMembers();
			foreach (HostEntry member in members)
			{
				if (member.GetKind() == ObjectKind.Node) nodes.Add(member.GetTarget());
				else if (manager.TryGetVhost(member.GetTarget(), out VirtualHost nested))
					nodes.AddRange(nested.GetMembers().Where(m => m.GetKind() == ObjectKind.Node).Select(m => m.GetTarget()));
			}
			return nodes;
		}
	}

	/// <summary>
	/// The nodes that can host tunnels now (Online); the other members (Members) and, per tunnel,
	/// those of them it would need (Offline).
	/// </summary>
	internal class TunnelState
	{
		public HashSet<string> Online;
		public HashSet<string> Members;
		public HashSet<string> Offline;
	}

	/// <summary>
	/// One listener of a tunnel: node, endpoint and address filter (none and "" alike).
	/// </summary>
	internal sealed class ListenerSpec : IEquatable<ListenerSpec>
	{
		public readonly string Node;
		public readonly IPEndPoint EndPoint;
		public readonly string Filter;

		public ListenerSpec(string node, IPEndPoint endPoint, string filter)
		{
			Node = node;
			EndPoint = endPoint;
			Filter = string.IsNullOrEmpty(filter) ? null : filter;
		}

		public bool Equals(ListenerSpec other) => other != null && Node == other.Node && Equals(EndPoint, other.EndPoint) && string.Equals(Filter, other.Filter, StringComparison.OrdinalIgnoreCase);

		public override bool Equals(object other) => Equals(other as ListenerSpec);

		public override int GetHashCode() => HashCode.Combine(Node, EndPoint, Filter?.ToUpperInvariant());
	}

	/// <summary>
	/// A host that listens for a tunnel (TunnelExtensions calls it TunnelRoute, SqlAgCommands
	/// TunnelTarget): it listens on the port on every address, and the tunnel's destination is
	/// the destination port on the node it reaches.
	/// </summary>
	internal class HostListener
	{
		public HostEntry Host;
		public IPEndPoint ListenEndPoint;
		public IPEndPoint DestEndPoint;

		public HostListener(HostEntry host, int listenPort, int destPort)
		{
			Host = host;
			ListenEndPoint = new IPEndPoint(IPAddress.Any, listenPort);
			DestEndPoint = new IPEndPoint(IPAddress.Loopback, destPort);
		}
	}
}

namespace ClusterManagement
{
	using System.Xml;
	using Cluster;

	/// <summary>
	/// The names TunnelManager calls the model by.
	/// </summary>
	public partial class ClusterManager
	{
		public bool TryGetTunnel(string name, out Tunnel tunnel) => TryGetInstance(name, out tunnel);
		public bool TryGetAddressFilter(string name, out AddressFilter filter) => TryGetSettingRecord(name, out filter);
		public void SetAddressFilter(AddressFilter filter) => AddSettingRecord(filter);
		public HostEntry GetLocalHost(VirtualHost vhost, HostEntry from) => ResolveLink(vhost, from);
		public void WriteTunnels(XmlWriter writer, CommandContext context) => SaveTunnels(writer, context);
		public void WriteAddressFilters(XmlWriter writer, CommandContext context) => SaveAddressFilters(writer, context);

		public partial class Tunnel
		{
			public bool IsEnabled() => State != EventKind.Disabled;
		}

		public partial class VirtualHost
		{
			public bool TryGetHost(string name, out HostEntry host) => TryFindNode(name, out host);
			public IReadOnlyDictionary<string, HostEntry> GetHosts() => NodesByName;
		}

		public partial class HostEntry
		{
			public string GetId() => Key;
			public string GetNodeName() => Name();
		}

		public partial class TunnelEntry
		{
			public string Node => Address;
			public string Filter => VirtualHostName;
			public Tuple<string, IPEndPoint> GetKey() => ToTuple();
			public static TunnelEntry Parse(string text) => A(text);
		}
	}
}
