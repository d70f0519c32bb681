/*
 * Holds Kerberos credentials in a file-based credential cache and makes that cache the process
 * default while active. Acquire obtains tickets with a principal and password; FromKeytab writes
 * supplied base64 bytes to a temporary file and checks that it reads as a cache with a principal.
 * Activate takes a process-wide lock and points KRB5CCNAME at the file, and Deactivate undoes
 * both, so only one thread holds an active cache at a time. Release destroys the cache, deletes
 * the file and frees the context.
 */
namespace Platform.Services
{
	using System;
	using System.IO;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Runtime.Versioning;
	using System.Security.Cryptography;
	using System.Threading;
	using System.Security.Principal;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;
	using Microsoft.Data.SqlClient;

	using Npgsql;
	using Newtonsoft.Json.Linq;

	using Kerberos.Interop;


	internal sealed class TicketCache : IDisposable
	{
		private static object cacheLock = new object();

		private bool active = false;

		private IntPtr context;

		private IntPtr cache;

		private string cacheFile;

		public static TicketCache Acquire (string princ, string pass)
		{
			TicketCache tc = new TicketCache ();
			tc.Initialize (princ, pass);
			return tc;
		}

		/// <summary>
		/// The file is opened through a FILE: cache name, and a principal is read back only to
		/// verify it. The context is local and freed here, so the instance keeps only cacheFile. On
		/// failure the instance is disposed, which deletes the file.
		/// </summary>
		public static TicketCache FromKeytab (string data)
		{
			byte[] bytes = Convert.FromBase64String (data);
			TicketCache tc = new TicketCache ();
			IntPtr ctx = IntPtr.Zero;
			IntPtr cc = IntPtr.Zero;
			IntPtr pn = IntPtr.Zero;
			bool ok = false;

			try {
				tc.cacheFile = Path.GetTempFileName ();
				using (FileStream fs = File.OpenWrite (tc.cacheFile)) {
					fs.Write (bytes, 0, bytes.Length);
				}

				int ec = 0;
				try {
					ec = KerberosLoader.InitContext (out ctx);
				} catch (Exception ex) {
					throw new Exception (string.Format ("Cannot authenticate using Active Directory on {0}: Kerberos API is unavailable", HostUtilities.GetHostName ()), ex);
				}
				if (ec != 0) {
					throw new KerberosException (ctx, ec);
				}
				if ((ec = KerberosLoader.ResolveCache (ctx, "FILE:" + tc.cacheFile, out cc)) != 0) {
					throw new KerberosException (ctx, ec);
				}
				if ((ec = KerberosLoader.GetCachePrincipal (ctx, cc, out pn)) != 0) {
					throw new KerberosException (ctx, ec);
				}
				ok = true;
			} finally {
				if (!ok)
					tc.Dispose ();
				if (pn != IntPtr.Zero)
					KerberosLoader.FreePrincipal (ctx, pn);
				if (cc != IntPtr.Zero)
					KerberosLoader.CloseCache (ctx, cc);
				if (ctx != IntPtr.Zero)
					KerberosLoader.FreeContext (ctx);
			}

			return tc;
		}

		private TicketCache ()
		{
		}

		/// <summary>
		/// Creates a unique FILE cache for the principal and fills it by password login with
		/// forwardable tickets. If anything fails after the context exists, Release destroys the
		/// cache and frees the context; the options, credential contents and principal are freed on
		/// every path.
		/// </summary>
		private void Initialize (string princ, string pass)
		{
			active = false;
			IntPtr pn = IntPtr.Zero;
			IntPtr opts = IntPtr.Zero;
			IntPtr tkt = IntPtr.Zero;
			bool hasCreds = false;
			bool ok = false;
			int ec = 0;

			try {
				ec = KerberosLoader.InitContext (out context);
			} catch (Exception ex) {
				throw new Exception (string.Format ("Cannot authenticate using Active Directory on {0}: Kerberos API is unavailable", HostUtilities.GetHostName ()), ex);
			}
			if (ec != 0) {
				throw new KerberosException (context, ec);
			}

			try {
				int at = princ.LastIndexOf ('@');
				if (at < 0) {
					throw new Exception ("Kerberos username must be of form user@realm");
				}
				string name = princ.Substring (0, at) + princ.Substring (at).ToUpper ();

				if ((ec = KerberosLoader.ParseName (context, name, out pn)) != 0) {
					throw new KerberosException (context, ec);
				}
				if ((ec = KerberosLoader.NewUniqueCache (context, "FILE", null, out cache)) != 0) {
					throw new KerberosException (context, ec);
				}
				if ((ec = KerberosLoader.InitializeCache (context, cache, pn)) != 0) {
					throw new KerberosException (context, ec);
				}
				if ((ec = KerberosLoader.GetInitCredsOptAlloc (context, out opts)) != 0) {
					throw new KerberosException (context, ec);
				}
				KerberosLoader.SetInitCredsForwardable (opts, 1);
				if ((ec = KerberosLoader.SetInitCredsOutCCache (context, opts, cache)) != 0) {
					throw new KerberosException (context, ec);
				}

				tkt = Marshal.AllocHGlobal (KerberosLoader.BufferSize);

				if ((ec = KerberosLoader.GetInitCredsPassword (context, tkt, pn, pass, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, opts)) != 0) {
					throw new KerberosException (context, ec);
				}
				hasCreds = true;

				// The name the library reports for the new cache becomes cacheFile, which Activate
				// prefixes with FILE:.
				IntPtr ccn = KerberosLoader.GetCacheName (context, cache);
				if (ccn != IntPtr.Zero)
					cacheFile = Marshal.PtrToStringAnsi (ccn);
				ok = true;
			} finally {
				if (opts != IntPtr.Zero)
					KerberosLoader.FreeInitCredsOpt (context, opts);
				// Credential contents are freed only if the login call succeeded, as hasCreds
				// records, and before the buffer itself is freed.
				if (tkt != IntPtr.Zero) {
					if (hasCreds)
						KerberosLoader.FreeCredContents (context, tkt);
					Marshal.FreeHGlobal (tkt);
				}
				if (pn != IntPtr.Zero)
					KerberosLoader.FreePrincipal (context, pn);
				if (!ok)
					Release ();
			}
		}

		/// <summary>
		/// Calls made while already active do nothing; Deactivate must run on the same thread,
		/// because Monitor.Exit from another thread throws.
		/// </summary>
		public void Activate ()
		{
			if (!active) {
				// Kerberos5 functions are not thread-safe,
				// so hold the lock until Deactivate
				Monitor.Enter (cacheLock);
				active = true;
				KerberosLoader.setenv ("KRB5CCNAME", "FILE:" + cacheFile, 1);
			}
		}

		public void Deactivate ()
		{
			if (active) {
				active = false;
				KerberosLoader.setenv ("KRB5CCNAME", "", 1);
				Monitor.Exit (cacheLock);
			}
		}

		public IntPtr ToNativeHandle ()
		{
			return IntPtr.Zero;
		}

		private void Release ()
		{
			// Deactivate runs first so the lock is released before any cleanup. The context is
			// freed last because destroying the cache needs it.
			Deactivate ();
			if (cache != IntPtr.Zero) {
				KerberosLoader.DestroyCache (context, cache);
				cache = IntPtr.Zero;
			}
			// Delete errors are ignored, and the field is cleared so that a repeated Release skips
			// this step.
			if (!string.IsNullOrEmpty (cacheFile)) {
				try {
					File.Delete (cacheFile);
				} catch {
				}
				cacheFile = null;
			}
			if (context != IntPtr.Zero) {
				KerberosLoader.FreeContext (context);
				context = IntPtr.Zero;
			}
		}

		public void Dispose ()
		{
			// The finalizer is suppressed first so that it cannot run Release a second time.
			GC.SuppressFinalize (this);
			Release ();
		}

		~TicketCache ()
		{
			// The lock is owned by the activating thread and cannot be exited from here.
			active = false;
			Release ();
		}
	}
}
