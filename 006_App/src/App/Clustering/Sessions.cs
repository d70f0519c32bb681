using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Monitoring;

namespace App.Clustering
{
	/// <summary>
	/// The far end of a connection, as requests see it. Submit sends a request there and routes
	/// its replies back to the request; Forward hands a request over to the far end, which then
	/// gets whatever the request is answered with. A request that comes in from the far end
	/// (Incoming) is answered there the same way. Replies are matched by name and id.
	/// </summary>
	public abstract class ClientSession
	{
		private readonly Dictionary<string, ClientRequest> pending = new Dictionary<string, ClientRequest>();

		/// <summary>
		/// Sends a message; a closed session throws SocketException.
		/// </summary>
		public abstract void Send(Message message);

		public virtual string Name => GetType().Name;

		private static string Key(Message message) => message.c() + "/" + message.G();

		public void Submit(ClientRequest request)
		{
			lock (pending) pending[Key(request.bbp)] = request;
			try { Send(request.bbp); }
			catch { lock (pending) pending.Remove(Key(request.bbp)); throw; }
		}

		/// <summary>
		/// Routes the far end's replies to a request it sent (a command it handed over).
		/// </summary>
		public void Expect(ClientRequest request)
		{
			lock (pending) pending[Key(request.bbp)] = request;
		}

		public void Forward(ClientRequest request)
		{
			request.bbo = this;
			request.SetResponseHandler(Reply);
			Send(request.bbp);
		}

		/// <summary>
		/// A request from the far end: its replies go back there.
		/// </summary>
		public ClientRequest Incoming(Message message)
		{
			ClientRequest request = new ClientRequest(message);
			request.bbo = this;
			request.SetResponseHandler(Reply);
			return request;
		}

		/// <summary>
		/// Sends a reply under the name and id of the request it answers.
		/// </summary>
		private void Reply(ClientRequest request, Message response)
		{
			if (response.c() != request.bbp.c() || response.G() != request.bbp.G() || !response.B())
			{
				response = response.Clone();
				response.A(request.bbp.c());
				response.A(request.bbp.G());
				response.A(true);
			}
			Send(response);
		}

		/// <summary>
		/// Hands a reply to the request submitted here; false if there is none.
		/// </summary>
		public bool OnReply(Message reply)
		{
			ClientRequest request;
			lock (pending)
			{
				if (!pending.TryGetValue(Key(reply), out request)) return false;
				if (reply.IsFinal()) pending.Remove(Key(reply));
			}
			request.Respond(reply);
			return true;
		}

		/// <summary>
		/// Ends every request still waiting here with a final error.
		/// </summary>
		public void FailPending(int code, string reason)
		{
			List<ClientRequest> waiting;
			lock (pending)
			{
				waiting = pending.Values.ToList();
				pending.Clear();
			}
			foreach (ClientRequest request in waiting)
			{
				Message failure = request.bbp.B(true);
				failure.A(code);
				failure.Arguments().Add(reason);
				request.Respond(failure);
			}
		}

		public virtual void Close()
		{
		}
	}

	/// <summary>
	/// A local service or an admin client on the monitor's TCP port.
	/// </summary>
	public class TcpSession : ClientSession
	{
		public readonly Udp.DisposableResource Connection;

		/// <summary>
		/// The tunnel channel this connection carries, once opened.
		/// </summary>
		public volatile global::B.ChannelLink Channel;

		public TcpSession(Udp.DisposableResource connection)
		{
			Connection = connection;
			// Named while the socket is open: a request it sent may be handled once it has closed.
			Name = "client " + connection.j();
		}

		public override string Name { get; }

		public override void Send(Message message)
		{
			try { Connection.A(message); }
			catch (SessionClosedException) { throw new SocketException((int)SocketError.NotConnected); }
		}

		public override void Close() => Connection.C();
	}

	/// <summary>
	/// A peer monitor, over the UDP port.
	/// </summary>
	public class PeerSession : ClientSession
	{
		private readonly PeerChannel channel;
		private readonly IdentityContext peer;

		public PeerSession(PeerChannel channel, IdentityContext peer)
		{
			this.channel = channel;
			this.peer = peer;
		}

		public override string Name => "peer " + peer.Name;

		public override void Send(Message message)
		{
			if (peer.Session != this || peer.EndPoint == null) throw new SocketException((int)SocketError.NotConnected);
			message.Type = MessageChannel.Cluster;
			channel.SendTo(message, peer.EndPoint);
		}
	}

	/// <summary>
	/// This node as its own peer: what is sent comes back in through the manager's queue.
	/// </summary>
	public class LoopbackSession : ClientSession
	{
		private readonly ClusterManager manager;

		public LoopbackSession(ClusterManager manager)
		{
			this.manager = manager;
		}

		public override string Name => "self";

		public override void Send(Message message) => manager.Post(message.Clone());
	}

	/// <summary>
	/// The monitor's UDP socket; sends each message to the peer's endpoint: plain, or when Secure
	/// (useDtls) through the secure datagram connection to it (D.M, made by ConnectionFactory);
	/// plain datagrams then go unheard (Received is not listened to).
	/// </summary>
	public class PeerChannel : App.Networking.DatagramTransport
	{
		public readonly bool Secure;

		public PeerChannel(IPAddress address, int port, bool secure = false) : base(CreateBoundSocket(address, port))
		{
			Secure = secure;
		}

		public void SendTo(Message message, IPEndPoint target, int maxRetries = 0)
		{
			if (Secure)
			{
				global::D.M connection = Connect(target, 0) as global::D.M;
				if (connection != null) connection.A(message, maxRetries);
				return;
			}
			byte[] data = message.H();
			lock (this) QueueSend(data, target);
		}

		protected override void OnMessageReceived(IPEndPoint source, byte[] data, int offset, int length, byte flags)
		{
			if (Secure) base.OnMessageReceived(source, data, offset, length, flags);
		}
	}

	/// <summary>
	/// A peer monitor as this node knows it. Session is null while the peer is lost; State is 0
	/// until it has synchronised with this node as coordinator, 2 once it is ready.
	/// </summary>
	public class IdentityContext
	{
		public string Name;
		public int State;
		public ClientSession Session;
		public IPEndPoint EndPoint;
		public DateTime LastSeen;
		/// <summary>
		/// A hello of it came since this monitor started.
		/// </summary>
		public bool Heard;
		public HashSet<string> Groups = new HashSet<string>();

		public IdentityContext(string name)
		{
			Name = name;
		}

		public void Send(Message message)
		{
			ClientSession session = Session;
			if (session == null) throw new SocketException((int)SocketError.NotConnected);
			session.Send(message);
		}

		public void Submit(ClientRequest request)
		{
			ClientSession session = Session;
			if (session == null) throw new SocketException((int)SocketError.NotConnected);
			session.Submit(request);
		}
	}

	/// <summary>
	/// A connection from this monitor to another monitor's TCP port (to join its cluster, or to
	/// leave the current one), made for one client request (A()). Each request sent gets its
	/// replies; null when the connection ends first.
	/// </summary>
	public class ClusterSession : App.Tunnels.pq
	{
		public delegate void ReplyHandler(ClusterSession session, Message reply);

		private readonly ClientRequest request;
		private readonly Udp.DisposableResource connection;
		private readonly Dictionary<Guid, ReplyHandler> handlers = new Dictionary<Guid, ReplyHandler>();

		public ClusterSession(ClientRequest request, IPEndPoint target)
		{
			this.request = request;
			connection = Udp.DisposableResource.Connect(target);
			connection.A(new ProtocolHost.jw(OnPacket));
			connection.A(new ProtocolHost.jy(OnClose));
			connection.ErrorHandler = ex => disconnectTrace = ex.ToString();
			connection.A();
		}

		public ClientRequest A() => request;

		public void Send(Message message, ReplyHandler handler)
		{
			if (message.G() == Guid.Empty) message.A(Guid.NewGuid());
			lock (handlers) handlers[message.G()] = handler;
			try { connection.A(message); }
			catch (SessionClosedException) { connection.C(); }
		}

		private void OnPacket(Message packet, ProtocolHost host)
		{
			ReplyHandler handler;
			lock (handlers)
			{
				if (!handlers.TryGetValue(packet.G(), out handler)) return;
				if (packet.IsFinal()) handlers.Remove(packet.G());
			}
			handler(this, packet);
		}

		private void OnClose(ProtocolHost host)
		{
			List<ReplyHandler> left;
			lock (handlers)
			{
				left = handlers.Values.ToList();
				handlers.Clear();
			}
			foreach (ReplyHandler handler in left) handler(this, null);
		}

		public void Close() => connection.C();
	}
}
