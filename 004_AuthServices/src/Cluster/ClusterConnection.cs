using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Monitoring;
using Platform.Services;
using Policy;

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
	public class ClusterConnection : IDisposable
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
		private string coordinator, syncId;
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
			Udp.DisposableResource opened = Udp.DisposableResource.Connect(EndPoint);
			opened.A(new ProtocolHost.jw(OnPacket));
			opened.A(new ProtocolHost.jy(OnClosed));
			lock (syncRoot) connection = opened;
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
			ApplyMembers(request.ant.d());
			if (aij != null) new Thread(() => aij(this)) { IsBackground = true, Name = "command loop " + group }.Start();
		}

		/// <summary>
		/// Leaves the group and closes the connection.
		/// </summary>
		public void f()
		{
			Udp.DisposableResource open;
			lock (syncRoot) open = connection;
			if (open == null) return;
			CommandMessage leave = new CommandMessage();
			leave.A("leave-group");
			leave.d().Add(group);
			try { Send(new ClusterCommand(leave)).Wait(2000); } catch (Exception) { }
			open.C();
		}

		public void Dispose() => f();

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
					ClusterCommand delivered = new ClusterCommand(payload);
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
		/// [group, sync id, name/state,..., coordinator] from the monitor.
		/// </summary>
		private void ApplyMembers(List<string> args)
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
				change.a = members.Except(change.A).ToList();
				members = change.A.ToList();
				coordinator = args[3];
				syncId = args[1];
			}
			change.ajs = change.A.Contains(node);
			ChangeCallback handlers = changeHandlers;
			if (handlers != null) handlers(change);
		}

		private void OnClosed(ProtocolHost host)
		{
			List<ClusterCommand> waiting;
			lock (syncRoot)
			{
				joined = false;
				waiting = pending.Values.ToList();
				pending.Clear();
			}
			foreach (ClusterCommand command in waiting) Fail(command, "The connection to the cluster monitor closed");
			lock (received) Monitor.PulseAll(received);
			ChangeCallback handlers = changeHandlers;
			if (handlers != null) handlers(new ClusterMembersChangedArgs { ajt = false });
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
}
