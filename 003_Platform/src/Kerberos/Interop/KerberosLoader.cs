/*
 * Loads the system Kerberos shared library at run time through dlopen and fills this class's
 * static delegate fields with its exported functions. The static constructor tries each candidate
 * library name in turn. try_load opens one and calls BindDelegates, which reads the NativeFunction
 * attribute on each field, looks the entry name up with dlsym and stores a delegate of the field's
 * type. Callers then invoke the fields directly, passing the context handle that most of these
 * functions take. If no candidate binds, the type initializer throws and every later use of the
 * class fails.
 */
namespace Kerberos.Interop
{
	using System;
	using System.Reflection;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Runtime.Versioning;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;
	using Microsoft.Data.SqlClient;

	using Npgsql;


	internal class KerberosLoader
	{
		/// <summary>
		/// Byte size of the buffer that callers allocate for GetInitCredsPassword to fill with
		/// credentials.
		/// </summary>
		public const int BufferSize = 120;

		private const CallingConvention CC = CallingConvention.StdCall;

		private const int RTLD_LAZY = 1;

		private const int RTLD_GLOBAL = 0x100;

		private const string LIBDL = "libdl.so.2";

		/// <summary>
		/// Candidates in the order tried; the static constructor uses only the first name of each
		/// inner array.
		/// </summary>
		private static string[][] k_names = new string[][] {
			new string[]{ "libkrb5.so.3" },
			new string[]{ "libkrb5.so" }
		};


		/// <summary>
		/// BindDelegates binds each attributed field. Library index 1 maps to slot 0 of k_library,
		/// and since no field is marked optional, any unresolved symbol makes binding fail.
		/// </summary>
		[NativeFunction(1, "krb5_get_error_message", false)]
		public static GetErrorMessageProc GetErrorMessage;

		[NativeFunction(1, "krb5_free_error_message", false)]
		public static FreeStringProc FreeErrorMessage;

		[NativeFunction(1, "krb5_init_context", false)]
		public static InitContextProc InitContext;

		[NativeFunction(1, "krb5_init_secure_context", false)]
		public static InitContextProc InitSecureContext;

		[NativeFunction(1, "krb5_free_context", false)]
		public static FreeContextProc FreeContext;

		[NativeFunction(1, "krb5_cc_new_unique", false)]
		public static NewCacheProc NewUniqueCache;

		[NativeFunction(1, "krb5_cc_initialize", false)]
		public static InitCacheProc InitializeCache;

		[NativeFunction(1, "krb5_cc_get_name", false)]
		public static GetCacheNameProc GetCacheName;

		[NativeFunction(1, "krb5_cc_get_principal", false)]
		public static GetPrincipalProc GetCachePrincipal;

		[NativeFunction(1, "krb5_cc_store_cred", false)]
		public static InitCacheProc StoreCred;

		[NativeFunction(1, "krb5_cc_close", false)]
		public static CloseProc CloseCache;

		[NativeFunction(1, "krb5_cc_destroy", false)]
		public static CloseProc DestroyCache;

		[NativeFunction(1, "krb5_cc_resolve", false)]
		public static ResolveCacheProc ResolveCache;

		/// <summary>
		/// Reuses the ResolveCacheProc shape, because both calls take a context, a string and an
		/// out handle.
		/// </summary>
		[NativeFunction(1, "krb5_parse_name", false)]
		public static ResolveCacheProc ParseName;

		[NativeFunction(1, "krb5_free_principal", false)]
		public static CloseProc FreePrincipal;

		[NativeFunction(1, "krb5_get_init_creds_password", false)]
		public static GetCredsPasswordProc GetInitCredsPassword;

		[NativeFunction(1, "krb5_free_cred_contents", false)]
		public static FreeStringProc FreeCredContents;

		[NativeFunction(1, "krb5_get_init_creds_opt_alloc", false)]
		public static AllocOptionsProc GetInitCredsOptAlloc;

		[NativeFunction(1, "krb5_get_init_creds_opt_set_forwardable", false)]
		public static SetOptionProc SetInitCredsForwardable;

		[NativeFunction(1, "krb5_get_init_creds_opt_set_out_ccache", false)]
		public static InitCacheProc SetInitCredsOutCCache;

		[NativeFunction(1, "krb5_get_init_creds_opt_free", false)]
		public static FreeStringProc FreeInitCredsOpt;

		/// <summary>
		/// Marks a static delegate field for binding: which loaded library to search (one-based),
		/// the exported symbol name, and whether a missing symbol may leave the field null.
		/// </summary>
		private class NativeFunctionAttribute : Attribute
		{
			public int LibraryIndex;
			public string EntryName;
			public bool Optional;

			public NativeFunctionAttribute(int libraryIndex, string entryName, bool optional = false)
			{
				this.LibraryIndex = libraryIndex;
				this.EntryName = entryName;
				this.Optional = optional;
			}
		}

		[DllImport(LIBDL, EntryPoint = "dlopen", CharSet = CharSet.Ansi)]
		private static extern IntPtr dlopen(string filename, int flags);

		[DllImport(LIBDL, EntryPoint = "dlsym", CharSet = CharSet.Ansi)]
		private static extern IntPtr dlsym(IntPtr handle, string symbol);

		[DllImport(LIBDL, EntryPoint = "dlclose")]
		private static extern void dlclose(IntPtr handle);

		[DllImport("System.Net.Security.Native", EntryPoint = "NetSecurityNative_EnsureGssInitialized")]
		private static extern Int32 ns_nosec_nat();

		[DllImport("libc.so.6", EntryPoint = "setenv")]
		public static extern int setenv (String envname, String envval, int overwrite);

		/// <summary>
		/// Handles returned by dlopen, indexed by LibraryIndex - 1; null after a failed load
		/// attempt.
		/// </summary>
		private static IntPtr[] k_library;

		private static IntPtr open_library(string filename)
		{
			// Lazy binding resolves the library's symbols on first call, and global scope makes
			// them visible to libraries loaded afterwards.
			return dlopen(filename, 0x100 /*RTLD_GLOBAL*/ | 0x1 /*RTLD_LAZY*/);
		}

		/// <summary>
		/// Fields without the attribute are skipped. A missing required symbol returns false at
		/// once and leaves the fields bound so far in place; try_load then closes the library. A
		/// missing optional symbol stores null.
		/// </summary>
		internal static bool BindDelegates(Type cls)
		{
			// Iterate through static fields
			foreach (var fld in cls.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				// Iterate through custom atribute instances
				foreach (var attr in fld.GetCustomAttributes(false))
				{
					// Get require attribute info
					if (attr is NativeFunctionAttribute)
					{

						var rattr = attr as NativeFunctionAttribute;
						// Find function pointer

						IntPtr fn = dlsym(k_library[rattr.LibraryIndex - 1], rattr.EntryName);

						// Assign it to static field
						Object delegateObj = null;
						if (fn != IntPtr.Zero)
							delegateObj = Marshal.GetDelegateForFunctionPointer(fn, fld.FieldType);
						else if (!rattr.Optional)
							return false;
						fld.SetValue(null, delegateObj);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Stops at the first candidate that both opens and binds; for example, when libkrb5.so.3
		/// is absent it falls back to libkrb5.so. A throw here reaches callers as a
		/// TypeInitializationException on first use of the class.
		/// </summary>
		static KerberosLoader()
		{
			ns_nosec_nat ();
			foreach (var names in k_names)
			{
				if (!try_load(names[0])) {
					continue;
				}
				return;
			}
			throw new Exception("Failed to attach to Kerberos libraries");
		}

		/// <summary>
		/// Each attempt gets a fresh two-slot handle array. The finally block closes whatever was
		/// opened when binding did not complete, so a failed candidate leaves no library loaded and
		/// k_library null.
		/// </summary>
		private static bool try_load(string lib)
		{
			bool loaded = false;
			try
			{
				k_library = new IntPtr[2];
				IntPtr l = open_library(lib);
				if (l == IntPtr.Zero)
					return false;
				k_library[0] =l;
				if (BindDelegates(typeof(KerberosLoader)))
					loaded = true;
			}
			finally
			{
				if (!loaded)
				{
					if (k_library != null)
					{
						foreach (IntPtr p in k_library)
							if (p != IntPtr.Zero)
								dlclose(p);
						k_library = null;
					}
				}
			}
			return loaded;
		}

		/// <summary>
		/// Delegate shapes for the bound entry points; functions with the same signature share one,
		/// such as InitCacheProc for cache initialisation, credential storing and setting the
		/// output cache.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int InitContextProc(out IntPtr context);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate nint GetErrorMessageProc(IntPtr context, int code);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void FreeStringProc(IntPtr context, IntPtr pointer);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int AllocOptionsProc(IntPtr context, out IntPtr options);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int NewCacheProc(IntPtr context, string type, string hint, out IntPtr cache);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void InitPointerProc(out nint pointer);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int ResolveCacheProc(IntPtr context, string name, out IntPtr result);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int InitCacheProc(IntPtr context, IntPtr target, IntPtr value);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int FreeContextProc(IntPtr context);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int GetPrincipalProc(IntPtr context, IntPtr cache, out IntPtr principal);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate IntPtr GetCacheNameProc(nint context, IntPtr cache);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void SetOptionProc(IntPtr options, int value);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int CloseProc(IntPtr context, IntPtr handle);

		/// <summary>
		/// creds points to a caller-allocated buffer that the library fills; TicketCache passes
		/// zero for the prompter, data and start time and null for service.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int GetCredsPasswordProc(IntPtr context, IntPtr creds, IntPtr client, string password, IntPtr prompter, IntPtr data, IntPtr startTime, string service, IntPtr options);

	}
}
