/*
 * Accepts TCP connections on a local endpoint and links each accepted socket, wrapped in a
 * Connection, toward targetHost:targetPort through a ChannelLink, after an optional source-filter
 * check. The constructor binds and listens, then starts the accept chain under the bxw lock.
 * startNextAccept issues AcceptAsync calls, and on_acc_complete handles each result and re-arms
 * the next accept. The bxw lock guards listenSocket, pendingAccept, filter and the bxy flag.
 * closeListeners clears bxy and pendingAccept so that completions arriving afterwards stop
 * re-arming.
 */
namespace App.Tunnels
{
using App.Clustering;

using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System;
using System.Text;
using a;
using B;
using E;
    class NtopListener : TunnelBase
    {
        /// <summary>
        /// Called once per handled accepted socket, whether it was denied or not; accepted becomes
        /// true once the source filter has passed, even if linking to the target then throws.
        /// </summary>
        public delegate void AcceptCallback(string name, IPEndPoint origin, bool accepted);

        private Socket listenSocket;
        /// <summary>
        /// The accept currently waiting asynchronously, or null when none is outstanding;
        /// on_acc_complete treats null as "do not start another accept from here".
        /// </summary>
        private SocketAsyncEventArgs pendingAccept;
        /// <summary>
        /// Read back from the socket after binding, so it holds the address the socket actually got
        /// rather than the requested one.
        /// </summary>
        public IPEndPoint localEndPoint;  
        public string targetHost;
        public int targetPort;
        /// <summary>
        /// Null means no filtering; read and replaced only under bxw.
        /// </summary>
        public SourceFilter filter;
        public AcceptCallback acceptCallback;

        public NtopListener( string _name, ProxyContext _service, IPEndPoint _listenEP, 
            string _targetHost, int _targetPort,
            AcceptCallback _on_acc=null,
            bool _reuse_addr=true)
            : base(_name, _service )
        {
            targetHost = _targetHost;
            targetPort = _targetPort;
            acceptCallback = _on_acc;

            try
            {
                listenSocket = SocketHelper.A( _listenEP, _reuse_addr);
                localEndPoint = (IPEndPoint)listenSocket.LocalEndPoint;
                // Backlog of 5 pending connections queued before they are accepted.
                listenSocket.Listen( 5 );
                // bxy must be true before the first accept, because on_acc_complete hands sockets
                // to handleAccepted only while it is set; startNextAccept also expects bxw to be
                // held by its caller.
                bxy = true;
                lock( bxw )
                {
                    startNextAccept();
                }
            }
            catch
            {
                // Any setup failure releases what was created, then rethrows the original
                // exception to the caller.
                Close( true );
                throw;
            }     
        }

        public void SetSourceFilter(SourceFilter _filter)
        {
            // Connections whose remote endpoint is null count as not allowed; all others pass
            // unless the filter returns Deny.
            ConnectionHandler isAllowed = conn =>
            {
                IPEndPoint remoteEP = conn.h();
                if (remoteEP == null)
                    return false;
                return _filter.A(conn.h()) != FilterAction.Deny;
            };

            lock (bxw)
            {
                filter = _filter;
            }
            // A null filter only clears the stored filter; the predicate is not passed on.
            if (_filter != null)
                A(isAllowed);
        }


        protected override void Close( bool _dispose )
        {
            // Runs first so bxy is false and pendingAccept is null before the socket is disposed;
            // a completion arriving afterwards then finds no pending accept and starts no new one.
            closeListeners();

            lock( bxw )
            {
                if( listenSocket != null )
                {
                    listenSocket.Dispose();
                    listenSocket = null;
                }
            }

            base.Close( _dispose);
        }

        private void startNextAccept()
        {
            // lock(bxw) is already acquired by caller

            for( ; ; )
            {
                // byc is latched true once bya holds byl or more entries; nothing here resets it.
                if( !byc && bya.Count >= byl  )
                    byc = true;

                // When byp() is false the loop stops without arming an accept; Resume calls
                // startNextAccept again.
                if( !byp() )
                    return;

                SocketAsyncEventArgs saea = new SocketAsyncEventArgs();
                saea.Completed += on_acc_complete;
                // False means the accept finished synchronously and Completed will not fire, so it
                // is handled inline and the loop arms the next one; true means the callback comes
                // later, so it is recorded and the loop ends.
                if( !listenSocket.AcceptAsync( saea) )
                    on_acc_complete(null, saea);
                else
                {
                    pendingAccept = saea;
                    break;
                }

            } // for
        } // function

        void on_acc_complete(object _sender, SocketAsyncEventArgs _e)
        {
            bool exitLock = false;
            bool noMoreAccepts = false;

            Socket localSock;
            lock (bxw)
            {
                // Null arises after close, or on the synchronous path from startNextAccept, which
                // calls in while holding bxw. In the latter case bxy is true, so the held lock is
                // released for the handling and re-entered in finally, and startNextAccept's own
                // loop issues the next accept.
                if (pendingAccept == null)
                {
                    noMoreAccepts = true;

                    // this happens if close(true) was called while the accept continuation was already in the ThreadPool queue. It's ok to ignore.
                    if (bxy)
                    {
                        System.Threading.Monitor.Exit(bxw);
                        exitLock = true;
                    }
                }

                pendingAccept = null;
                // Snapshot taken under the lock; null means Close already disposed the listener,
                // so the method returns and finally disposes the accepted socket.
                localSock = listenSocket;
            }

            Socket acceptSock = null;

            try
            {
                acceptSock = _e.AcceptSocket;

                if (localSock == null)
                    return;

                if (acceptSock != null)
                {
                    acceptSock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                    if (bxy)
                    {
                        try
                        {
                            handleAccepted( acceptSock);
                            // Ownership has passed to handleAccepted; clearing the local keeps
                            // finally from disposing it. If handleAccepted throws, the socket
                            // stays set and is disposed below.
                            acceptSock = null;
                        }
                        catch (System.Exception ex)
                        {
                            if (SocketHelper.bcc != null) SocketHelper.bcc.Invoke(ex);
                        }
                    }
                }

                if (!noMoreAccepts)
                {
                    lock (bxw)
                    {
                        startNextAccept();
                    }
                }
            }
            catch (ChannelClosedException)
            {
            }
            catch (ChannelAbortException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (System.Exception ex)
            {
                if (SocketHelper.bcc != null) SocketHelper.bcc.Invoke(ex);
            }
            finally
            {
                if (acceptSock != null)
                    acceptSock.Dispose();

                // Each SocketAsyncEventArgs serves exactly one accept.
                _e.Dispose();

                // Restores the lock that the synchronous caller in startNextAccept still expects
                // to hold.
                if (exitLock)
                    System.Threading.Monitor.Enter(bxw);
            }
        }

        private void closeListeners()
        {
            SocketAsyncEventArgs saea = null;
            lock( bxw )
            {
                if( bxy )
                {
                    bxy = false;
                    // Taking and nulling pendingAccept under the lock makes a later completion
                    // stop re-arming; a second close finds bxy false and does nothing.
                    saea = pendingAccept;
                    pendingAccept = null;
                }
            }
            if( saea != null )
                saea.Dispose();
        }

        protected override void Resume()
        {
            // startNextAccept expects bxw to be held by the caller.
            startNextAccept();
        }

        private void handleAccepted( Socket _origSock)
        {
            // _origSock.RemoteEndpoint may return null if _origSock has been disconnected after being Accepted.

            Connection tcpc = new Connection();
            IPEndPoint   originEP = (IPEndPoint)_origSock.RemoteEndPoint;

            bool tryRet = false;

            tcpc.a(byd);
            B( tcpc);
            try
            {
                tcpc.A(_origSock);

                lock (bxw)
                {
                    // The filter is read under bxw because SetSourceFilter may replace it
                    // concurrently; a denied connection returns with tryRet false, so the callback
                    // reports it rejected.
                    if (filter != null && filter.A(originEP) == FilterAction.Deny)
                    {
                        tcpc.Dispose();
                        return;
                    }
                }

                // Set before linking, so the callback reports accepted even if the steps below
                // throw.
                tryRet = true;

                Channel dest = new ChannelLink(bxz, tcpc);

                dest.A(true);
                dest.A((Destination)bxz.A(targetHost, targetPort), 0);

            }
            catch
            {
                // The exception reaches on_acc_complete, which reports it through SocketHelper.bcc
                // and disposes the raw socket.
                tcpc.Dispose();
                throw;
            }

            finally
            {
                // Runs on every path, including the deny return; errors from the callback are
                // reported, not propagated.
                if ( acceptCallback != null)
                {
                    try
                    {
                        acceptCallback( base.a(), originEP, tryRet);
                    }
                    catch (System.Exception e)
                    {
                        if (SocketHelper.bcc != null) SocketHelper.bcc.Invoke(e);
                    }
                }
            }
        }

        public override void AddDescription(string prefix, List<string> lines)
        {
            string D="";

            lock( bxw )
            {
                if (filter != null)
                    D = " SourceFilter:" + filter.ToString();

                lines.Add( string.Format( "{0}Tunnel {1} N->P, Listen:{2} Target:{3}:{4}{5} Conns:{6} Tx:{7},{8}",
                    prefix, bxx, listenSocket.LocalEndPoint, targetHost, targetPort, D, bym, byo, byn
                    ));
            }
        }

        public override void WriteXml(StringBuilder _sb)
        {
            string D = "";
            lock (bxw)
            {
                if (filter != null)
                    D = string.Format(@" sfilt=""{0}""", filter.ToString());

                _sb.AppendLine(string.Format(
                    @"<tunnel name=""{0}"" type=""ntop"" listen=""{1}"" target=""{2}:{3}""{4} conns=""{5}"" tx=""{6},{7}"">",
                    bxx, listenSocket.LocalEndPoint, targetHost, targetPort, D, bym, byo, byn
                    ));
            }
        }
    }
}
