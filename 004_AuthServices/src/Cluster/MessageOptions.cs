using System;
using System.Net;

namespace Cluster
{
    /// <summary>
    /// How a ClusterConnection reaches its monitor: the address and port it connects to, the local
    /// end it binds (port -1 and a null address: any), its options and the session it joins.
    /// </summary>
    public class MessageOptions
    {
        public IPAddress Address;
        public int Port;
        public int LocalPort;
        public IPAddress LocalAddress;
        public ConnectionOptions Options;
        public Guid Session;

        public static MessageOptions a(IPAddress address, int port, int localPort, IPAddress localAddress, ConnectionOptions options, Guid session)
        {
            return new MessageOptions { Address = address, Port = port, LocalPort = localPort, LocalAddress = localAddress, Options = options ?? new ConnectionOptions(), Session = session };
        }

        public ConnectionOptions P() => Options ?? (Options = new ConnectionOptions());
    }

    public class ConnectionOptions
    {
        /// <summary>
        /// Milliseconds a connect may take (-1: no limit).
        /// </summary>
        public int Timeout = -1;

        public void A(int timeout) => Timeout = timeout;
    }
}
