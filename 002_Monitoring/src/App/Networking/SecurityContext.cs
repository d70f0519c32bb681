using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Policy;

namespace App.Networking
{
    /// <summary>
    /// One side (client or server) of a DTLS association with a peer, over OpenSSL's libssl with
    /// memory buffers: datagrams from the peer go in through Receive, records for the peer come out
    /// through aln, received plaintext through alo. Connection keeps one of each side per peer and
    /// drives retransmission itself. Callbacks run after the context's own lock is released, except
    /// the certificate check, which runs inside the handshake.
    /// </summary>
    public class SecurityContext : IDisposable
    {
        public delegate bool ValidationCallback(SecurityContext context, X509Certificate2 certificate, X509Chain chain);

        /// <summary>
        /// The handshake began, the context became enabled, or it is no longer valid.
        /// </summary>
        public delegate void ChangeCallback(SecurityContext context, bool notify);

        /// <summary>
        /// The handshake sends a new flight (one after the first, which ChangeCallback announces).
        /// </summary>
        public delegate void CloseCallback(SecurityContext context);

        /// <summary>
        /// Copies length native bytes into a new buffer, the data from offset 4.
        /// </summary>
        public delegate byte[] ContextHandler(SecurityContext context, IntPtr data, int length);

        /// <summary>
        /// Sends one datagram: the bytes from offset 4 of the buffer.
        /// </summary>
        public delegate void SendCompleteCallback(SecurityContext context, byte[] datagram);

        public delegate void PacketCallback(SecurityContext context, byte[] buffer, int offset, int count);

        public ContextHandler alm;
        public SendCompleteCallback aln;
        public PacketCallback alo;
        public ChangeCallback alp;

        /// <summary>
        /// The largest datagram the records are packed into: a UDP payload of 1400 bytes less the
        /// transport's two header bytes.
        /// </summary>
        private const int Mtu = 1398;

        private enum State { Created, Handshaking, Enabled, Invalid }

        private readonly object sync = new object();
        private readonly ContextOptions options;
        private List<Action> events = new List<Action>();
        private volatile State state;
        private bool established;
        private ValidationCallback validator;
        private CloseCallback flight;
        private HMAC cookieHash;
        private byte[] cookieKey;
        private X509Certificate2 remote;
        private IntPtr ssl, rbio, wbio, plain;
        private GCHandle self;

        /// <summary>
        /// OpenSSL's error text when the handshake or the association failed.
        /// </summary>
        public string Error;

        public SecurityContext(ContextOptions options)
        {
            this.options = options;
        }

        public void A(ValidationCallback callback) => validator = callback;

        public void A(CloseCallback callback) => flight = callback;

        /// <summary>
        /// The server's cookie key (HelloVerifyRequest): a cookie is this hash of the A(byte[]) bytes.
        /// </summary>
        public void A(HMAC hash) => cookieHash = hash;

        public void A(byte[] key) => cookieKey = key;

        public X509Certificate2 b() => options.A();

        public X509Certificate2 B() => remote;

        public string J() => remote == null ? string.Empty : remote.GetNameInfo(X509NameType.SimpleName, false);

        public bool F() => options.a();

        public bool E() => state == State.Enabled;

        public bool e() => state != State.Invalid;

        public bool D() => state == State.Handshaking;

        public bool d() => Error != null;

        /// <summary>
        /// True once the context has been enabled.
        /// </summary>
        public bool f() => established;

        /// <summary>
        /// The largest plaintext one record carries.
        /// </summary>
        public int g()
        {
            lock (sync) return ssl == IntPtr.Zero ? 0 : (int)Native.DTLS_get_data_mtu(ssl);
        }

        /// <summary>
        /// Starts the handshake, or drives it on.
        /// </summary>
        public void M()
        {
            lock (sync) Drive(null, 0, 0);
            RaiseEvents();
        }

        public void l() => M();

        /// <summary>
        /// Takes one datagram from the peer.
        /// </summary>
        public void Receive(byte[] data, int offset, int count)
        {
            lock (sync) Drive(data, offset, count);
            RaiseEvents();
        }

        /// <summary>
        /// Sends count bytes as one record; false if the context is not enabled or the write failed.
        /// </summary>
        public unsafe bool a(byte[] data, int offset, int count)
        {
            int written = 0;
            lock (sync)
            {
                if (state != State.Enabled) return false;
                Native.ERR_clear_error();
                fixed (byte* bytes = data) written = Native.SSL_write(ssl, bytes + offset, count);
                if (written <= 0 && !WouldRetry(written)) Fail(null);
                else Flush();
            }
            RaiseEvents();
            return written > 0;
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (state == State.Invalid) return;
                if (state == State.Enabled) Native.SSL_shutdown(ssl);
                Close(false);
            }
            RaiseEvents();
        }

        private void RaiseEvents()
        {
            List<Action> due;
            lock (sync)
            {
                due = events;
                events = new List<Action>();
            }
            foreach (Action action in due) action();
        }

        private unsafe void Drive(byte[] data, int offset, int count)
        {
            if (state == State.Invalid) return;
            if (ssl == IntPtr.Zero)
            {
                try { Open(); }
                catch (Exception ex) { Fail(ex.Message); return; }
            }
            Native.ERR_clear_error();
            if (data != null)
                fixed (byte* bytes = data) Native.BIO_write(rbio, bytes + offset, count);
            if (state != State.Enabled)
            {
                int result = Native.SSL_do_handshake(ssl);
                if (result == 1)
                {
                    state = State.Enabled;
                    established = true;
                    events.Add(() => alp?.Invoke(this, true));
                }
                else if (!WouldRetry(result))
                {
                    Fail(null);
                    return;
                }
                else if (Native.BIO_ctrl_pending(wbio) > 0)
                {
                    if (state == State.Created)
                    {
                        state = State.Handshaking;
                        events.Add(() => alp?.Invoke(this, true));
                    }
                    else events.Add(() => flight?.Invoke(this));
                }
            }
            while (state == State.Enabled)
            {
                int read = Native.SSL_read(ssl, (void*)plain, 16384);
                if (read > 0)
                {
                    byte[] buffer = Copy(plain, read);
                    events.Add(() => alo?.Invoke(this, buffer, 4, read));
                }
                else
                {
                    // A close_notify from the peer (SSL_ERROR_ZERO_RETURN) ends the association.
                    if (Native.SSL_get_error(ssl, read) == 6) Fail("closed by the peer");
                    else if (!WouldRetry(read)) Fail(null);
                    break;
                }
            }
            if (state != State.Invalid) Flush();
        }

        private bool WouldRetry(int result)
        {
            int error = Native.SSL_get_error(ssl, result);
            return error == 2 || error == 3; // SSL_ERROR_WANT_READ, SSL_ERROR_WANT_WRITE
        }

        private unsafe void Open()
        {
            ssl = Native.SSL_new(options.Handle());
            if (ssl == IntPtr.Zero) throw new CryptographicException(Native.LastError("SSL_new"));
            rbio = NativeCryptoApi.BIO_new(NativeCryptoApi.BIO_s_mem());
            wbio = NativeCryptoApi.BIO_new(NativeCryptoApi.BIO_s_mem());
            Native.SSL_set_bio(ssl, rbio, wbio);
            self = GCHandle.Alloc(this);
            Native.SSL_set_ex_data(ssl, 0, GCHandle.ToIntPtr(self));
            // The link MTU is set, not queried: the BIOs are memory buffers.
            Native.SSL_set_options(ssl, 0x1000UL | (options.a() && cookieHash != null ? 0x2000UL : 0)); // SSL_OP_NO_QUERY_MTU, SSL_OP_COOKIE_EXCHANGE
            Native.SSL_ctrl(ssl, 17, Mtu, IntPtr.Zero); // SSL_CTRL_SET_MTU
            if (options.a()) Native.SSL_set_accept_state(ssl);
            else Native.SSL_set_connect_state(ssl);
            plain = Marshal.AllocHGlobal(16384);
        }

        private void Fail(string error)
        {
            Error = error ?? Native.LastError(null);
            Close(true);
        }

        /// <summary>
        /// Ends the context; what OpenSSL still wrote (an alert, a close_notify) goes to the peer
        /// after the change is told, once the connection no longer batches this context.
        /// </summary>
        private void Close(bool notify)
        {
            List<Action> told = events;
            events = new List<Action>();
            if (ssl != IntPtr.Zero) Flush();
            told.Add(() => alp?.Invoke(this, notify));
            told.AddRange(events);
            events = told;
            if (ssl != IntPtr.Zero) Native.SSL_free(ssl); // frees both BIOs
            if (plain != IntPtr.Zero) Marshal.FreeHGlobal(plain);
            if (self.IsAllocated) self.Free();
            ssl = rbio = wbio = plain = IntPtr.Zero;
            state = State.Invalid;
        }

        private byte[] Copy(IntPtr data, int length)
        {
            ContextHandler allocate = alm;
            if (allocate != null) return allocate(this, data, length);
            byte[] buffer = new byte[length + 4];
            Marshal.Copy(data, buffer, 4, length);
            return buffer;
        }

        /// <summary>
        /// Hands what OpenSSL wrote on to aln, as datagrams of whole records up to the MTU.
        /// </summary>
        private unsafe void Flush()
        {
            int pending;
            while ((pending = (int)Native.BIO_ctrl_pending(wbio)) > 0)
            {
                byte[] records = new byte[pending];
                fixed (byte* bytes = records)
                {
                    Native.BIO_read(wbio, bytes, pending);
                    int start = 0, position = 0;
                    while (position < pending)
                    {
                        // A DTLS record: 13 header bytes, the last two its length.
                        int length = position + 13 <= pending ? 13 + (records[position + 11] << 8 | records[position + 12]) : pending - position;
                        if (position > start && position + length - start > Mtu)
                        {
                            byte[] datagram = Copy((IntPtr)(bytes + start), position - start);
                            events.Add(() => aln?.Invoke(this, datagram));
                            start = position;
                        }
                        position += length;
                    }
                    byte[] last = Copy((IntPtr)(bytes + start), Math.Min(position, pending) - start);
                    events.Add(() => aln?.Invoke(this, last));
                }
            }
        }

        private byte[] Cookie()
        {
            lock (cookieHash) return cookieHash.ComputeHash(cookieKey ?? Array.Empty<byte>());
        }

        private static SecurityContext FromSsl(IntPtr ssl)
        {
            IntPtr handle = Native.SSL_get_ex_data(ssl, 0);
            return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target as SecurityContext;
        }

        /// <summary>
        /// OpenSSL's check of the peer's certificate, replaced by the ValidationCallback.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int VerifyCertificate(IntPtr store, IntPtr arg)
        {
            try
            {
                SecurityContext context = FromSsl(Native.X509_STORE_CTX_get_ex_data(store, Native.SSL_get_ex_data_X509_STORE_CTX_idx()));
                IntPtr x509 = Native.X509_STORE_CTX_get0_cert(store);
                byte[] der = new byte[Native.i2d_X509(x509, null)];
                fixed (byte* bytes = der)
                {
                    byte* cursor = bytes;
                    Native.i2d_X509(x509, &cursor);
                }
                X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(der);
                context.remote = certificate;
                using (X509Chain chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(certificate);
                    if (context.validator != null && context.validator(context, certificate, chain)) return 1;
                }
            }
            catch (Exception ex)
            {
                if (Monitoring.ProtocolHost.aiw != null) Monitoring.ProtocolHost.aiw(ex);
            }
            Native.X509_STORE_CTX_set_error(store, 50); // X509_V_ERR_APPLICATION_VERIFICATION
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int GenerateCookie(IntPtr ssl, byte* cookie, uint* length)
        {
            SecurityContext context = FromSsl(ssl);
            if (context == null || context.cookieHash == null) return 0;
            byte[] value = context.Cookie();
            Marshal.Copy(value, 0, (IntPtr)cookie, value.Length);
            *length = (uint)value.Length;
            return 1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int VerifyCookie(IntPtr ssl, byte* cookie, uint length)
        {
            SecurityContext context = FromSsl(ssl);
            if (context == null || context.cookieHash == null) return 0;
            return CryptographicOperations.FixedTimeEquals(context.Cookie(), new ReadOnlySpan<byte>(cookie, (int)length)) ? 1 : 0;
        }

        /// <summary>
        /// The private key of a certificate: its own, else the key store's (the cluster certificate).
        /// </summary>
        public class ContextKeyProvider
        {
            private readonly string name;

            public ContextKeyProvider(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// The key in PEM, or null.
            /// </summary>
            internal byte[] A(X509Certificate2 certificate)
            {
                if (!certificate.HasPrivateKey) return Cluster.CertificateKeyStore.ReadCertificateKey(certificate, name);
                AsymmetricAlgorithm key = (AsymmetricAlgorithm)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey();
                return Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem());
            }
        }

        /// <summary>
        /// The certificate and role of contexts, and the OpenSSL context (SSL_CTX) they share.
        /// </summary>
        public class ContextOptions : IDisposable
        {
            private readonly X509Certificate2 certificate;
            private readonly bool server;
            private readonly bool requirePeerCertificate;
            private readonly ContextKeyProvider keys;
            private IntPtr native;

            public ContextOptions(X509Certificate2 certificate, bool isServer, bool requirePeerCertificate, ContextKeyProvider keys)
            {
                this.certificate = certificate;
                server = isServer;
                this.requirePeerCertificate = requirePeerCertificate;
                this.keys = keys;
            }

            public X509Certificate2 A() => certificate;

            public bool a() => server;

            internal unsafe IntPtr Handle()
            {
                lock (this)
                {
                    if (native != IntPtr.Zero) return native;
                    IntPtr ctx = Native.SSL_CTX_new(Native.DTLS_method());
                    try
                    {
                        if (certificate != null) Use(ctx);
                        // SSL_VERIFY_PEER, with SSL_VERIFY_FAIL_IF_NO_PEER_CERT when the peer must show one.
                        Native.SSL_CTX_set_verify(ctx, requirePeerCertificate ? 3 : 1, IntPtr.Zero);
                        Native.SSL_CTX_set_cert_verify_callback(ctx, (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int>)&VerifyCertificate, IntPtr.Zero);
                        Native.SSL_CTX_set_cookie_generate_cb(ctx, (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, byte*, uint*, int>)&GenerateCookie);
                        Native.SSL_CTX_set_cookie_verify_cb(ctx, (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, byte*, uint, int>)&VerifyCookie);
                    }
                    catch
                    {
                        Native.SSL_CTX_free(ctx);
                        throw;
                    }
                    return native = ctx;
                }
            }

            private unsafe void Use(IntPtr ctx)
            {
                byte[] der = certificate.RawData;
                IntPtr x509;
                fixed (byte* bytes = der)
                {
                    byte* cursor = bytes;
                    x509 = Native.d2i_X509(IntPtr.Zero, &cursor, der.Length);
                }
                int used = Native.SSL_CTX_use_certificate(ctx, x509);
                NativeCryptoApi.X509_free(x509);
                if (used != 1) throw new CryptographicException(Native.LastError("Certificate " + certificate.Subject));
                byte[] pem = keys == null ? null : keys.A(certificate);
                if (pem == null) throw new CryptographicException("No private key for certificate " + certificate.Subject);
                IntPtr key = NativeCryptoApi.ReadPrivateKey(pem, null, IntPtr.Zero);
                used = key == IntPtr.Zero ? 0 : Native.SSL_CTX_use_PrivateKey(ctx, key);
                if (key != IntPtr.Zero) NativeCryptoApi.EVP_PKEY_free(key);
                if (used != 1 || Native.SSL_CTX_check_private_key(ctx) != 1)
                    throw new CryptographicException(Native.LastError("Private key of " + certificate.Subject));
            }

            public void Dispose()
            {
                lock (this)
                {
                    if (native != IntPtr.Zero) Native.SSL_CTX_free(native);
                    native = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// The libssl functions the contexts use, and those of libcrypto NativeCryptoApi lacks.
        /// </summary>
        private static unsafe class Native
        {
            private const string Ssl = "libssl.so.3";
            private const string Crypto = "libcrypto.so.3";

            [DllImport(Ssl)] public static extern IntPtr DTLS_method();
            [DllImport(Ssl)] public static extern IntPtr SSL_CTX_new(IntPtr method);
            [DllImport(Ssl)] public static extern void SSL_CTX_free(IntPtr ctx);
            [DllImport(Ssl)] public static extern int SSL_CTX_use_certificate(IntPtr ctx, IntPtr x509);
            [DllImport(Ssl)] public static extern int SSL_CTX_use_PrivateKey(IntPtr ctx, IntPtr key);
            [DllImport(Ssl)] public static extern int SSL_CTX_check_private_key(IntPtr ctx);
            [DllImport(Ssl)] public static extern void SSL_CTX_set_verify(IntPtr ctx, int mode, IntPtr callback);
            [DllImport(Ssl)] public static extern void SSL_CTX_set_cert_verify_callback(IntPtr ctx, IntPtr callback, IntPtr arg);
            [DllImport(Ssl)] public static extern void SSL_CTX_set_cookie_generate_cb(IntPtr ctx, IntPtr callback);
            [DllImport(Ssl)] public static extern void SSL_CTX_set_cookie_verify_cb(IntPtr ctx, IntPtr callback);
            [DllImport(Ssl)] public static extern IntPtr SSL_new(IntPtr ctx);
            [DllImport(Ssl)] public static extern void SSL_free(IntPtr ssl);
            [DllImport(Ssl)] public static extern ulong SSL_set_options(IntPtr ssl, ulong options);
            [DllImport(Ssl)] public static extern long SSL_ctrl(IntPtr ssl, int command, long value, IntPtr arg);
            [DllImport(Ssl)] public static extern int SSL_set_ex_data(IntPtr ssl, int index, IntPtr data);
            [DllImport(Ssl)] public static extern IntPtr SSL_get_ex_data(IntPtr ssl, int index);
            [DllImport(Ssl)] public static extern int SSL_get_ex_data_X509_STORE_CTX_idx();
            [DllImport(Ssl)] public static extern void SSL_set_bio(IntPtr ssl, IntPtr rbio, IntPtr wbio);
            [DllImport(Ssl)] public static extern void SSL_set_connect_state(IntPtr ssl);
            [DllImport(Ssl)] public static extern void SSL_set_accept_state(IntPtr ssl);
            [DllImport(Ssl)] public static extern int SSL_do_handshake(IntPtr ssl);
            [DllImport(Ssl)] public static extern int SSL_read(IntPtr ssl, void* buffer, int count);
            [DllImport(Ssl)] public static extern int SSL_write(IntPtr ssl, void* buffer, int count);
            [DllImport(Ssl)] public static extern int SSL_get_error(IntPtr ssl, int result);
            [DllImport(Ssl)] public static extern int SSL_shutdown(IntPtr ssl);
            [DllImport(Ssl)] public static extern nuint DTLS_get_data_mtu(IntPtr ssl);
            [DllImport(Crypto)] public static extern int BIO_read(IntPtr bio, void* buffer, int count);
            [DllImport(Crypto)] public static extern int BIO_write(IntPtr bio, void* buffer, int count);
            [DllImport(Crypto)] public static extern nuint BIO_ctrl_pending(IntPtr bio);
            [DllImport(Crypto)] public static extern IntPtr d2i_X509(IntPtr x509, byte** input, long length);
            [DllImport(Crypto)] public static extern int i2d_X509(IntPtr x509, byte** output);
            [DllImport(Crypto)] public static extern IntPtr X509_STORE_CTX_get_ex_data(IntPtr store, int index);
            [DllImport(Crypto)] public static extern IntPtr X509_STORE_CTX_get0_cert(IntPtr store);
            [DllImport(Crypto)] public static extern void X509_STORE_CTX_set_error(IntPtr store, int error);
            [DllImport(Crypto)] public static extern ulong ERR_get_error();
            [DllImport(Crypto)] public static extern void ERR_clear_error();
            [DllImport(Crypto)] public static extern void ERR_error_string_n(ulong error, byte* buffer, nuint length);

            /// <summary>
            /// The errors OpenSSL queued on this thread, after what failed.
            /// </summary>
            public static string LastError(string what)
            {
                StringBuilder text = new StringBuilder(what);
                byte* buffer = stackalloc byte[256];
                for (ulong error; (error = ERR_get_error()) != 0;)
                {
                    ERR_error_string_n(error, buffer, 256);
                    text.Append(text.Length > 0 ? ": " : string.Empty).Append(Marshal.PtrToStringAnsi((IntPtr)buffer));
                }
                return text.Length > 0 ? text.ToString() : "unknown error";
            }
        }
    }
}
