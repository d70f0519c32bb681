using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Monitoring;

namespace B
{
	/// <summary>
	/// A check a tunnel makes of a new connection once its socket is attached; false closes it.
	/// </summary>
	public delegate bool ConnectionHandler(Connection connection);

	/// <summary>
	/// A tunnel's listener (NtopListener, ReverseListener): its connections and counters. bxw guards
	/// the state; bxy is true while it listens; byc is set while the connections are at their
	/// limit (byl), and byp() says whether another may be accepted; Resume() starts accepting again
	/// once one has gone. bym counts connections, byo the bytes read from them, byn those written.
	/// </summary>
	public abstract class TunnelBase : IDisposable
	{
		protected readonly object bxw = new object();
		protected readonly string bxx;
		protected bool bxy;
		protected readonly ProxyContext bxz;
		protected readonly List<Connection> bya = new List<Connection>();
		protected bool byc;
		protected int byd = 65536, byl = 256;
		protected long bym, byn, byo;
		private ConnectionHandler checks;

		protected TunnelBase(string name, ProxyContext context)
		{
			bxx = name;
			bxz = context;
		}

		public string a() => bxx;

		protected bool byp() => bxy && !byc;

		protected void A(ConnectionHandler check)
		{
			lock (bxw) checks += check;
		}

		protected void B(Connection connection)
		{
			lock (bxw)
			{
				bya.Add(connection);
				bym++;
			}
			connection.Owner = this;
		}

		internal bool Allows(Connection connection)
		{
			ConnectionHandler all;
			lock (bxw) all = checks;
			return all == null || all.GetInvocationList().All(check => ((ConnectionHandler)check)(connection));
		}

		internal void Count(long written, long read)
		{
			lock (bxw)
			{
				byn += written;
				byo += read;
			}
		}

		internal void Remove(Connection connection)
		{
			lock (bxw)
			{
				bya.Remove(connection);
				if (byc && bya.Count < byl)
				{
					byc = false;
					if (bxy) Resume();
				}
			}
		}

		/// <summary>
		/// Stops listening; dispose also closes the connections.
		/// </summary>
		protected virtual void Close(bool dispose)
		{
			List<Connection> open;
			lock (bxw)
			{
				bxy = false;
				open = dispose ? bya.ToList() : new List<Connection>();
			}
			foreach (Connection connection in open) connection.Dispose();
		}

		public void Dispose() => Close(true);

		/// <summary>
		/// Called under bxw when accepting may go on.
		/// </summary>
		protected abstract void Resume();

		public abstract void AddDescription(string prefix, List<string> lines);

		/// <summary>
		/// Writes the tunnel's opening element; the caller closes it.
		/// </summary>
		public abstract void WriteXml(StringBuilder sb);
	}

	/// <summary>
	/// What a channel relays for: it takes the bytes the channel brings (Send), gives those it has
	/// to send (TryReceive, then Release once they are sent), and, for a listener, is told when a
	/// channel waits to be accepted (ResumeAccepting).
	/// </summary>
	public interface IChannelHandler
	{
		void Attach(Channel channel);
		bool TryReceive(uint maxout, out byte[] @out, out uint off, out uint @len);
		void Release(uint len);
		uint Send(uint len, byte[] data, uint off, uint end, uint @out);
		void ResumeAccepting();
	}

	/// <summary>
	/// One TCP connection of a tunnel: the client of an ntop listener or the target a pton listener
	/// connected to. Its bytes go through the channel it is attached to; until its socket is
	/// attached (A(Socket)) the channel waits.
	/// </summary>
	public class Connection : IChannelHandler, IDisposable
	{
		internal TunnelBase Owner;
		private Socket socket;
		private Channel channel;
		private byte[] buffer = new byte[65536];
		private bool closed;
		private readonly ManualResetEventSlim attached = new ManualResetEventSlim();

		/// <summary>
		/// The size of the receive buffer.
		/// </summary>
		public void a(int size) => buffer = new byte[size];

		/// <summary>
		/// Attaches the socket; the tunnel's checks may refuse it, which closes it.
		/// </summary>
		public void A(Socket connected)
		{
			lock (this)
			{
				if (closed)
				{
					connected.Dispose();
					return;
				}
				socket = connected;
			}
			if (Owner != null && !Owner.Allows(this))
			{
				Dispose();
				return;
			}
			attached.Set();
		}

		public IPEndPoint h()
		{
			try { return socket == null ? null : (IPEndPoint)socket.RemoteEndPoint; }
			catch (Exception) { return null; }
		}

		public bool H() => closed;

		public void Attach(Channel link)
		{
			channel = link;
			if (closed) link.C();
		}

		/// <summary>
		/// Reads what the socket brings: false at its end.
		/// </summary>
		public bool TryReceive(uint maxout, out byte[] @out, out uint off, out uint @len)
		{
			@out = buffer;
			off = 0;
			@len = 0;
			attached.Wait();
			if (closed) return false;
			try { @len = (uint)socket.Receive(buffer, 0, (int)Math.Min(maxout, (uint)buffer.Length), SocketFlags.None); }
			catch (Exception) { }
			return @len > 0;
		}

		public void Release(uint len)
		{
			if (Owner != null) Owner.Count(0, len);
		}

		/// <summary>
		/// Writes len bytes of data from off to the socket (a socket takes them whole, so end and
		/// out are not needed); 0 once it is closed.
		/// </summary>
		public uint Send(uint len, byte[] data, uint off, uint end, uint @out)
		{
			attached.Wait();
			if (closed) return 0;
			try { socket.Send(data, (int)off, (int)len, SocketFlags.None); }
			catch (Exception) { return 0; }
			if (Owner != null) Owner.Count(len, 0);
			return len;
		}

		public void ResumeAccepting()
		{
		}

		/// <summary>
		/// The far end has no more to send.
		/// </summary>
		internal void EndOfStream()
		{
			try { socket.Shutdown(SocketShutdown.Send); }
			catch (Exception) { }
		}

		public void Dispose()
		{
			lock (this)
			{
				if (closed) return;
				closed = true;
			}
			attached.Set();
			if (socket != null) socket.Dispose();
			if (channel != null) channel.C();
			if (Owner != null) Owner.Remove(this);
		}
	}

	/// <summary>
	/// A channel's address: a channel port of a tunnel on a node (Host null: this node).
	/// </summary>
	public class Destination
	{
		public readonly string Host;
		public readonly int Port;

		public Destination(string host, int port)
		{
			Host = host;
			Port = port;
		}

		public override string ToString() => (Host ?? "local") + ":" + Port;
	}

	public class PortAddress : Destination
	{
		public PortAddress(int port) : base(null, port)
		{
		}

		public int d() => Port;
	}

	/// <summary>
	/// A stream between a handler on one node and a listening channel port of the same tunnel on
	/// another (or the same) node: A(Destination) binds a port, A(int) listens, A(handler, bool)
	/// accepts, A(Destination, int) connects, A(true) starts relaying, C() closes.
	/// </summary>
	public abstract class Channel
	{
		public abstract Destination A();

		public abstract void A(Destination local);

		public abstract void A(int backlog);

		public abstract Channel A(IChannelHandler handler, bool nonBlocking);

		public abstract void A(bool start);

		public abstract void A(Destination remote, int timeout);

		public abstract void C();
	}

	/// <summary>
	/// The channel between two cluster monitors: a TCP connection from this node to the far node's
	/// monitor port, opened with a "channel TUNNEL PORT" request that the far listener answers when
	/// it accepts; then each side sends what its handler reads as "data" messages (the bytes as a
	/// blob) and "end" at its end. The channel closes when both ends are done or either fails.
	/// </summary>
	public class ChannelLink : Channel
	{
		private readonly ProxyContext context;
		private IChannelHandler handler;
		private Udp.DisposableResource transport;
		private ClientRequest opening;
		private Timer answerTimer;
		private int port, backlog;
		private bool listening, started, connected, closed, sentEnd, gotEnd;
		private readonly Queue<ChannelLink> pending = new Queue<ChannelLink>();

		public ChannelLink(ProxyContext context, IChannelHandler handler)
		{
			this.context = context;
			this.handler = handler;
		}

		/// <summary>
		/// A channel the far node opened (its request and the connection it came on), to be accepted.
		/// </summary>
		public ChannelLink(ProxyContext context, ClientRequest opening, Udp.DisposableResource transport)
		{
			this.context = context;
			this.opening = opening;
			this.transport = transport;
		}

		public override Destination A() => new PortAddress(port);

		public override void A(Destination local)
		{
			context.Bind(this, local.Port);
			port = local.Port;
		}

		public override void A(int backlog)
		{
			lock (pending)
			{
				this.backlog = backlog;
				listening = true;
			}
		}

		/// <summary>
		/// Queues a channel the far node opened on this listening one; false if it does not listen
		/// or its backlog is full.
		/// </summary>
		internal bool Offer(ChannelLink link)
		{
			lock (pending)
			{
				if (closed || !listening || pending.Count >= backlog) return false;
				pending.Enqueue(link);
				Monitor.PulseAll(pending);
			}
			handler.ResumeAccepting();
			return true;
		}

		/// <summary>
		/// The next channel opened on this port, relaying for handler; null once closed, or when
		/// nonBlocking and none waits.
		/// </summary>
		public override Channel A(IChannelHandler handler, bool nonBlocking)
		{
			ChannelLink link;
			lock (pending)
			{
				while (pending.Count == 0)
				{
					if (closed || nonBlocking) return null;
					Monitor.Wait(pending);
				}
				link = pending.Dequeue();
			}
			link.handler = handler;
			link.connected = true;
			try { link.opening.SendResponse(0); }
			catch (SocketException) { link.C(); }
			return link;
		}

		public override void A(bool start)
		{
			if (start) handler.Attach(this);
			lock (this)
			{
				started = start;
				if (started && connected && !closed) Pump();
			}
		}

		/// <summary>
		/// Opens the channel to the port of this tunnel on the destination's node; the far listener
		/// must accept it within timeout ms (0: no limit). An unknown node throws at once.
		/// </summary>
		public override void A(Destination remote, int timeout)
		{
			if (closed) throw new ChannelClosedException();
			IPEndPoint endPoint = context.Resolve(remote.Host);
			if (endPoint == null) throw new ChannelAbortException("No node " + remote.Host + " in the cluster");
			port = remote.Port;
			if (timeout > 0) answerTimer = new Timer(_ => { if (!connected) C(); }, null, timeout, Timeout.Infinite);
			Task.Run(() =>
			{
				try
				{
					Udp.DisposableResource link = Udp.DisposableResource.Connect(endPoint);
					lock (this)
					{
						transport = link;
						if (closed) link.C();
					}
					link.A(new ProtocolHost.jw((packet, host) => Receive(packet)));
					link.A(new ProtocolHost.jy(host => C()));
					link.A();
					link.A(Frame("channel", context.Name, remote.Port.ToString()));
				}
				catch (Exception) { C(); }
			});
		}

		private static Message Frame(string name, params string[] args)
		{
			Message message = new Message();
			message.A(name);
			message.A(Guid.NewGuid());
			message.d().AddRange(args);
			return message;
		}

		/// <summary>
		/// What the far monitor sends on this channel's connection.
		/// </summary>
		internal void Receive(Message message)
		{
			switch (message.c())
			{
				case "channel":
					if (message.D() != 0)
					{
						C();
						return;
					}
					lock (this)
					{
						connected = true;
						if (started && !closed) Pump();
					}
					break;
				case "data":
					foreach (byte[] block in message.Blobs() ?? new List<byte[]>())
						if (handler.Send((uint)block.Length, block, 0, (uint)block.Length, 0) < block.Length)
						{
							C();
							return;
						}
					break;
				case "end":
					if (handler is Connection) ((Connection)handler).EndOfStream();
					lock (this)
					{
						gotEnd = true;
						if (!sentEnd) return;
					}
					C();
					break;
			}
		}

		/// <summary>
		/// Sends what the handler reads until its end, on a thread of its own.
		/// </summary>
		private void Pump()
		{
			new Thread(() =>
			{
				try
				{
					byte[] data;
					uint off, len;
					while (handler.TryReceive(65536, out data, out off, out len))
					{
						Message block = Frame("data");
						block.SetBlobs(new List<byte[]> { data.AsSpan((int)off, (int)len).ToArray() });
						transport.A(block);
						handler.Release(len);
					}
					transport.A(Frame("end"));
				}
				catch (Exception)
				{
					C();
					return;
				}
				lock (this)
				{
					sentEnd = true;
					if (!gotEnd) return;
				}
				C();
			}) { IsBackground = true, Name = "channel " + context.Name }.Start();
		}

		public override void C()
		{
			Udp.DisposableResource link;
			List<ChannelLink> waiting;
			lock (this)
			{
				if (closed) return;
				closed = true;
				link = transport;
			}
			lock (pending)
			{
				waiting = pending.ToList();
				pending.Clear();
				Monitor.PulseAll(pending);
			}
			if (listening) context.Unbind(port, this);
			foreach (ChannelLink refused in waiting)
			{
				try { refused.opening.A(1, "The tunnel's listener closed"); }
				catch (SocketException) { }
				refused.C();
			}
			if (link != null) link.C();
			if (handler is Connection) ((Connection)handler).Dispose();
		}
	}

	/// <summary>
	/// The channels of one tunnel: the ports its listeners bind on this node, and the way to a
	/// node's monitor (Resolve: a node name to its TCP endpoint, null if unknown).
	/// </summary>
	public class ProxyContext
	{
		public readonly string Name;
		internal readonly Func<string, IPEndPoint> Resolve;
		private readonly Dictionary<int, ChannelLink> ports = new Dictionary<int, ChannelLink>();

		public ProxyContext(string name, Func<string, IPEndPoint> resolve)
		{
			Name = name;
			Resolve = resolve;
		}

		/// <summary>
		/// The channel port on a node (the destination node's name).
		/// </summary>
		public Destination A(string host, int port) => new Destination(host, port);

		internal void Bind(ChannelLink link, int port)
		{
			lock (ports)
			{
				if (ports.ContainsKey(port)) throw new ChannelException("Channel port " + port + " of tunnel " + Name + " is in use");
				ports[port] = link;
			}
		}

		internal void Unbind(int port, ChannelLink link)
		{
			lock (ports)
			{
				ChannelLink bound;
				if (ports.TryGetValue(port, out bound) && bound == link) ports.Remove(port);
			}
		}

		/// <summary>
		/// Hands a channel the far node opened to the listener of its port; false if none takes it.
		/// </summary>
		public bool Offer(int port, ChannelLink link)
		{
			ChannelLink listener;
			lock (ports) ports.TryGetValue(port, out listener);
			return listener != null && listener.Offer(link);
		}
	}

	/// <summary>
	/// An address filter of the configuration (DxVhost.xml addressfilters/filter, e.g. &lt;filter
	/// name="LAN" default="deny"&gt;&lt;deny address="10.0.0.9"/&gt;&lt;accept
	/// address="10.0.0.0/8"/&gt;&lt;/filter&gt;): the first accept or deny entry whose address (or
	/// network, address/prefix) holds the source decides; else the default (accept unless "deny").
	/// </summary>
	public class SourceFilter
	{
		private readonly string name;
		private readonly FilterAction fallback;
		private readonly List<Tuple<byte[], int, FilterAction>> entries = new List<Tuple<byte[], int, FilterAction>>();

		public SourceFilter(XmlElement element)
		{
			name = element.GetAttribute("name");
			fallback = element.GetAttribute("default") == "deny" ? FilterAction.Deny : FilterAction.Accept;
			foreach (XmlElement entry in element.ChildNodes.OfType<XmlElement>())
			{
				string[] parts = entry.GetAttribute("address").Split('/');
				byte[] address = Normalize(IPAddress.Parse(parts[0]));
				int bits = parts.Length > 1 ? int.Parse(parts[1]) : address.Length * 8;
				entries.Add(Tuple.Create(address, bits, entry.Name == "deny" ? FilterAction.Deny : FilterAction.Accept));
			}
		}

		private static byte[] Normalize(IPAddress address) => (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).GetAddressBytes();

		public FilterAction A(IPEndPoint source)
		{
			byte[] address = Normalize(source.Address);
			foreach (Tuple<byte[], int, FilterAction> entry in entries)
			{
				if (entry.Item1.Length != address.Length) continue;
				int bits = entry.Item2, i = 0;
				for (; bits >= 8 && i < address.Length; i++, bits -= 8)
					if (address[i] != entry.Item1[i]) break;
				if (bits >= 8 && i < address.Length) continue;
				if (bits > 0 && i < address.Length && ((address[i] ^ entry.Item1[i]) & (0xFF << (8 - bits))) != 0) continue;
				return entry.Item3;
			}
			return fallback;
		}

		public override string ToString() => name;
	}

	public class ChannelException : Exception
	{
		public ChannelException(string message) : base(message)
		{
		}
	}

	public class ChannelClosedException : ChannelException
	{
		public ChannelClosedException() : base("The channel is closed")
		{
		}
	}

	public class ChannelAbortException : ChannelException
	{
		public ChannelAbortException(string message) : base(message)
		{
		}
	}
}
