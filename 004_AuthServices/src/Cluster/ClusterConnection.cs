using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Monitoring;
using Platform.Services;
using Policy;
using System.Text;
using System.Xml;

namespace Cluster
{
	/// <summary>
	/// A local service's connection to this node's cluster monitor (App.Clustering.ClusterManager)
	/// over its TCP port, as the member of one group. F() joins the group; commands relayed to
	/// the group reach NextCommand (the command loop aij runs on a thread of its own), and each
	/// reply given to such a command goes back to the monitor. Send and Relay send requests whose
	/// replies come to the ClusterCommand. Membership changes reach the change callbacks. The
	/// protocol is in the README ("Cluster monitor") and in monitor-protocol.md.
	/// </summary>
	public partial class ClusterConnection : IDisposable
	{
		public delegate void ConnectionCallback(ClusterConnection connection);

		public delegate void ChangeCallback(ClusterMembersChangedArgs args);

		/// <summary>
		/// A membership change: ajt connected, ajs this node a member, A the members, a the members
		/// gone since the last change.
		/// </summary>
		public class ClusterMembersChangedArgs
		{
			public bool ajt, ajs;
			public List<string> A = new List<string>(), a = new List<string>();
			public string Coordinator, SyncId;

			public bool Connected => ajt;
		}

		public int aiv;
		public bool aiu;
		/// <summary>
		/// The command loop, started once the group is joined; NextCommand gives it the commands.
		/// </summary>
		public ConnectionCallback aij;
		/// <summary>
		/// The monitor: loopback and the tcpPort setting by default.
		/// </summary>
		public IPEndPoint EndPoint;

		private readonly string group, node;
		private readonly object syncRoot = new object();
		private Udp.DisposableResource connection;
		private readonly Dictionary<Guid, ClusterCommand> pending = new Dictionary<Guid, ClusterCommand>();
		private readonly Queue<ClusterCommand> received = new Queue<ClusterCommand>();
		private ChangeCallback changeHandlers;
		private List<string> members = new List<string>();
		private string coordinator, syncId, clusterGuid;
		private bool joined;

		public ClusterConnection(string group, string node)
		{
			this.group = group;
			this.node = node;
			EndPoint = new IPEndPoint(IPAddress.Loopback, HostUtilities.D(7980));
		}

		public void A(ChangeCallback handler) => changeHandlers += handler;

		/// <summary>
		/// The group.
		/// </summary>
		public string A() => group;

		/// <summary>
		/// Joined, with the group's membership known.
		/// </summary>
		public bool B() { lock (syncRoot) return joined; }

		/// <summary>
		/// Connected to the monitor.
		/// </summary>
		public bool C() { lock (syncRoot) return connection != null && connection.I(); }

		/// <summary>
		/// The node of the group's coordinator (null: none).
		/// </summary>
		public string GetCoordinator() { lock (syncRoot) return string.IsNullOrEmpty(coordinator) ? null : coordinator; }

		public List<string> GetMemberNames() { lock (syncRoot) return members.ToList(); }

		/// <summary>
		/// Connects and joins the group; throws when the monitor refuses or does not answer.
		/// </summary>
		public void F()
		{
			MessageOptions options = aii == null ? null : aii(this);
			if (options != null) EndPoint = new IPEndPoint(options.Address, options.Port);
			Udp.DisposableResource opened = Udp.DisposableResource.Connect(EndPoint);
			opened.A(new ProtocolHost.jw(OnPacket));
			opened.A(new ProtocolHost.jy(OnClosed));
			lock (syncRoot)
			{
				connection = opened;
				syncId = null;
			}
			opened.A();
			CommandMessage join = new CommandMessage();
			join.A("join-group");
			join.d().Add(group);
			ClusterCommand request = Send(new ClusterCommand(join));
			if (!request.Wait(10000) || request.ant.D() != 0)
			{
				opened.C();
				throw new Exception(string.Format("Can't join group {0}: {1}", group, request.ant == null ? "no answer" : string.Join(" ", request.ant.d())));
			}
			lock (syncRoot) joined = true;
			if (connected != null) connected(this);
			// A membership notice that came while the join was answered is newer than the reply's.
			ApplyMembers(request.ant.d(), true);
			if (aij != null) (loop = new Thread(() => aij(this)) { IsBackground = true, Name = "command loop " + group }).Start();
		}

		/// <summary>
		/// Leaves the group and closes the connection.
		/// </summary>
		public void f()
		{
			if (aiq != null) aiq(this);
			Udp.DisposableResource open;
			lock (syncRoot) open = connection;
			if (open == null) return;
			CommandMessage leave = new CommandMessage();
			leave.A("leave-group");
			leave.d().Add(group);
			try { Send(new ClusterCommand(leave)).Wait(2000); } catch (Exception) { }
			open.C();
		}

		/// <summary>
		/// Leaves and closes; the callbacks still queued are not run, and one that runs, or the
		/// command the loop runs, ends before the owner lets go of this connection.
		/// </summary>
		public void Dispose()
		{
			f();
			ProcessDispatcher queued;
			lock (syncRoot)
			{
				disposed = true;
				queued = events;
			}
			if (queued != null) queued.Dispose();
			// The command the loop runs ends first (the loop ends with the connection); a loop the join has not started yet is not waited for.
			Thread running = loop;
			if (running != null && running != Thread.CurrentThread && (running.ThreadState & ThreadState.Unstarted) == 0) running.Join(5000);
		}

		/// <summary>
		/// Sends a request (the command's, or message) to the monitor; its replies go to command.
		/// </summary>
		public ClusterCommand Send(ClusterCommand command, CommandMessage message = null)
		{
			if (message == null) message = command.ann;
			if (message.G() == Guid.Empty) message.A(Guid.NewGuid());
			Udp.DisposableResource open;
			lock (syncRoot)
			{
				open = connection;
				pending[message.G()] = command;
			}
			try
			{
				if (open == null) ProtocolHost.ThrowClosed();
				open.A(message);
			}
			catch (SessionClosedException) { Fail(command, "Not connected to the cluster monitor"); }
			return command;
		}

		/// <summary>
		/// Relays a command to destination ("*" every member, ".COORD" the group's coordinator, or
		/// node names) with flags ("a" acknowledged, "m" multicast). Each target's response comes
		/// as a non-final reply (a multicast one ends with the responder's node and its sequence),
		/// and a final reply ends it.
		/// </summary>
		public ClusterCommand Relay(string destination, CommandMessage message, string flags = "")
		{
			CommandMessage relay = new CommandMessage();
			relay.A("relay");
			relay.A(message.G() == Guid.Empty ? Guid.NewGuid() : message.G());
			relay.d().AddRange(new[] { group, "", destination, flags, "0", "", message.c() });
			relay.d().AddRange(message.d());
			relay.SetBlobs(message.Blobs());
			return Send(new ClusterCommand(relay));
		}

		/// <summary>
		/// The next command relayed to this member, waiting up to ms (-1: for ever); null when the
		/// time is up or the connection closed. Its ann is the command (name, arguments, and the
		/// relay's id); what it is answered with goes back.
		/// </summary>
		public ClusterCommand NextCommand(int ms)
		{
			lock (received)
			{
				while (received.Count == 0)
				{
					if (!C() || !Monitor.Wait(received, ms)) break;
				}
				return received.Count > 0 ? received.Dequeue() : null;
			}
		}

		private void OnPacket(CommandMessage message, ProtocolHost host)
		{
			if (message.B())
			{
				ClusterCommand command;
				lock (syncRoot)
				{
					if (!pending.TryGetValue(message.G(), out command)) return;
					if (message.IsFinal()) pending.Remove(message.G());
				}
				command.a(message);
				return;
			}
			switch (message.c())
			{
				case "deliver":
					List<string> args = message.d();
					if (args.Count < 7) return;
					CommandMessage payload = new CommandMessage();
					payload.A(args[6]);
					payload.d().AddRange(args.Skip(7));
					payload.A(message.G());
					payload.SetBlobs(message.Blobs());
					Delivery delivered = new Delivery(payload) { Source = args[1], Destination = args[2] };
					delivered.SetResponseHandler((c, response) => Reply(message, response));
					lock (received)
					{
						received.Enqueue(delivered);
						Monitor.PulseAll(received);
					}
					break;
				case "members":
					ApplyMembers(message.d());
					break;
				case "relay":
					// A relay of the group's coordinator handed to this member, the new coordinator:
					// its further replies come here.
					lock (syncRoot) pending[message.G()] = new ClusterCommand(message);
					break;
				default:
					OnClientMessage(message);
					break;
			}
		}

		private void Reply(CommandMessage deliver, CommandMessage response)
		{
			CommandMessage reply = response.Clone();
			reply.A("deliver");
			reply.A(deliver.G());
			reply.A(true);
			Udp.DisposableResource open;
			lock (syncRoot) open = connection;
			try { if (open != null) open.A(reply); }
			catch (SessionClosedException) { }
		}

		/// <summary>
		/// [group, sync id, name/state,..., coordinator, cluster id] from the monitor.
		/// </summary>
		private void ApplyMembers(List<string> args, bool joining = false)
		{
			if (args.Count < 4) return;
			ClusterMembersChangedArgs change = new ClusterMembersChangedArgs { ajt = true, SyncId = args[1], Coordinator = args[3] };
			foreach (string entry in args[2].Split(',', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = entry.Split('/');
				if (parts.Length < 2 || parts[1] != "x") change.A.Add(parts[0]);
			}
			lock (syncRoot)
			{
				if (joining && syncId != null)
				{
					// The group is synchronized again now that it is joined.
					Raise(() => { if (synchronized != null) synchronized(this); });
					return;
				}
				change.a = members.Except(change.A).ToList();
				members = change.A.ToList();
				coordinator = args[3];
				syncId = args[1];
				if (args.Count > 4) clusterGuid = args[4];
			}
			change.ajs = change.A.Contains(node);
			ChangeCallback handlers = changeHandlers;
			if (handlers != null) handlers(change);
			Raise(() =>
			{
				if (ain != null)
				{
					foreach (string lost in change.a) ain(this, lost, false);
				}
				if (air != null && change.Coordinator != coordinatorSeen) air(this, coordinatorSeen = change.Coordinator);
				if (statusHandlers != null && change.SyncId != syncIdSeen) statusHandlers(this, syncIdSeen = change.SyncId);
				if (synchronized != null) synchronized(this);
			});
		}

		private void OnClosed(ProtocolHost host)
		{
			List<ClusterCommand> waiting;
			lock (syncRoot)
			{
				joined = false;
				// The group's coordinator is told again once joined again (the closed handlers drop the role).
				coordinatorSeen = null;
				waiting = pending.Values.ToList();
				pending.Clear();
			}
			foreach (ClusterCommand command in waiting) Fail(command, "The connection to the cluster monitor closed");
			lock (received) Monitor.PulseAll(received);
			ChangeCallback handlers = changeHandlers;
			if (handlers != null) handlers(new ClusterMembersChangedArgs { ajt = false });
			Raise(() =>
			{
				if (stopped != null) stopped(this);
				if (disconnected != null) disconnected(this);
			});
		}

		private static void Fail(ClusterCommand command, string reason)
		{
			if (command.IsCompleted()) return;
			CommandMessage failure = command.ann.B(true);
			failure.A(1);
			failure.d().Add(reason);
			command.a(failure);
		}
	}

	public partial class ClusterConnection
	{
		public delegate MessageOptions SessionCallback(ClusterConnection connection);

		public delegate void NodeEventCallback(ClusterConnection connection, string node, bool present);

		public delegate void GroupCallback(ClusterConnection connection, string coordinator);

		public delegate void ErrorCallback(Exception error);

		public delegate void StatusCallback(ClusterConnection connection, string syncId);

		/// <summary>
		/// A command relayed to this member: the node that sent it (Source) and where it was sent
		/// (Destination: ".COORD" the group's coordinator, "*" every member, or node names).
		/// </summary>
		public class Delivery : ClusterCommand
		{
			public string Source, Destination;

			public Delivery(CommandMessage message) : base(message) { }
		}

		/// <summary>
		/// A member whose vhost document is read, by its node name (A).
		/// </summary>
		public class VhostDescriptor
		{
			public string A;
		}

		/// <summary>
		/// aii gives the monitor's address before connecting (null: the default), ain hears of each
		/// member lost, aiq that the group is being left, air of each new coordinator, ail what the
		/// callbacks throw.
		/// </summary>
		public SessionCallback aii;
		public NodeEventCallback ain;
		public ConnectionCallback aiq;
		public GroupCallback air;
		public ErrorCallback ail;
		private ConnectionCallback connected, disconnected, stopped, synchronized;
		private StatusCallback statusHandlers;
		private readonly ClusterConfig config = new ClusterConfig();
		private readonly Dictionary<Guid, CommandJob> jobs = new Dictionary<Guid, CommandJob>();
		private string session, coordinatorSeen, syncIdSeen;
		private volatile bool disposed;
		private Thread loop;
		private ProcessDispatcher events;

		/// <summary>
		/// The callbacks of membership and connection events run one at a time, in order, on a
		/// thread of their own, not on the one that receives from the monitor (they may wait for
		/// requests whose replies come there).
		/// </summary>
		private void Raise(Action callback)
		{
			lock (syncRoot)
			{
				if (events == null)
				{
					events = new ProcessDispatcher();
					events.A();
				}
			}
			events.A(state =>
			{
				if (disposed) return;
				try
				{
					callback();
				}
				catch (Exception error)
				{
					if (ail != null) ail(error);
				}
			}, null);
		}

		/// <summary>
		/// Joined the group.
		/// </summary>
		public void A(ConnectionCallback handler) => connected += handler;

		/// <summary>
		/// The connection closed.
		/// </summary>
		public void B(ConnectionCallback handler) => disconnected += handler;

		/// <summary>
		/// The group's session ended (before disconnected).
		/// </summary>
		public void C(ConnectionCallback handler) => stopped += handler;

		/// <summary>
		/// The group's membership is known again (after each change).
		/// </summary>
		public void D(ConnectionCallback handler) => synchronized += handler;

		/// <summary>
		/// The group's sync id changed.
		/// </summary>
		public void A(StatusCallback handler) => statusHandlers += handler;

		/// <summary>
		/// The alerts and configuration changes of this node.
		/// </summary>
		public ClusterConfig e() => config;

		/// <summary>
		/// The address this end of the connection has.
		/// </summary>
		public string a()
		{
			lock (syncRoot) return connection == null ? null : connection.J() == null ? null : connection.J().Address.ToString();
		}

		/// <summary>
		/// The node's data folder.
		/// </summary>
		public string c() => HostUtilities.DataRoot();

		/// <summary>
		/// Joins a named session: the group is joined under that name.
		/// </summary>
		public void a(string name) => session = name;

		/// <summary>
		/// Joins the group again (name: another session's, null: this one's); the request ends
		/// when the monitor has answered.
		/// </summary>
		public ClusterCommand c(string name)
		{
			CommandMessage join = new CommandMessage();
			join.A("join-group");
			join.d().Add(name ?? session ?? group);
			return Send(new ClusterCommand(join));
		}

		/// <summary>
		/// Relays a request to one member; its reply comes to command (without the responder's
		/// name and sequence).
		/// </summary>
		public void A(ClusterCommand command, string host, bool acknowledged)
		{
			ClusterCommand relay = Relay(host, command.ann, acknowledged ? "a" : "");
			relay.TryRegisterCallback((r, reply) => command.a(reply));
		}

		/// <summary>
		/// Sends a node request of the coordinator: a multicast to its targets, each target's
		/// answer going to the job; targets that never answer count as lost once it ends.
		/// </summary>
		public void Send(CommandJob job)
		{
			Guid id = job.GetMessage().G();
			// ".CM" is this node's cluster monitor itself: the request goes to it, not to members.
			if (job.Targets.Count == 1 && job.Targets[0] == ".CM")
			{
				ClusterCommand request = Send(new ClusterCommand(job.GetMessage()));
				if (!request.TryRegisterCallback((r, reply) => { if (reply.IsFinal()) job.Receive(".CM", reply); })) job.Receive(".CM", request.ant);
				return;
			}
			lock (jobs) jobs[id] = job;
			// Acknowledged: a target keeps the request until the job has its answers, so a new monitor coordinator's replay does not run it again.
			ClusterCommand relay = Relay(string.Join(",", job.Targets), job.GetMessage(), "ma");
			if (!relay.TryRegisterCallback((r, reply) => OnJobReply(job, reply))) OnJobReply(job, relay.ant);
		}

		private void OnJobReply(CommandJob job, CommandMessage reply)
		{
			List<string> args = reply.d();
			if (!reply.IsFinal() && args.Count >= 2)
			{
				CommandMessage answer = reply.Clone();
				answer.d().RemoveRange(args.Count - 2, 2);
				answer.a(true);
				job.Receive(args[args.Count - 2], answer);
				return;
			}
			if (!reply.IsFinal()) return;
			lock (jobs) jobs.Remove(job.GetMessage().G());
			foreach (string target in job.Targets) job.Lost(target);
		}

		/// <summary>
		/// A node request still running, by its id.
		/// </summary>
		public CommandJob FindJob(Guid id)
		{
			lock (jobs) return jobs.TryGetValue(id, out CommandJob job) ? job : null;
		}

		/// <summary>
		/// Hands a request to the group's coordinator; its replies come to command.
		/// </summary>
		public void Execute(ClusterCommand command)
		{
			ClusterCommand relay = Relay(".COORD", command.ann);
			relay.TryRegisterCallback((r, reply) =>
			{
				CommandMessage answer = reply;
				if (!reply.IsFinal() && reply.d().Count > 0)
				{
					answer = reply.Clone();
					answer.d().RemoveAt(answer.d().Count - 1);
				}
				command.a(answer);
			});
		}

		public void Post(ClusterCommand command) => Execute(command);

		/// <summary>
		/// Tells every member (their answers are not awaited).
		/// </summary>
		public void Broadcast(CommandMessage message) => Relay("*", message, "m");

		/// <summary>
		/// Sends a control request to the monitor.
		/// </summary>
		public ClusterCommand SendControl(string text)
		{
			CommandMessage control = new CommandMessage();
			control.A("control");
			control.d().Add(text);
			return Send(new ClusterCommand(control));
		}

		/// <summary>
		/// Waits up to ms for the group to be joined; false if it is not.
		/// </summary>
		public bool WaitForSync(int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (!B())
			{
				if (ms >= 0 && DateTime.Now >= end) return false;
				Thread.Sleep(50);
			}
			return true;
		}

		/// <summary>
		/// Asks the monitor to make a node the group's coordinator.
		/// </summary>
		public ClusterCommand RequestCoordinator(string name)
		{
			CommandMessage request = new CommandMessage();
			request.A("set-coordinator");
			request.d().Add(group);
			request.d().Add(name);
			return Send(new ClusterCommand(request));
		}

		/// <summary>
		/// The group's members as the monitor last gave them.
		/// </summary>
		public ClusterMembers GetMembers()
		{
			lock (syncRoot) return new ClusterMembers(clusterGuid, members, coordinator);
		}

		public ClusterMembers P() => GetMembers();

		public ClusterMembers o() => GetMembers();

		/// <summary>
		/// The connection's state, as text and as XML.
		/// </summary>
		public string j()
		{
			lock (syncRoot) return string.Format("  group {0} on {1}: {2}, sync id {3}, coordinator {4}, members {5}", group, EndPoint, joined ? "joined" : "not joined", syncId, coordinator, string.Join(",", members));
		}

		public string K()
		{
			StringBuilder xml = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
			{
				lock (syncRoot)
				{
					writer.WriteStartElement("group");
					writer.WriteAttributeString("name", group);
					writer.WriteAttributeString("joined", joined ? "true" : "false");
					writer.WriteAttributeString("syncid", syncId ?? "");
					writer.WriteAttributeString("coordinator", coordinator ?? "");
					foreach (string member in members) writer.WriteElementString("member", member);
					writer.WriteEndElement();
				}
			}
			return xml.ToString();
		}

		/// <summary>
		/// The rights the session a request came in on has at the monitor; false when the monitor
		/// gave none.
		/// </summary>
		public static bool TryGetPermissions(ClusterCommand command, out bool admin, out bool operate, out bool write)
		{
			admin = operate = write = false;
			return false;
		}
	}

	/// <summary>
	/// The group's members: the cluster's id (as Id), the members and its coordinator; ale is the
	/// catalogue of the settings the cluster keeps for every node, Settings their values.
	/// </summary>
	public class ClusterMembers
	{
		public class ClusterMember
		{
			public string Name;
			/// <summary>The hashes of the member's public keys (hub info), where known.</summary>
			public List<byte[]> amb;
		}

		public List<ClusterMember> alg => Members;
		/// <summary>The cluster's shared secret for remote clients, where one is set.</summary>
		public byte[] aln;

		public static readonly IEnumerable<ConfigSetting> ale = new ConfigSetting[0];

		public Guid Id;
		public List<string> Nodes;
		public List<ClusterMember> Members;
		public string Coordinator;
		public Dictionary<string, string> Settings = new Dictionary<string, string>();

		public ClusterMembers(string clusterId, IEnumerable<string> names, string coordinator)
		{
			Guid.TryParse(clusterId, out Id);
			Nodes = names.ToList();
			Members = Nodes.Select(name => new ClusterMember { Name = name }).ToList();
			Coordinator = coordinator;
		}

		public Dictionary<string, string> alj => Settings;

		/// <summary>
		/// The member of that name (any case).
		/// </summary>
		public bool A(string name, out ClusterMember member) => (member = Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))) != null;
	}

	/// <summary>
	/// The alerts the coordinator raises on this node, by their owner, and the configuration
	/// changes: Post hands an alert to the handlers (the service's alert actions and log), Clear
	/// withdraws an owner's alerts; Changed tells the change handlers the node's configuration
	/// section changed.
	/// </summary>
	public class ClusterConfig
	{
		public delegate void ConfigChangeHandler(string section, object state);

		public delegate void AlertHandler(AlertMessage alert, bool raised);

		private readonly Dictionary<object, List<AlertMessage>> alerts = new Dictionary<object, List<AlertMessage>>();
		private ConfigChangeHandler changeHandlers;
		private AlertHandler alertHandlers;

		public void A(ConfigChangeHandler handler) => changeHandlers += handler;

		public void A(AlertHandler handler) => alertHandlers += handler;

		public void Post(AlertMessage alert, object owner)
		{
			lock (alerts)
			{
				if (!alerts.TryGetValue(owner, out List<AlertMessage> list)) alerts.Add(owner, list = new List<AlertMessage>());
				list.Add(alert);
			}
			if (alertHandlers != null) alertHandlers(alert, true);
		}

		public void Clear(object owner)
		{
			List<AlertMessage> list;
			lock (alerts)
			{
				if (!alerts.TryGetValue(owner, out list)) return;
				alerts.Remove(owner);
			}
			foreach (AlertMessage alert in list) if (alertHandlers != null) alertHandlers(alert, false);
		}

		public void Raise(AlertMessage alert, object owner) => Post(alert, owner);

		public void B(AlertMessage alert, object owner) => Raise(alert, owner);

		public void Reset(object owner) => Clear(owner);

		public IEnumerable<AlertMessage> GetAlerts()
		{
			lock (alerts) return alerts.Values.SelectMany(list => list).ToList();
		}

		public void Changed(string section, object state)
		{
			if (changeHandlers != null) changeHandlers(section, state);
		}
	}
}
