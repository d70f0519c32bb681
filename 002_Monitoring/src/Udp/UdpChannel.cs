using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

using Monitoring;

namespace Udp
{
	public class UdpChannel : ProtocolHost, ITimerClient
	{
		private IPEndPoint localEndPoint;
		private Socket socket;
		private bool receiving;		// receiving?
		// Items to send
		private struct QueuedPacket { public byte[] Data; public IPEndPoint Target; public QueuedPacket(byte[] data, IPEndPoint target) { Data = data; Target = target; } }
		private Queue<QueuedPacket> sendQueue;

		// This contains a socket receive/send source if one is in use.
		private IPEndPoint remoteSource;

		private SocketAsyncEventArgs receiveArgs;       // receive state
		private SocketAsyncEventArgs sendArgs;          // send state
		private int receiveBufferSize;
		private int localAddressId;
		internal TimerService dispatcher;

		// These are items awaiting send after an EAGAIN error.
		private byte[] pendingData; private IPEndPoint pendingTarget;

		private Dictionary<ErrorKey, DateTime> errorTimes;
		private struct ErrorKey { public IPEndPoint Endpoint; public SocketError Error; public ErrorKey(IPEndPoint endpoint, SocketError error) { Endpoint = endpoint; Error = error; } }
		private struct ErrorKeyComparer : IEqualityComparer<ErrorKey> { public bool Equals(ErrorKey first, ErrorKey second) { return first.Error.Equals(second.Error) && (first.Endpoint == null ? second.Endpoint == null : first.Endpoint.Equals(second.Endpoint)); } public int GetHashCode(ErrorKey key) { return (key.Endpoint == null ? 0 : key.Endpoint.GetHashCode()) + (int)key.Error; } }

		public const int MinimumMtu = 568;		// lowest practical MTU (576 - 8 = 568)
		public delegate void ReceivedHandler(Packet packet, UdpChannel channel, IPEndPoint source);		// message handler delegate
		public event ReceivedHandler Received;

		public Socket Socket { get { return socket; } }
		public TimerService Dispatcher { get { return dispatcher; } set { dispatcher = value; } }
		public int ReceiveBufferSize
		{
			get { return socket != null ? receiveBufferSize : 0; }		// so as to not need Receiving check etc
			// Reads the size back after setting it because the OS may change the requested value.
			set { lock (syncRoot) { socket.ReceiveBufferSize = value; receiveBufferSize = socket.ReceiveBufferSize; } }
		}
		public int SendBufferSize { get { return socket != null ? socket.SendBufferSize : 0; } set { socket.SendBufferSize = value; } }
		public int LocalAddressId { get { return localAddressId; } }
		public bool EnableBroadcast { get { return socket.EnableBroadcast; } set { socket.EnableBroadcast = value; } }

		public delegate void BufferOverflowHandler(UdpChannel channel, int pending, int bufferSize);		// buffer overflow handler delegate
		public event BufferOverflowHandler BufferOverflow;

		public LogCallback Logger;

		private const int AfInet = 2;		// AF_INET
		private const int AfInet6 = 10;		// AF_INET6
		private const int EAgain = 11;		// EAGAIN
		private const string LibC = "libc.so.6";
		private const int IpProtocolIp = 0;		// IPPROTO_IP
		private const int SolSocket = 1;		// SOL_SOCKET
		public delegate void LogCallback(string message);

		// sendto()
		[DllImport(LibC, EntryPoint = "sendto", SetLastError = true)]
		internal static extern int SendTo([In] IntPtr socket, byte[] buffer, [In] int length, [In] SocketFlags flags, [In] byte[] address, [In] int addressLength);

		// recvfrom()
		[DllImport(LibC, EntryPoint = "recvfrom", SetLastError = true)]
		internal static extern int ReceiveFrom([In] IntPtr socket, byte[] buffer, [In] int length, [In] SocketFlags flags, [Out] byte[] address, [In, Out] ref int addressLength);

		private const int SoReuseAddr = 2;						// SO_REUSEADDR
		private const int SoBroadcast = 6;						// SO_BROADCAST
		private const int EWouldBlock = 11;						// EWOULDBLOCK
		private const int EPipe = 32;							// EPIPE

		// setsockopt
		[DllImport(LibC, EntryPoint = "setsockopt")]
		private static extern int SetSockOpt(int socket, int level, int name, IntPtr value, IntPtr length);

		protected virtual void OnMessageReceived(IPEndPoint source, byte[] data, int offset, int length, byte flags) { }
		protected virtual void OnMessageSent(IPEndPoint source, byte[] data, int offset, int length, byte flags) { }

		protected override IPEndPoint LocalEndPoint() { return localEndPoint; }
		protected override IPEndPoint RemoteEndPoint() { return (IPEndPoint)Socket.RemoteEndPoint; }
		internal override bool HasPendingWork() { lock (syncRoot) { return isOpen && (sendQueue.Any() || pendingData != null); } }

		public UdpChannel(Socket socket, ProtocolOptions options = null, Guid id = default)
			: base(false, options, id)
		{
			this.socket = socket;
			sendArgs = receiveArgs = null;
			receiving = false;
			sendQueue = new Queue<QueuedPacket>();
			// Caches the size the socket reports, which the ReceiveBufferSize getter returns
			// without querying the socket.
			receiveBufferSize = this.socket.ReceiveBufferSize;
			socket.Blocking = false;
			// The largest datagram: a smaller buffer cuts a larger message (a reply between monitors) short.
			int bufferSize = 65536;
			switch (socket.LocalEndPoint.AddressFamily)
			{
				// remoteSource must match the socket's family because it is handed to
				// ReceiveFromAsync as the endpoint template.
				case AddressFamily.InterNetwork: remoteSource = new IPEndPoint(IPAddress.Any, 0); break;
				case AddressFamily.InterNetworkV6: remoteSource = new IPEndPoint(IPAddress.IPv6Any, 0); break;
				default: throw new Exception("Unknown address family for datagram socket");
			}
			localEndPoint = (IPEndPoint)socket.LocalEndPoint;
			base.AllocateBuffer(bufferSize);
			base.ResetState();
			localAddressId = HostInfo.GetAddressId(localEndPoint.Address);
		}

		// This really only acts as [Close], not Dispose, but is close enough in this case.
		public override void CloseSocket() { lock (syncRoot) { try { socket.Dispose(); } catch { } } }

		public override void Shutdown()
		{
			if (isOpen) { try { socket.Shutdown(SocketShutdown.Both); } catch { } }
			base.Shutdown();
		}

		protected override void Reset()
		{
			// The queue is cleared before the socket closes, so nothing queued is sent afterwards.
			sendQueue.Clear();
			CloseSocket();
			Stop();
			TimerService timer = dispatcher;
			if (timer != null) timer.Wake(this);
		}

		private bool ShouldLogError(IPEndPoint endPoint, SocketError error)
		{
			ErrorKey key = new ErrorKey(endPoint, error);
			DateTime last, now = DateTime.Now;
			// To prevent this from flooding the logs, we keep a time-based dictionary
			// to indicate we logged this error already at this time,
			// and will skip re-logging it until a timeout has occurred.
			if (endPoint == null) return false;
			// The comparer compares endpoint and error by value, so equal endpoints from different
			// instances share one entry.
			if (errorTimes == null) errorTimes = new Dictionary<ErrorKey, DateTime>(default(ErrorKeyComparer));
			if (!errorTimes.TryGetValue(key, out last))
			{
				// Caps the table at 128 entries; when full, the 64 oldest are removed before
				// adding the new key.
				if (errorTimes.Count >= 128)
				{
					// Need some trimming of this dictionary, so take half the oldest ones away.
					List<KeyValuePair<ErrorKey, DateTime>> entries = new List<KeyValuePair<ErrorKey, DateTime>>(errorTimes);
					entries.Sort((left, right) => left.Value.CompareTo(right.Value));
					for (int i = 0; i < (128 >> 1); ++i) errorTimes.Remove(entries[i].Key);
				}
				errorTimes.Add(key, now);
				return true;
			}
			double elapsed = (now - last).TotalSeconds;
			// A negative elapsed time means the clock moved backwards, so the entry is treated as
			// expired instead of muting the error indefinitely.
			if (elapsed > 10 * 60 || elapsed < 0)
			{
				// This error hasn't been logged recently. Log it and skip for 10 more minutes.
				errorTimes[key] = now;
				return true;
			}
			return false;
		}

		private bool TrySend(byte[] data, IPEndPoint target)
		{
			try
			{
				SocketAddress address = new SocketAddress(target);
				int sent = SendTo(socket.Handle, data, data.Length, SocketFlags.None, address.Buffer, address.Length);
				if (sent < 0)
				{
					// It's a SocketError, so might we just not be able to send by now? Return false if error is EAGAIN etc
					int errno = Marshal.GetLastWin32Error();
					// EWOULDBLOCK equals EAGAIN (11) on Linux; the packet stays pending for a
					// later retry.
					if (errno == EWouldBlock) return false;		// Requeue this packet

					// Well, it's an error for us to deal with: close, requeue or discard.
					SocketException error = new SocketException(errno);
					if (error.SocketErrorCode == SocketError.AddressNotAvailable)
					{
						CloseSocket();		// Close the socket... no choice or we just get constant exceptions no matter how long we wait.
						return false;			// Don't wanna lose any packets in transit...
					}
					if (error.SocketErrorCode == SocketError.Shutdown || errno == EPipe) return false;		// WSAESHUTDOWN (on Linux EPIPE) - we likely have closed already
					// Broadcast to an unreachable network is treated as sent so it is neither
					// retried nor reported.
					if (target != null && IPAddress.Broadcast.Equals(target.Address) && error.SocketErrorCode == SocketError.NetworkUnreachable) return true;		// Ignore these errors
					IPEndPoint destination = target == null ? (IPEndPoint)socket.RemoteEndPoint : target;
					if (ErrorHandler != null && ShouldLogError(destination, error.SocketErrorCode)) ErrorHandler(new Exception(string.Format("Error sending {0}b from {1} to {2}", data.Length, socket.LocalEndPoint, target == null ? socket.RemoteEndPoint : target), error));
				}
			}
			catch (ObjectDisposedException) { }		// Gets thrown if (say) no IPv6 localhost interface exists and we try to send to that address.
			catch (Exception ex) { if (ErrorHandler != null) ErrorHandler(ex); }
			// Any other outcome, including reported errors, counts as sent so the packet is
			// dropped and the queue moves on.
			return true;
		}

		protected virtual void OnQueueOverflow() { }

		protected override void QueueSend(byte[] data, System.Net.IPEndPoint target)
		{
			// Above 16384 queued packets all pending entries are discarded, not just the oldest,
			// after derived classes are notified.
			if (sendQueue.Count >= 16384) { OnQueueOverflow(); sendQueue.Clear(); }		// Let derived classes react, then clear the queue
			sendQueue.Enqueue(new QueuedPacket(data, target));
			SendQueued();
		}

		// List of items to send here...
		private void SendQueued()
		{
			// While receiving with a send already stuck, the async send completion drives the
			// queue, so this call leaves it alone.
			if (!receiving || pendingData == null)
			{
				while (true)
				{
					if (pendingData == null)
					{
						// Nothing to send at this point. Try some else.
						if (!sendQueue.Any()) break;
						QueuedPacket next = sendQueue.Dequeue();
						pendingData = next.Data; pendingTarget = next.Target;
					}
					// TrySend returns false only when the packet must be kept, so pendingData
					// stays set and the packet is retried rather than lost.
					if (!TrySend(pendingData, pendingTarget)) break;		// Can't send for some reason - wait till the appropriate event
					pendingData = null; pendingTarget = null;			// Got it sent, now repeat loop.
				}
				// If still stuck on a send, wait for the socket to be available
				if (pendingData != null)
				{
					// When not receiving, no async send is running, so the timer thread is woken
					// to call FlushPending instead.
					if (receiving) BeginSend();		// Already receiving so only needs send event wakeup
					else { TimerService timer = dispatcher; if (timer != null) timer.Wake(this); }			// Wake up sending thread if not already on
				}
			}
		}

		internal void Log(string format, params object[] args) { }

		private void CheckBufferOverflow(int count)
		{
			int pending = ProtocolHost.GetAvailableBytes(socket);
			pending += count;
			// The threshold is the receive buffer size less LocalAddressId; with a 212992-byte
			// buffer and id 0, the event fires above 212992 pending bytes.
			if (pending > receiveBufferSize - LocalAddressId) BufferOverflow(this, pending, receiveBufferSize);		// Trigger event
		}

		/// <summary>Receive data from incoming packets, if any, handling at most 16 datagrams without blocking.</summary>
		/// <exception cref="SessionClosedException">The socket has been closed</exception>
		public void ReceiveLoop()
		{
			int received;
			int count = 0;
			// Caps one call at 16 datagrams so a busy socket cannot hold the caller; zero-length
			// datagrams still count toward the limit.
			while (count < 16)
			{
				try
				{
					SocketAddress from = new SocketAddress(localEndPoint.AddressFamily);
					int fromLength = from.Buffer.Length;
					// The open check and recvfrom share the lock so the socket cannot be closed
					// between the check and the native call.
					lock (syncRoot) { if (!isOpen) return; received = ReceiveFrom(socket.Handle, receiveBuffer.Data, receiveBuffer.Data.Length, SocketFlags.None, from.Buffer, ref fromLength); }
					if (received < 0)
					{
						int errno = Marshal.GetLastWin32Error();
						// EAGAIN means no more datagrams are waiting, which ends this pass
						// normally.
						if (errno == EAgain) return;
						throw new SessionClosedException(new SocketException(errno));		// Trigger socket closure on non-retry, something is wrong.
					}
					remoteSource = from.ToEndPoint();
				}
				catch (ObjectDisposedException ex) { throw new SessionClosedException(ex); }
				if (received != 0)
				{
					receiveBuffer.Offset = 0; receiveBuffer.Count = received;
					// Only the first datagram of a pass is checked, which limits how often the
					// socket is queried for available bytes.
					if (count == 0 && BufferOverflow != null) CheckBufferOverflow(received);
					ProcessReceived(receiveBuffer, remoteSource);
				}
				count++;
			}
		}

		// Send outgoing packets, if any.
		/// <returns>Is data still waiting to be sent?</returns>
		public bool FlushPending()
		{
			bool stillPending = false;
			lock (syncRoot)
			{
				if (pendingData != null)
				{
					SendQueued();
					stillPending = pendingData != null;
				}
			}
			return stillPending;
		}

		protected void ProcessReceived(ReceiveState buffer, IPEndPoint source)
		{
			int consumed = 0;
			Packet packet = null;
			try
			{
				Packet.DecodeResult result = Packet.Decode(buffer.Data, buffer.Count - buffer.Offset, buffer.Offset, context, out consumed);
				switch (result.Type)
				{
					// Incoming control messages clear the buffer and reset consumed, so the
					// finally block leaves Offset at 0.
					case MessageType.Incoming: OnMessageReceived(source, result.Payload, result.Offset, result.Length, (byte)result.Flags); consumed = 0; buffer.Offset = 0; buffer.Count = 0; break;
					case MessageType.Outgoing: OnMessageSent(source, result.Payload, result.Offset, result.Length, (byte)result.Flags); break;
					default: if (consumed > 0) packet = new Packet(result); break;		// Packet decoded OK
				}
			}
			catch (XmlException) { }
			catch (PacketParseException) { }
			catch (CryptographicException) { }
			catch (PacketFormatException) { }
			catch (SocketException) { }		// Get this if remote connection is refused but haven't noticed yet
			catch (ObjectDisposedException) { }
			finally { buffer.Offset += consumed; }
			// Only Data packets reach HandlePacket and listeners; others are decoded but dropped.
			if (packet != null && packet.Type == MessageType.Data)
			{
				HandlePacket(packet);
				if (Received != null) Received(packet, this, source);
			}
		}

		public override void Run()
		{
			TimerService timer = dispatcher ?? new TimerService();
			timer.Add(this);
			try { timer.Run(); }
			finally { Shutdown(); }
		}

		// Asynchronous I/O below, for connection-less only...

		// Send pending send data, if any.
		private void BeginSend()
		{
			while (pendingData != null)
			{
				SocketAsyncEventArgs args = new SocketAsyncEventArgs();
				args.SetBuffer(pendingData, 0, pendingData.Length);
				args.Completed += OnSendCompleted;
				if (pendingTarget != null) args.RemoteEndPoint = pendingTarget;
				if (!(pendingTarget != null ? socket.SendToAsync(args) : socket.SendAsync(args))) OnSendCompleted(null, args);
				else { sendArgs = args; break; }
			}
		}

		private void OnSendCompleted(object sender, SocketAsyncEventArgs args)		// async send completion
		{
			lock (syncRoot)
			{
				// A null sendArgs means this completion was invoked synchronously from BeginSend,
				// whose own loop continues sending; looping here too would recurse.
				bool synchronous = sendArgs == null;
				try
				{
					sendArgs = null;
					if (isOpen)
					{
						// Don't resend, only send now.
						pendingData = null;
						SendQueued();
						// Only an asynchronous completion restarts BeginSend, so synchronous
						// completions never stack calls.
						if (receiving && !synchronous && pendingData != null) BeginSend();		// This is the only place we loop sends, as opposed to resends!
					}
				}
				catch (SocketException) { sendQueue.Clear(); }
				catch (ObjectDisposedException) { }
				catch (Exception ex) { if (ErrorHandler != null) ErrorHandler(ex); }
				finally { args.Dispose(); }
			}
		}

		// Receive any incoming data.
		private void BeginReceive()
		{
			try
			{
				while (isOpen && receiving)
				{
					SocketAsyncEventArgs args = new SocketAsyncEventArgs();
					args.SetBuffer(receiveBuffer.Data, 0, receiveBuffer.Data.Length);
					args.RemoteEndPoint = remoteSource;
					args.Completed += OnReceiveCompleted;
					if (!socket.ReceiveFromAsync(args)) OnReceiveCompleted(null, args);		// Synchronous completion is handled right here.
					else { receiveArgs = args; break; }
				}
			}
			catch (SocketException) { throw new SessionClosedException(); }			// Client is gone, kill the connection now or we'll never notice...
		}

		private void OnReceiveCompleted(object sender, SocketAsyncEventArgs args)		// async receive completion
		{
			bool reenter = false, cannotRestart = false;
			lock (syncRoot)
			{
				// A null receiveArgs means the completion ran synchronously from BeginReceive or
				// after Stop, so this call must not start another receive itself.
				if (receiveArgs == null)
				{
					cannotRestart = true;		// Can't restart receiver
					// The lock is released while processing so a restart can happen without
					// holding syncRoot; the finally block re-acquires it so the caller's lock
					// state stays balanced.
					if (isOpen && receiving) { Monitor.Exit(syncRoot); reenter = true; }		// We need a restart NOW before we process things.
				}
				receiveArgs = null;
			}
			try
			{
				remoteSource = (IPEndPoint)args.RemoteEndPoint;
				if (isOpen)
				{
					receiveBuffer.Offset = 0;
					receiveBuffer.Count = args.BytesTransferred;
					if (BufferOverflow != null) CheckBufferOverflow(args.BytesTransferred);
					ProcessReceived(receiveBuffer, remoteSource);
				}
				lock (syncRoot) { if (receiving && !cannotRestart && isOpen) BeginReceive(); }
			}
			catch (SessionClosedException) { OnClosed(null); }
			catch (PacketFormatException) { OnClosed(null); }
			catch (ObjectDisposedException) { OnClosed(null); }
			catch (Exception ex) { if (ErrorHandler != null) ErrorHandler(ex); }
			finally { args.Dispose(); if (reenter) Monitor.Enter(syncRoot); }
		}

		public void Start()
		{
			lock (syncRoot)
			{
				if (!isOpen) ProtocolHost.ThrowClosed();
				if (!receiving)
				{
					receiving = true;
					BeginReceive();
					// BeginReceive can close the session during a synchronous completion, so open
					// state is checked again before sending.
					if (!isOpen) ProtocolHost.ThrowClosed();
					if (pendingData != null) BeginSend();
				}
			}
		}

		public void Stop()
		{
			SocketAsyncEventArgs receive = null, send = null;
			lock (syncRoot)
			{
				if (receiving)
				{
					receiving = false;
					receive = receiveArgs; receiveArgs = null;
					send = sendArgs; sendArgs = null;
				}
			}
			if (receive != null) receive.Dispose();
			if (send != null) send.Dispose();
		}

		public void SetMulticastMembership(IPAddress group, bool join)
		{
			IPv6MulticastOption option = new IPv6MulticastOption(group, group.ScopeId);
			socket.SetSocketOption(SocketOptionLevel.IPv6, join ? SocketOptionName.AddMembership : SocketOptionName.DropMembership, option);
		}

		public static UdpChannel CreateConnected(IPAddress address, int port, ProtocolOptions options = null)
		{
			Socket socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			try
			{
				ProtocolHost.ConfigureSocket(socket);
				socket.EnableBroadcast = true;
				socket.Connect(new IPEndPoint(address, port));
				return new UdpChannel(socket, options);
			}
			catch { socket.Dispose(); throw; }
		}

		protected static Socket CreateBoundSocket(IPAddress address, int port, bool reuseAddress = true)
		{
			Socket socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			try
			{
				ProtocolHost.ConfigureSocket(socket);

				// Work-around .NET bug whereby it throws an exception if you set BOTH AddressReuse and Broadcast
				IntPtr value = IntPtr.Zero;
				try
				{
					value = Marshal.AllocHGlobal(Marshal.SizeOf<int>());
					Marshal.WriteInt32(value, 1);

					// Both options are set through setsockopt directly with the same 4-byte value
					// 1; failures are only printed, and binding continues.
					int result = SetSockOpt((int)socket.Handle.ToInt64(), SolSocket, SoReuseAddr, value, new IntPtr(Marshal.SizeOf<int>()));
					if (result != 0) Console.WriteLine("setsockopt(SO_REUSEADDR) failed: {0}", result);
					result = SetSockOpt((int)socket.Handle.ToInt64(), SolSocket, SoBroadcast, value, new IntPtr(Marshal.SizeOf<int>()));
					if (result != 0) Console.WriteLine("setsockopt(SO_BROADCAST) failed: {0}", result);
				}
				finally { if (value != IntPtr.Zero) Marshal.FreeHGlobal(value); }

				// Options are applied before Bind because address reuse only affects binds made
				// after it is set.
				socket.Bind(new IPEndPoint(address, port));
				return socket;
			}
			catch { socket.Dispose(); throw; }
		}

		public static UdpChannel Bind(IPAddress address, int port, bool reuseAddress = true, ProtocolOptions options = null)
		{
			Socket socket = CreateBoundSocket(address, port, reuseAddress);
			try { return new UdpChannel(socket, options); }
			catch { socket.Dispose(); throw; }
		}

		// Binding local=Any results in peers with one address family being unable to connect to us.
		// Thus, when local=Any we should force an address family to match the peer, to allow this sort of connection.
		// Return /null/ if an incompatible remotePeer address is used; this is to allow the caller to try a different address
		// family if it can, e.g. using DNS.
		public static UdpChannel CreateForRemote(IPAddress local, IPAddress remote, int port, bool multicast, ProtocolOptions options = null)
		{
			if (local == null) throw new ArgumentException("local");
			// A null return tells the caller to try another address family rather than fail.
			if (remote == null || remote.AddressFamily != local.AddressFamily) return null;
			if (remote.AddressFamily == AddressFamily.InterNetworkV6)
			{
				if (ProtocolHost.NormalizeAddress(remote).Equals(IPAddress.IPv6Any)) return null;
				// .NET bugs combined with <Link Local> and <Multicast> solicitation don't allow us to link to a server's address from the Any interface.
				local = multicast ? IPAddress.IPv6Any : local.IsIPv6LinkLocal ? new IPAddress(local.GetAddressBytes(), remote.ScopeId) : local;
			}
			// Non-multicast channels bind port 0 so the OS picks an ephemeral port.
			UdpChannel channel = Bind(local, multicast ? port : 0, true, options);
			try
			{
				switch (remote.AddressFamily)
				{
					case AddressFamily.InterNetwork: channel.EnableBroadcast = true; break;				// Only IPv4 supports broadcast, and Any implies remote (and works).
					case AddressFamily.InterNetworkV6: if (multicast) channel.SetMulticastMembership(remote, true); break;	// Only IPv6 supports multicast. Enable it if need be.
				}
				// Multicast channels stay unconnected so they can take datagrams from any group
				// member.
				if (!multicast) channel.Socket.Connect(remote, port);
			}
			catch { channel.Dispose(); throw; }
			return channel;
		}

		private class SocketAddress
		{
			public byte[] Buffer;

			public int Length { get { return Buffer == null ? 0 : Buffer.Length; } }

			private void Allocate(int family, int size)
			{
				// Rounds the buffer up to a multiple of the pointer size plus two extra words; for
				// a size of 28 on a 64-bit host this gives (28 / 8 + 2) * 8 = 40 bytes.
				Buffer = new byte[(size / IntPtr.Size + 2) * IntPtr.Size];
				// The first two bytes hold the address family as a little-endian 16-bit value,
				// which Family reads back.
				Buffer[0] = (byte)family;
				Buffer[1] = (byte)(family >> 8);
			}

			public SocketAddress(AddressFamily family)
			{
				switch (family)
				{
					case AddressFamily.InterNetwork: Allocate(AfInet, 32); break;
					case AddressFamily.InterNetworkV6: Allocate(AfInet6, 32); break;
					default: throw new NotImplementedException(string.Format("Unknown address family {0}", family));
				}
			}

			public SocketAddress(IPEndPoint endPoint)
			{
				if (endPoint != null)
				{
					byte[] address = endPoint.Address.GetAddressBytes();
					switch (endPoint.AddressFamily)
					{
						case AddressFamily.InterNetwork:
							Allocate(AfInet, 16);
							// The port is written in network byte order (high byte first); port
							// 5000 becomes bytes 0x13, 0x88.
							Buffer[2] = (byte)(endPoint.Port >> 8 & 0xFF);
							Buffer[3] = (byte)(endPoint.Port & 0xFF);
							Array.Copy(address, 0, Buffer, 4, address.Length);
							break;
						case AddressFamily.InterNetworkV6:
							Allocate(AfInet6, 28);
							Buffer[2] = (byte)(endPoint.Port >> 8 & 0xFF);
							Buffer[3] = (byte)(endPoint.Port & 0xFF);
							// IPv6 address bytes start at offset 8, after family, port and the
							// 4-byte flow info; the scope id follows at offset 24.
							Array.Copy(address, 0, Buffer, 8, address.Length);
							Buffer[24] = (byte)(endPoint.Address.ScopeId & 0xFF);
							Buffer[25] = (byte)(endPoint.Address.ScopeId >> 8 & 0xFF);
							Buffer[26] = (byte)(endPoint.Address.ScopeId >> 16 & 0xFF);
							Buffer[27] = (byte)(endPoint.Address.ScopeId >> 24 & 0xFF);
							break;
						default: throw new NotImplementedException(string.Format("Unknown address family {0}", endPoint.AddressFamily));
					}
				}
			}

			public int Family { get { return Buffer[0] | Buffer[1] << 8; } }

			public IPEndPoint ToEndPoint()
			{
				int port;
				switch (Family)
				{
					case AfInet:
						port = Buffer[2] << 8 & 0xFF00 | Buffer[3];
						// Reassembles the IPv4 address from the sockaddr bytes in
						// host-little-endian order, so the long matches what IPAddress(long)
						// expects; the mask keeps the value non-negative.
						return new IPEndPoint(new IPAddress((Buffer[4] & 0xFF | Buffer[5] << 8 & 0xFF00 | Buffer[6] << 16 & 0xFF0000 | Buffer[7] << 24) & 0xFFFFFFFFL), port);
					case AfInet6:
						// The IPv6 port is read high byte first, matching the order used when
						// writing it.
						port = Buffer[2] << 8 | Buffer[3];
						byte[] address = new byte[16];
						Array.Copy(Buffer, 8, address, 0, 16);
						return new IPEndPoint(new IPAddress(address, (long)((Buffer[27] << 24) + (Buffer[26] << 16) + (Buffer[25] << 8) + Buffer[24])), port);
					default:
						throw new SocketException((int)SocketError.AddressFamilyNotSupported);
				}
			}
		}
	}
}
