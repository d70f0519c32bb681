/*
 * Listens on a local port through a ChannelLink, and for each Channel obtained from it opens an
 * outbound TCP connection to targetHost:targetPort, passing the connected socket to connection.A.
 * acceptLoop runs on the thread pool while holding bxw, releasing it only around the listenChannel
 * call that returns the next Channel. Literal IP targets are connected directly, while host names
 * first go through Dns.GetHostEntryAsync. ConnectAttempt walks the resulting addresses in order
 * and makes one extra pass when a HostUnreachable error was seen. Attach does nothing; TryReceive,
 * Release, Send, GetPending and SetPaused throw NotSupportedException.
 */
namespace App.Tunnels
{
using a;

using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using B;
using E;
using System.Threading;
using System.Threading.Tasks;
    class ReverseListener : TunnelBase, IChannelHandler
    {
        private Channel listenChannel;  // listener
        /// <summary>
        /// Keeps startAcceptThread from queuing a second loop while one is pending or running;
        /// acceptLoop clears it under bxw when it exits.
        /// </summary>
        private bool acceptRunning;  // accept thread inside

        public string targetHost;
        public int targetPort;


        /// <summary>
        /// Valid only while listenChannel is set, that is, before Close.
        /// </summary>
        public int ListenPort()
        { return ((PortAddress)(listenChannel.A())).d( ); }


        public ReverseListener( string _name, ProxyContext _service, int _listenPort, string _targetHost, int _targetPort)
            : base( _name, _service )
        {
            targetHost = _targetHost;
            targetPort = _targetPort;

            try
            {
                listenChannel = new ChannelLink( _service, this);
                listenChannel.A( (Destination)new PortAddress( _listenPort));
                listenChannel.A( 5);
                // The accept loop is not started here; it starts through Resume or
                // ResumeAccepting.
                bxy = true;
            }
            catch
            {
                Close( true );
                throw;
            }
        }

        /// <summary>
        /// The address is turned into text so acceptLoop's TryParse path connects to it directly
        /// without a DNS lookup.
        /// </summary>
        public ReverseListener( string _name, ProxyContext _service, int _listenPort, IPEndPoint _target )
            : this( _name, _service, _listenPort, _target.Address.ToString(), _target.Port )
        {

        }

        protected override void Close( bool _dispose )
        {
            Channel r;

            // The field is swapped out and bxy cleared under the lock; r.C() then runs outside it.
            lock( bxw )
            {
                bxy = false;
                r = listenChannel;
                listenChannel = null;
            }

            if( r != null )
                r.C();

            base.Close( _dispose);
        }
        protected override void Resume()
        {
            startAcceptThread();
        }

        private void startAcceptThread()
        {
            if( !acceptRunning )
            {
                acceptRunning = true;

                ThreadPool.QueueUserWorkItem( acceptLoop, null);
            }
        }

        private void acceptLoop(object state)
        {
            lock( bxw )
            {
                // The lock is held for the whole loop except around the listenChannel call below.
                while( byp() )
                {
                    try
                    {
                        Connection src = new Connection();
                        src.a( byd);
                        // Snapshot taken before releasing the lock, since Close may null the field
                        // meanwhile.
                        Channel pipe = listenChannel;

                        // Releasing bxw lets Close and other lock users proceed while the call on
                        // the channel runs; finally re-enters it on every path.
                        System.Threading.Monitor.Exit(bxw);
                        try
                        {
                            Channel pipe2 = pipe.A((IChannelHandler)src, false);

                            // A null result disposes the unused Connection and ends the loop,
                            // clearing acceptRunning so ResumeAccepting can start a new one.
                            if (pipe2 == null)
                            {
                                src.Dispose();
                                break;
                            }

                            pipe2.A(true);
                        }
                        catch (ChannelException)
                        {
                            break;
                        }
                        finally
                        {
                            System.Threading.Monitor.Enter(bxw);
                        }

                        // State may have changed while unlocked; if byp() is now false, the new
                        // connection is discarded.
                        if( !byp() )
                        {
                            src.Dispose();
                            break;
                        }

                        B( src);

                        IPAddress targetAdrr;

                        if (IPAddress.TryParse(targetHost, out targetAdrr))
                        {
                            ConnectAttempt ipTarget = new ConnectAttempt(src, targetPort, targetAdrr);

                            ipTarget.Start();
                        }
                        else
                        {
                            Task<IPHostEntry> dnsLookupTask = Dns.GetHostEntryAsync(targetHost);
                            dnsLookupTask.ContinueWith(onHostResolved, src);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failure in one iteration is reported through SocketHelper.bcc when
                        // set, and the loop continues.
                        if (SocketHelper.bcc != null) SocketHelper.bcc.Invoke(ex);
                    }
                }
                acceptRunning = false;
            }
        }

        private void onHostResolved(Task<IPHostEntry> task, object state)
        {
            Connection srcsock = (Connection)state;
            // A faulted or canceled lookup, or one with no addresses, disposes the source
            // connection.
            if( task.Status != TaskStatus.RanToCompletion || task.Result == null || task.Result.AddressList == null || task.Result.AddressList.Length == 0 )
            {
                srcsock.Dispose();
            }
            else
            {
                ConnectAttempt target = new ConnectAttempt( srcsock, targetPort, task.Result.AddressList );
                target.Start();
            }
        }

        public void Attach(Channel pipe)
        {
            //Nothing to do.
        }

        public bool TryReceive(uint maxout, out byte[] @out, out uint off, out uint @len)
        {
            throw new NotSupportedException();
        }

        public void Release(uint len)
        {
            throw new NotSupportedException();
        }

        public uint Send(uint len, byte[] data, uint off, uint end, uint @out)
        {
            throw new NotSupportedException();
        }

        public uint GetPending()
        {
            throw new NotSupportedException();
        }

        public void SetPaused(bool paused)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Taking bxw here serializes the acceptRunning check-and-set with acceptLoop clearing it.
        /// </summary>
        public void ResumeAccepting()
        {
            lock( bxw )
            {
                startAcceptThread();
            }
        }

        public override void AddDescription(string prefix, List<string> lines)
        {
            lock( bxw )
            {
                lines.Add( string.Format( "{0}Listener {1} P->N, Listen:local:{2} Target:{3}:{4} Conns:{5} Tx:{6},{7}",
                        prefix, bxx, ListenPort(), targetHost, targetPort, bym, byo, byn ) );
            }
        }
        public override void WriteXml(StringBuilder _sb)
        {
            lock( bxw )
            {
                _sb.AppendLine( string.Format( @"<tunnel name=""{0}"" type=""pton"" listen=""local:{1}"" target=""{2}:{3}"" conns=""{4}"" tx=""{5},{6}"">",
                    bxx, ListenPort(), targetHost, targetPort, bym, byo, byn) );
            }
        }


        /// <summary>
        /// Tries each address in turn for one Connection, following both synchronous and
        /// asynchronous connect completions until one succeeds, connection.H() is true, or the list
        /// is exhausted.
        /// </summary>
        private class ConnectAttempt
        {
            public Connection connection;
            public IPAddress[] addresses;
            public int port;

            public int     addressIndex;  // current addresses index
            public bool    sawUnreachable;  // if true, we hit a host unreachable with the current flow, and can retry after remaining addys.

            public ConnectAttempt( Connection _connection, int _port, IPAddress[] _addys)
            {
                connection = _connection;
                addresses = _addys;
                port = _port;
                addressIndex = 0;
                sawUnreachable = false;
            }

            public ConnectAttempt( Connection _connection, int _port, IPAddress _addys)
                : this(_connection, _port, new IPAddress[] { _addys})
            {

            }

            public void Start()
            {
                // Enters the connect loop at addressIndex 0.
                Completed();
            }

            private void on_connect_complete(object sender, SocketAsyncEventArgs e)
            {
                onConnectResult( e, false);
            }

            /// <summary>
            /// With _ret_continuation true (synchronous completion inside Completed's loop), a
            /// failure advances the index and returns true so the loop continues instead of
            /// recursing. With false (async callback), Completed is called to start the next
            /// attempt. Returns false on success, when connection.H() is true, or on exception.
            /// </summary>
            private bool onConnectResult( SocketAsyncEventArgs saea, bool _ret_continuation)
            {
                // discards saea

                try
                {
                    SocketError _err = saea.SocketError;
                    Socket s2 = saea.ConnectSocket;
                    saea.Dispose();

                    if (_err == SocketError.Success)
                    {
                        connection.A(s2);
                    }
                    else
                    {
                        if (!connection.H())
                        {
                            // Example with addresses [A, B]: A gives HostUnreachable and B is
                            // refused, leaving addressIndex 2 and sawUnreachable true. Completed
                            // then resets to A for a second pass, and if that pass sees no
                            // HostUnreachable the connection is disposed.
                            sawUnreachable |= _err == SocketError.HostUnreachable;

                            addressIndex++;

                            if (_ret_continuation)
                                return true;

                            Completed();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    if (SocketHelper.bcc != null) SocketHelper.bcc.Invoke(ex);
                }

                return false;
            }

            private void Completed()
            {
                while (!connection.H())
                {
                    if( !(addressIndex < addresses.Length) )
                    {
                        if (!sawUnreachable)
                        {
                            connection.Dispose();
                            break;
                        }

                        // one or moore HostUnreachable was received, try now that remaining addys are exhauseted.                        
                        addressIndex = 0;
                        sawUnreachable = false;
                    }

                    IPAddress target = addresses[addressIndex];
                    SocketAsyncEventArgs saea = new SocketAsyncEventArgs();
                    saea.RemoteEndPoint = new System.Net.IPEndPoint( target, port);
                    saea.Completed += on_connect_complete;

                    // A new socket is made per attempt, with the target's address family, so IPv4
                    // and IPv6 entries both work.
                    Socket s2 = new Socket( target.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
                    s2.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                    // True means the result arrives later through on_connect_complete; false means
                    // it completed synchronously and is handled inline.
                    if ( s2.ConnectAsync( saea))
                        break;

                    if (!onConnectResult(saea, true))
                        break;
                }
            }

        }

    }
}
