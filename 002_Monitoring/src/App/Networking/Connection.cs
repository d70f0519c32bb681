/*
 * Manages one peer of a datagram transport. The peer may hold two security contexts at once, one
 * per side (client and server), and one of them is chosen as the primary context that Send,
 * SendWithType and SendBytes encrypt through. Every context is built by CreateContext, which wires
 * its callbacks back into this class: state changes go to OnContextStateChanged, certificate
 * checks to ValidateContext, decrypted payloads to OnContextData, and outgoing records to
 * TransmitDirect or a per-side PacketBatcher. syncRoot guards per-connection state, while two
 * static locks guard a shared idle-connection queue and the batchers' lists and schedulers.
 * Contexts are captured under syncRoot and disposed only after it is released, and virtual hooks
 * run outside the lock with exceptions passed to ProtocolHost.aiw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Monitoring;
using PolicyGroups;

#pragma warning disable 0618

namespace App.Networking
{
    /// <summary>
    /// Subclasses receive events through the protected virtual hooks below; without an override of
    /// ValidateRemoteCertificate every remote certificate is rejected.
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// General-purpose object to provide mutual exclusion to key properties below and also to
        /// serve as the lock target for the required Monitor.Wait/PulseAll process.
        /// </summary>
        internal object syncRoot;

        /// <summary>
        /// The endpoint for this connection.
        /// </summary>
        protected DatagramTransport transport;

        /// <summary>
        /// Certificate options per side, null when neither certificate is configured; CreateContext
        /// uses Secondary for options whose a() is true (logged as server) and Primary for the
        /// others.
        /// </summary>
        private CertificatePair certificates;
        /// <summary>
        /// Address and tag of the peer, fixed in the constructor; TransmitDirect and the batchers
        /// shift the tag into the outgoing tag byte.
        /// </summary>
        internal RemoteEndpointInfo remoteEndpoint;
        /// <summary>
        /// Starts at transport.i() and is recomputed by SetPrimaryContext each time the primary
        /// changes; MaxPayloadSize reads it without the lock.
        /// </summary>
        private int maxPayloadSize;

        /// <summary>
        /// True if the connection is shutting down or has been shut down.
        /// </summary>
        internal bool closed;

        // True if shutdown initiated.
        internal bool disposeRequested;

        /// <summary>
        /// Encryption context for this connection, if present.  Otherwise, null.
        /// If non-null, this is guaranteed to be enabled. The context is used for both
        /// reception and transmission.
        /// </summary>
        internal SecurityContext primaryContext;
        /// <summary>
        /// Counts Send calls made with a retry limit since the primary was last set or last
        /// delivered data; SetPrimaryContext and OnContextData reset it to zero.
        /// </summary>
        internal int retryCount;

        // Server context.
        internal SecurityContext serverContext;

        // Server transmit retransmission timer.
        internal TimerService.TimerHandle serverTimer;
        /// <summary>
        /// Timer firings for the server context; OnRetransmitTimer disposes the context once this
        /// exceeds MaxRetransmits, and ArmRetransmission seeds it with 0 or 5.
        /// </summary>
        internal int serverRetransmitCount;
        /// <summary>
        /// Number of armings of the server context since its timer was last stopped; zero selects
        /// the long single wait of a first attempt.
        /// </summary>
        internal int serverHandshakeAttempts;

        // Client context.
        internal SecurityContext clientContext;

        // Client transmit retransmission timer.
        internal TimerService.TimerHandle clientTimer;
        /// <summary>
        /// Timer firings for the client context, also advanced by Send when client retries are
        /// driven by Send calls instead of the timer.
        /// </summary>
        internal int clientTimerAttempts;
        /// <summary>
        /// Incremented by ArmRetransmission each time the client context is armed; Send compares it
        /// with clientLastRetransmit to see whether an arming happened between two calls.
        /// </summary>
        internal int clientRetransmissions;

        /// <summary>
        /// Value of clientRetransmissions seen by the previous Send call.
        /// </summary>
        internal int clientLastRetransmit;

        private const int RetransmitInterval = 500; // (half second) retransmission interval ...
        private const int MaxRetransmits = 5; // ... with exponential back-off until failure after this many retransmits.

        /// <summary>
        /// Links in the static idle queue; both are null when this connection is not queued or is
        /// its only member.
        /// </summary>
        private Connection nextQueued;
        private Connection previousQueued;
        public uint connectionId;
        /// <summary>
        /// Set with |= when an invalidated context reports f(); nothing in this class clears it.
        /// </summary>
        public bool rekeyed;
        /// <summary>
        /// While false, the client timer is not started and Send acts as the client retransmit
        /// tick; the constructor sets it false.
        /// </summary>
        public bool retransmitEnabled;

        /// <summary>
        /// Batcher for client-side records; SendClientBatched creates it lazily, and
        /// EndClientBatching or a refused Enqueue drops it.
        /// </summary>
        private PacketBatcher clientBatcher;

        private PacketBatcher serverBatcher;
        /// <summary>
        /// Keeps a server batcher created by SendServerBatched alive after refused records until
        /// ReleaseServerBatch clears it, which happens when data first arrives on an armed server
        /// context.
        /// </summary>
        private bool holdServerBatcher;

        /// <summary>
        /// Queue size above which TrimIdleConnections starts work; it then trims down to 750.
        /// </summary>
        private const int IdleConnectionLimit = 1000;

        /// <summary>
        /// Process-wide doubly linked list of connections, guarded by queueLock together with
        /// queueCount and trimming.
        /// </summary>
        private static Connection queueHead;
        private static Connection queueTail;
        private static int queueCount;
        /// <summary>
        /// Set while a trim runs, so concurrent callers return at once.
        /// </summary>
        private static bool trimming;

        /// <summary>
        /// Returns the endpoint for this connection.
        /// </summary>
        /// <returns>The endpoint for this connection.</returns>
        public DatagramTransport Transport() => transport;

        /// <summary>
        /// Returns the remote endpoint address and port value.
        /// </summary>
        /// <returns>The peer endpoint.</returns>
        public IPEndPoint RemoteEndPoint() => remoteEndpoint.Endpoint;

        /// <summary>
        /// Returns the identity of the associated entity or "Not Associated" if not associated.
        /// </summary>
        /// <returns>The associated identity if one, or an indication if none.</returns>
        public string AssociationName()
        {
            // Reads the field once into a local so the null check and the call use the same
            // reference without taking syncRoot.
            SecurityContext context = primaryContext;
            if (context == null) return "Not Associated";
            return context.J();
        }

        /// <summary>
        /// Returns the tag value of the peer of this connection.
        /// </summary>
        /// <returns>The tag value of the peer of this connection.</returns>
        public byte RemoteTag() => remoteEndpoint.RemoteTag;

        /// <summary>
        /// Returns the X509Certificate2 for the named entity of the encryption context for this connection.
        /// </summary>
        /// <returns>The X509Certificate2 for the named entity of this connection.</returns>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 LocalCertificate()
        {
            lock (syncRoot)
            {
                // Returns null both when there is no primary and when its b() returns null.
                if (primaryContext != null) return primaryContext.b();
            }

            return null;
        }

        /// <summary>
        /// Returns an indication of whether data can be sent through this connection.
        /// A connection that is disconnecting or is disconnected will return false.
        /// </summary>
        /// <returns>True if data is transmittable through this connection.  Otherwise, false.</returns>
        public bool IsActive()
        {
            lock (syncRoot)
            {
                // Held under the lock so the null test and the E() call see the same
                // primaryContext.
                return primaryContext != null && primaryContext.E();
            }
        }

        /// <summary>
        /// Returns an indication of whether the connection is initiating disconnection or has disconnected.
        /// </summary>
        /// <returns>True if the connection is disconnecting or disconnected.  Otherwise, false.</returns>
        public bool IsClosed() => closed;

        /// <summary>
        /// Returns the encryption context for this connection or null if none.
        /// </summary>
        /// <returns>The encryption context for this connection.</returns>
        public SecurityContext PrimaryContext()
        {
            lock (syncRoot)
            {
                return primaryContext;
            }
        }

        /// <summary>
        /// Returns the current useable maximum segment size for sent data for this connection.
        /// Up to this size in bytes can be passed to Send on this connection.
        /// 
        /// This does not block as the other accessors do.
        /// </summary>
        /// <returns>The current sending MSS for this connection.</returns>
        public int MaxPayloadSize() => maxPayloadSize;

        /// <summary>
        /// Returns the X509Certificate2 configured for the client context of this connection.
        /// </summary>
        /// <returns>The client certificate if set.  Otherwise, null.</returns>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 PendingCertificate()
        {
            lock (syncRoot)
            {
                // Reads the client-side options (Primary); null when no certificates are set or
                // only a server certificate is.
                return certificates != null && certificates.Primary != null ? certificates.Primary.A() : null;
            }
        }

        /// <summary>
        /// Called outside syncRoot once both contexts are gone; unlike OnContextChanged, it is
        /// still called after Shutdown.
        /// </summary>
        protected virtual void OnDisconnected()
        {
        }

        /// <summary>
        /// The default rejects every certificate, so ValidateContext accepts a peer only when a
        /// subclass overrides this; isServer is the context's F() value.
        /// </summary>
        protected virtual bool ValidateRemoteCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, bool isServer) => false;

        /// <summary>
        /// Called after the primary changes, unless shutdown was requested; notify carries
        /// OnContextStateChanged's argument for invalidated or re-armed contexts and is false when
        /// a context became E().
        /// </summary>
        protected virtual void OnContextChanged(bool notify)
        {
        }

        /// <summary>
        /// Receives packets of type B with aid set; isServer is the receiving context's F() value.
        /// </summary>
        protected virtual void OnMessageReceived(Packet packet, bool isServer)
        {
        }

        /// <summary>
        /// Receives the payload range of type C packets, the type SendWithType writes on the
        /// sending side.
        /// </summary>
        protected virtual void OnDataReceived(byte[] buffer, int offset, int count)
        {
        }

        /// <summary>
        /// Called from OnContextData for received packets of type D.
        /// </summary>
        protected virtual void OnDataSent(byte[] buffer, int offset, int count)
        {
        }

        /// <summary>
        /// Sends through the primary when it reports E(); otherwise it starts or nudges the client
        /// handshake and returns false. The loop repeats only after a failed context was disposed,
        /// so the next pass sees the new state. With maxRetries 3, the fourth call since the
        /// primary was set or last delivered data disposes that primary instead of sending.
        /// </summary>
        public bool Send(Packet packet, bool createContext = true, int maxRetries = 0)
        {
            while (true)
            {
                SecurityContext staleContext = null;
                SecurityContext failedContext = null;

                lock (syncRoot)
                {
                    // A closed connection never sends or creates contexts.
                    if (closed) return false;

                    if (primaryContext != null && primaryContext.E())
                    {
                        // A maxRetries of 0 turns the limit off, and retryCount is only bumped
                        // when a limit is given.
                        if (!(maxRetries > 0 && ++retryCount > maxRetries))
                        {
                            // The observer is shown the serialized bytes after the two-byte
                            // header.
                            byte[] data = packet.H();

                            PacketObserver observer = transport.bcq;
                            if (observer != null)
                            {
                                try
                                {
                                    // Observer exceptions are reported but never stop the send.
                                    observer.Invoke(((ProtocolHost)transport).J(), RemoteEndPoint(), packet.A(), data, 2, data.Length - 2);
                                }
                                catch (Exception ex)
                                {
                                    if (ProtocolHost.aiw != null) ProtocolHost.aiw.Invoke(ex);
                                }
                            }

                            return primaryContext.a(data, 0, data.Length);
                        }

                        // Over the limit: the primary is disposed after the lock is released, and
                        // this pass falls through to the client-context handling.
                        staleContext = primaryContext;
                    }

                    if (clientContext == null)
                    {
                        if (createContext)
                        {
                            // The context returned by transport.a(this) counts as failed when it
                            // reports both F() and d(); it is then disposed and the loop runs
                            // again.
                            SecurityContext created = transport.a(this);
                            if (created.F() && created.d()) failedContext = created;
                        }
                    }
                    else if (clientContext.D() && !retransmitEnabled)
                    {
                        // With the timer off, each Send call is a retransmit tick. If an arming
                        // happened since the last call, only the counter is recorded. Otherwise,
                        // after more than MaxRetransmits attempts with at least two armings, the
                        // client context fails; else the next batch is resent, or M() is called
                        // when there is no batcher.
                        if (!(clientRetransmissions == clientLastRetransmit))
                            clientLastRetransmit = clientRetransmissions;
                        else if (clientTimerAttempts > MaxRetransmits && clientRetransmissions > 1)
                            failedContext = clientContext;
                        else
                        {
                            clientTimerAttempts++;

                            if (clientBatcher != null)
                                clientBatcher.SendNextBatch();
                            else
                                clientContext.M();
                        }
                    }
                }

                // As everywhere in this class, contexts are disposed only after syncRoot is
                // released.
                if (staleContext != null) staleContext.Dispose();

                if (failedContext != null)
                {
                    failedContext.Dispose();
                }
                else
                {
                    // Nothing failed, so there is no new state to retry with, and the call ends
                    // with false.
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends count bytes as a type C packet with the given tag. The two-byte header goes right
        /// before the data: with offset 10 and count 100, bytes 8 and 9 of the caller's buffer are
        /// overwritten and 102 bytes are sent from offset 8. With offset 0 or 1, the data is first
        /// copied into a new array of count+2 bytes.
        /// </summary>
        public bool SendWithType(byte[] buffer, int offset, int count, byte tag)
        {
            lock (syncRoot)
            {
                if (closed) return false;
                if (primaryContext == null || !primaryContext.E()) return false;

                // Make room for the two-byte packet header in front of the data.
                if (offset >= 2)
                    offset -= 2;
                else
                {
                    byte[] copy = new byte[count + 2];
                    Array.Copy(buffer, offset, copy, 2, count);

                    buffer = copy;
                    offset = 0;
                }

                Packet.B(buffer, offset, MessageType.C, count, tag);
                try
                {
                    // Any exception from the encrypting send is swallowed and reported as false.
                    return primaryContext.a(buffer, offset, count + 2);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Sends an already framed buffer. Byte 0 is read as the message type for the observer,
        /// which sees bytes 2 up to length-1, so length must include the header.
        /// </summary>
        public bool SendBytes(byte[] buffer, int length)
        {
            lock (syncRoot)
            {
                if (closed) return false;
                if (primaryContext == null || !primaryContext.E()) return false;

                PacketObserver observer = transport.bcq;
                if (observer != null)
                {
                    try
                    {
                        observer.Invoke(((ProtocolHost)transport).J(), RemoteEndPoint(), (MessageType)buffer[0], buffer, 2, length - 2);
                    }
                    catch (Exception ex)
                    {
                        if (ProtocolHost.aiw != null) ProtocolHost.aiw.Invoke(ex);
                    }
                }

                try
                {
                    return primaryContext.a(buffer, 0, length);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Returns a new instance of the <see cref="Connection" /> class from the endpoint and arguments provided.
        /// </summary>
        /// <param name="transport">The <see cref="DatagramTransport" /> that provides the local context for allocation.</param>
        /// <param name="endpoint">The <see cref="global::System.Net.IPEndPoint" /> identifying the remote peer.</param>
        /// <param name="remoteTag">The tag value of the remote peer.</param>
        public Connection(DatagramTransport transport, IPEndPoint endpoint, int remoteTag)
        {
            syncRoot = new object();

            this.transport = transport;
            remoteEndpoint = new RemoteEndpointInfo(endpoint, (byte)remoteTag);
            // This limit holds until a primary context supplies its own through SetPrimaryContext.
            maxPayloadSize = transport.i();

            retransmitEnabled = false;
        }

        /// <summary>
        /// Replaces the certificates used for new client (first argument) and server contexts.
        /// Certificates are compared by reference, and if both match the current ones nothing
        /// happens. For each side whose certificate changed, the running context and its old
        /// options are disposed after the lock, so the next context on that side is built from the
        /// new options. Passing two nulls clears the configuration.
        /// </summary>
        public void SetCertificates(
            System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate,
            System.Security.Cryptography.X509Certificates.X509Certificate2 serverCertificate,
            string keyName = null)
        {
            List<IDisposable> disposables;

            lock (syncRoot)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 currentClient = null;
                System.Security.Cryptography.X509Certificates.X509Certificate2 currentServer = null;

                if (certificates != null)
                {
                    currentClient = certificates.Primary == null ? null : certificates.Primary.A();
                    currentServer = certificates.Secondary == null ? null : certificates.Secondary.A();
                }

                if ((object)currentClient == (object)clientCertificate && (object)currentServer == (object)serverCertificate) return;

                disposables = new List<IDisposable>();

                if (certificates != null)
                {
                    if (!((object)currentClient == (object)clientCertificate))
                    {
                        disposables.Add(clientContext);
                        disposables.Add(certificates.Primary);

                        certificates.Primary = null;
                    }

                    if (!((object)currentServer == (object)serverCertificate))
                    {
                        disposables.Add(serverContext);
                        disposables.Add(certificates.Secondary);

                        certificates.Secondary = null;
                    }
                }
                else
                {
                    // With no earlier configuration, a running context on a side that now gets a
                    // certificate is disposed so it is rebuilt with it.
                    if (clientCertificate != null) disposables.Add(clientContext);
                    if (serverCertificate != null) disposables.Add(serverContext);
                }

                // keyName defaults to transport.I() and feeds the key providers of both sides.
                if (keyName == null) keyName = transport.I();

                if (clientCertificate != null || serverCertificate != null)
                {
                    if (certificates == null) certificates = new CertificatePair();

                    if (clientCertificate != null) certificates.Primary = new SecurityContext.ContextOptions(clientCertificate, false, true, new SecurityContext.ContextKeyProvider(keyName));
                    if (serverCertificate != null) certificates.Secondary = new SecurityContext.ContextOptions(serverCertificate, true, true, new SecurityContext.ContextKeyProvider(keyName));
                }
                else certificates = null;
            }

            // The list may hold nulls, for example when a side had no context.
            foreach (IDisposable disposable in disposables) if (disposable != null) disposable.Dispose();
        }

        /// <summary>
        /// The first call marks disposal as requested and disposes both contexts outside the lock.
        /// Later calls block on syncRoot until MarkClosed sets closed; any PulseAll, including the
        /// one in SetPrimaryContext, wakes them to test closed again.
        /// </summary>
        public void Shutdown()
        {
            SecurityContext client, server;

            lock (syncRoot)
            {
                if (disposeRequested)
                {
                    while (!closed) Monitor.Wait(syncRoot);
                    return;
                }

                // While this is set, OnContextStateChanged suppresses OnContextChanged.
                disposeRequested = true;

                client = clientContext;
                server = serverContext;
            }

            if (client != null) client.Dispose();
            if (server != null) server.Dispose();
        }

        /// <summary>
        /// Calls l() on both contexts, captured under the lock and called outside it.
        /// </summary>
        public void Refresh()
        {
            SecurityContext client, server;

            lock (syncRoot)
            {
                client = clientContext;
                server = serverContext;
            }

            if (client != null) client.l();
            if (server != null) server.l();
        }

        /// <summary>
        /// Shuts down the specified encryption context for this connection by name.
        /// </summary>
        /// <param name="server">True to shut down server context if any.  False for client.</param>
        public void DisposeSide(bool server)
        {
            SecurityContext context;

            lock (syncRoot)
            {
                context = server ? serverContext : clientContext;
            }

            // Disposed outside the lock; a missing side is ignored.
            if (context != null) context.Dispose();
        }

        /// <summary>
        /// Shuts down the current encryption context for this connection.
        /// </summary>
        /// <param name="keepPendingClient">True to leave a client context alone while it is still
        /// being established and has not yet been retransmitted.</param>
        public void DisposePrimary(bool keepPendingClient = true)
        {
            SecurityContext context;

            lock (syncRoot)
            {
                // Falls back to the client context while no primary exists. With
                // keepPendingClient, a context whose F() is false, that reports D() and has never
                // been armed (clientRetransmissions 0) is spared.
                context = primaryContext != null ? primaryContext : clientContext;
                if (keepPendingClient && context != null && !context.F() && context.D() && clientRetransmissions == 0) context = null;
            }

            if (context != null) context.Dispose();
        }

        /// <summary>
        /// Registered as every context's close callback in CreateContext, and also called from
        /// OnContextStateChanged when a context reports e() but not E(). Ignored once closed or
        /// when the context does not report D().
        /// </summary>
        private void ArmRetransmission(SecurityContext context)
        {
            lock (syncRoot)
            {
                if (closed || !context.D()) return;

                if ((object)context == (object)serverContext)
                {
                    BeginServerBatching();

                    // On the first server arming the count starts at 5, so the timer firing after
                    // 16 seconds raises it to 6, above MaxRetransmits, and disposes the context
                    // without any resend. Later armings start at 0 after 500 ms and get the full
                    // back-off.
                    if (serverHandshakeAttempts == 0)
                    {
                        serverRetransmitCount = 5;
                        StartServerTimer(16000);
                    }
                    else
                    {
                        serverRetransmitCount = 0;
                        StartServerTimer(500);
                    }

                    serverHandshakeAttempts++;
                }
                else if ((object)context == (object)clientContext)
                {
                    // Client records are routed through the batcher; the timer runs only when
                    // retransmitEnabled, otherwise Send drives retries from clientRetransmissions.
                    BeginClientBatching();
                    if (retransmitEnabled) StartClientTimer(500);
                    clientRetransmissions++;
                }
            }
        }

        /// <summary>
        /// Orders byte arrays lexicographically, with a shorter prefix first: [1,3] against [1,2,9]
        /// gives 1, [1,2] against [1,2,3] gives -1, and equal arrays give 0.
        /// </summary>
        private static int CompareBytes(byte[] left, byte[] right)
        {
            int length = left.Length;
            if (right.Length < length) length = right.Length;

            for (int i = 0; i < length; i++)
            {
                int result = left[i].CompareTo(right[i]);
                if (result != 0) return result;
            }

            return left.Length.CompareTo(right.Length);
        }

        /// <summary>
        /// Validation callback for each context. The subclass decides first; even after acceptance,
        /// a closed connection or a context no longer held by either side yields false. When both
        /// sides hold b() certificates with different thumbprints, the other side's context is
        /// disposed, so only the one just validated remains.
        /// </summary>
        private bool ValidateContext(SecurityContext context, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Chain chain)
        {
            bool accepted = ValidateRemoteCertificate(certificate, chain, context.F());

            if (accepted)
            {
                SecurityContext redundant = null;

                lock (syncRoot)
                {
                    if (closed) return false;

                    // A validated client handshake no longer needs its retransmit timer.
                    if ((object)context == (object)clientContext)
                        StopClientTimer();
                    else if (!((object)context == (object)serverContext))
                        return false;

                    if (clientContext != null && serverContext != null && clientContext.b() != null && serverContext.b() != null)
                    {
                        if (!clientContext.b().Thumbprint.SequenceEqual(serverContext.b().Thumbprint))
                        {
                            if ((object)context == (object)clientContext)
                                redundant = serverContext;
                            else
                            {
                                redundant = clientContext;
                            }
                        }
                    }
                }

                // An accepted server context takes its connection out of the idle queue, so
                // TrimIdleConnections no longer considers it.
                if ((object)context == (object)serverContext) LeaveQueue();

                if (redundant != null)
                {
                    redundant.Dispose();
                }
            }

            return accepted;
        }

        /// <summary>
        /// Must be called with syncRoot held, because Monitor.PulseAll throws
        /// SynchronizationLockException otherwise. The payload limit comes from the context's g()
        /// unless that is below 440: g() of 1200 gives 1200, while g() of 300 or no context (-1)
        /// gives transport.i().
        /// </summary>
        private void SetPrimaryContext(SecurityContext context)
        {
            if (context != null)
                transport.A("Setting {0} as primary context for {1}", context.F() ? "server" : "client", this);
            else if (!IsClosed())
                transport.A("Removing primary context for {0}", this);

            primaryContext = context;
            retryCount = 0;

            int size = context == null ? -1 : context.g();
            maxPayloadSize = size < 440 ? transport.i() : size;
            // Wakes threads waiting on syncRoot, such as a second Shutdown call, which then
            // recheck their condition.
            Monitor.PulseAll(syncRoot);
        }

        /// <summary>
        /// Handles three cases. If the context no longer reports e(), it is dropped. If it reports
        /// E(), it may become primary. If it reports e() but not E(), it is re-armed for
        /// retransmission. Only contexts still held in clientContext or serverContext are acted on,
        /// and the resulting hook runs after the lock is released.
        /// </summary>
        private void OnContextStateChanged(SecurityContext context, bool notify)
        {
            bool disconnected = false;
            bool primaryChanged = false;
            bool changeArgument = false;

            lock (syncRoot)
            {
                if (closed) return;

                if (!context.e())
                {
                    changeArgument = notify;

                    SecurityContext remaining;

                    if ((object)context == (object)serverContext)
                    {
                        transport.A("Invalidated server context for {0}", this);
                        serverContext = null;

                        StopServerTimer();
                        EndServerBatching();
                        LeaveQueue();

                        remaining = clientContext;
                    }
                    else if ((object)context == (object)clientContext)
                    {
                        transport.A("Invalidated client context for {0}", this);
                        clientContext = null;

                        StopClientTimer();
                        EndClientBatching();

                        remaining = serverContext;
                    }
                    else return;

                    // With no side left, transport.A(this) is called and disconnection is
                    // reported. Otherwise the primary moves to the remaining side only if that
                    // side reports E(), and becomes null if not.
                    if (remaining == null)
                    {
                        transport.A(this);
                        disconnected = true;
                    }
                    else if ((object)context == (object)primaryContext)
                    {
                        primaryChanged = true;
                        SetPrimaryContext(remaining.E() ? remaining : null);
                    }

                    rekeyed |= context.f();
                }
                else if (context.E())
                {
                    if ((object)context == (object)clientContext)
                    {
                        StopClientTimer();
                        StageClientBatch();
                    }
                    else if ((object)context == (object)serverContext)
                    {
                        StageServerBatch();
                    }
                    else return;

                    // If one side is missing, the reporting context is preferred. If only it
                    // reports E(), it is also preferred. If both sides report E(), b()'s public
                    // key is compared with B()'s: -1 favours the client context, 1 the server
                    // context, and 0 neither, so the current primary stays.
                    bool preferThis = false;

                    if (clientContext == null || serverContext == null)
                    {
                        preferThis = true;
                    }
                    else if (!clientContext.E() || !serverContext.E())
                    {
                        preferThis = !((object)context != (object)clientContext || serverContext.E()) ||
                            (object)context == (object)serverContext && !clientContext.E();
                    }
                    else
                    {
                        int keyOrder = CompareBytes(context.b().GetPublicKey(),
                            context.B().GetPublicKey());

                        preferThis = !((object)context != (object)clientContext || keyOrder >= 0) ||
                            (object)context == (object)serverContext && keyOrder > 0;
                    }

                    // A context becomes primary when there is none, even if not preferred; an
                    // existing primary is replaced only by a preferred, different context.
                    if (primaryContext == null || (preferThis && !((object)primaryContext == (object)context)))
                    {
                        primaryChanged = true;
                        SetPrimaryContext(context);
                    }

                    if ((object)context == (object)serverContext) LeaveQueue();
                }
                else
                {
                    changeArgument = notify;

                    // The context reports e() without E(): it is re-armed, and if it was primary,
                    // the other side takes over only if that side reports E().
                    ArmRetransmission(context);

                    if ((object)context == (object)serverContext)
                    {
                        if ((object)context == (object)primaryContext)
                        {
                            primaryChanged = true;
                            SetPrimaryContext(!(clientContext == null || !clientContext.E()) ? clientContext : null);
                        }
                    }
                    else if ((object)context == (object)clientContext)
                    {
                        if ((object)context == (object)primaryContext)
                        {
                            primaryChanged = true;
                            SetPrimaryContext(!(serverContext == null || !serverContext.E()) ? serverContext : null);
                        }
                    }
                }

                // After Shutdown, primary changes are no longer reported, but disconnection still
                // is.
                if (disposeRequested)
                {
                    primaryChanged = false;
                    changeArgument = false;
                }
            }

            try
            {
                if (disconnected)
                    OnDisconnected();
                else if (primaryChanged)
                    OnContextChanged(changeArgument);
            }
            catch (Exception ex)
            {
                if (ProtocolHost.aiw != null) ProtocolHost.aiw.Invoke(ex);
            }
        }

        /// <summary>
        /// Copies length bytes from unmanaged memory into a new array starting at index 4, leaving
        /// four zero bytes in front; a length of 100 gives a 104-byte array.
        /// </summary>
        private static byte[] AllocateBuffer(SecurityContext context, IntPtr source, int length)
        {
            byte[] buffer = new byte[length + 4];
            Marshal.Copy(source, buffer, 4, length);

            return buffer;
        }

        /// <summary>
        /// Sends one record straight to the peer. The tag byte has the context's F() flag in bit 0
        /// and the remote tag above it: RemoteTag 3 with F() true gives 1 | 6 = 7. Only the low
        /// seven bits of the remote tag survive the byte cast. Socket errors are dropped.
        /// </summary>
        private void TransmitDirect(SecurityContext context, byte[] data)
        {
            try
            {
                transport.A(data, (byte)((context.F() ? 1 : 0) | remoteEndpoint.RemoteTag << 1), remoteEndpoint.Endpoint);
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
        }

        private void OnInvalidPacket(byte[] buffer, int offset, int count)
        {
        }

        /// <summary>
        /// Handles decrypted data from either context. It resets the retry count when data comes
        /// through the primary and ends the server retransmit cycle on the first reply. It then
        /// parses the buffer, shows it to the observer and dispatches by message type to the
        /// virtual hooks; types other than B, C and D are ignored.
        /// </summary>
        private void OnContextData(SecurityContext context, byte[] buffer, int offset, int count)
        {
            try
            {
                lock (syncRoot)
                {
                    // Data from a context that has already been replaced or dropped is ignored.
                    if ((object)context != (object)clientContext && !((object)context == (object)serverContext)) return;

                    if ((object)context == (object)primaryContext)
                        retryCount = 0;

                    if ((object)context == (object)serverContext)
                    {
                        // A reply to an armed server context stops its timer and lets the server
                        // batcher be dropped on its next refused Enqueue.
                        if (serverHandshakeAttempts > 0)
                        {
                            StopServerTimer();
                            ReleaseServerBatch();
                        }
                    }
                }

                Packet.jr parsed;

                try
                {
                    // Unparseable buffers are dropped silently, while a PacketFormatException
                    // thrown anywhere in the outer try reaches OnInvalidPacket.
                    parsed = Packet.B(buffer, count + offset, offset, (PacketOptions)null, out int consumed);
                }
                catch (PacketParseException)
                {
                    return;
                }

                PacketObserver observer = transport.bcq;
                if (observer != null)
                {
                    try
                    {
                        // The observer receives the remote endpoint first and the local one
                        // second, the reverse of the sending paths.
                        observer.Invoke(RemoteEndPoint(), ((ProtocolHost)transport).J(), (MessageType)parsed.B, parsed.A, parsed.aig, parsed.a);
                    }
                    catch (Exception ex)
                    {
                        if (ProtocolHost.aiw != null) ProtocolHost.aiw.Invoke(ex);
                    }
                }

                switch ((MessageType)parsed.B)
                {
                    case MessageType.C:
                        OnDataReceived(parsed.A, parsed.aig, parsed.a);
                        break;
                    case MessageType.D:
                        OnDataSent(parsed.A, parsed.aig, parsed.a);
                        break;
                    case MessageType.B:
                        Packet packet = new Packet(parsed);
                        packet.aid = true;
                        OnMessageReceived(packet, context.F());
                        break;
                }
            }
            catch (PacketFormatException)
            {
                OnInvalidPacket(buffer, offset, count);
            }
            catch (Exception ex)
            {
                if (ProtocolHost.aiw != null) ProtocolHost.aiw.Invoke(ex);
            }
        }

        /// <summary>
        /// Concatenates the first address bytes, the first port in big-endian order, the second
        /// address bytes and the second port. For two IPv4 endpoints the key is 4+2+4+2 = 12 bytes,
        /// with port 443 written as 0x01, 0xBB; IPv6 addresses add 16 bytes each.
        /// </summary>
        private static byte[] BuildEndpointKey(IPEndPoint first, IPEndPoint second)
        {
            byte[] firstBytes = first.Address.GetAddressBytes();
            byte[] secondBytes = second.Address.GetAddressBytes();

            byte[] key = new byte[firstBytes.Length + secondBytes.Length + 4];

            firstBytes.CopyTo(key, 0);
            int position = firstBytes.Length;

            key[position] = (byte)((first.Port >> 8) & 255);
            key[position + 1] = (byte)(first.Port & 255);

            secondBytes.CopyTo(key, position + 2);
            position += secondBytes.Length + 2;

            key[position] = (byte)((second.Port >> 8) & 255);
            key[position + 1] = (byte)(second.Port & 255);

            return key;
        }

        /// <summary>
        /// Called with syncRoot held when the client context is armed. It discards records left
        /// from an earlier flight and routes the context's records through SendClientBatched.
        /// </summary>
        private void BeginClientBatching()
        {
            if (clientBatcher != null)
                clientBatcher.ClearPending();

            clientContext.aln = new SecurityContext.SendCompleteCallback(SendClientBatched);
        }

        /// <summary>
        /// Once the client context reports E(), later records are staged behind any unsent
        /// handshake records.
        /// </summary>
        private void StageClientBatch()
        {
            if (clientBatcher != null)
                clientBatcher.StartBatching();
        }

        /// <summary>
        /// Returns the client context, if still set, to direct sends and discards the batcher
        /// together with its records.
        /// </summary>
        private void EndClientBatching()
        {
            if (clientContext != null)
                clientContext.aln = new SecurityContext.SendCompleteCallback(TransmitDirect);

            if (clientBatcher != null)
                clientBatcher.ClearPending();
            clientBatcher = null;
        }

        /// <summary>
        /// Send callback while batching. Enqueue refuses a record only when staging is on and
        /// nothing is waiting; the batcher is then dropped, and this record and later ones go out
        /// directly.
        /// </summary>
        private void SendClientBatched(SecurityContext context, byte[] data)
        {
            if (clientBatcher == null) clientBatcher = new PacketBatcher(this);

            // Bit 0 is clear here, the same tag byte TransmitDirect builds for a context whose F()
            // is false.
            if (!clientBatcher.Enqueue(data, (byte)(remoteEndpoint.RemoteTag << 1)))
            {
                clientContext.aln = new SecurityContext.SendCompleteCallback(TransmitDirect);

                clientBatcher = null;
                TransmitDirect(context, data);
            }
        }

        /// <summary>
        /// Server counterpart of BeginClientBatching, called with syncRoot held on each server
        /// arming.
        /// </summary>
        private void BeginServerBatching()
        {
            if (serverBatcher != null)
                serverBatcher.ClearPending();

            serverContext.aln = new SecurityContext.SendCompleteCallback(SendServerBatched);
        }

        private void StageServerBatch()
        {
            if (serverBatcher != null)
                serverBatcher.StartBatching();
        }

        /// <summary>
        /// Lets the server batcher be dropped the next time Enqueue refuses a record.
        /// </summary>
        private void ReleaseServerBatch()
        {
            holdServerBatcher = false;
        }

        private void EndServerBatching()
        {
            if (serverContext != null)
                serverContext.aln = new SecurityContext.SendCompleteCallback(TransmitDirect);

            if (serverBatcher != null)
                serverBatcher.ClearPending();
            serverBatcher = null;

            holdServerBatcher = false;
        }

        /// <summary>
        /// Works like SendClientBatched, but a batcher created here is kept after refused records
        /// until ReleaseServerBatch, so its flight stays available to OnRetransmitTimer until the
        /// peer replies.
        /// </summary>
        private void SendServerBatched(SecurityContext context, byte[] data)
        {
            if (serverBatcher == null)
            {
                serverBatcher = new PacketBatcher(this);

                holdServerBatcher = true;
            }

            // Bit 0 is set here, as TransmitDirect builds for a context whose F() is true.
            if (!serverBatcher.Enqueue(data, (byte)(1 | (remoteEndpoint.RemoteTag << 1))))
            {
                serverContext.aln = new SecurityContext.SendCompleteCallback(TransmitDirect);

                TransmitDirect(context, data);
                if (!holdServerBatcher && serverBatcher != null)
                {
                    serverBatcher.ClearPending();
                    serverBatcher = null;
                }
            }
        }

        /// <summary>
        /// Shared callback of both retransmit timers; the handle identifies the side. A side
        /// without a batcher has nothing to resend, and its timer is not restarted.
        /// </summary>
        private void OnRetransmitTimer(TimerService service, TimerService.TimerHandle handle)
        {
            SecurityContext context;
            PacketBatcher batcher;

            int attempt = -1;

            lock (syncRoot)
            {
                if (closed) return;

                if ((object)handle == (object)serverTimer)
                {
                    context = serverContext;
                    batcher = serverBatcher;

                    if (batcher == null) return;

                    attempt = ++serverRetransmitCount;
                }
                else if ((object)handle == (object)clientTimer)
                {
                    context = clientContext;
                    batcher = clientBatcher;

                    if (batcher == null) return;

                    attempt = ++clientTimerAttempts;
                }
                else return;

                // Each firing doubles the wait: RetransmitInterval << attempt gives 1000, 2000,
                // 4000, 8000 and 16000 ms for attempts 1 to 5. Counting the first 500 ms, the
                // sixth firing comes 31.5 seconds after arming and disposes the context.
                if (!(attempt > MaxRetransmits))
                {
                    // Delay has passed without a response, so delay for the next attempt.
                    int delay = RetransmitInterval << attempt;

                    if ((object)context == (object)serverContext && (object)handle == (object)serverTimer)
                        StartServerTimer(delay);
                    else if ((object)context == (object)clientContext && (object)handle == (object)clientTimer && retransmitEnabled)
                        StartClientTimer(delay);
                }
            }

            // Disposal and resending both happen after syncRoot is released.
            if (attempt > MaxRetransmits)
            {
                // Retransmit failed.
                context.Dispose();
            }
            else
            {
                transport.A("Retransmitting to {0} {1}", context.F() ? "Client" : "Server", this);
                batcher.SendNextBatch();
            }
        }

        /// <summary>
        /// Sends the next batch of each side's batcher; both are read under syncRoot and used
        /// outside it.
        /// </summary>
        public void FlushBatchers(bool server = true, bool client = true)
        {
            PacketBatcher serverPending, clientPending;

            lock (syncRoot)
            {
                serverPending = serverBatcher;
                clientPending = clientBatcher;
            }

            if (serverPending != null) serverPending.SendNextBatch();
            if (clientPending != null) clientPending.SendNextBatch();
        }

        /// <summary>
        /// Reuses one handle per side, creating it on first use with OnRetransmitTimer as its
        /// callback, and passes it with the delay to the timer service from transport.e().
        /// </summary>
        private void StartServerTimer(int delay)
        {
            TimerService service = transport.e();
            if (serverTimer == null)
                serverTimer = new TimerService.TimerHandle(new TimerService.TimerCallback(OnRetransmitTimer));

            service.A(serverTimer, delay);
        }

        /// <summary>
        /// Passes the handle to the service when one exists, drops the handle and resets both
        /// server counters, so the next arming counts as a first attempt again, with its 16-second
        /// wait.
        /// </summary>
        private void StopServerTimer()
        {
            if (serverTimer != null)
            {
                TimerService service = transport.e();
                if (service != null)
                    service.A(serverTimer);

                serverTimer = null;
            }

            serverHandshakeAttempts = 0;
            serverRetransmitCount = 0;
        }

        private void StartClientTimer(int delay)
        {
            TimerService service = transport.e();
            if (clientTimer == null)
                clientTimer = new TimerService.TimerHandle(new TimerService.TimerCallback(OnRetransmitTimer));

            service.A(clientTimer, delay);
        }

        /// <summary>
        /// Also resets all three client counters, which restarts the Send-driven retry cycle from
        /// scratch.
        /// </summary>
        private void StopClientTimer()
        {
            if (clientTimer != null)
            {
                TimerService service = transport.e();
                if (service != null)
                    service.A(clientTimer);

                clientTimer = null;
            }

            clientTimerAttempts = 0;
            clientRetransmissions = 0;
            clientLastRetransmit = 0;
        }

        /// <summary>
        /// Builds a context for this peer. Configured options replace the given options for the
        /// matching side: Secondary when options.a() is true, Primary otherwise. Every callback
        /// points back at this connection, so all context events land in the methods above.
        /// Contexts whose options report a() also get transport.b and a key of the remote and local
        /// endpoints.
        /// </summary>
        internal SecurityContext CreateContext(SecurityContext.ContextOptions options)
        {
            transport.A("Creating {0} context for {1}", options.a() ? "server" : "client", this);

            if (certificates != null)
            {
                if (options.a())
                {
                    if (certificates.Secondary != null) options = certificates.Secondary;
                }
                else if (certificates.Primary != null) options = certificates.Primary;
            }

            SecurityContext context = new SecurityContext(options);
            context.A(new SecurityContext.ValidationCallback(ValidateContext));
            context.alp = new SecurityContext.ChangeCallback(OnContextStateChanged);
            context.A(new SecurityContext.CloseCallback(ArmRetransmission));

            // One AllocateBuffer delegate is created on first use and shared by every context.
            context.alm = SharedCallbackHolder.SharedHandler ?? (SharedCallbackHolder.SharedHandler = new SecurityContext.ContextHandler(AllocateBuffer));
            context.aln = new SecurityContext.SendCompleteCallback(TransmitDirect);
            context.alo = new SecurityContext.PacketCallback(OnContextData);

            if (options.a())
            {
                context.A(transport.b);
                context.A(BuildEndpointKey(remoteEndpoint.Endpoint, ((ProtocolHost)transport).J()));
            }

            return context;
        }

        /// <summary>
        /// The caller must hold syncRoot, since PulseAll requires it. This sets closed, wakes a
        /// Shutdown caller blocked in Monitor.Wait, and takes the connection out of the idle queue.
        /// </summary>
        internal void MarkClosed()
        {
            closed = true;
            Monitor.PulseAll(syncRoot);

            LeaveQueue();
        }

        /// <summary>
        /// Returns a string representation of the connection state.
        /// </summary>
        /// <returns>A string representation of the connection.</returns>
        public override string ToString() => $"L:{((ProtocolHost)transport).J().Address}:{((ProtocolHost)transport).J().Port} R:{remoteEndpoint.Endpoint.Address}:{remoteEndpoint.Endpoint.Port}";

        private void LeaveQueue()
        {
            RemoveFromQueue(this);
        }

        /// <summary>
        /// Unlinks a connection under queueLock. A node with no links is either the sole member, in
        /// which case it is the head and the queue is emptied, or it is not queued, in which case
        /// nothing changes.
        /// </summary>
        private static void RemoveFromQueue(Connection connection)
        {
            lock (queueLock)
            {
                if (connection.nextQueued == null && connection.previousQueued == null)
                {
                    if ((object)queueHead == (object)connection)
                    {
                        queueHead = null;
                        queueTail = null;
                        queueCount = 0;
                    }

                    return;
                }

                if (connection.previousQueued == null)
                {
                    if ((object)queueHead == (object)connection) queueHead = connection.nextQueued;
                }
                else
                    connection.previousQueued.nextQueued = connection.nextQueued;

                if (connection.nextQueued == null)
                {
                    if ((object)queueTail == (object)connection) queueTail = connection.previousQueued;
                }
                else
                    connection.nextQueued.previousQueued = connection.previousQueued;

                connection.previousQueued = null;
                connection.nextQueued = null;

                queueCount--;
            }
        }

        internal void EnterQueue() => AddToQueue(this);

        /// <summary>
        /// Appends at the tail, so the head is the longest-queued remaining connection.
        /// </summary>
        private static void AddToQueue(Connection connection)
        {
            lock (queueLock)
            {
                if (queueTail == null)
                {
                    queueHead = queueTail = connection;
                }
                else
                {
                    queueTail.nextQueued = connection;
                    connection.previousQueued = queueTail;

                    queueTail = connection;
                }

                queueCount++;
            }
        }

        /// <summary>
        /// Disposes the pending server contexts of queued connections once the queue has grown
        /// past its limit, until it is back under the target size.
        /// </summary>
        public static void TrimIdleConnections()
        {
            // Trimming starts only above IdleConnectionLimit (1000) and stops at this target: with
            // 1001 queued, it works until 750 remain.
            int target = 750;

            lock (queueLock)
            {
                // Only one trim runs at a time; other callers return at once.
                if (queueCount <= IdleConnectionLimit || trimming) return;

                trimming = true;
            }

            while (true)
            {
                Connection connection;

                // queueLock is released before the connection's syncRoot is taken, because other
                // paths call LeaveQueue while holding syncRoot, and holding both here in the
                // opposite order could deadlock.
                lock (queueLock)
                {
                    if (queueCount <= target) break;

                    connection = queueHead;
                    if (connection == null) break;
                }

                SecurityContext context = null;

                lock (connection.syncRoot)
                {
                    context = connection.serverContext;
                    // Only server contexts that do not report E() are disposed. The connection is
                    // not unlinked here; the LeaveQueue callers do that.
                    if (context == null || context.E()) continue;
                }

                context.Dispose();
            }

            lock (queueLock)
            {
                trimming = false;
            }
        }

        /// <summary>
        /// Guards every batcher's lists, sentCount and isScheduled flag, as well as the schedulers
        /// dictionary.
        /// </summary>
        private static object batchLock = new object();
        /// <summary>
        /// One scheduler per timer service, removed when its last batcher is done.
        /// </summary>
        private static Dictionary<TimerService, BatcherScheduler> schedulers = new Dictionary<TimerService, BatcherScheduler>();
        private static object queueLock = new object();

        /// <summary>
        /// Value key for a peer: two keys are equal when both endpoint and tag are equal, and the
        /// hash XORs the tag into the endpoint hash.
        /// </summary>
        internal struct RemoteEndpointInfo
        {
            public IPEndPoint Endpoint;
            public byte RemoteTag;

            public RemoteEndpointInfo(IPEndPoint endpoint, int remoteTag)
            {
                Endpoint = endpoint;
                RemoteTag = (byte)remoteTag;
            }

            public override bool Equals(object obj) => obj is RemoteEndpointInfo && ((RemoteEndpointInfo)obj).Endpoint.Equals(Endpoint) && ((RemoteEndpointInfo)obj).RemoteTag == RemoteTag;
            public override int GetHashCode() => Endpoint.GetHashCode() ^ RemoteTag;
            public override string ToString() => string.Format("{0}|{1}", Endpoint, RemoteTag);
        }

        /// <summary>
        /// Options per side; SetCertificates disposes an entry when its certificate is replaced.
        /// </summary>
        private class CertificatePair
        {
            public SecurityContext.ContextOptions Primary;
            public SecurityContext.ContextOptions Secondary;
        }

        /// <summary>
        /// Holds one side's outgoing records. pendingPackets is the current flight, and its first
        /// sentCount records have been sent. stagedPackets, when not null, collects later records
        /// that are released only after the flight has gone out. The lists are changed under
        /// batchLock and sent outside it.
        /// </summary>
        private class PacketBatcher
        {
            public DatagramTransport Transport;
            public IPEndPoint Endpoint;
            public bool isScheduled;
            public int sentCount;
            public List<Tuple<byte[], byte>> pendingPackets;
            public List<Tuple<byte[], byte>> stagedPackets;

            /// <summary>
            /// Starts with an empty flight and with staging off (stagedPackets null).
            /// </summary>
            public PacketBatcher(Connection connection)
            {
                Transport = connection.transport;
                Endpoint = connection.remoteEndpoint.Endpoint;

                pendingPackets = new List<Tuple<byte[], byte>>();
            }

            /// <summary>
            /// Takes the whole pending list under the lock, replaces it with an empty one, resets
            /// sentCount and sends every record.
            /// </summary>
            public void FlushPending()
            {
                List<Tuple<byte[], byte>> packets;

                lock (Connection.batchLock)
                {
                    packets = pendingPackets;
                    pendingPackets = new List<Tuple<byte[], byte>>();

                    sentCount = 0;
                }

                foreach (Tuple<byte[], byte> packet in packets)
                {
                    try
                    {
                        Transport.A(packet.Item1, packet.Item2, Endpoint);
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                    }
                }
            }

            /// <summary>
            /// Empties both lists and turns staging off.
            /// </summary>
            public void ClearPending()
            {
                lock (Connection.batchLock)
                {
                    pendingPackets.Clear();
                    sentCount = 0;

                    if (stagedPackets != null)
                    {
                        stagedPackets.Clear();
                        stagedPackets = null;
                    }
                }
            }

            /// <summary>
            /// Resends the current flight. With bcc at 0, every pending record goes out at once.
            /// Otherwise, once all have been sent, the first is resent now and the rest are paced:
            /// with three records, record 0 goes now and records 1 and 2 on the next two ticks. If
            /// part of the flight is still unsent, nothing is sent now. Returns false only when
            /// nothing is pending.
            /// </summary>
            public bool SendNextBatch()
            {
                List<Tuple<byte[], byte>> packets = null;

                lock (Connection.batchLock)
                {
                    if (pendingPackets.Count == 0) return false;

                    if (DatagramTransport.bcc == 0)
                    {
                        packets = new List<Tuple<byte[], byte>>(pendingPackets);
                        sentCount = pendingPackets.Count;
                    }
                    else if (sentCount >= pendingPackets.Count && pendingPackets.Count > 0)
                    {
                        packets = new List<Tuple<byte[], byte>>() { pendingPackets[0] };
                        if (pendingPackets.Count > 1)
                        {
                            sentCount = 1;
                            if (!isScheduled) BatcherScheduler.RegisterBatcher(this);
                        }
                    }
                }

                if (packets != null)
                {
                    foreach (Tuple<byte[], byte> packet in packets)
                    {
                        try
                        {
                            Transport.A(packet.Item1, packet.Item2, Endpoint);
                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Turns staging on, keeping a list that is already present.
            /// </summary>
            public void StartBatching()
            {
                lock (Connection.batchLock)
                {
                    if (stagedPackets == null) stagedPackets = new List<Tuple<byte[], byte>>();
                }
            }

            /// <summary>
            /// Adds one record. While staging, a record is refused (false) when nothing is staged
            /// and the flight is fully sent, so the caller sends it directly; otherwise it waits
            /// behind the flight. Without staging, it joins the flight: the first record, or every
            /// record when bcc is 0, goes out at once, and later ones wait for scheduler ticks.
            /// </summary>
            public bool Enqueue(byte[] data, byte tag)
            {
                bool sendNow = false;

                lock (Connection.batchLock)
                {
                    if (stagedPackets != null)
                    {
                        if (stagedPackets.Count == 0 && !(pendingPackets.Count > sentCount)) return false;
                        stagedPackets.Add(new Tuple<byte[], byte>(data, tag));
                    }
                    else
                    {
                        pendingPackets.Add(new Tuple<byte[], byte>(data, tag));
                        if (DatagramTransport.bcc == 0 || pendingPackets.Count == 1)
                        {
                            sentCount = pendingPackets.Count;
                            sendNow = true;
                        }
                        else if (!isScheduled) BatcherScheduler.RegisterBatcher(this);
                    }
                }

                if (sendNow)
                {
                    try
                    {
                        Transport.A(data, tag, Endpoint);
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Paces the batchers that share one timer service. Each tick sends one unsent record from
        /// every waiting batcher, and a batcher with nothing left releases its staged records and
        /// stops waiting.
        /// </summary>
        private class BatcherScheduler
        {
            public TimerService timerService;
            public TimerService.TimerHandle timerHandle;
            public List<PacketBatcher> waitingBatchers;

            public BatcherScheduler(TimerService service)
            {
                timerService = service;
                timerHandle = new TimerService.TimerHandle(new TimerService.TimerCallback(OnTimerTick));

                waitingBatchers = new List<PacketBatcher>();
            }

            /// <summary>
            /// Starts the timer when the first waiter arrives, with bcc as the delay; later waiters
            /// join the tick already pending.
            /// </summary>
            public void AddWaiter(PacketBatcher batcher)
            {
                waitingBatchers.Add(batcher);
                if (waitingBatchers.Count == 1)
                {
                    timerService.A(timerHandle, DatagramTransport.bcc);
                }
            }

            /// <summary>
            /// Callers hold batchLock, which guards the static dictionary. A scheduler is created
            /// for the batcher's timer service when none exists.
            /// </summary>
            public static void RegisterBatcher(PacketBatcher batcher)
            {
                BatcherScheduler scheduler;

                if (!Connection.schedulers.TryGetValue(batcher.Transport.e(), out scheduler))
                {
                    scheduler = new BatcherScheduler(batcher.Transport.e());
                    Connection.schedulers.Add(scheduler.timerService, scheduler);
                }

                scheduler.AddWaiter(batcher);
                batcher.isScheduled = true;
            }

            /// <summary>
            /// For example, take batcher X with three records and sentCount 1, and batcher Y fully
            /// sent with two staged records. Tick 1 sends X's record 1 and both of Y's, and Y stops
            /// waiting. Tick 2 sends X's record 2. Tick 3 finds X done, so the list empties and the
            /// scheduler is removed. Sends happen after batchLock is released.
            /// </summary>
            public void OnTimerTick(TimerService service, TimerService.TimerHandle handle)
            {
                List<Tuple<byte[], byte, DatagramTransport, IPEndPoint>> outgoing = new List<Tuple<byte[], byte, DatagramTransport, IPEndPoint>>();

                lock (Connection.batchLock)
                {
                    List<PacketBatcher> stillWaiting = new List<PacketBatcher>();

                    foreach (PacketBatcher batcher in waitingBatchers)
                    {
                        int total = batcher.pendingPackets.Count;
                        int sent = batcher.sentCount;

                        if (total > sent)
                        {
                            Tuple<byte[], byte> next = batcher.pendingPackets[batcher.sentCount++];
                            outgoing.Add(new Tuple<byte[], byte, DatagramTransport, IPEndPoint>(next.Item1, next.Item2, batcher.Transport, batcher.Endpoint));
                            stillWaiting.Add(batcher);
                        }
                        else
                        {
                            if (batcher.stagedPackets != null)
                            {
                                foreach (Tuple<byte[], byte> staged in batcher.stagedPackets) outgoing.Add(new Tuple<byte[], byte, DatagramTransport, IPEndPoint>(staged.Item1, staged.Item2, batcher.Transport, batcher.Endpoint));
                                // The staged list is emptied but left in place, so staging stays
                                // on.
                                batcher.stagedPackets.Clear();
                            }

                            batcher.isScheduled = false;
                        }
                    }

                    waitingBatchers = stillWaiting;
                    if (waitingBatchers.Count > 0)
                    {
                        service.A(handle, DatagramTransport.bcc);
                    }
                    else
                    {
                        Connection.schedulers.Remove(service);
                    }
                }

                foreach (Tuple<byte[], byte, DatagramTransport, IPEndPoint> packet in outgoing)
                {
                    try
                    {
                        packet.Item3.A(packet.Item1, packet.Item2, packet.Item4);
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Holds the single AllocateBuffer delegate shared by all contexts.
        /// </summary>
        private static class SharedCallbackHolder
        {
            public static SecurityContext.ContextHandler SharedHandler;
        }
    }
}
#pragma warning restore 0618
