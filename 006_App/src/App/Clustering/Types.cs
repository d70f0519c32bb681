global using MessageChannel = Cluster.MessageChannel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Clustering
{
	/// <summary>
	/// A relay command as one node tracks it. The same object carries each role this node has for
	/// it: origin (Origin: the local requester, Outstanding: the request to the coordinator),
	/// coordinator (Origin: the request from the origin node, Source: that node, Context: the
	/// loopback request when this node is the origin too) and target (Subscriber: the deliver
	/// request from the coordinator, LocalTarget).
	/// </summary>
	public class Command
	{
		public Command Next;
		internal Command Previous;
		public Guid Id;
		public Message Message;
		public ClientRequest Origin, Subscriber, Outstanding;
		public CommandTarget LocalTarget;
		public Dictionary<string, CommandTarget> TargetsByName;
		public ulong Sequence, CommittedSequence;
		public int ActiveTargetCount, AssignedTargetCount, UnsentAcks;
		public bool IsChanged, IsSettled, IsLocalOrigin, IsMulticast, RequiresAck, UsesPreviousMembers, IsDisposed;
		public string Source;
		public object Context;

		public Command(Message message)
		{
			Message = message;
			Id = message.Key();
			List<string> args = message.Arguments();
			string flags = args[3], destination = args[2];
			IsMulticast = flags.Contains('m') || destination == "*" || destination.Contains(',');
			RequiresAck = flags.Contains('a');
			UsesPreviousMembers = flags.Contains('p');
		}

		/// <summary>
		/// A copy of the targets, so a walk survives targets being added or removed.
		/// </summary>
		public List<CommandTarget> Targets() => TargetsByName == null ? new List<CommandTarget>() : TargetsByName.Values.ToList();

		/// <summary>
		/// Nothing waits on the command any more: no requester, no running local delivery, and for
		/// an acknowledged command no target whose responses are still unacknowledged.
		/// </summary>
		public bool CanDispose()
		{
			if (IsDisposed || Origin != null || Subscriber != null || Context != null) return false;
			if (LocalTarget != null && LocalTarget.LocalEntry != null) return false;
			if (RequiresAck)
				foreach (CommandTarget target in Targets())
					if (target.IsMember && !target.IsRemoved && target.Acked >= 0 && (target.IsStarted || target.Sent > 0 || target == LocalTarget)) return false;
			return true;
		}
	}

	/// <summary>
	/// The commands of a node in their order: new ones at the end.
	/// </summary>
	public class CommandList
	{
		public Command First;
		private Command last;
		public int Count;

		public void Add(Command command)
		{
			command.Next = null;
			command.Previous = last;
			if (last == null) First = command; else last.Next = command;
			last = command;
			Count++;
		}

		public void Remove(Command command)
		{
			if (command.Previous == null ? First != command : command.Previous.Next != command) return;
			if (command.Previous == null) First = command.Next; else command.Previous.Next = command.Next;
			if (command.Next == null) last = command.Previous; else command.Next.Previous = command.Previous;
			command.Previous = null;
			Count--;
		}
	}

	/// <summary>
	/// One node a command goes to. Sent counts the responses known from it (the final one too),
	/// Acked those the origin acknowledged (-1: all of them), ReceivedAck the last ack heard.
	/// </summary>
	public class CommandTarget
	{
		public string Name;
		public int Acked, Sent, PartialAck, ReceivedAck;
		public bool IsComplete, IsMember, IsRemoved, IsStarted, IsTerminal;
		public List<CommandDelivery> Deliveries;
		/// <summary>
		/// The deliver request now out to the target (on the coordinator), or to the local member.
		/// </summary>
		public ClientRequest QueueEntry;
		/// <summary>
		/// On the target: the command was handed to the local member, by this request.
		/// </summary>
		internal bool Delivered;
		internal ClientRequest LocalEntry;

		public CommandTarget(string name)
		{
			Name = name;
		}

		public bool IsAssigned() => QueueEntry != null;

		/// <summary>
		/// Running on its node (started or done) and not yet acknowledged in full.
		/// </summary>
		public bool IsPending() => IsMember && Acked >= 0 && (IsStarted || IsTerminal);
	}

	/// <summary>
	/// One response of a target; Sequence numbers a target's responses from 1.
	/// </summary>
	public class CommandDelivery
	{
		public Command Command;
		public CommandTarget Target;
		public Message Message;
		public int Sequence;
		public bool IsFinal;
		/// <summary>
		/// Handed on towards the origin's requester, and towards the coordinator.
		/// </summary>
		internal bool Forwarded, Reported;
		/// <summary>
		/// The delivery kept on the target, when this one is its view as it came back.
		/// </summary>
		internal CommandDelivery Stored;
	}

	public class GroupMember
	{
		public string Name;
		public bool IsMember, IsJoining, IsCoordinator;
	}

	/// <summary>
	/// A group of local services (such as "app", the coordinators) as the coordinator last
	/// announced it; each change of its members gets a new sync id.
	/// </summary>
	public class GroupState
	{
		public string Name;
		public string NewSyncId, OldSyncId;
		public Dictionary<string, GroupMember> Members = new Dictionary<string, GroupMember>();
		public Dictionary<string, GroupMember> PreviousMembers = new Dictionary<string, GroupMember>();

		public GroupState(string name)
		{
			Name = name;
		}
	}

	/// <summary>
	/// A group as this node sees it, with the local member's session when one is bound.
	/// </summary>
	public class LocalGroupState : GroupState
	{
		public ConnectionBinding Binding;

		public LocalGroupState(string name) : base(name)
		{
		}
	}

	/// <summary>
	/// A local client session bound to a group by its join-group request (Id); Queue holds the
	/// deliveries handed to it and not yet finished.
	/// </summary>
	public class ConnectionBinding
	{
		public ClientSession Session;
		public Guid Id;
		public List<ClientRequest> Queue = new List<ClientRequest>();

		public ConnectionBinding(ClientSession session, Guid id)
		{
			Session = session;
			Id = id;
		}
	}

	/// <summary>
	/// A cluster to join: its address, and the certificate hash it must show (null: the first
	/// one seen is trusted).
	/// </summary>
	public class ClusterPeer
	{
		public string hostname;
		public byte[] payload;
	}

	/// <summary>
	/// A log entry sent to the log address or to the cluster.
	/// </summary>
	public class S : Message
	{
		public S(string source, Severity level, string text) : base(MessageChannel.Cluster)
		{
			A("log");
			Arguments().Add(source);
			Arguments().Add(level.ToString());
			Arguments().Add(text);
		}

		public static global::a.B A(Severity level)
		{
			switch (level)
			{
				case Severity.Critical: return global::a.B.C;
				case Severity.Error: return global::a.B.B;
				case Severity.Warning: return global::a.B.a;
				default: return global::a.B.A;
			}
		}
	}
}

namespace Cluster
{
	/// <summary>
	/// The message channel: Cluster is the message type of monitor traffic (the datagram layer
	/// passes on Data packets only).
	/// </summary>
	public partial class MessageChannel
	{
		public const Policy.LogLevel Cluster = Policy.LogLevel.Data;
	}
}
