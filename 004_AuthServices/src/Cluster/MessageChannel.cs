using System;
using System.Collections.Generic;
using System.Threading;
using Policy;

namespace Cluster
{
	/// <summary>
	/// Gathers the replies of requests attached to it: each reply goes to the callback with the
	/// request's tag, and, when it forwards, on to its owner command as a non-final reply. Run
	/// waits for the attached requests to end (ms 0 or -1: for as long as that takes).
	/// </summary>
	public partial class MessageChannel
	{
		public delegate void MessageCallback(ClusterCommand command, CommandMessage reply, object tag);

		private readonly ClusterCommand owner;
		private readonly object state;
		private readonly bool forward;
		private readonly MessageCallback callback;
		private readonly List<ClusterCommand> attached = new List<ClusterCommand>();
		private bool closed;

		public MessageChannel(ClusterCommand owner, object state, bool forward, MessageCallback callback)
		{
			this.owner = owner;
			this.state = state;
			this.forward = forward;
			this.callback = callback;
		}

		public static MessageChannel Create(ClusterCommand owner, object state) => new MessageChannel(owner, state, true, null);

		public void Attach(ClusterCommand command, object tag)
		{
			lock (attached) attached.Add(command);
			if (!command.TryRegisterCallback((c, reply) => OnReply(c, reply, tag)) && command.ant != null) OnReply(command, command.ant, tag);
		}

		public void A(ClusterCommand command, object tag) => Attach(command, tag);

		private void OnReply(ClusterCommand command, CommandMessage reply, object tag)
		{
			lock (attached) if (closed) return;
			if (callback != null) callback(command, reply, tag);
			if (forward && owner != null && owner.IsPending())
			{
				CommandMessage copy = reply.Clone();
				copy.a(false);
				owner.a(copy);
			}
		}

		public void Run(int ms)
		{
			ClusterCommand[] commands;
			lock (attached) commands = attached.ToArray();
			foreach (ClusterCommand command in commands) command.Wait(ms <= 0 ? -1 : ms);
			if (forward && owner != null && owner.IsPending())
			{
				CommandMessage last = commands.Length > 0 ? commands[commands.Length - 1].ant : null;
				if (last != null) owner.a(last);
				else owner.SendResponse(0);
			}
		}

		public void A(int ms) => Run(ms);

		public void Close()
		{
			lock (attached) closed = true;
		}

		public void c() => Close();
	}
}
