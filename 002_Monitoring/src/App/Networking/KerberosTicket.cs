/*
 * Holds a Kerberos credential cache for one identity and lets callers make it the process-wide
 * default while they use it. FromPassword obtains an initial ticket from a user name and password
 * and stores it in a new file cache named by the library. FromTicket instead writes base64 cache
 * bytes to a temporary file and checks that the library can read a principal from it. Lock points
 * KRB5CCNAME at the cache file under a static monitor, and Unlock clears it again. Release,
 * reached from Dispose, the finalizer and failed authentication, destroys the cache, deletes the
 * file and frees the context.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace App.Networking
{
    internal sealed class KerberosTicket : IDisposable
    {
        #region Properties

        /// <summary>
        /// Also decides whether Unlock does anything, and so whether this instance holds the
        /// EnvironmentLock monitor.
        /// </summary>
        private bool environmentSet = false;      // True when we set the KRB environment variable
        /// <summary>
        /// Set only by Authenticate. For tickets made by FromTicket, this and cache stay zero and
        /// only cacheFile is kept.
        /// </summary>
        private nint context;  // Kerberos context
        private nint cache;  // Kerberos memory cache containing the ticket

        /// <summary>
        /// Holds a path without a type prefix; Lock adds "FILE:" and Release deletes the file.
        /// </summary>
        private string cacheFile;   // Temporary file containing the ticket

        #endregion

        #region Construction helpers

        public nint GetHandle => IntPtr.Zero;

        #endregion

        #region Construction

        /// <summary>
        /// Creates a new instance of the KerberosTicket class by obtaining a ticket for the given user.
        /// </summary>
        /// <param name="userName">User name of the form user@realm.</param>
        /// <param name="password">Password.</param>
        /// <returns>A new instance of the KerberosTicket class.</returns>
        public static KerberosTicket FromPassword(string userName, string password)
        {
            KerberosTicket ticket = new KerberosTicket();
            // If Authenticate throws, the ticket is never returned. Its finally block has normally
            // released it already, and the finalizer covers a failure in InitContext.
            ticket.Authenticate(userName, password);
            return ticket;
        }

        /// <summary>
        /// Creates a new instance of the KerberosTicket class using the given Kerberos ticket cache.
        /// </summary>
        /// <param name="ticketCache">Base64 encoded ticket cache.</param>
        /// <returns>A new instance of the KerberosTicket class.</returns>
        public static KerberosTicket FromTicket(string ticketCache)
        {
            // Decoded before any native work, so malformed base64 throws a FormatException without
            // creating a file or a context.
            byte[] data = Convert.FromBase64String(ticketCache);
            KerberosTicket ticket = new KerberosTicket();

            nint localContext = IntPtr.Zero;
            nint localCache = IntPtr.Zero;
            nint principal = IntPtr.Zero;
            bool succeeded = false;

            try
            {
                // Create a temporary file on disk and write the ticket cache to it
                ticket.cacheFile = System.IO.Path.GetTempFileName();

                // OpenWrite does not truncate, but GetTempFileName creates an empty file, so the
                // written bytes are the whole content.
                using (System.IO.FileStream stream = System.IO.File.OpenWrite(ticket.cacheFile))
                {
                    stream.Write(data, 0, data.Length);
                }

                // Load the ticket from the temporary file
                int result = 0;

                // The first call into KerberosNative may run its static constructor, which throws
                // if libkrb5 cannot be bound; the wrapper reports that failure together with the
                // host name.
                try
                {
                    result = KerberosNative.InitContext(out localContext);
                }
                catch (Exception ex)
                {
                    throw new Exception(
                        string.Format("Cannot authenticate using Active Directory on {0}: Kerberos API is unavailable", global::Monitoring.HostInfo.GetHostName()),
                        ex);
                }

                if (result != 0)
                    throw new KerberosException(localContext, result);

                // The FILE: prefix selects the file-backed cache type for the path just written.
                result = KerberosNative.ResolveCache(localContext, "FILE:" + ticket.cacheFile, out localCache);

                if (result != 0)
                    throw new KerberosException(localContext, result);

                // Reading the principal proves the file is a cache the library can parse; the
                // principal itself is not kept.
                result = KerberosNative.GetCachePrincipal(localContext, localCache, out principal);

                if (result != 0)
                    throw new KerberosException(localContext, result);

                succeeded = true;
            }
            finally
            {
                // Dispose deletes the temporary file. Because ticket.context is still zero, the
                // local handles below are freed separately in every case.
                if (!succeeded) {
                    ticket.Dispose();
                }

                // Freed in reverse order of creation, on success or failure, because each free
                // needs localContext, which is freed last.
                if (principal != IntPtr.Zero) {
                    KerberosNative.FreePrincipal(localContext, principal);
                }

                if (localCache != IntPtr.Zero) {
                    KerberosNative.CloseCache(localContext, localCache);
                }

                if (localContext != IntPtr.Zero) {
                    KerberosNative.FreeContext(localContext);
                }
            }

            return ticket;
        }

        private KerberosTicket()
        {
        }

        #endregion

        #region Methods

        private void Authenticate(string userName, string password)
        {
            environmentSet = false;

            nint principal = IntPtr.Zero;
            nint options = IntPtr.Zero;
            nint credentials = IntPtr.Zero;
            bool credentialsFilled = false;
            bool succeeded = false;

            int result = 0;

            try {
                result = KerberosNative.InitContext(out context);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("Cannot authenticate using Active Directory on {0}: Kerberos API is unavailable", global::Monitoring.HostInfo.GetHostName()),
                    ex);
            }

            if (result != 0)
                throw new KerberosException(context, result);

            try
            {
                int separator = userName.LastIndexOf('@');

                if (separator < 0)
                    throw new System.Exception("Kerberos username must be of form user@realm");

                string normalizedName = userName.Substring(0, separator) + userName.Substring(separator).ToUpper();

                result = KerberosNative.ParseName(context, normalizedName, out principal);

                if (result != 0)
                    throw new KerberosException(context, result);

                // A null hint lets the library pick a unique file; its name is read back below
                // into cacheFile.
                result = KerberosNative.NewUniqueCache(context, "FILE", null, out cache);

                if (result != 0)
                    throw new KerberosException(context, result);

                // Sets the new cache's default principal before the credential request below
                // writes into it.
                result = KerberosNative.InitializeCache(context, cache, principal);

                if (result != 0)
                    throw new KerberosException(context, result);

                result = KerberosNative.AllocInitCredsOptions(context, out options);

                if (result != 0)
                    throw new KerberosException(context, result);

                KerberosNative.SetForwardable(options, 1);

                // With the out cache set, GetInitCredsPassword stores the obtained credentials in
                // cache itself, so no StoreCredential call follows.
                result= KerberosNative.SetOutCache(context, options, cache);

                if (result !=0)
                    throw new KerberosException(context, result);

                // The library fills this unmanaged block of DefaultBufferSize bytes with the
                // credential structure.
                credentials = Marshal.AllocHGlobal(KerberosNative.DefaultBufferSize);
                result = KerberosNative.GetInitCredsPassword(context, credentials, principal, password, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, options);

                if (result != 0)
                    throw new KerberosException(context, result);

                // Only from this point does the block hold library allocations, so
                // FreeCredContents runs only when this flag is set.
                credentialsFilled = true;

                nint name = KerberosNative.GetCacheName(context, cache);

                if (name != IntPtr.Zero)
                    cacheFile = Marshal.PtrToStringAnsi(name);

                succeeded = true;
            }
            finally {
                // These frees need context, so they run before Release, which may free it.
                if (options != IntPtr.Zero)
                    KerberosNative.FreeInitCredsOptions(context, options);

                if (credentials != IntPtr.Zero)
                {
                    if (credentialsFilled)
                        KerberosNative.FreeCredContents(context, credentials);
                    // The block itself is released only after its contents.
                    Marshal.FreeHGlobal(credentials);
                }

                if (principal != IntPtr.Zero)
                    KerberosNative.FreePrincipal(context, principal);

                // On failure, Release destroys the partly built cache and frees context, leaving
                // nothing open on the instance.
                if (!succeeded)
                    Release();
            }
        }

        #endregion

        #region Environment management

        /// <summary>
        /// Enter blocks while another ticket holds the lock, and the monitor stays held until
        /// Unlock. Because the process environment is shared, only one ticket's cache is visible to
        /// Kerberos code at a time. A second Lock on the same instance does nothing.
        /// </summary>
        public void Lock()
        {
            if (!environmentSet)
            {
                Monitor.Enter(EnvironmentLock);
                environmentSet = true;
                KerberosNative.SetEnv("KRB5CCNAME", "FILE:" + cacheFile, 1);
            }
        }

        /// <summary>
        /// Must run on the thread that called Lock, since only the owning thread can exit the
        /// monitor.
        /// </summary>
        public void Unlock()
        {
            if (environmentSet)
            {
                environmentSet = false;
                KerberosNative.SetEnv("KRB5CCNAME", "", 1);
                if (Monitor.IsEntered(EnvironmentLock))
                    Monitor.Exit(EnvironmentLock);
            }
        }

        #endregion

        #region Dispose logic

        /// <summary>
        /// Static, so one monitor guards KRB5CCNAME across all instances.
        /// </summary>
        private static object EnvironmentLock = new object();

        /// <summary>
        /// Release is idempotent: each handle is cleared after it is freed. It also runs from the
        /// finalizer, where Unlock exits the monitor only if the current thread holds it.
        /// </summary>
        private void Release()
        {
            // Release any environment variables set by Lock()
            Unlock();

            if (cache != IntPtr.Zero)
            {
                // Destroying, rather than closing, also removes the stored credentials. It needs
                // context, so it runs before FreeContext.
                KerberosNative.DestroyCache(context, cache);
                cache = IntPtr.Zero;
            }

            // Delete failures are swallowed, so Release still finishes when the file is already
            // gone.
            if (!string.IsNullOrEmpty(cacheFile)) {
                try {
                    System.IO.File.Delete(cacheFile);
                } catch { }

                cacheFile = null;
            }

            if (context != IntPtr.Zero)
            {
                KerberosNative.FreeContext(context);
                context = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases the resources held by this class instance.
        /// </summary>
        public void Dispose()
        {
            System.GC.SuppressFinalize(this);
            Release();
        }

        ~KerberosTicket()
        {
            Release();
        }

        #endregion
    }
}
