/*
 * Keeps tunnel definitions consistent across the cluster and pushes each tunnel's effective
 * listeners to the ClusterMonitor. Admin commands parse a request, take locks, check access and
 * call ExecuteTunnelChange. ExecuteTunnelChange validates the change, checks origin port clashes
 * through TunnelPortRegistry, queues a set-tunnel or clear job for ".CM", and then queues an
 * update-tunnel job that waits on it; the update-tunnel handler merges the change into the stored
 * XML configuration. Vhost hooks and SyncTunnelsForVhost reissue or plan derived tunnels when
 * vhost membership or state changes, and SyncTunnels resends whatever the ClusterMonitor reports
 * differently from configuration. The unhostable maps, guarded by syncRoot, hold nodes found
 * offline while tunnels were built and feed a TUNNEL alert.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Policy;
using AuthServices;
using Cluster;
using ClusterManagement;
using Commands;
using Authenticators;
using Hashing;

using Tunnel = ClusterManagement.ClusterManager.Tunnel;
using TunnelEntry = ClusterManagement.ClusterManager.TunnelEntry;
using Item = ClusterManagement.ClusterManager.Item;
using VirtualHost = ClusterManagement.ClusterManager.VirtualHost;
using ObjectKind = ClusterManagement.ClusterManager.ObjectKind;
using HostEntry = ClusterManagement.ClusterManager.HostEntry;
using TunnelCommand = Cluster.Clients.TunnelDefinition;

namespace Cluster.Clients
{
	/// <summary>
	/// Component of ClusterCommandProcessor: methods with ComponentBase.Command attributes take
	/// admin requests, while CommandModule attributes mark hooks, events, client queries and
	/// configuration message handlers.
	/// </summary>
	internal class TunnelManager: ClusterCommandProcessor.ComponentBase
	{
		/// <summary>
		/// Indexes tunnels by origin port so that a new or changed tunnel can be checked against
		/// the others listening on the same port. ExecuteTunnelChange builds a fresh instance for
		/// every check, so nothing here outlives a single change.
		/// </summary>
		private class TunnelPortRegistry
		{
			/// <summary>
			/// Port number to the tunnels with at least one origin on it. List order matters,
			/// because TryReserveOrigins rolls back by removing the last element.
			/// </summary>
			public Dictionary<int, List<Tunnel>> portTunnels;

			public TunnelPortRegistry()
			{
				this.portTunnels = new Dictionary<int, List<Tunnel>>();
			}

			/// <summary>
			/// Seeds the index with every enabled tunnel the manager holds; disabled tunnels are
			/// left out and so never cause a conflict.
			/// </summary>
			public TunnelPortRegistry(ClusterManager manager)
			{
				this.portTunnels = new Dictionary<int, List<Tunnel>>();

				this.RegisterAllPorts(manager);
			}

			/// <summary>
			/// Resolves one origin name to node ids. With no vhost, the name itself is taken as the
			/// node id. Inside a vhost, a Node entry yields its id and a nested vhost entry yields
			/// the ids of its direct Node members; an unknown name or any other kind yields
			/// nothing. Example: vhost V holds vhost W with nodes N1 and N2, so the name "W" adds
			/// N1 and N2.
			/// </summary>
			private static void CollectNodes(ClusterManager manager, string name, VirtualHost vhost, ref List<string> nodes)
			{
				if(vhost == null)
				{
					nodes.Add(name);
				}
				else
				{
					HostEntry host;

					if(!vhost.TryGetHost(name, out host))
						return;

					switch(host.GetKind())
					{
						case ObjectKind.Node:
						{
							nodes.Add(host.GetId());

							return;
						}

						case ObjectKind.Vhost:
						{
							break;
						}

						default:
						{
							return;
						}
					}

					VirtualHost nested;

					// Only direct Node members of the nested vhost count; vhosts nested deeper are
					// not followed.
					if(manager.TryGetVhost(host.GetName(), out nested))
					{
						foreach(var member in nested.GetMembers())
							if(member.GetKind() == ObjectKind.Node)
								nodes.Add(member.GetId());
					}
				}
			}

			/// <summary>
			/// Collects every node of the vhost, expanding nested vhosts one level just as the
			/// named overload does; members of other kinds add nothing.
			/// </summary>
			private static void CollectNodes(ClusterManager manager, VirtualHost vhost, ref List<string> nodes)
			{
				foreach(var host in vhost.GetMembers())
					switch(host.GetKind())
					{
						case ObjectKind.Node:
						{
							nodes.Add(host.GetId());
							break;
						}

						case ObjectKind.Vhost:
						{
							VirtualHost nested;

							if(manager.TryGetVhost(host.GetName(), out nested))
							{
								foreach(var member in nested.GetMembers())
									if(member.GetKind() == ObjectKind.Node)
										nodes.Add(member.GetId());
							}
							break;
						}
					}
			}

			/// <summary>
			/// Decides whether two origins that share an address and port may both be bound. Names
			/// starting with "." are selectors read against the vhost passed with them, while other
			/// names resolve through CollectNodes. Equal names, and ".ALL" or ".NONDEST" on either
			/// side, never coexist; any combination not handled below returns false.
			/// </summary>
			private bool CanCoexist(ClusterManager manager, string first, VirtualHost firstVhost, string second, VirtualHost secondVhost)
			{
				if(first == second || first == ".ALL" || second == ".ALL" || first == ".NONDEST" || second == ".NONDEST")
					return false;

				var firstNodes = new List<string>();
				var secondNodes = new List<string>();

				// Two plain names coexist only when their node sets are disjoint. Example: "N1"
				// against a nested vhost that resolves to N1 and N2 overlaps, so the result is
				// false.
				if(!first.StartsWith("."))
				{
					if(!second.StartsWith("."))
					{
						CollectNodes(manager, first, firstVhost, ref firstNodes);
						CollectNodes(manager, second, secondVhost, ref secondNodes);

						return !firstNodes.Intersect(secondNodes).Any();
					}
				}
				else if(!second.StartsWith("."))
				{
					// With one plain name and one selector, the plain name is moved to first, so
					// the rest of the method only handles plain-against-selector and
					// selector-against-selector.
					var swapName = first;
					first = second;
					second = swapName;

					var swapVhost = firstVhost;
					firstVhost = secondVhost;
					secondVhost = swapVhost;
				}

				if(!first.StartsWith("."))
				{
					// A selector without a vhost cannot be resolved, so the pair is refused.
					switch(second)
					{
						case ".ACTIVE":
						case ".INACTIVE":
						case ".PART":
						{
							if(secondVhost == null)
								return false;

							break;
						}

						case ".NONPART":
						{
							if(secondVhost == null)
								return false;

							CollectNodes(manager, first, firstVhost, ref firstNodes);
							CollectNodes(manager, secondVhost, ref secondNodes);

							// True when every node of the vhost is already among first's nodes.
							// Example: first {N1, N2} with vhost nodes {N1} gives a union of 2,
							// equal to 2, so true; vhost nodes {N3} give 3, so false.
							return secondNodes.Union(firstNodes).Count() == firstNodes.Count;
						}

						default:
						{
							return false;
						}
					}

					// For .ACTIVE, .INACTIVE and .PART, the plain name coexists only when none of
					// its nodes is a host key of the selector's vhost.
					CollectNodes(manager, first, firstVhost, ref firstNodes);

					return !secondVhost.GetHosts().Keys.Intersect(firstNodes).Any();
				}
				else
				{
					// Two selectors need both vhosts. Within one vhost, compared by name, the
					// table below is symmetric: .ACTIVE and .INACTIVE coexist, .NONPART coexists
					// with each of the other three, and every other pair does not, including any
					// selector with itself.
					if(firstVhost == null || secondVhost == null)
						return false;
					else if(((Item) firstVhost).GetName() == ((Item) secondVhost).GetName())
					{
						switch(first)
						{
							case ".ACTIVE":
							{
								switch(second)
								{
									case ".ACTIVE":
									{
										return false;
									}
									case ".INACTIVE":
									{
										return true;
									}
									case ".PART":
									{
										return false;
									}
									case ".NONPART":
									{
										return true;
									}
									default:
									{
										return false;
									}
								}
							}

							case ".INACTIVE":
							{
								switch(second)
								{
									case ".ACTIVE":
									{
										return true;
									}
									case ".INACTIVE":
									{
										return false;
									}
									case ".PART":
									{
										return false;
									}
									case ".NONPART":
									{
										return true;
									}
									default:
									{
										return false;
									}
								}
							}

							case ".PART":
							{
								switch(second)
								{
									case ".ACTIVE":
									{
										return false;
									}
									case ".INACTIVE":
									{
										return false;
									}
									case ".PART":
									{
										return false;
									}
									case ".NONPART":
									{
										return true;
									}
									default:
									{
										return false;
									}
								}
							}

							case ".NONPART":
							{
								switch(second)
								{
									case ".ACTIVE":
									{
										return true;
									}
									case ".INACTIVE":
									{
										return true;
									}
									case ".PART":
									{
										return true;
									}
									case ".NONPART":
									{
										return false;
									}
									default:
									{
										return false;
									}
								}
							}
						}

						return false;
					}
					else
					{
						// Selectors on different vhosts: .ACTIVE, .INACTIVE and .PART set a flag,
						// .NONPART clears it, and any other selector refuses the pair.
						var firstActive = false;
						var secondActive = false;

						switch(first)
						{
							case ".ACTIVE":
							case ".INACTIVE":
							case ".PART":
							{
								firstActive = true;

								break;
							}

							case ".NONPART":
							{
								firstActive = false;
								break;
							}

							default:
							{
								return false;
							}
						}

						switch(second)
						{
							case ".ACTIVE":
							case ".INACTIVE":
							case ".PART":
							{
								secondActive = true;
								break;
							}

							case ".NONPART":
							{
								secondActive = false;
								break;
							}

							default:
							{
								return false;
							}
						}

						CollectNodes(manager, firstVhost, ref firstNodes);
						CollectNodes(manager, secondVhost, ref secondNodes);

						// The ! applies only to the disjointness test, and then both flags are
						// XORed in. Example: .ACTIVE on V1 and .ACTIVE on V2 with disjoint nodes
						// gives true ^ true ^ true = true; with a shared node it gives false ^
						// true ^ true = false. .NONPART on V1 against .ACTIVE on V2 with disjoint
						// nodes gives true ^ false ^ true = false.
						return !firstNodes.Intersect(secondNodes).Any() ^ firstActive ^ secondActive;
					}
				}
			}

			/// <summary>
			/// Reports whether a new origin clashes with any origin of an existing tunnel. Origins
			/// meet only on the same address family and port, and then only when either side binds
			/// the wildcard address or both name the same address. CanCoexist then judges the two
			/// node selectors.
			/// </summary>
			private bool HasConflict(ClusterManager manager, Tunnel tunnel, TunnelEntry origin, VirtualHost vhost)
			{
				// A wildcard origin overlaps every address of its family on that port.
				bool anyAddress = origin.EndPoint.Address.Equals(IPAddress.Any) || origin.EndPoint.Address.Equals(IPAddress.IPv6Any);

				foreach(var existing in tunnel.Origins)
				{
					if(origin.EndPoint.AddressFamily != existing.EndPoint.AddressFamily
						|| origin.EndPoint.Port != existing.EndPoint.Port)
					{
						continue;
					}

					if(!(anyAddress
						|| origin.EndPoint.Address.Equals(existing.EndPoint.Address)
						|| existing.EndPoint.Address.Equals(IPAddress.Any)
						|| existing.EndPoint.Address.Equals(IPAddress.IPv6Any)))
					{
						continue;
					}

					// The new origin is read against the vhost of the tunnel being reserved, and
					// the existing origin against its own tunnel's group.
					if(!this.CanCoexist(manager, origin.Node, vhost, existing.Node, tunnel.Group))
						return true;
				}

				return false;
			}

			/// <summary>
			/// Adds the tunnel to each of its origin ports and collects every other tunnel on those
			/// ports that HasConflict flags. On success the tunnel stays registered and conflicts
			/// is null. On any conflict the additions are undone and the distinct conflicting
			/// tunnels are returned.
			/// </summary>
			public bool TryReserveOrigins(ClusterManager manager, Tunnel tunnel, out IEnumerable<Tunnel> conflicts)
			{
				HashSet<Tunnel> found = null;

				var ports = new HashSet<int>();

				foreach(var origin in tunnel.Origins)
				{
					List<Tunnel> tunnels;

					if(!portTunnels.TryGetValue(origin.EndPoint.Port, out tunnels))
					{
						tunnels = new List<Tunnel>();

						portTunnels.Add(origin.EndPoint.Port, tunnels);
					}

					// The ports set adds the tunnel once per port even when several origins share
					// that port; the rollback below depends on this.
					if(ports.Add(origin.EndPoint.Port))
						tunnels.Add(tunnel);

					// The tunnel is skipped by reference, so its own origins are never compared
					// with each other.
					foreach(var other in tunnels)
						if(!ReferenceEquals(other, tunnel) && this.HasConflict(manager, other, origin, tunnel.Group))
						{
							if(found == null)
								found = new HashSet<Tunnel>();

							found.Add(other);
						}
				}

				if(found != null)
				{
					List<Tunnel> tunnels;

					foreach(var port in ports)
					{
						tunnels = portTunnels[port];

						// The tunnel was the last element appended to each touched list in this
						// call, so removing the last element undoes exactly that append. Example:
						// origins on ports 80, 80 and 443 touched two lists, so one element is
						// removed from each.
						tunnels.RemoveAt(tunnels.Count - 1);
					}

					conflicts = found.ToArray();

					return false;
				}
				else
				{
					conflicts = null;

					return true;
				}
			}

			/// <summary>
			/// Registers the tunnel on each of its origin ports, once per port, without any
			/// conflict check.
			/// </summary>
			public void RegisterTunnelPorts(Tunnel tunnel)
			{
				var ports = new HashSet<int>();

				foreach(var origin in tunnel.Origins)
				{
					List<Tunnel> tunnels;

					if(!portTunnels.TryGetValue(origin.EndPoint.Port, out tunnels))
					{
						tunnels = new List<Tunnel>();

						portTunnels.Add(origin.EndPoint.Port, tunnels);
					}

					if(ports.Add(origin.EndPoint.Port))
						tunnels.Add(tunnel);
				}
			}

			/// <summary>
			/// Reserves every enabled tunnel in turn and stops at the first failure; tunnels
			/// reserved before it stay registered.
			/// </summary>
			public bool CanReserveAll(ClusterManager manager)
			{
				foreach(var tunnel in manager.GetTunnels())
					if(tunnel.IsEnabled() && !this.TryReserveOrigins(manager, tunnel, out _))
						return false;

				return true;
			}

			public void RegisterAllPorts(ClusterManager manager)
			{
				foreach(var tunnel in manager.GetTunnels())
					if(tunnel.IsEnabled())
						this.RegisterTunnelPorts(tunnel);
			}

			/// <summary>
			/// Removes the tunnel once from each distinct origin port; a port whose list becomes
			/// empty keeps its key.
			/// </summary>
			public void UnregisterTunnelPorts(Tunnel tunnel)
			{
				var ports = new HashSet<int>();

				foreach(var origin in tunnel.Origins)
				{
					if(!ports.Add(origin.EndPoint.Port))
						continue;

					if(portTunnels.TryGetValue(origin.EndPoint.Port, out var tunnels))
						tunnels.Remove(tunnel);
				}
			}
		}

		/// <summary>
		/// Guards unhostableNodes and unhostableTunnels, which are changed from job completion
		/// callbacks, from SyncTunnels and from the members-changed hook.
		/// </summary>
		private object syncRoot;
		/// <summary>
		/// Maps a node to the names of the tunnels that recorded it as offline. It is the inverse
		/// of unhostableTunnels, and UpdateUnhostable keeps the two in step.
		/// </summary>
		private Dictionary<string, HashSet<string>> unhostableNodes;
		/// <summary>
		/// Maps a tunnel name to the nodes recorded offline for it; SyncTunnels replaces the whole
		/// dictionary.
		/// </summary>
		private Dictionary<string, HashSet<string>> unhostableTunnels;

		public TunnelManager(ClusterCommandProcessor processor): base(processor)
		{
			this.syncRoot = new object();
			this.unhostableNodes = new Dictionary<string, HashSet<string>>();
			this.unhostableTunnels = new Dictionary<string, HashSet<string>>();
		}

		///////////////////////////////////

		#region Admin commands

		[ClusterCommandProcessor.ComponentBase.Command("add-tunnel")]
		[ClusterCommandProcessor.ComponentBase.Command("update-tunnel")]
		[ClusterCommandProcessor.ComponentBase.Command("remove-tunnel")]
		void UpdateTunnel(CommandGroup group)
		{
			// Serves add, update and remove alike: the definition parsed from the message carries
			// the action that ExecuteTunnelChange switches on. The owners returned here are
			// versioned before anything else happens.
			var owners = this.RequireAnonymous(group.Context);
			this.SetVersion(owners, ClusterCommandProcessor.MinimumVersion, null);

			var command = new TunnelDefinition(group.Connection.Message);
			// Strict makes ExecuteTunnelChange refuse to add an existing tunnel or to change a
			// missing one, and it keeps the origin port check on for adds and updates.
			command.Strict = true;

			// Every tunnel change takes the configuration, tunnel configuration and ClusterMonitor
			// locks; a grouped tunnel also locks its vhost by name.
			var locks = new List<Condition>{ LockKeys.Configuration, LockKeys.TunnelConfig, LockKeys.ClusterMonitor };

			if(command.Tunnel.Group != null)
				locks.Add(LockKeys.ForVhost(((Item) command.Tunnel.Group).GetName(), true));

			// When Invoke returns false, the handler returns without replying.
			if(!this.Invoke(group, new object[]{ locks }))
				return;

			this.Notify(group);

			this.ReleaseLocks();

			var manager = this.GetAccessChecker();

			// Access failures throw here, before any job has been queued.
			this.CheckTunnelAccess(command, group, manager);

			// ExecuteTunnelChange only queues jobs on the issuer. Nothing runs until Start, Wait
			// with -1 blocks until the jobs finish, and Publish runs only after that.
			var issuer = new DependentCommandIssuer(group, true);
			this.ExecuteTunnelChange(command, issuer, manager, false, false, false, null);
			issuer.Start();
			issuer.Wait(-1, false);

			this.Publish(issuer, null);

			// The reply is the same when ExecuteTunnelChange found nothing to change and queued no
			// jobs.
			group.Connection.Reply(0, "Tunnel Updated");
		}

		[ClusterCommandProcessor.ComponentBase.Command("update-tunnel-origin")]
		void UpdateTunnelOrigin(CommandGroup group)
		{
			var owners = this.RequireAnonymous(group.Context);
			this.SetVersion(owners, ClusterCommandProcessor.MinimumVersion, null);

			// Expects the tunnel name and one '|'-separated list of origin specs.
			if(group.Connection.Message.Arguments().Count < 2)
				throw new CommandException("Invalid parameters");

			// Upper-cased to match the names that ExecuteTunnelChange stores.
			var name = group.Connection.Message.Arguments()[0].ToUpper();

			var add = new HashSet<TunnelEntry>();
			var sub = new HashSet<TunnelEntry>();

			// A spec starting with '-' removes that origin, while '+' or no prefix adds it; blank
			// pieces are skipped. The text after the prefix is parsed by TunnelEntry.Parse.
			// Example: pieces p, q and r written as "-p|q|+r" put p into sub and q and r into add.
			foreach(var originText in group.Connection.Message.Arguments()[1].Split('|'))
			{
				var trimmed = originText.Trim();

				if(string.IsNullOrEmpty(trimmed))
					continue;

				TunnelEntry entry;

				if(trimmed[0] == '-')
				{
					entry = TunnelEntry.Parse(trimmed.Substring(1));

					// An entry already present in either set throws "specified multiple times", so
					// one origin can be neither repeated nor both added and removed.
					if(add.Remove(entry) || !sub.Add(entry))
						throw new CommandException("Origin {0}:{1} specified multiple times", entry.Node, entry.EndPoint);
				}
				else
				{
					if(trimmed[0] == '+')
						trimmed = trimmed.Substring(1);

					entry = TunnelEntry.Parse(trimmed);

					if(sub.Remove(entry) || !add.Add(entry))
						throw new CommandException("Origin {0}:{1} specified multiple times", entry.Node, entry.EndPoint);
				}
			}

			var locks = new List<Condition>{ LockKeys.Configuration, LockKeys.TunnelConfig, LockKeys.ClusterMonitor };

			if(!this.Invoke(group, new object[]{ locks }))
				return;

			this.Notify(group);

			this.ReleaseLocks();

			var manager = this.GetAccessChecker();

			Tunnel tunnel;

			if(!manager.TryGetTunnel(name, out tunnel))
				throw new CommandException("Unknown tunnel");

			// Write access to the tunnel is checked before the origin list is rebuilt.
			this.ScheduleMessage(tunnel, group, AccessFlags.Write, manager, false);

			var origins = new List<TunnelEntry>();

			var changed = false;

			// Existing origins not named in the request are kept in order, and named ones are
			// dropped. Added ones are appended afterwards, so an origin that already existed and
			// is added again moves to the end and still counts as a change.
			foreach(var entry in tunnel.Origins)
			{
				if(sub.Contains(entry) || add.Contains(entry))
				{
					changed = true;
					continue;
				}

				origins.Add(entry);
			}

			if(add.Count > 0)
			{
				changed = true;
				origins.AddRange(add);
			}

			// Removing only origins the tunnel lacks, with nothing to add, replies "No changes
			// made" and queues no jobs.
			if(!changed)
			{
				group.Connection.Reply(0, "No changes made");
				return;
			}

			var command = new TunnelDefinition(name, origins);

			var issuer = new DependentCommandIssuer(group, true);
			this.ExecuteTunnelChange(command, issuer, manager, false, false, false, null);
			issuer.Start();
			issuer.Wait(-1, false);

			this.Publish(issuer, null);

			group.Connection.Reply(0, "Tunnel Updated");
		}

		[ClusterCommandProcessor.ComponentBase.Command("update-tunnel-dest")]
		void UpdateTunnelDest(CommandGroup group)
		{
			var owners = this.RequireAnonymous(group.Context);
			this.SetVersion(owners, ClusterCommandProcessor.MinimumVersion, null);

			// Expects the tunnel name, the destination node and the destination address. The name
			// and node are upper-cased, and the address is used as given.
			if(group.Connection.Message.Arguments().Count < 3)
				throw new CommandException("Invalid parameters");

			var name = group.Connection.Message.Arguments()[0].ToUpper();
			var destNode = group.Connection.Message.Arguments()[1].ToUpper();
			var destAddress = group.Connection.Message.Arguments()[2];

			var locks = new List<Condition>{ LockKeys.Configuration, LockKeys.TunnelConfig, LockKeys.ClusterMonitor };

			if(!this.Invoke(group, new object[]{ locks }))
				return;

			this.Notify(group);

			this.ReleaseLocks();

			var manager = this.GetAccessChecker();

			Tunnel tunnel;

			if(!manager.TryGetTunnel(name, out tunnel))
				throw new CommandException("Unknown tunnel");

			this.ScheduleMessage(tunnel, group, AccessFlags.Write, manager, false);

			// The current origins are carried over so that the change touches only the
			// destination.
			var command = new TunnelDefinition(name, tunnel.Origins);

			// Both values are compared with ordinal string equality against the stored tunnel; an
			// unchanged pair replies without queuing jobs.
			if(tunnel.DestNode == destNode && tunnel.DestAddress == destAddress)
			{
				group.Connection.Reply(0, "No changes made");
				return;
			}

			command.Tunnel.DestAddress = destAddress;
			command.Tunnel.DestNode = destNode;

			var issuer = new DependentCommandIssuer(group, true);
			this.ExecuteTunnelChange(command, issuer, manager, false, false, false, null);
			issuer.Start();
			issuer.Wait(-1, false);

			this.Publish(issuer, null);

			group.Connection.Reply(0, "Tunnel Updated");
		}

		[ClusterCommandProcessor.ComponentBase.Command("update-addressfilter")]
		void UpdateAddressFilter(CommandGroup group)
		{
			var command = group.Connection;
			var document = new XmlDocument();

			// Expects one argument holding an XML document whose filter child elements each
			// describe one address filter.
			if(command.Message.Arguments().Count < 1)
				throw new CommandException("Invalid parameters");

			try
			{
				// Malformed XML is reported as a CommandException carrying the parser's message.
				document.LoadXml(command.Message.Arguments()[0]);
			}
			catch(XmlException xe)
			{
				throw new CommandException(xe.Message);
			}

			var filters = new Dictionary<string, AddressFilter>(); //All filters in this document

			foreach(XmlNode node in document.DocumentElement.ChildNodes)
			{
				var element = node as XmlElement;

				// Non-element children, and elements other than filter, are skipped.
				if(element == null || element.Name != "filter")
					continue;

				AddressFilter filter;

				// A single filter that AddressFilter.TryParse rejects fails the whole request,
				// before any lock is taken.
				if(!AddressFilter.TryParse(element, out filter))
					throw new CommandException("Invalid parameters");

				// Names are compared upper-cased, so "lan" and "LAN" in one request count as a
				// duplicate.
				var name = filter.Name.ToUpper();

				if(filters.ContainsKey(name))
					throw new CommandException("Address filter specified multiple times");

				filters.Add(name, filter);
			}

			var locks = new Condition[]{ LockKeys.Configuration, LockKeys.ClusterMonitor, LockKeys.TunnelConfig };

			if(!this.Invoke(group, new object[]{ locks }))
				return;

			this.Notify(group);

			this.ReleaseLocks();

			this.RequireAnonymous(group.Context);

			// Built once and shared by every monitor command issued below.
			var state = this.BuildTunnelState();

			var manager = this.GetAccessChecker();

			// Needs write access on "addressfilters" before anything is queued.
			this.ScheduleVhostCommand("addressfilters", group, AccessFlags.Write, manager);

			var issuer = new DependentCommandIssuer(group, true);

			// The request is forwarded as a copy. A non-empty id is replaced by GuidFormatter.Next
			// of it; an empty id is kept.
			var message = command.Message.Clone();

			if(!message.GetId().Equals(Guid.Empty))
				message.SetId(GuidFormatter.Next(message.GetId()));

			// The configuration job is queued first, and every monitor command below waits on it
			// through waitFor.
			var job = this.CreateNode(message, false, null);
			issuer.AddCommand(job, null);

			var waitFor = new Job[]{ job };

			var affected = new HashSet<Tunnel>();

			foreach(var filter in filters.Values)
			{
				// The in-memory manager takes each filter before the affected tunnels are
				// searched, so their set-tunnel messages are built against the new filter.
				manager.SetAddressFilter(filter);

				foreach(var tunnel in manager.GetTunnels())
				{
					// Only tunnels that IsMonitored accepts are reissued. The first origin naming
					// the filter, compared without case, marks the tunnel, and the set keeps a
					// tunnel named by several filters only once.
					if(!IsMonitored(tunnel, manager))
						continue;

					foreach(var origin in tunnel.Origins)
						if(!string.IsNullOrEmpty(origin.Filter) && origin.Filter.Equals(filter.Name, StringComparison.OrdinalIgnoreCase))
						{
							affected.Add(tunnel);
							break;
						}
				}
			}

			// Reissued with canRun true and no binding check, each waiting on the configuration
			// job.
			foreach(var tunnel in affected)
				this.IssueMonitorCommand(issuer, tunnel, manager, false, true, false, false, state, waitFor, null, null, null);

			issuer.Start();
			issuer.Wait(-1);

			this.Publish(issuer, null);

			command.Reply(0, "Address filter(s) updated");
		}

		#endregion

		///////////////////////////////////

		#region Event handler

		[CommandModule.Hook(ActionKind.b)]
		void OnMembersChanged(ClusterConnection.ClusterMembersChangedArgs args)
		{
			// On disconnect, the tracked alert state is reset and both unhostable maps are
			// emptied, so the next SyncTunnels starts from nothing.
			if(!args.Connected)
			{
				this.AllTypes().Reset(unhostableNodes);

				lock(this.syncRoot)
				{
					this.unhostableTunnels.Clear();
					this.unhostableNodes.Clear();
				}
			}
		}

		[CommandModule.Hook(ActionKind.MonitorStarted)]
		void OnMonitorStarted()
		{
			// A ClusterMonitor start triggers a full reconcile through the queued SyncTunnels
			// task.
			this.SyncStaticTunnels();
		}

		// The coordinator brought this member's configuration in line: its tunnels are reissued from it.
		[CommandModule.Event("sync-static-tunnels")]
		void OnConfigurationInLine(CommandMessage message)
		{
			this.SyncStaticTunnels();
		}

		[CommandModule.Hook(ActionKind.VhostUpdated)]
		void OnVhostUpdated(ClusterManager manager, VirtualHost vhost, IEnumerable<HostEntry> hosts, DependentCommandIssuer issuer, List<Job> waitFor, List<Job> jobs)
		{
			// Each tunnel whose group is this very vhost object is re-executed with a definition
			// built from the vhost. A failure is logged so that the remaining tunnels are still
			// processed, and each returned job goes into jobs for the caller to wait on.
			foreach(var tunnel in manager.GetTunnels())
				if(ReferenceEquals(tunnel.Group, vhost))
				{
					try
					{
						var command = new TunnelDefinition(tunnel.Name, vhost);
						var job = this.ExecuteTunnelChange(command, issuer, manager, false, false, false, waitFor);
						jobs.Add(job);
					}
					catch(Exception xt)
					{
						this.LogException(xt);
					}
				}
		}

		[CommandModule.Hook(ActionKind.VhostActivated)]
		void OnVhostActivated(ClusterManager manager, VirtualHost vhost, DependentCommandIssuer issuer, HostEntry host, bool sent, List<Job> waitFor, List<Job> jobs)
		{
			// State is built lazily on the first matching enabled tunnel and shared by the rest,
			// so a vhost without tunnels costs nothing. The activated host is passed on so that
			// IsMonitored and the listener lookup can take it into account.
			TunnelState state = null;

			foreach(var tunnel in manager.GetTunnels())
			{
				if(!ReferenceEquals(tunnel.Group, vhost) || !tunnel.IsEnabled())
					continue;

				if(state == null)
					state = this.BuildTunnelState();

				var issued = this.IssueMonitorCommand(issuer, tunnel, manager, sent, false, false, false, state, waitFor, vhost, host, null);

				if(issued != null)
					jobs.AddRange(issued);
			}
		}

		[CommandModule.Hook(ActionKind.VhostStateChanged)]
		void OnVhostStateChanged(ClusterManager manager, VirtualHost vhost, DependentCommandIssuer issuer, bool active, bool canRun, bool sent, List<Job> waitFor, List<Job> jobs)
		{
			// Only activation reissues tunnels; a false active flag does nothing here. The
			// caller's canRun decides whether the queued jobs may run.
			if(active)
			{
				TunnelState state = null;

				foreach(var tunnel in manager.GetTunnels())
				{
					if(!ReferenceEquals(tunnel.Group, vhost) || !tunnel.IsEnabled())
						continue;

					if(state == null)
						state = this.BuildTunnelState();

					var issued = this.IssueMonitorCommand(issuer, tunnel, manager, sent, canRun, false, false, state, waitFor, null, null, null);

					if(issued != null)
						jobs.AddRange(issued);
				}
			}
		}

		[CommandModule.Hook(ActionKind.HostsAdded)]
		void OnHostsAdded(ClusterManager manager, VirtualHost vhost, IEnumerable<HostEntry> hosts, DependentCommandIssuer issuer, List<Job> waitFor, List<Job> jobs)
			=> this.RefreshVhostTunnels(manager, vhost, hosts, issuer, waitFor, jobs, false);

		[CommandModule.Hook(ActionKind.HostsRemoved)]
		void OnHostsRemoved(ClusterManager manager, VirtualHost vhost, IEnumerable<HostEntry> hosts, DependentCommandIssuer issuer, List<Job> waitFor, List<Job> jobs)
			=> this.RefreshVhostTunnels(manager, vhost, hosts, issuer, waitFor, jobs, true);

		/// <summary>
		/// Reissues every enabled tunnel grouped on the vhost after hosts are added or removed,
		/// passing the vhost's membership as it will be after the change. Binding is checked only
		/// when hosts were added.
		/// </summary>
		private void RefreshVhostTunnels(ClusterManager manager, VirtualHost vhost, IEnumerable<HostEntry> changedHosts, DependentCommandIssuer issuer, List<Job> waitFor, List<Job> jobs, bool removed)
		{
			bool checkBinding = !removed;

			TunnelState state = null;
			HostEntry localHost = null;

			Dictionary<string, IEnumerable<HostEntry>> hosts = null;

			foreach(var tunnel in manager.GetTunnels())
			{
				if(!ReferenceEquals(tunnel.Group, vhost) || !tunnel.IsEnabled())
					continue;

				// The shared state, the local host and the adjusted member list are built once, on
				// the first matching tunnel.
				if(state == null)
				{
					state = this.BuildTunnelState();
					localHost = manager.GetLocalHost(vhost, null);

					var members = new List<HostEntry>(vhost.GetMembers());

					if(removed)
					{
						// Drops members whose id matches a changed host; i-- keeps the index on
						// the element that slid into the removed slot. Example: members A, B, C
						// with B removed leave A, C, and the loop next inspects C at index 1.
						for(int i = 0; i < members.Count; i++)
						{
							var member = members[i];

							foreach(var host in changedHosts)
								if(host.GetId() == member.GetId())
								{
									members.RemoveAt(i--);
									break;
								}
						}
					}
					else
						members.AddRange(changedHosts);

					// Keyed by the vhost name and passed through as the exclude argument to
					// TunnelDefinition.GetListeners.
					hosts = new Dictionary<string, IEnumerable<HostEntry>>{ { ((Item) vhost).GetName(), members } };
				}

				var issued = this.IssueMonitorCommand(issuer, tunnel, manager, false, true, false, checkBinding, state, waitFor, vhost, localHost, hosts);

				if(issued != null)
				{
					// The child selector on the first issued job issues the same tunnel again with
					// undo set, no exclusion and no binding check, chained after the previous jobs
					// it is given.
					issued.First().ChildSelector = (job, previous) => this.IssueMonitorCommand(job.Owner, tunnel, manager, false, false, true, false, state, previous, vhost, localHost, null);

					jobs.AddRange(issued);
				}
			}
		}

		[CommandModule.Hook(ActionKind.VhostRenamed)]
		void OnVhostRenamed(ClusterManager manager, VirtualHost vhost, string oldName, string newName, DependentCommandIssuer issuer, List<Job> waitFor, List<Job> jobs)
		{
			// Tunnels are matched by group name, and the rename job is queued only when at least
			// one tunnel uses the vhost.
			var process = false;

			foreach(var tunnel in manager.GetTunnels())
				if(tunnel.Group != null && ((Item) tunnel.Group).GetName() == ((Item) vhost).GetName())
				{
					process = true;
					break;
				}

			if(process)
			{
				var message = new CommandMessage();

				message.SetCommand("rename-vhost-tunnels");
				message.Arguments().Add(oldName);
				message.Arguments().Add(newName);

				var job = this.CreateNode(message, false, null);
				// The child selector supplies an undo message that renames newName back to
				// oldName.
				job.ChildSelector = (child, previous) => ExpandNodesWith(child, previous, (Job undoJob, ref CommandMessage undo, ref bool flag) =>
				{
					undo = new CommandMessage();

					undo.SetCommand("rename-vhost-tunnels");
					undo.Arguments().Add(newName);
					undo.Arguments().Add(oldName);
				});

				issuer.AddCommand(job, waitFor);

				jobs.Add(job);
			}
		}

		[CommandModule.Hook(ActionBinding.Register)]
		void RegisterServices()
		{
			// The tunnel service flag follows CanUse("TUN").
			ExtensionLoader.SetEnabled(ServiceFlags.Tunnel, this.CanUse("TUN"));
		}

		#endregion

		///////////////////////////////////

		#region Message handler

		[CommandModule.Command("update-tunnel")]
		void StoreTunnel(ClusterCommand command)
		{
			// Parsed before the default lock is tried, so a message the parser rejects fails
			// without touching configuration.
			var update = new TunnelCommand(command.Message);

			// When TryAcquireDefault returns false, the handler returns without replying.
			if(!((CommandModule)this).TryAcquireDefault())
				return;

			// The context is disposed at the end of the block, after any Store.
			using(var sink = this.GetContext())
			{
				var document = new XmlDocument();

				sink.Load(document);

				bool modified = false;

				// A missing tunnels element is created, and that alone marks the document as
				// modified.
				var tunnelsElement = (XmlElement) document.DocumentElement.SelectSingleNode("tunnels");

				if(tunnelsElement == null)
				{
					tunnelsElement = document.CreateElement("tunnels");
					document.DocumentElement.AppendChild(tunnelsElement);
					modified = true;
				}

				//Check if the vhost exists
				if(update.Tunnel.Group != null)
				{
					// A grouped tunnel is rejected when no vhosts/vhost element carries that exact
					// name; the comparison is case-sensitive.
					var groupName = ((Item) update.Tunnel.Group).GetName();

					XmlElement vhostElement = null;

					foreach(XmlNode node in document.DocumentElement.SelectNodes("vhosts/vhost"))
						if(node is XmlElement element && element.HasAttribute("name") && element.GetAttribute("name") == groupName)
						{
							vhostElement = element;
							break;
						}

					if(vhostElement == null)
						throw new CommandException("Tunnel group does not exist");
				}

				var toRemove = new List<XmlElement>();

				XmlElement tunnelElement = null;

				// The first tunnel element whose name matches without case is the one updated;
				// later duplicates are queued for removal.
				foreach(XmlNode node in tunnelsElement.ChildNodes)
				{
					var element = node as XmlElement;

					if(element == null || element.Name != "tunnel" || !element.HasAttribute("name"))
						continue;

					if(element.GetAttribute("name").Equals(update.Tunnel.Name, StringComparison.OrdinalIgnoreCase))
					{
						if(tunnelElement == null)
							tunnelElement = element;
						else
							toRemove.Add(element);
					}
				}

				List<string> users = null;

				List<string> groups = null;

				var clear = false;

				//If it is a tunnel remove command clear the nodes if it exists
				if(string.IsNullOrEmpty(update.Tunnel.DestNode))
				{
					users = new List<string>();
					groups = new List<string>();

					if(tunnelElement != null)
					{
						toRemove.Add(tunnelElement);

						// Users and groups named by the removed tunnel's client elements are
						// gathered for the stored update; clear is set only when at least one is
						// found.
						foreach(XmlNode node in tunnelElement.ChildNodes)
						{
							var client = node as XmlElement;

							if(client == null || client.Name != "client")
								continue;

							if(client.HasAttribute("user"))
								users.Add(client.GetAttribute("user"));
							else if(client.HasAttribute("group"))
								groups.Add(client.GetAttribute("group"));
						}

						clear |= users.Count > 0 || groups.Count > 0;
					}
				}
				else
				{
					if(tunnelElement == null)
					{
						tunnelElement = document.CreateElement("tunnel");
						tunnelElement.SetAttribute("name", update.Tunnel.Name);
						tunnelsElement.AppendChild(tunnelElement);
						modified = true;
					}

					if(update.SetStatus)
					{
						// The current status counts as active unless the attribute says disabled,
						// compared without case. Enabling writes an empty status rather than
						// removing the attribute, and only a flip between active and disabled sets
						// clear and marks the document modified.
						bool active = !tunnelElement.HasAttribute("status") || !tunnelElement.GetAttribute("status").Equals("disabled", StringComparison.OrdinalIgnoreCase);

						tunnelElement.SetAttribute("status", update.Tunnel.IsEnabled() ? "" : "Disabled");

						if(active != update.Tunnel.IsEnabled())
						{
							clear = true;
							modified = true;
						}
					}

					// A tunnel without a group loses the attribute, and a grouped tunnel gets or
					// updates it.
					if(tunnelElement.HasAttribute("group") && update.Tunnel.Group == null)
					{
						tunnelElement.RemoveAttribute("group");
						modified = true;
					}
					else if(update.Tunnel.Group != null && (!tunnelElement.HasAttribute("group") || tunnelElement.GetAttribute("group") != ((Item) update.Tunnel.Group).GetName()))
					{
						tunnelElement.SetAttribute("group", ((Item) update.Tunnel.Group).GetName());
						modified = true;
					}

					Dictionary<Tuple<string, IPEndPoint>, TunnelEntry> origins = null;

					// Requested origins are keyed by GetKey. Each stored origin that matches is
					// taken out, so whatever remains afterwards is appended as new. An empty
					// requested list keeps the stored origins as they are.
					if(update.Tunnel.Origins != null && update.Tunnel.Origins.Count > 0)
					{
						origins = new Dictionary<Tuple<string, IPEndPoint>, TunnelEntry>();

						foreach(var origin in update.Tunnel.Origins)
							origins.Add(origin.GetKey(), origin);
					}

					XmlElement destElement = null;

					foreach(XmlNode node in tunnelElement.ChildNodes)
					{
						var child = node as XmlElement;

						if(child == null)
							continue;

						switch(child.Name)
						{
							case "dest":
							{
								bool remove = true;

								// A dest element survives only if no dest has been kept yet, it
								// has a node and a parsable addr, and it passes the node and
								// address checks here. Every other dest element is queued for
								// removal.
								if(destElement == null && child.HasAttribute("node") && child.HasAttribute("addr") && ArgumentParser.TryParseEndPoint(child.GetAttribute("addr"), out var destEndPoint, 0))
									if(string.IsNullOrEmpty(update.Tunnel.DestNode) || child.GetAttribute("node").Equals(update.Tunnel.DestNode, StringComparison.OrdinalIgnoreCase))
										remove = !string.IsNullOrEmpty(update.Tunnel.DestAddress) && !destEndPoint.Equals(update.Tunnel.DestAddress);

								if(remove)
									toRemove.Add(child);
								else
									destElement = child;

								continue;
							}

							case "origin":
							{
								TunnelEntry entry = null;

								bool remove;

								// Origins lacking a node or a parsable addr are always dropped;
								// with no requested origins, every valid one stays.
								if(!child.HasAttribute("node") || !child.HasAttribute("addr") || !ArgumentParser.TryParseEndPoint(child.GetAttribute("addr"), out var originEndPoint, 0))
									remove = true;
								else if(origins == null)
									remove = false;
								else
								{
									remove = !origins.TryGetValue(new Tuple<string, IPEndPoint>(child.GetAttribute("name").ToUpper(), originEndPoint), out entry);
								}

								if(remove)
								{
									toRemove.Add(child);
								}
								else if(entry != null)
								{
									// A matched origin's filter attribute is set from the request,
									// or removed when the request has no filter.
									origins.Remove(entry.GetKey());

									if(!string.IsNullOrEmpty(entry.Filter))
										child.SetAttribute("filter", entry.Filter);
									else if(child.HasAttribute("filter"))
										child.RemoveAttribute("filter");
								}

								break;
							}
						}
					}

					// When no dest element was kept, a fresh one carrying the requested node and
					// address is appended.
					if(destElement == null)
					{
						var dest = document.CreateElement("dest");

						if(!string.IsNullOrEmpty(update.Tunnel.DestNode))
							dest.SetAttribute("node", update.Tunnel.DestNode);

						if(!string.IsNullOrEmpty(update.Tunnel.DestAddress))
							dest.SetAttribute("addr", update.Tunnel.DestAddress.ToString());

						tunnelElement.AppendChild(dest);
						modified = true;
					}

					//Add remaining origins
					if(origins != null)
					{
						foreach(var entry in origins.Values)
						{
							var originElement = document.CreateElement("origin");
							originElement.SetAttribute("node", entry.Node);
							originElement.SetAttribute("addr", entry.EndPoint.ToString());

							if(!string.IsNullOrEmpty(entry.Filter))
								originElement.SetAttribute("filter", entry.Filter);

							tunnelElement.AppendChild(originElement);
							modified = true;
						}
					}
				}

				// Removals run after the loops, because removing children while enumerating
				// ChildNodes would disturb the enumeration.
				foreach(var element in toRemove)
				{
					element.ParentNode.RemoveChild(element);
					modified = true;
				}

				if(modified)
				{
					object configUpdate = null;

					// ConfigUpdate is attached only when the status flipped or a removed tunnel
					// had clients; users and groups stay null in the status case.
					if(clear)
						configUpdate = ConfigUpdate.ForTunnel(update.Tunnel.Name, users, groups);

					// Stored under "tunnels" only when something changed, so a no-op update writes
					// nothing but still replies.
					this.Store(sink, document, "tunnels", true, configUpdate);
				}
			}

			command.Reply(0, "Tunnel configuration updated");
		}

		[CommandModule.Command("update-addressfilter")]
		void StoreAddressFilter(ClusterCommand command)
		{
			var document = new XmlDocument();

			if(command.Message.Arguments().Count < 1)
				throw new CommandException("Invalid parameters");

			document.LoadXml(command.Message.Arguments()[0]);

			var filters = new Dictionary<string, XmlElement>(); //All the filters specified

			foreach(XmlNode node in document.DocumentElement.ChildNodes)
			{
				var element = node as XmlElement;

				if(element == null || element.Name != "filter")
					continue;

				if(!element.HasAttribute("name"))
					throw new CommandException("Invalid parameters");

				var name = element.GetAttribute("name").ToUpper();

				if(filters.ContainsKey(name))
					throw new CommandException("Address filter specified multiple times");

				// Incoming names are upper-cased in the element itself, so stored filters carry
				// upper-case names.
				element.Attributes["name"].Value = name;

				filters.Add(name, element);
			}

			if(!((CommandModule)this).TryAcquireDefault())
				return;

			using(var sink = this.GetContext())
			{
				var config = new XmlDocument();

				sink.Load(config);

				bool modified = false;

				// Created if absent, and that alone marks the document as modified.
				var filtersElement = (XmlElement) config.DocumentElement.SelectSingleNode("addressfilters");

				if(filtersElement == null)
				{
					filtersElement = config.CreateElement("addressfilters");
					config.DocumentElement.AppendChild(filtersElement);
					modified = true;
				}

				var deleted = new HashSet<string>(); // Names of the filters that are deleted

				var toRemove = new List<XmlElement>();

				var seen = new HashSet<string>();

				var replacements = new List<Tuple<XmlNode, XmlElement>>();

				// Scans the stored filters once. A second element with a name already seen is
				// removed, an element matching an incoming filter is either deleted or replaced,
				// and others stay. Matched names leave filters, so only new ones remain
				// afterwards.
				foreach(XmlNode node in filtersElement.ChildNodes)
				{
					var existing = node as XmlElement;

					if(existing == null || existing.Name != "filter" || !existing.HasAttribute("name"))
						continue;

					var name = existing.GetAttribute("name").ToUpper();

					if(!seen.Add(name))
					{
						toRemove.Add(existing);
						continue;
					}

					if(!filters.TryGetValue(name, out var replacement))
						continue;

					filters.Remove(name);

					// An incoming filter that parses but is empty deletes the stored one, and its
					// name is recorded for the origin cleanup below.
					if(IsFilterDeletion(replacement))
					{
						deleted.Add(name);
						toRemove.Add(existing);
					}
					else
					{
						replacements.Add(new Tuple<XmlNode, XmlElement>(config.ImportNode(replacement, true), existing));
						modified = true;
					}
				}

				// Replacements are applied after the scan, because ReplaceChild inside the foreach
				// over ChildNodes would disturb the enumeration; each imported node takes the old
				// one's position.
				foreach(var replacement in replacements)
					filtersElement.ReplaceChild(replacement.Item1, replacement.Item2);

				//Add remaining filters
				foreach(var filter in filters.Values)
					if(!IsFilterDeletion(filter))
					{
						// Only non-deletion filters that were not already stored are appended, so
						// a deletion naming an unknown filter adds nothing.
						filtersElement.AppendChild(config.ImportNode(filter, true));
						modified = true;
					}

				//Delete the addressfilters
				foreach(var element in toRemove)
				{
					element.ParentNode.RemoveChild(element);
					modified = true;
				}

				// Origins still naming a deleted filter, compared upper-cased, lose their filter
				// attribute so that no stored origin points at a removed filter.
				if(deleted.Count > 0)
				{
					var tunnelsElement = (XmlElement) config.DocumentElement.SelectSingleNode("tunnels");

					if(tunnelsElement != null)
					{
						foreach(XmlNode node in tunnelsElement.ChildNodes)
						{
							var tunnelElement = node as XmlElement;

							if(tunnelElement == null || tunnelElement.Name != "tunnel" || !tunnelElement.HasAttribute("name"))
								continue;

							foreach(XmlNode childNode in tunnelElement.ChildNodes)
							{
								var child = childNode as XmlElement;

								if(child == null)
									continue;

								if(child.Name == "origin" && child.HasAttribute("filter") && deleted.Contains(child.GetAttribute("filter").ToUpper()))
								{
									child.RemoveAttribute("filter");
									modified = true;
								}
							}
						}
					}
				}

				// Saved under the "tunnels" section, like the tunnel handlers.
				if(modified)
					this.Store(sink, config, "tunnels", true, null);
			}

			command.Reply(0, "Address filter updated");
		}

		[CommandModule.Command("rename-vhost-tunnels")]
		void RenameVhostTunnels(ClusterCommand command)
		{
			// Expects the old vhost name, then the new one. Matching is case-insensitive, and the
			// new name is written exactly as given.
			if(command.Message.Arguments().Count < 2)
				throw new CommandException("Invalid parameters");

			var current = command.Message.Arguments()[0];
			var renamed = command.Message.Arguments()[1];

			// The definition is built and discarded, so a message its constructor rejects stops
			// the handler before configuration is read.
			_ = new TunnelCommand(command.Message);

			if(!((CommandModule)this).TryAcquireDefault())
				return;

			using(var sink = this.GetContext())
			{
				var document = new XmlDocument();

				sink.Load(document);

				var tunnelsElement = (XmlElement) document.DocumentElement.SelectSingleNode("tunnels");

				// With no tunnels element, or no tunnel using the old name, the handler replies
				// "No tunnels to modify" and stores nothing.
				if(tunnelsElement == null)
				{
					command.Reply(0, "No tunnels to modify");
					return;
				}

				bool modified = false;

				foreach(XmlNode node in tunnelsElement.ChildNodes)
				{
					var tunnelElement = node as XmlElement;

					if(tunnelElement == null || tunnelElement.Name != "tunnel" || !tunnelElement.HasAttribute("name"))
						continue;

					if(tunnelElement.HasAttribute("group"))
					{
						if(tunnelElement.GetAttribute("group").Equals(current, StringComparison.OrdinalIgnoreCase))
						{
							tunnelElement.SetAttribute("group", renamed);
							modified = true;
						}
					}
				}

				if(!modified)
				{
					command.Reply(0, "No tunnels to modify");
					return;
				}

				this.Store(sink, document, "tunnels", true, null);

				command.Reply(0, "Tunnel(s) updated");
			}
		}

		[CommandModule.ClientCommand("get-tunnels")]
		void GetTunnels(ClusterCommand command, CommandContext context)
		{
			var manager = this.GetAccessChecker();

			// Read access on "tunnels" is checked before any output is written.
			this.CheckAccess("tunnels", context, AccessFlags.Read, manager);

			using(var sw = new Utf8StringWriter())
			{
				// The XmlWriter is disposed before ToString so that its buffered output reaches
				// the string writer.
				using(var xw = XmlWriter.Create(sw))
					manager.WriteTunnels(xw, context);

				command.Reply(0, sw.ToString());
			}
		}

		[CommandModule.ClientCommand("get-addressfilters")]
		void GetAddressFilters(ClusterCommand command, CommandContext context)
		{
			var manager = this.GetAccessChecker();

			this.CheckAccess("addressfilters", context, AccessFlags.Read, manager);

			using(var sw = new Utf8StringWriter())
			{
				using(var xw = XmlWriter.Create(sw))
					manager.WriteAddressFilters(xw, context);

				command.Reply(0, sw.ToString());
			}
		}

		[CommandModule.ClientCommand("get-addressfilter")]
		void GetAddressFilter(ClusterCommand command, CommandContext context)
		{
			if(command.Message.Arguments().Count < 1)
				throw new CommandException("Invalid parameters");

			var name = command.Message.Arguments()[0];

			var manager = this.GetAccessChecker();

			this.CheckAccess("addressfilters", context, AccessFlags.Read, manager);

			//Filter specified
			using(var sw = new Utf8StringWriter())
			{
				using(var xw = XmlWriter.Create(sw))
				{
					// An unknown filter name writes an empty NA element instead of failing.
					if(manager.TryGetAddressFilter(name, out var filter))
						filter.WriteTo(xw);
					else
						xw.WriteElementString("NA", "");
				}

				command.Reply(0, sw.ToString());
			}
		}

		[CommandModule.ClientCommand("get-tunnel-detail")]
		void GetTunnelDetail(ClusterCommand command)
		{
			// Forwarded as get-tunnel-status with HookTypes() as the first argument, followed by
			// the caller's arguments, and answered through Execute.
			var message = new CommandMessage();

			message.SetCommand("get-tunnel-status");
			message.Arguments().Add(this.HookTypes());

			if(command.Message.Arguments().Count > 0)
				message.Arguments().AddRange(command.Message.Arguments());

			this.Execute(command, message, true);
		}

		#endregion

		///////////////////////////////////

		#region Static methods

		private static string GetMonitorName(Tunnel tunnel)
		{
			// A tunnel is known to the ClusterMonitor under its own name.
			return tunnel.Name;
		}

		/// <summary>
		/// A filter element means deletion only when it parses and the parsed filter is empty; an
		/// unparsable element is not a deletion.
		/// </summary>
		private static bool IsFilterDeletion(XmlElement element)
		{
			if(!AddressFilter.TryParse(element, out var filter) || !filter.IsEmpty())
				return false;

			return true;
		}

		private static bool IsMonitored(Tunnel tunnel, ClusterManager manager, HostEntry host = null)
		{
			// A tunnel is pushed when it exists, is enabled, and either has no group, has a group
			// with an owner, or the given host is among the group's hosts. Example: a grouped
			// tunnel whose vhost has no owner counts only when a host from that vhost is passed.
			return tunnel != null && tunnel.IsEnabled() && (tunnel.Group == null || tunnel.Group.GetOwner() != null || (host != null && tunnel.Group.GetHosts().ContainsKey(host.GetId())));
		}

		#endregion

		///////////////////////////////////

		#region Methods

		private void CheckTunnelAccess(TunnelDefinition command, CommandGroup group, ClusterManager manager)
		{
			// Adds need write access on "tunnels" and on the requested group. Updates and removals
			// require the tunnel to exist already and need write access on it and on its current
			// group.
			switch(command.Action)
			{
				case Rank.Add:
				{
					this.ScheduleVhostCommand("tunnels", group, AccessFlags.Write, manager);

					if(command.Tunnel.Group != null)
						this.ScheduleMessage(command.Tunnel.Group, group, AccessFlags.Write, manager, false);

					break;
				}

				default:
				{
					if(!manager.TryGetTunnel(command.Tunnel.Name, out var tunnel))
						throw new CommandException("Unable to find existing tunnel");

					this.ScheduleMessage(tunnel, group, AccessFlags.Write, manager, false);

					if(tunnel.Group != null)
						this.ScheduleMessage(tunnel.Group, group, AccessFlags.Write, manager, false);

					break;
				}
			}
		}

		/// <summary>
		/// Splits the event handler entries in two. Those needing no update for MinimumVersion and
		/// carrying the Tunnel service flag are online, and all others go to Members. Members and
		/// Offline stay null when every entry is online, which BuildSetTunnelMessage checks before
		/// use.
		/// </summary>
		private TunnelState BuildTunnelState()
		{
			var state = new TunnelState();
			state.Online = new HashSet<string>();
			state.Members = null; //Create these only if needed
			state.Offline = null;

			foreach(var plugin in this.EventHandlerEntries())
			{
				if(!plugin.NeedsUpdate(ClusterCommandProcessor.MinimumVersion) && plugin.Source.HasFlag(ServiceFlags.Tunnel))
					state.Online.Add(plugin.Name); // nodes that are online and in the cluster
				else
				{
					if(state.Members == null)
					{
						state.Members = new HashSet<string>();
						state.Offline = new HashSet<string>();
					}

					state.Members.Add(plugin.Name); // nodes that are not online or not part of the cluster
				}
			}

			return state;
		}

		/// <summary>
		/// A set-tunnel argument carrying only HookTypes() and the name, with every remaining field
		/// empty.
		/// </summary>
		private CommandMessage BuildClearTunnelMessage(string name)
		{
			if(string.IsNullOrEmpty(name))
				throw new Exception("Request to send CM tunnel command for empty name");

			var message = new CommandMessage();
			message.SetCommand("set-tunnel");
			message.Arguments().Add($"{this.HookTypes()},{name},,,");

			return message;
		}

		/// <summary>
		/// Joins six fields with commas: HookTypes(), the name, the destination node, the
		/// destination address, the listener entries joined by '|', and the distinct filter names
		/// joined by '|'. Listeners without a node are skipped.
		/// </summary>
		private CommandMessage ComposeSetTunnelMessage(string name, string destNode, string destAddress, IEnumerable<ListenerSpec> listeners)
		{
			if(string.IsNullOrEmpty(name))
				throw new Exception("Request to send CM tunnel command for empty name");

			var fields = new List<string>();

			fields.Add(this.HookTypes());
			fields.Add(name);
			fields.Add(string.IsNullOrEmpty(destNode) ? "" : destNode);
			fields.Add(string.IsNullOrEmpty(destAddress) ? "" : destAddress);

			var entries = new List<string>();

			var filters = new List<string>();

			var filterIndexes = new Dictionary<string, int>();

			if(listeners != null)
			{
				foreach(var listener in listeners)
					if(!string.IsNullOrEmpty(listener.Node))
					{
						string entry;

						if(!string.IsNullOrEmpty(listener.Filter))
						{
							int index;

							// Each distinct filter gets the index of its first appearance, and
							// entries refer to it by that index. Example: listeners A at ep1 with
							// filter F, B at ep2 with F, and C at ep3 without one give
							// "A/ep1/0|B/ep2/0|C/ep3" and the filters field "F".
							if(!filterIndexes.TryGetValue(listener.Filter, out index))
							{
								index = filters.Count;

								filterIndexes.Add(listener.Filter, index);
								filters.Add(listener.Filter);
							}

							entry = $"{listener.Node}/{listener.EndPoint}/{index}";
						}
						else
							entry = $"{listener.Node}/{listener.EndPoint}";

						entries.Add(entry);
					}
			}

			fields.Add(string.Join("|", entries));
			fields.Add(string.Join("|", filters));

			var message = new CommandMessage();
			message.SetCommand("set-tunnel");
			message.Arguments().Add(string.Join(",", fields));

			return message;
		}

		/// <summary>
		/// Chooses between clearing and setting. It clears when IsMonitored fails, when no
		/// destination node resolves, or when the destination is not online; otherwise it lists the
		/// listeners and composes the set message.
		/// </summary>
		private CommandMessage BuildSetTunnelMessage(Tunnel tunnel, ClusterManager manager, TunnelState state, HostEntry host = null, IReadOnlyDictionary<string, IEnumerable<HostEntry>> exclude = null, IDictionary<string, IEnumerable<Tuple<string, IPEndPoint>>> bindChecks = null)
		{
			var name = GetMonitorName(tunnel);

			//If not active, just remove the tunnel
			if(!IsMonitored(tunnel, manager, host))
				return this.BuildClearTunnelMessage(name);

			var destination = TunnelDefinition.GetDestination(manager, tunnel, host);

			if(string.IsNullOrEmpty(destination.Item1)) //Disable
				return this.BuildClearTunnelMessage(name);

			if(state != null && !state.Online.Contains(destination.Item1)) //Check whether the destination node is available
			{
				// A destination that is a known member but offline is recorded in state.Offline,
				// which callers read back after this call, and GetListeners is then run with the
				// same state. A destination missing from Members is cleared without being
				// recorded.
				if(state.Members != null && state.Members.Contains(destination.Item1))
				{
					//The node is part of the cluster but just offline at the moment so record it.
					if(state.Offline == null)
						state.Offline = new HashSet<string>();

					state.Offline.Add(destination.Item1);

					TunnelDefinition.GetListeners(manager, tunnel, state, host, null);
				}

				return this.BuildClearTunnelMessage(name);
			}

			var listeners = TunnelDefinition.GetListeners(manager, tunnel, state, host, exclude);

			// With binding checks, listeners are grouped by node as (tunnel name, endpoint) pairs
			// for CheckListenersBound. The dictionary must not already hold those nodes, or Add
			// throws.
			if(bindChecks != null)
			{
				var byNode = new Dictionary<string, List<Tuple<string, IPEndPoint>>>();

				foreach(var listener in listeners)
				{
					if(!byNode.TryGetValue(listener.Node, out var list))
					{
						list = new List<Tuple<string, IPEndPoint>>();
						byNode.Add(listener.Node, list);
					}

					list.Add(new Tuple<string, IPEndPoint>(tunnel.Name, listener.EndPoint));
				}

				foreach(var kvp in byNode)
					bindChecks.Add(kvp.Key, kvp.Value);
			}

			return this.ComposeSetTunnelMessage(name, destination.Item1, destination.Item2, listeners);
		}

		/// <summary>
		/// Raises a level 2 TUNNEL/NODES alert naming every node in unhostableNodes, or a level 0
		/// alert when the map is empty. Both callers hold syncRoot.
		/// </summary>
		private void RaiseUnhostableAlert()
		{
			if(this.unhostableNodes.Count > 0)
				this.AllTypes().Raise(new AlertMessage(((CommandModule)this).NodeName(), "TUNNEL", "NODES", 2, "Node(s) unable to host tunnels: " + string.Join(", ", this.unhostableNodes.Keys)), this.unhostableNodes);
			else
				this.AllTypes().Raise(new AlertMessage(((CommandModule)this).NodeName(), "TUNNEL", "NODES", 0, "Unhostable tunnels resolved"), this.unhostableNodes);
		}

		/// <summary>
		/// Replaces the offline set recorded for a tunnel, keeps unhostableNodes as its inverse,
		/// and then re-raises the alert. A null or empty set drops the tunnel; null for an
		/// untracked tunnel returns without alerting.
		/// </summary>
		private void UpdateUnhostable(string tunnel, HashSet<string> nodes)
		{
			lock(this.syncRoot)
			{
				HashSet<string> previous = null;

				if(!this.unhostableTunnels.TryGetValue(tunnel, out previous))
				{
					if(nodes == null)
						return; //Could be already removed

					previous = new HashSet<string>();
				}

				var added = new HashSet<string>();

				// Nodes present in both the old and new sets are taken out of previous, leaving
				// previous with only the dropped nodes and added with only the new ones. Example:
				// previous {A, B} and nodes {B, C} end as previous {A} and added {C}, so A loses
				// the tunnel and C gains it.
				if(nodes != null)
				{
					foreach(var node in nodes)
						if(!previous.Remove(node))
							added.Add(node);
				}

				if(nodes == null || nodes.Count == 0)
					this.unhostableTunnels.Remove(tunnel);
				else
					this.unhostableTunnels[tunnel] = nodes;

				foreach(var node in previous)
				{
					HashSet<string> tunnels;

					if(!this.unhostableNodes.TryGetValue(node, out tunnels))
					{
						// Every node in previous should have an entry in unhostableNodes; a
						// missing one trips the assertion and is skipped.
						Trace.Assert(false);
						continue;
					}

					tunnels.Remove(tunnel);

					// A node with no tunnels left leaves the map, which lets the alert drop back
					// to level 0.
					if(tunnels.Count == 0)
						this.unhostableNodes.Remove(node);
				}

				foreach(var node in added)
				{
					HashSet<string> tunnels;

					if(!this.unhostableNodes.TryGetValue(node, out tunnels))
					{
						tunnels = new HashSet<string>();

						this.unhostableNodes.Add(node, tunnels);
					}

					tunnels.Add(tunnel);
				}

				this.RaiseUnhostableAlert();
			}
		}

		/// <summary>
		/// Queues the set-tunnel or clear job for ".CM", plus a delayed bind check after it when
		/// checkBinding is set, and returns the last of them so that callers can chain on it. Undo
		/// jobs are built with CreateNodeWith and do not take canRun.
		/// </summary>
		private IEnumerable<Job> IssueMonitorCommand(DependentCommandIssuer issuer, Tunnel tunnel, ClusterManager manager, bool sent, bool canRun, bool undo, bool checkBinding, TunnelState state, IEnumerable<Job> waitFor, VirtualHost vhost = null, HostEntry host = null, IReadOnlyDictionary<string, IEnumerable<HostEntry>> exclude = null)
		{
			// Cleared so that it holds only what BuildSetTunnelMessage records for this tunnel.
			state.Offline = null; // Offline nodes that are part of the cluster
			Dictionary<string, IEnumerable<Tuple<string, IPEndPoint>>> bindChecks = null; //Will be set if the tunnels will need to be checked once the CM has been up for a bit

			// checkBinding and undo are mutually exclusive.
			if(checkBinding && undo)
				throw new ArgumentException("Cannot specify both bind_failure_check and undo");

			if(checkBinding)
				bindChecks = new Dictionary<string, IEnumerable<Tuple<string, IPEndPoint>>>();

			var message = this.BuildSetTunnelMessage(tunnel, manager, state, host, exclude, bindChecks);

			string[] targets = {".CM"};
			Job job;

			if(undo)
				job = this.CreateNodeWith(message, targets);
			else
			{
				job = this.CreateNode(message, sent, targets);
				job.CanRun = canRun;
			}

			// The offline set is captured for the completion callback and cleared on the shared
			// state so that the next tunnel starts fresh. Only a job that completes without error
			// updates the unhostable maps.
			var offline = state.Offline;
			state.Offline = null;

			job.AddCompleted(completed =>
			{
				if(!completed.HasError())
					this.UpdateUnhostable(tunnel.Name, offline);
			});

			issuer.AddCommand(job, waitFor);

			if(checkBinding)
			{
				// Runs after the set-tunnel job. CheckListenersBound throws when alerts report any
				// collected listener as unbound, which fails this job.
				var check = this.CreateNodeAsync(async checkJob => //Not immediate so the tunnels aren't established until the status queries after connection return
				{
					await Task.Delay(500);
					this.CheckListenersBound(bindChecks);
				});

				if(!undo)
					check.CanRun = canRun;

				issuer.AddCommand(check, new[]{ job });
				job = check;
			}

			return new[]{ job };
		}

		/// <summary>
		/// Builds the clear job without queuing it; the caller adds it to the issuer. On success,
		/// the tunnel's unhostable entry is dropped.
		/// </summary>
		private Job IssueTunnelRemoval(string name, bool sent, bool undo)
		{
			var message = this.BuildClearTunnelMessage(name);

			string[] targets = {".CM"};

			var job = undo ? this.CreateNodeWith(message, targets) : this.CreateNode(message, sent, targets);

			job.AddCompleted(completed =>
			{
				if(!completed.HasError())
					this.UpdateUnhostable(name, null);
			});

			return job;
		}

		/// <summary>
		/// Merges the request with the existing tunnel into a new Tunnel according to the action,
		/// and returns null when nothing differs. It checks origin ports when Strict is set and the
		/// action is not a removal, then queues the ClusterMonitor job followed by the
		/// update-tunnel configuration job that waits on it, and returns that configuration job.
		/// </summary>
		internal Job ExecuteTunnelChange(TunnelDefinition command, DependentCommandIssuer issuer, ClusterManager manager, bool sent = false, bool undo = false, bool checkBinding = false, IEnumerable<Job> waitFor = null)
		{
			Tunnel existing, updated;

			bool somethingChanged = false;

			VirtualHost group = null;

			// The group name must resolve in the manager; the resolved object, not the request's,
			// goes into updated.
			if(command.Tunnel.Group != null && !manager.TryGetVhost(((Item) command.Tunnel.Group).GetName(), out group))
				throw new CommandException("Tunnel group does not exist");

			var owners = this.RequireAnonymous(issuer.Context);

			var state = this.BuildTunnelState();

			updated = new Tunnel();
			// Names are upper-cased here, so stored and monitored names are in upper case.
			updated.Name = command.Tunnel.Name.ToUpper();
			updated.Group = group;

			manager.TryGetTunnel(updated.Name, out existing);

			var checkPorts = command.Strict;

			switch(command.Action)
			{
				case Rank.Add:
				{
					// Adds require a destination node, a destination address and at least one
					// origin; a non-strict add of an existing tunnel replaces it.
					if(string.IsNullOrEmpty(command.Tunnel.DestNode) || string.IsNullOrEmpty(command.Tunnel.DestAddress) || command.Tunnel.Origins == null || command.Tunnel.Origins.Count == 0)
						throw new CommandException("Invalid parameters");

					if(command.Strict && existing != null)
						throw new CommandException("Tunnel already exists");

					updated.State = command.Tunnel.State;
					updated.DestNode = command.Tunnel.DestNode;
					updated.DestAddress = command.Tunnel.DestAddress;
					updated.Origins = command.Tunnel.Origins;

					somethingChanged = true;
					break;
				}

				// Each field left unset or empty in the request keeps its existing value, and a
				// field that is set marks a change only when it differs. The destination node is
				// compared without case, the address with ordinal equality, and origins as sets,
				// so reordering them is no change.
				case Rank.Update:
				{
					if(existing != null)
					{
						if(!command.SetGroup)
							updated.Group = existing.Group;
						else if(!ReferenceEquals(group, existing.Group))
							somethingChanged = true;

						if(!command.SetStatus)
							updated.State = existing.State;
						else
						{
							updated.State = command.Tunnel.State;

							if(updated.IsEnabled() != existing.IsEnabled())
								somethingChanged = true;
						}

						if(string.IsNullOrEmpty(command.Tunnel.DestNode))
							updated.DestNode = existing.DestNode;
						else
						{
							updated.DestNode = command.Tunnel.DestNode;

							if(!updated.DestNode.Equals(existing.DestNode, StringComparison.OrdinalIgnoreCase))
								somethingChanged = true;
						}

						if(string.IsNullOrEmpty(command.Tunnel.DestAddress))
							updated.DestAddress = existing.DestAddress;
						else
						{
							updated.DestAddress = command.Tunnel.DestAddress;

							if(command.Tunnel.DestAddress != existing.DestAddress)
								somethingChanged = true;
						}

						if(command.Tunnel.Origins == null || command.Tunnel.Origins.Count == 0)
							updated.Origins = existing.Origins;
						else
						{
							updated.Origins = command.Tunnel.Origins;

							var origins = new HashSet<TunnelEntry>(command.Tunnel.Origins);

							if(!origins.SetEquals(existing.Origins))
								somethingChanged = true;
						}
					}
					else
					{
						// A non-strict update of a missing tunnel behaves like an add and needs
						// the same fields.
						if(command.Strict)
							throw new CommandException("Tunnel does not exist");

						if(string.IsNullOrEmpty(command.Tunnel.DestNode) || string.IsNullOrEmpty(command.Tunnel.DestAddress) || command.Tunnel.Origins == null || command.Tunnel.Origins.Count == 0)
							throw new CommandException("Invalid parameters");

						somethingChanged = true;

						updated.State = command.Tunnel.State;
						updated.DestNode = command.Tunnel.DestNode;
						updated.DestAddress = command.Tunnel.DestAddress;
						updated.Origins = command.Tunnel.Origins;
					}

					break;
				}

				case Rank.Remove:
				{
					// Removal fills in nothing but the name and group; a missing tunnel is an
					// error only under Strict.
					if(existing != null)
						somethingChanged = true;
					else if(command.Strict)
						throw new CommandException("Tunnel does not exist");

					checkPorts = false; //No port check needed when deleting

					break;
				}

				default: throw new Exception("Unexpected tunnel command");
			}

			if(!somethingChanged)
				return null;

			if(checkPorts)
			{
				// The registry holds every enabled tunnel as currently configured. The current
				// version of this tunnel is taken out so that it does not clash with its
				// replacement, and then the new origins are reserved. Example: moving an origin
				// from port 80 to 81 checks 81 against the other tunnels only.
				var registry = new TunnelPortRegistry(manager);

				if(existing != null)
					registry.UnregisterTunnelPorts(existing);

				IEnumerable<Tunnel> conflicts;

				if(!registry.TryReserveOrigins(manager, updated, out conflicts))
				{
					var names = new List<string>();

					// On failure conflicts is non-empty, and the message lists each conflict as
					// "group: name" or as the bare name.
					Trace.Assert(conflicts.Any());

					foreach(var conflict in conflicts)
					{
						if(conflict.Group != null)
							names.Add($"{((Item) conflict.Group).GetName()}: {conflict.Name}");
						else
							names.Add(conflict.Name);
					}

					throw new CommandException("Tunnel origin conflicts with existing tunnel(s): " + string.Join(", ", names));
				}
			}

			// Versioning happens only after every validation has passed.
			this.SetVersion(owners, ClusterCommandProcessor.MinimumVersion, null);

			IEnumerable<Job> monitorJobs = null;

			// A monitored result gets a set-tunnel job. If the result is not monitored but the
			// existing tunnel was, a clear job removes it; otherwise no ClusterMonitor job is
			// queued.
			if(IsMonitored(updated, manager))
				monitorJobs = this.IssueMonitorCommand(issuer, updated, manager, sent, true, undo, checkBinding, state, waitFor, null, null, null);
			else if(IsMonitored(existing, manager))
			{
				var removal = this.IssueTunnelRemoval(GetMonitorName(updated), sent, undo);

				if(removal != null)
				{
					issuer.AddCommand(removal, waitFor);
					monitorJobs = new[] {removal};
				}
			}

			// The configuration job waits on the ClusterMonitor job when there is one, and
			// otherwise on the caller's waitFor.
			if(monitorJobs != null)
			{
				this.LogMessage("Coordinator: issuing tunnel command to ClusterMonitor");
				waitFor = monitorJobs;
			}

			// Arguments in order: the name, "1" or "0" for enabled, the destination node, the
			// destination address, the origins as "node/endpoint" or "node/endpoint/filter" joined
			// by '|', and the group name. Missing values are sent as empty strings.
			var message = new CommandMessage();
			message.SetCommand("update-tunnel");
			message.Arguments().Add(updated.Name);
			message.Arguments().Add(updated.IsEnabled() ? "1" : "0");
			message.Arguments().Add(string.IsNullOrEmpty(updated.DestNode) ? "" : updated.DestNode);
			message.Arguments().Add(string.IsNullOrEmpty(updated.DestAddress) ? "" : updated.DestAddress);

			var originTexts = new List<string>();

			if(updated.Origins != null)
			{
				foreach(var origin in updated.Origins)
				{
					if(string.IsNullOrEmpty(origin.Filter))
						originTexts.Add($"{origin.Node}/{origin.EndPoint}");
					else
						originTexts.Add($"{origin.Node}/{origin.EndPoint}/{origin.Filter}");
				}
			}

			message.Arguments().Add(string.Join("|", originTexts));
			message.Arguments().Add(updated.Group == null ? "" : ((Item) updated.Group).GetName());

			// IsSent is set explicitly, so undo jobs carry the flag too.
			var job = undo ? this.CreateNodeWith(message, null) : this.CreateNode(message, sent, null);
			job.IsSent = sent;
			issuer.AddCommand(job, waitFor);

			return job;
		}

		/// <summary>
		/// Turns per-host listeners for one logical tunnel into derived tunnels named
		/// "tunnelName-hostName", one per hosting listener, each taking traffic from the other
		/// hosting hosts toward its own destination. Listeners are keyed by host id. A failing
		/// derived tunnel is logged and skipped, and the method returns the queued jobs, or waitFor
		/// when none were queued.
		/// </summary>
		internal IEnumerable<Job> PlanTunnelChanges(DependentCommandIssuer issuer, string tunnelName, ClusterManager manager, VirtualHost vhost, IReadOnlyDictionary<string, HostListener> listeners, IEnumerable<string> changedHosts, bool removing, bool sent = false, IEnumerable<Job> waitFor = null, bool undo = false)
		{
			// Without a manager, a fresh one is taken and the vhost is re-resolved by name; a
			// vanished vhost returns null.
			if(manager == null)
			{
				manager = this.GetAccessChecker();

				if(!manager.TryGetVhost(((Item) vhost).GetName(), out vhost))
					return null;
			}

			if(changedHosts == null)
				changedHosts = listeners.Keys;

			Job job;

			var jobs = new List<Job>();

			var hostsOnAll = new HashSet<string>(listeners.Keys);
			hostsOnAll.ExceptWith(changedHosts);

			var hostsOnAllList = new List<string>(hostsOnAll);
			var hostsCreated = new List<string>(changedHosts);

			if(!removing && hostsOnAllList.Count == 1 && hostsCreated.Count > 0)
			{
				// Are we only hosting a tunnel on one node? If so we always host the listener
				// on a second node if possible

				var listener = listeners[hostsOnAllList[0]];
				Trace.Assert(listener.DestEndPoint != null && listener.DestEndPoint.Port > 0);

				// The lone unchanged host is treated as changed too. Example: listeners on H1 and
				// H2 with only H2 added give hostsCreated [H2, H1].
				hostsCreated.Add(listener.Host.GetId());
			}

			IEnumerable<HostListener> hostOn, removal;

			hostOn = listeners.Values;
			removal = new HostListener[0];

			//*Potentially* remove hosting from some nodes
			if(removing)
			{
				// When removing, listeners of changed hosts move to removal and the rest stay.
				var remaining = new List<HostListener>();
				var removed = new List<HostListener>();

				foreach(var listener in hostOn)
				{
					if(!hostsCreated.Contains(listener.Host.GetId()))
						remaining.Add(listener);
					else
						removed.Add(listener);
				}

				hostOn = remaining;
				removal = removed;
			}

			// A single remaining listener has no peer to take traffic from, so it is removed as
			// well and nothing is hosted.
			if(hostOn.Count() == 1)
			{
				var tmp = new List<HostListener>(removal);
				tmp.AddRange(hostOn);

				removal = tmp;
				hostOn = new HostListener[0];
			}

			// If any hosting listener is a vhost, every derived tunnel gets a single ".ALL" origin
			// instead of per-host origins.
			var anyVhost = false;

			foreach(var listener in hostOn)
				if(listener.Host.GetKind() == ObjectKind.Vhost)
				{
					anyVhost = true;
					break;
				}

			foreach(var listener in hostOn)
			{
				TunnelDefinition command;
				IPEndPoint originEndPoint;

				switch(listener.Host.GetKind())
				{
					case ObjectKind.Vhost:
					{
						VirtualHost listenerVhost;

						if(!manager.TryGetVhost(listener.Host.GetName(), out listenerVhost))
							throw new CommandException("Unknown vhost " + listener.Host.GetName());

						// A vhost listener's tunnel is grouped on that listener's vhost with
						// destination ".ACTIVE", while a node listener's tunnel is grouped on the
						// outer vhost with the node as destination. Both forward to the listener's
						// DestEndPoint and take origins at its ListenEndPoint.
						command = new TunnelDefinition(tunnelName + "-" + listener.Host.GetName(), listenerVhost);
						command.Action = Rank.Add;

						command.Tunnel.DestNode = ".ACTIVE";
						command.Tunnel.DestAddress = listener.DestEndPoint.ToString();
						originEndPoint = listener.ListenEndPoint;

						break;
					}

					case ObjectKind.Node:
					{
						command = new TunnelDefinition(tunnelName + "-" + listener.Host.GetName(), vhost);
						command.Action = Rank.Add;

						command.Tunnel.DestNode = listener.Host.GetName();
						command.Tunnel.DestAddress = listener.DestEndPoint.ToString();
						originEndPoint = listener.ListenEndPoint;

						break;
					}

					default: continue;
				}

				if(anyVhost)
					command.Tunnel.Origins.Add(new TunnelEntry(".ALL", originEndPoint));
				else
				{
					// Example: hosting nodes N1, N2 and N3 give tunnel T-N1 with origins N2 and N3
					// at N1's listen endpoint, and likewise T-N2 and T-N3.
					foreach(var other in hostOn)
						if(other.Host.GetId() != listener.Host.GetId())
							command.Tunnel.Origins.Add(new TunnelEntry(other.Host.GetName(), originEndPoint));
				}

				this.LogMessage($"Coordinator: {(manager.TryGetTunnel(command.Tunnel.Name, out _) ? "update" : "add")}-tunnel {command.Tunnel.Name}");

				try
				{
					job = this.ExecuteTunnelChange(command, issuer, manager, sent, undo, false, waitFor);

					if(job != null)
						jobs.Add(job);
				}
				catch(Exception xt)
				{
					this.LogException(xt);
				}
			}

			foreach(var listener in removal)
			{
				TunnelDefinition command;

				switch(listener.Host.GetKind())
				{
					case ObjectKind.Vhost:
					{
						// A vhost that no longer exists is skipped, so only the removal of an
						// existing vhost's tunnel is queued.
						if(!manager.TryGetVhost(listener.Host.GetName(), out _))
							continue; //The vhost doesn't exist so ignore its removal because it crosses an event boundary

						command = new TunnelDefinition(tunnelName + "-" + listener.Host.GetName(), (VirtualHost) null);
						command.Action = Rank.Remove;

						break;
					}

					case ObjectKind.Node:
					{
						// Removal definitions carry only the name, and ExecuteTunnelChange skips
						// the port check for them.
						command = new TunnelDefinition(tunnelName + "-" + listener.Host.GetName(), (VirtualHost) null);
						command.Action = Rank.Remove;

						break;
					}

					default: continue;
				}

				this.LogMessage("Coordinator: remove-tunnel " + command.Tunnel.Name);

				try
				{
					job = this.ExecuteTunnelChange(command, issuer, manager, sent, undo, false, waitFor);

					if(job != null)
						jobs.Add(job);
				}
				catch(Exception xt)
				{
					this.LogException(xt);
				}
			}

			if(jobs.Count > 0)
				return jobs;

			// When nothing was queued, the caller's waitFor is passed through so that chaining
			// continues from it.
			return waitFor;
		}

		/// <summary>
		/// Checks that the derived tunnels' listeners came up. It maps each node that should hold
		/// listeners to the (derived tunnel name, endpoint) pairs it should have bound and hands
		/// the map to CheckListenersBound, which throws on any reported failure.
		/// </summary>
		internal void BuildListenerDependencies(string tunnelName, ClusterManager manager, VirtualHost vhost, IReadOnlyDictionary<string, HostListener> listeners, IEnumerable<string> changedHosts)
		{
			//Check the listeners were bound correctly

			if(changedHosts == null)
				changedHosts = listeners.Keys;

			var others = new HashSet<string>(listeners.Keys);
			others.ExceptWith(changedHosts);

			var unbound = new List<string>(others);
			var bound = new List<string>(changedHosts);

			Dictionary<string, IEnumerable<Tuple<string, IPEndPoint>>> dependencies;
			HashSet<string> destinations;

			// Same promotion as in PlanTunnelChanges: a lone unchanged listener joins the bound
			// list when any host changed.
			if(unbound.Count == 1 && bound.Count > 0)
			{
				var listener = listeners[unbound[0]];
				Trace.Assert(listener.DestEndPoint != null && listener.DestEndPoint.Port > 0);

				unbound.Clear();
				bound.Add(listener.Host.GetId());
			}

			dependencies = new Dictionary<string, IEnumerable<Tuple<string, IPEndPoint>>>();
			destinations = new HashSet<string>();

			//Create a list of all the nodes with listeners and a list of all nodes that are configured as destinations
			//We then check the unbounded node list against the bound nodes to match up the destinations, and same for the bound ones
			foreach(var key in bound)
			{
				var listener = listeners[key];

				// Node listeners count as destinations by name. A vhost listener contributes its
				// owner's node name only when the vhost exists and the owner's state is Static.
				switch(listener.Host.GetKind())
				{
					case ObjectKind.Node:
					{
						destinations.Add(listener.Host.GetName());
						break;
					}

					case ObjectKind.Vhost:
					{
						VirtualHost listenerVhost;

						if(manager.TryGetVhost(listener.Host.GetName(), out listenerVhost) && listenerVhost.GetOwner() != null && listenerVhost.GetOwner().GetState() == EventKind.Static)
							destinations.Add(listenerVhost.GetOwner().GetNodeName());

						break;
					}
				}
			}

			// Each unbound node is expected to hold the listeners of all bound derived tunnels.
			foreach(var node in unbound)
			{
				var entries = new List<Tuple<string, IPEndPoint>>();

				foreach(var key in bound)
					entries.Add(new Tuple<string, IPEndPoint>(tunnelName + "-" + key, listeners[key].ListenEndPoint));

				dependencies.Add(node, entries);
			}

			// Each destination is expected to hold every derived tunnel's listener, bound or not.
			// Example: bound H1 and H2, unbound H3, and H1 a node named N1: N1 expects T-H1, T-H2
			// and T-H3, while H3 expects T-H1 and T-H2.
			foreach(var destination in destinations)
			{
				var entries = new List<Tuple<string, IPEndPoint>>();

				//Destinations are also listeners
				foreach(var key in bound)
					entries.Add(new Tuple<string, IPEndPoint>(tunnelName + "-" + key, listeners[key].ListenEndPoint));

				foreach(var key in unbound)
					entries.Add(new Tuple<string, IPEndPoint>(tunnelName + "-" + key, listeners[key].ListenEndPoint));

				dependencies.Add(destination, entries);
			}

			this.CheckListenersBound(dependencies);
		}

		/// <summary>
		/// Looks through the current alerts for TUNNEL alerts whose Node equals HookTypes() and
		/// whose Target is a key of bindChecks. Each expected pair whose key appears in the alert's
		/// Details counts as a failure, and any failure throws one CommandException listing
		/// "target:key" entries.
		/// </summary>
		private void CheckListenersBound(IReadOnlyDictionary<string, IEnumerable<Tuple<string, IPEndPoint>>> bindChecks)
		{
			var failures = new List<string>();

			foreach(var alert in this.AllTypes().GetAlerts())
			{
				if(alert.Category != "TUNNEL" || alert.Node != this.HookTypes())
					continue;

				if(!bindChecks.TryGetValue(alert.Target, out var listeners))
					continue;

				foreach(var listener in listeners)
				{
					// Key format: tunnel "T-H1" at endpoint ep gives "T-H1:ep", and a null
					// endpoint gives "T-H1:".
					var key = $"{listener.Item1}:{(listener.Item2 == null ? "" : listener.Item2.ToString())}";

					if(alert.Details.Contains(key))
						failures.Add($"{alert.Target}:{key}");
				}
			}

			if(failures.Count > 0)
				throw new CommandException("Some tunnel listeners could not be bound: {0}", string.Join(", ", failures));
		}

		/// <summary>
		/// Returns the job without queuing it. After 500 ms it runs BuildListenerDependencies, so
		/// the job fails when listeners are reported unbound.
		/// </summary>
		internal Job ScheduleTunnelRefresh(string tunnelName, ClusterManager manager, VirtualHost vhost, IReadOnlyDictionary<string, HostListener> listeners, IEnumerable<string> changedHosts)
		{
			return this.CreateNodeAsync(async job =>
			{
				await Task.Delay(500);
				this.BuildListenerDependencies(tunnelName, manager, vhost, listeners, changedHosts);
			});
		}

		/// <summary>
		/// Plans the derived tunnels for a vhost and returns the jobs that callers should wait on.
		/// When adding, a marker job is queued first and a delayed bind check last.
		/// </summary>
		public IEnumerable<Job> SyncTunnelsForVhost(DependentCommandIssuer issuer, string tunnelName, ClusterManager manager, VirtualHost vhost, IReadOnlyDictionary<string, HostListener> listeners, IEnumerable<string> changedHosts, bool removing, bool sent = false, IEnumerable<Job> waitFor = null)
		{
			bool completed = false;

			if(!removing)
			{
				// The marker does no work itself. Its child selector plans the reverse, removing
				// the same hosts as undo, but only when planning below reached completed = true;
				// the closure reads the local, so it sees the value current at selection time.
				var marker = this.CreateNodeAsync(job => Task.CompletedTask);

				marker.IsSent = sent;
				marker.ChildSelector = (job, previous) =>
				{
					if(!completed)
						return null;

					return this.PlanTunnelChanges(issuer, tunnelName, null, vhost, listeners, changedHosts, true, sent, waitFor, true);
				};

				issuer.AddCommand(marker, waitFor);

				waitFor = new[]{ marker };
			}

			var planned = this.PlanTunnelChanges(issuer, tunnelName, manager, vhost, listeners, changedHosts, removing, sent, waitFor, false);

			// Null planning returns waitFor, which when adding is the marker.
			if(planned == null)
				return waitFor;

			completed = true;

			if(!removing)
			{
				// The refresh waits on all planned jobs and becomes the only job returned.
				var refresh = this.ScheduleTunnelRefresh(tunnelName, manager, vhost, listeners, changedHosts);
				issuer.AddCommand(refresh, planned);
				planned = new []{ refresh };
			}

			return planned;
		}

		#endregion

		///////////////////////////////////

		#region Tasks

		void SyncTunnels(ClusterCommand command, object state, Dispatcher dispatcher)
		{
			// Reconciles the ClusterMonitor with configuration. It clears records for unknown,
			// disabled, ownerless-group or unreachable tunnels, reissues records that differ,
			// sends set messages for monitored tunnels the ClusterMonitor did not report, and
			// rebuilds the unhostable maps. When AliasTypes() is true, it only replies "Loopback
			// mode".
			if(this.AliasTypes())
			{
				command.Reply(0, "Loopback mode");
				return;
			}

			var group = (CommandGroup) state;

			// Filled during the run and swapped in at the end, so the live maps change in a single
			// step.
			var unhostable = new Dictionary<string, HashSet<string>>(); //Temporary list of queued tunnels

			try
			{
				// The configuration lock is requested with its flag false, alongside the tunnel
				// configuration and cluster status locks; a false result from Invoke ends the run.
				if(!this.Invoke(group, new object[]{ new Condition(LockKeys.Configuration.GetName(), false), LockKeys.TunnelConfig, LockKeys.ClusterStatus }))
					return;

				this.Notify(group);

				var query = new CommandMessage();

				query.SetCommand("get-tunnels");
				query.Arguments().Add(this.HookTypes());
				var request = new ClusterCommand(query);

				// Submitted with no time limit. A null response or a non-zero status aborts
				// through the catch handlers below.
				this.Accept(request);
				this.Submit(request, -1);

				if(request.Response == null)
					throw new Exception("Failed to query tunnels from ClusterMonitor: connection closed");

				if(request.Response.GetStatus() != 0)
					throw new CommandException(request.Response);

				var document = new XmlDocument();
				document.LoadXml(request.Response.Arguments()[0]);

				var manager = this.GetAccessChecker();

				var tunnelState = this.BuildTunnelState();

				// Starts as every monitored tunnel mapped to itself. Matching records are removed,
				// stale ones are set to null for clearing and differing ones are kept for reissue,
				// while any tunnel the ClusterMonitor did not report stays for a fresh set.
				var pending = new Dictionary<string, Tunnel>();

				foreach(var tunnel in manager.GetTunnels())
					if(IsMonitored(tunnel, manager))
						pending.Add(GetMonitorName(tunnel), tunnel);

				foreach(XmlNode node in document.DocumentElement.ChildNodes)
				{
					var tunnelElement = node as XmlElement;

					if(tunnelElement == null || tunnelElement.Name != "ctunnel" || !tunnelElement.HasAttribute("name"))
						continue;

					var name = tunnelElement.GetAttribute("name");

					Tunnel tunnel;

					if(!manager.TryGetTunnel(name, out tunnel))
					{
						this.LogMessage("DxCMonitor has record for unknown tunnel {0} that will be removed", name);
						pending[name] = null; //Keep track of the tunnels that needs removing because if the tunnel is deleted while the CM is down we need to remove it
					}
					else if(!tunnel.IsEnabled())
					{
						this.LogMessage("DxCMonitor has record for disabled tunnel {0} that will be removed", name);
						pending[name] = null;
					}
					else if(tunnel.Group != null && tunnel.Group.GetOwner() == null)
					{
						this.LogMessage("DxCMonitor has record for inactive group tunnel {0}:{1} that will be removed", ((Item) tunnel.Group).GetName(), tunnel.Name);
						pending[name] = null;
					}
					else
					{
						var differs = false;
						tunnelState.Offline = null;

						// The expected listeners for this tunnel. Each matching reported listener
						// is removed, and anything left over means the ClusterMonitor lacks some
						// listeners.
						var expected = new HashSet<ListenerSpec>(TunnelDefinition.GetListeners(manager, tunnel, tunnelState, null, null));
						var destination = TunnelDefinition.GetDestination(manager, tunnel, null);

						// A destination that is not online is cleared, matching
						// BuildSetTunnelMessage, which would send a clear message for it.
						if(!tunnelState.Online.Contains(destination.Item1))
						{
							this.LogMessage("DxCMonitor has record for inactive tunnel {0} that will be removed", name);
							pending[name] = null;
						}
						else
						{
							foreach(XmlNode childNode in tunnelElement.ChildNodes)
							{
								var child = childNode as XmlElement;

								string nodeName, address;

								// Children missing a node or addr are ignored, and node names are
								// compared upper-cased.
								if(child == null || string.IsNullOrEmpty(nodeName = child.GetAttribute("node")) || string.IsNullOrWhiteSpace(address = child.GetAttribute("addr")))
									continue;

								nodeName = nodeName.ToUpper();

								switch(child.Name)
								{
									case "dest":
									{
										// A dest with a different node or a different exact
										// address string marks a difference.
										if(destination.Item1 != nodeName || destination.Item2 != address)
											differs = true;

										break;
									}

									case "listener":
									{
										if(!ArgumentParser.TryParseEndPoint(address, out var endPoint, 0))
											break;

										string filter = null;

										if(child.HasAttribute("sfilt"))
											filter = child.GetAttribute("sfilt");

										// A listener with an unexpected node, endpoint or sfilt
										// filter marks a difference; unparsable addresses are
										// skipped.
										if(!expected.Remove(new ListenerSpec(nodeName, endPoint, filter)))
											differs = true;

										break;
									}
								}

								// The first difference ends the scan of this record.
								if(differs)
								{
									break;
								}
							}

							if(expected.Count > 0)
								differs = true;

							if(!differs)
							{
								// An unchanged tunnel still contributes its offline nodes to the
								// new unhostable map.
								if(tunnelState.Offline != null)
								{
									if(tunnelState.Offline.Count > 0)
										unhostable.Add(name, tunnelState.Offline);

									tunnelState.Offline = null;
								}

								pending.Remove(name);
							}
							else
							{
								this.LogMessage("DxCMonitor record for tunnel {0} differs from config, reissuing", name);
								pending[name] = tunnel;
							}
						}
					}
				}

				if(pending.Count > 0)
					this.LogMessage("Reissuing tunnel settings for {0}", string.Join(",", pending.Keys));

				var commands = new List<ClusterCommand>();

				foreach(var entry in pending)
				{
					var name = entry.Key;
					var tunnel = entry.Value;

					// Reset for each tunnel so that each gets only its own offline nodes; clear
					// messages record none.
					tunnelState.Offline = null;

					CommandMessage message;

					if(tunnel == null)
						message = this.BuildClearTunnelMessage(name);
					else
						message = this.BuildSetTunnelMessage(tunnel, manager, tunnelState, null, null, null);

					if(tunnelState.Offline != null)
					{
						if(tunnelState.Offline.Count > 0)
							unhostable.Add(name, tunnelState.Offline);

						tunnelState.Offline = null;
					}

					var monitorCommand = new ClusterCommand(message);

					// A command that fails Accept is logged and left out, and the others are still
					// submitted together.
					try
					{
						this.Accept(monitorCommand);
						commands.Add(monitorCommand);
					}
					catch(Exception xt)
					{
						this.LogException(xt);
					}
				}

				this.SubmitAll(commands, -1);

				// Under the lock, the collected map replaces unhostableTunnels, unhostableNodes is
				// rebuilt as its inverse, and the alert is re-raised to match. Example: {T1: {N1},
				// T2: {N1, N2}} gives N1 → {T1, T2} and N2 → {T2}.
				lock(this.syncRoot)
				{
					this.unhostableNodes.Clear();
					this.unhostableTunnels = unhostable;

					foreach(var kvp in unhostable)
					{
						var name = kvp.Key;

						foreach(var node in kvp.Value)
						{
							HashSet<string> tunnels;

							if(!this.unhostableNodes.TryGetValue(node, out tunnels))
							{
								tunnels = new HashSet<string>();

								this.unhostableNodes.Add(node, tunnels);
							}

							tunnels.Add(name);
						}
					}

					this.RaiseUnhostableAlert();
				}
			}
			catch(CancelledException)
			{
			}
			catch(Exception ex)
			{
				// Other failures are logged, and the finally block still answers a pending command
				// with an empty reply.
				this.LogException(ex);
			}
			finally
			{
				if(command.IsPending())
					command.Reply(0, "");
			}
		}

		private void SyncStaticTunnels()
		{
			// If the ClusterMonitor is started after we are then we need to sync the static tunnels to it
			var message = new CommandMessage();
			message.SetCommand("sync-static-tunnels");

			var command = new ClusterCommand(message);

			// Queues SyncTunnels to run through the dispatcher once the Startup and ClusterMonitor
			// locks are held, instead of running it inline in the hook.
			this.EnqueueWithLocks(command, new Dispatcher.DispatchCallback(this.SyncTunnels), new Condition[]{ LockKeys.Startup, LockKeys.ClusterMonitor });
		}

		#endregion
	}
}
