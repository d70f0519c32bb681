global using SocketHelper = Monitoring.ProtocolHost;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Monitoring
{
    /// <summary>
    /// One end of a packet connection between nodes, over UDP (Udp.UdpChannel) or TCP
    /// (Udp.DisposableResource); 006 calls it SocketHelper. Subclasses move the bytes; this class
    /// keeps the state, hands decoded packets to the packet handlers and tells the close handlers
    /// when the connection ends.
    /// </summary>
    public abstract class ProtocolHost : IDisposable
    {
        public delegate void jw(Packet packet, ProtocolHost host);

        public delegate void jy(ProtocolHost host);

        public delegate void mw(Exception exception);

        /// <summary>
        /// Gets exceptions no one else catches (accept and receive threads).
        /// </summary>
        public static mw aiw;

        public static mw bcc { get => aiw; set => aiw = value; }

        protected readonly object syncRoot = new object();
        protected bool isOpen;
        public Action<Exception> ErrorHandler;
        protected ReceiveState receiveBuffer;
        protected PacketOptions context;
        protected readonly bool stream;
        protected readonly ProtocolOptions options;
        protected readonly Guid id;
        private jw packetHandlers;
        private jy closeHandlers;

        protected ProtocolHost(bool stream, ProtocolOptions options, Guid id)
        {
            this.stream = stream;
            this.options = options;
            this.id = id;
        }

        protected void AllocateBuffer(int size)
        {
            receiveBuffer = new ReceiveState { Data = new byte[size] };
        }

        protected void ResetState()
        {
            receiveBuffer.Offset = 0;
            receiveBuffer.Count = 0;
            isOpen = true;
        }

        protected void HandlePacket(Packet packet)
        {
            jw handlers = packetHandlers;
            if (handlers != null) handlers(packet, this);
        }

        /// <summary>
        /// Ends the connection once: resets it, then tells the close handlers.
        /// </summary>
        protected void OnClosed(Exception error)
        {
            lock (syncRoot)
            {
                if (!isOpen) return;
                isOpen = false;
            }
            if (error != null && ErrorHandler != null) ErrorHandler(error);
            Reset();
            jy handlers = closeHandlers;
            if (handlers != null) handlers(this);
        }

        public virtual void CloseSocket() { }

        public virtual void Shutdown() => OnClosed(null);

        protected virtual void Reset() => CloseSocket();

        protected abstract void QueueSend(byte[] data, IPEndPoint target);

        public virtual void Run() { }

        protected virtual IPEndPoint LocalEndPoint() => null;

        protected virtual IPEndPoint RemoteEndPoint() => null;

        internal virtual bool HasPendingWork() => false;

        /// <summary>
        /// Starts the connection; false if it is already closed.
        /// </summary>
        public virtual bool A() => isOpen;

        /// <summary>
        /// Sends a packet to the peer.
        /// </summary>
        public void A(Packet packet)
        {
            if (!isOpen) ThrowClosed();
            QueueSend(packet.H(), null);
        }

        public void C() => Shutdown();

        public bool I() => isOpen;

        public IPEndPoint J() => LocalEndPoint();

        public IPEndPoint j() => RemoteEndPoint();

        public void A(jw handler) { lock (syncRoot) packetHandlers += handler; }

        public void a(jw handler) { lock (syncRoot) packetHandlers -= handler; }

        public void A(jy handler) { lock (syncRoot) closeHandlers += handler; }

        public void a(jy handler) { lock (syncRoot) closeHandlers -= handler; }

        public void Dispose() => Shutdown();

        public override string ToString()
        {
            try { return string.Format("{0} {1} -> {2}", GetType().Name, J(), j()); }
            catch (Exception) { return GetType().Name; }
        }

        public static int GetAvailableBytes(Socket socket) => socket.Available;

        public static void ThrowClosed() => throw new SessionClosedException();

        public static void l() => ThrowClosed();

        public static void ConfigureSocket(Socket socket)
        {
            if (socket.SocketType == SocketType.Stream) socket.NoDelay = true;
        }

        public static IPAddress NormalizeAddress(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

        /// <summary>
        /// A TCP socket bound to the endpoint; exclusive refuses to share the port.
        /// </summary>
        public static Socket A(IPEndPoint endPoint, bool exclusive)
        {
            Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                ConfigureSocket(socket);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, !exclusive);
                socket.Bind(endPoint);
                return socket;
            }
            catch { socket.Dispose(); throw; }
        }
    }

    public class ProtocolOptions
    {
    }

    /// <summary>
    /// The receive buffer and the part of it not yet decoded.
    /// </summary>
    public class ReceiveState
    {
        public byte[] Data;
        public int Offset;
        public int Count;
    }

    public delegate void PacketObserver(IPEndPoint source, IPEndPoint target, MessageType type, byte[] data, int offset, int count);

    public class SessionClosedException : Exception
    {
        public SessionClosedException() : base("The connection is closed") { }

        public SessionClosedException(Exception inner) : base("The connection is closed", inner) { }
    }

    /// <summary>
    /// A connection refused before it started.
    /// </summary>
    public class t : Exception
    {
    }

    /// <summary>
    /// What a TimerService polls.
    /// </summary>
    public interface ITimerClient
    {
        Socket Socket { get; }

        bool I();

        void ReceiveLoop();

        bool FlushPending();
    }

    /// <summary>
    /// Polls its clients on the calling thread: receives what is waiting and flushes what could
    /// not be sent, until every client has closed; runs the timers that fall due meanwhile.
    /// </summary>
    public class TimerService
    {
        private readonly object syncRoot = new object();
        private readonly List<ITimerClient> clients = new List<ITimerClient>();
        private readonly List<TimerHandle> timers = new List<TimerHandle>();

        public delegate void TimerCallback(TimerService service, TimerHandle handle);

        /// <summary>
        /// A timer of this service: armed by A(handle, ms), stopped by A(handle).
        /// </summary>
        public class TimerHandle
        {
            internal readonly TimerCallback Callback;
            internal long Due;

            public TimerHandle(TimerCallback callback) { Callback = callback; }
        }

        /// <summary>
        /// Arms the timer to run once, ms from now; an armed timer is moved.
        /// </summary>
        public void A(TimerHandle handle, int ms)
        {
            lock (syncRoot)
            {
                handle.Due = Environment.TickCount64 + ms;
                if (!timers.Contains(handle)) timers.Add(handle);
            }
        }

        public void A(TimerHandle handle)
        {
            lock (syncRoot) timers.Remove(handle);
        }

        private void RunDueTimers()
        {
            List<TimerHandle> due;
            long now = Environment.TickCount64;
            lock (syncRoot)
            {
                due = timers.FindAll(timer => timer.Due <= now);
                timers.RemoveAll(timer => timer.Due <= now);
            }
            foreach (TimerHandle timer in due)
            {
                try { timer.Callback(this, timer); }
                catch (Exception ex) { if (ProtocolHost.aiw != null) ProtocolHost.aiw(ex); }
            }
        }

        public void Add(ITimerClient client)
        {
            lock (syncRoot) clients.Add(client);
        }

        /// <summary>
        /// The client has something to send or has closed; the next pass sees to it.
        /// </summary>
        public void Wake(ITimerClient client) { }

        public void Run()
        {
            while (true)
            {
                ITimerClient[] current;
                lock (syncRoot)
                {
                    clients.RemoveAll(client => !client.I());
                    if (clients.Count == 0) return;
                    current = clients.ToArray();
                }
                List<Socket> readable = new List<Socket>();
                foreach (ITimerClient client in current)
                {
                    try
                    {
                        client.ReceiveLoop();
                        client.FlushPending();
                        if (client.I()) readable.Add(client.Socket);
                    }
                    catch (SessionClosedException)
                    {
                        lock (syncRoot) clients.Remove(client);
                    }
                }
                try { if (readable.Count > 0) Socket.Select(readable, null, null, 20000); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                RunDueTimers();
            }
        }
    }
}
