using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Monitoring;
using Udp;

namespace App.Networking
{
    /// <summary>
    /// The UDP socket the secure datagram Connections share: one Connection per peer endpoint and
    /// tag. Each datagram is a control packet (MessageType.Incoming) whose tag byte holds the
    /// sender's role in bit 0 (1: its server context) and the tag above it; a client's datagram
    /// goes to the server context of its Connection, made on the first one, a server's to the
    /// client context. Polled by Run, whose TimerService also runs the Connections' timers.
    /// </summary>
    public class DatagramTransport : UdpChannel
    {
        /// <summary>
        /// Milliseconds between the datagrams of one handshake flight; 0 sends them at once.
        /// </summary>
        public static new int bcc = 10;

        /// <summary>
        /// Sees every packet sent and received through the Connections.
        /// </summary>
        public PacketObserver bcq;

        /// <summary>
        /// The key of the server contexts' cookies.
        /// </summary>
        public readonly HMAC b = new HMACSHA256(RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// Makes the Connection for a peer endpoint and tag (null refuses the peer); unset, a
        /// plain Connection.
        /// </summary>
        public Func<IPEndPoint, int, Connection> ConnectionFactory;

        /// <summary>
        /// The name of the certificates' key in the key store.
        /// </summary>
        public string KeyName = "ObtaLio";

        private readonly Dictionary<Connection.RemoteEndpointInfo, Connection> connections = new Dictionary<Connection.RemoteEndpointInfo, Connection>();
        private readonly SecurityContext.ContextOptions clientOptions, serverOptions;

        public DatagramTransport(Socket socket) : base(socket)
        {
            dispatcher = new TimerService();
            clientOptions = new SecurityContext.ContextOptions(null, false, true, new SecurityContext.ContextKeyProvider(KeyName));
            serverOptions = new SecurityContext.ContextOptions(null, true, true, new SecurityContext.ContextKeyProvider(KeyName));
        }

        public static new DatagramTransport Bind(IPAddress address, int port, bool reuseAddress = true, ProtocolOptions options = null)
        {
            Socket socket = CreateBoundSocket(address, port, reuseAddress);
            try { return new DatagramTransport(socket); }
            catch { socket.Dispose(); throw; }
        }

        public TimerService e() => dispatcher;

        /// <summary>
        /// The payload size a Connection takes while it has no context.
        /// </summary>
        public int i() => 512;

        public string I() => KeyName;

        public void A(string format, params object[] args)
        {
            LogCallback logger = Logger;
            if (logger != null) logger(string.Format(format, args));
        }

        /// <summary>
        /// Sends the bytes from offset 4 of data to the peer, behind the two header bytes.
        /// </summary>
        public void A(byte[] data, byte tag, IPEndPoint target)
        {
            byte[] datagram = new byte[data.Length - 2];
            Buffer.BlockCopy(data, 4, datagram, 2, data.Length - 4);
            Packet.B(datagram, 0, MessageType.Incoming, data.Length - 4, tag);
            lock (syncRoot)
            {
                if (isOpen) QueueSend(datagram, target);
            }
        }

        /// <summary>
        /// The Connection has lost its last context: it closes, and the next datagram or Connect
        /// for its peer makes a new one.
        /// </summary>
        public void A(Connection connection)
        {
            lock (connections)
            {
                if (connections.TryGetValue(connection.remoteEndpoint, out Connection known) && known == connection)
                    connections.Remove(connection.remoteEndpoint);
            }
            connection.MarkClosed();
        }

        /// <summary>
        /// Shuts the Connection to the peer endpoint, if there is one: the peer's next handshake
        /// starts anew (a restarted peer's is not fed to the old association).
        /// </summary>
        public void Reset(IPEndPoint endpoint, int tag)
        {
            Connection connection;
            lock (connections) connections.TryGetValue(new Connection.RemoteEndpointInfo(endpoint, tag), out connection);
            if (connection != null) connection.Shutdown();
        }

        /// <summary>
        /// Makes the client context of the Connection and starts its handshake.
        /// </summary>
        public SecurityContext a(Connection connection)
        {
            SecurityContext context = connection.CreateContext(clientOptions);
            connection.clientContext = context;
            context.M();
            return context;
        }

        /// <summary>
        /// The Connection to the peer endpoint and tag, made through ConnectionFactory if there is
        /// none; null if the factory refuses the peer.
        /// </summary>
        public Connection Connect(IPEndPoint endpoint, int tag)
        {
            Connection.RemoteEndpointInfo key = new Connection.RemoteEndpointInfo(endpoint, tag);
            lock (connections)
            {
                if (!connections.TryGetValue(key, out Connection connection))
                {
                    connection = ConnectionFactory != null ? ConnectionFactory(endpoint, tag) : new Connection(this, endpoint, tag);
                    if (connection != null) connections.Add(key, connection);
                }
                return connection;
            }
        }

        protected override void OnMessageReceived(IPEndPoint source, byte[] data, int offset, int length, byte flags)
        {
            bool fromServer = (flags & 1) != 0;
            Connection connection;
            if (fromServer)
            {
                lock (connections) connections.TryGetValue(new Connection.RemoteEndpointInfo(source, flags >> 1), out connection);
            }
            else connection = Connect(source, flags >> 1);
            if (connection == null) return;
            SecurityContext context;
            bool created = false;
            // The connection's lock is held while its context takes the datagram, as while it
            // sends, so the certificate check inside the handshake can take it again.
            lock (connection.syncRoot)
            {
                if (connection.closed) return;
                context = fromServer ? connection.clientContext : connection.serverContext;
                if (context == null && !fromServer)
                {
                    context = connection.serverContext = connection.CreateContext(serverOptions);
                    connection.EnterQueue();
                    created = true;
                }
                if (context != null) context.Receive(data, offset, length);
            }
            if (created) Connection.TrimIdleConnections();
            if (context != null && context.d())
                A(context.f() ? "The {0} context for {1} closed: {2}" : "Handshake of the {0} context for {1} failed: {2}", fromServer ? "client" : "server", connection, context.Error);
        }
    }
}
