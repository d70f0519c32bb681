using System;
using System.Net;
using System.Net.Sockets;
using Monitoring;

namespace Udp
{
	/// <summary>
	/// A packet connection over TCP: each packet is one frame (its header holds its length).
	/// A() starts receiving; the peer closing the socket closes the connection.
	/// </summary>
	public class DisposableResource : ProtocolHost
	{
		private readonly Socket socket;
		private bool receiving;

		public DisposableResource(Socket socket, ProtocolOptions options, Guid id)
			: base(true, options, id)
		{
			this.socket = socket;
			ConfigureSocket(socket);
			AllocateBuffer(65536);
			ResetState();
		}

		/// <summary>
		/// Connects to a peer's listener.
		/// </summary>
		public static DisposableResource Connect(IPEndPoint endPoint, ProtocolOptions options = null)
		{
			Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				socket.Connect(endPoint);
				return new DisposableResource(socket, options, Guid.NewGuid());
			}
			catch { socket.Dispose(); throw; }
		}

		protected override IPEndPoint LocalEndPoint() => (IPEndPoint)socket.LocalEndPoint;

		protected override IPEndPoint RemoteEndPoint() => (IPEndPoint)socket.RemoteEndPoint;

		public override void CloseSocket() { try { socket.Dispose(); } catch { } }

		public override void Shutdown()
		{
			if (isOpen) { try { socket.Shutdown(SocketShutdown.Both); } catch { } }
			base.Shutdown();
		}

		protected override void QueueSend(byte[] data, IPEndPoint target)
		{
			try
			{
				lock (socket) socket.Send(data);
			}
			catch (SocketException error)
			{
				OnClosed(error);
				throw;
			}
			catch (ObjectDisposedException error) { throw new SessionClosedException(error); }
		}

		public override bool A()
		{
			lock (syncRoot)
			{
				if (!isOpen) return false;
				if (!receiving)
				{
					receiving = true;
					BeginReceive();
				}
				return true;
			}
		}

		private void BeginReceive()
		{
			SocketAsyncEventArgs args = new SocketAsyncEventArgs();
			args.SetBuffer(receiveBuffer.Data, receiveBuffer.Count, receiveBuffer.Data.Length - receiveBuffer.Count);
			args.Completed += OnReceiveCompleted;
			try
			{
				if (!socket.ReceiveAsync(args)) System.Threading.ThreadPool.QueueUserWorkItem(_ => OnReceiveCompleted(null, args));
			}
			catch (ObjectDisposedException) { args.Dispose(); }
		}

		private void OnReceiveCompleted(object sender, SocketAsyncEventArgs args)
		{
			try
			{
				if (args.SocketError != SocketError.Success || args.BytesTransferred == 0)
				{
					OnClosed(args.SocketError == SocketError.Success ? null : new SocketException((int)args.SocketError));
					return;
				}
				receiveBuffer.Count += args.BytesTransferred;
				while (true)
				{
					int available = receiveBuffer.Count - receiveBuffer.Offset;
					int length = Packet.FrameLength(receiveBuffer.Data, receiveBuffer.Offset, available);
					if (length == 0 || length > available)
					{
						if (length > receiveBuffer.Data.Length) Array.Resize(ref receiveBuffer.Data, length);
						break;
					}
					Packet.DecodeResult result = Packet.Decode(receiveBuffer.Data, length, receiveBuffer.Offset, context, out int consumed);
					Packet packet = new Packet(result);
					packet.aid = true;
					receiveBuffer.Offset += consumed;
					HandlePacket(packet);
				}
				// Keeps the part of a frame not yet in at the front of the buffer.
				int left = receiveBuffer.Count - receiveBuffer.Offset;
				Buffer.BlockCopy(receiveBuffer.Data, receiveBuffer.Offset, receiveBuffer.Data, 0, left);
				receiveBuffer.Offset = 0;
				receiveBuffer.Count = left;
				lock (syncRoot) { if (isOpen) BeginReceive(); }
			}
			catch (PacketFormatException error) { OnClosed(error); }
			catch (PacketParseException error) { OnClosed(error); }
			catch (Exception error) { if (aiw != null) aiw(error); OnClosed(error); }
			finally { args.Dispose(); }
		}
	}
}
