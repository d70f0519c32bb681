/*
 * Loads libkrb5 at runtime through dlopen and binds a set of its exported functions to public
 * static delegate fields, which callers such as KerberosTicket invoke. The static constructor runs
 * once, on first use of any member. It calls the .NET GSS initialization hook, then tries each
 * library name in turn. For each name, TryLoadLibrary opens the library and BindFunctions walks
 * every static field that carries NativeFunctionAttribute, resolves the named symbol with dlsym
 * and stores a delegate built from the pointer. If no name yields a complete binding, the
 * constructor throws and the type cannot be used afterwards.
 */
using System.Runtime.InteropServices;

namespace App.Networking
{
    /// <summary>
    /// Interop layer for the Kerberos client library, constructed by hand because there aren't
    /// any common libkrb5 interop packages on Linux.
    /// </summary>
    internal class KerberosNative
    {
        #region Public constants

        /// <summary>
        /// Size in bytes of the memory area provided to hold a Kerberos initial credential
        /// contents block.
        /// </summary>
        public const int DefaultBufferSize = 120;

        #endregion

        #region Private constants

        /// <summary>
        /// Applied to every delegate type below through UnmanagedFunctionPointer, so all bound
        /// functions share one calling convention.
        /// </summary>
        private const CallingConvention CallConvention = CallingConvention.StdCall;
        private const int RtldLazy = 1; // RTLD_LAZY

        private const int RtldGlobal = 256; // RTLD_GLOBAL - causes all exported functions to be available to any object
        // linked with this object, including child libraries that are dynamically linked
        // into this module.

        private const string LibDl = "libdl.so.2";

        #endregion

        #region POSIX library interop

        /// <summary>
        /// dlopen returns zero on failure, which TryLoadLibrary checks before binding anything.
        /// </summary>
        [DllImport(LibDl, EntryPoint = "dlopen", CharSet = CharSet.Ansi)]
        private static extern nint DlOpen(string fileName, int flags);

        /// <summary>
        /// dlsym returns zero when the symbol is absent, and BindFunctions treats that as a missing
        /// function.
        /// </summary>
        [DllImport(LibDl, EntryPoint = "dlsym", CharSet = CharSet.Ansi)]
        private static extern nint DlSym(nint handle, string symbol);

        [DllImport(LibDl, EntryPoint = "dlclose")]
        private static extern void DlClose(nint handle);

        /// <summary>
        /// Hook in the .NET runtime's native security shim; the static constructor calls it before
        /// loading libkrb5 and ignores its return value.
        /// </summary>
        [DllImport("System.Net.Security.Native", EntryPoint = "NetSecurityNative_EnsureGssInitialized")]
        private static extern int EnsureGssInitialized();

        /// <summary>
        /// Public so KerberosTicket can point KRB5CCNAME at its ticket cache; a nonzero last
        /// argument overwrites an existing value.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "setenv")]
        public static extern int SetEnv(string name, string value, int overwrite);

        private static nint OpenLibrary(string fileName)
        {
            // The flags combine to 1 | 256 = 257: symbols are resolved lazily on first call, and
            // the library's exports are made global as described at RtldGlobal.
            return DlOpen(fileName, RtldLazy | RtldGlobal);
        }

        #endregion

        #region Interop function bindings

        /// <summary>
        /// Each field starts null and is filled by BindFunctions from the attribute's entry point
        /// name. Every binding here uses library index 1, the first handle slot, and none is marked
        /// optional, so a single missing symbol fails the whole load.
        /// </summary>
        [NativeFunction(1, "krb5_get_error_message")]
        public static GetErrorMessageFunc GetErrorMessage = null;

        [NativeFunction(1, "krb5_free_error_message")]
        public static FreeProc FreeErrorMessage = null;

        [NativeFunction(1, "krb5_init_context")]
        public static InitContextFunc InitContext = null;

        [NativeFunction(1, "krb5_init_secure_context")]
        public static InitContextFunc InitSecureContext = null;

        [NativeFunction(1, "krb5_free_context")]
        public static FreeContextFunc FreeContext = null;

        [NativeFunction(1, "krb5_cc_new_unique")]
        public static NewCacheFunc NewUniqueCache = null;

        [NativeFunction(1, "krb5_cc_initialize")]
        public static InitCacheFunc InitializeCache = null;

        [NativeFunction(1, "krb5_cc_get_name")]
        public static GetCacheNameFunc GetCacheName = null;

        [NativeFunction(1, "krb5_cc_get_principal")]
        public static GetPrincipalFunc GetCachePrincipal = null;

        /// <summary>
        /// StoreCredential and SetOutCache reuse InitCacheFunc because their native signatures also
        /// take the context plus two handles.
        /// </summary>
        [NativeFunction(1, "krb5_cc_store_cred")]
        public static InitCacheFunc StoreCredential = null;

        /// <summary>
        /// CloseCache only releases the handle, while DestroyCache also removes the cache's
        /// storage; FromTicket uses the former and Release the latter.
        /// </summary>
        [NativeFunction(1, "krb5_cc_close")]
        public static CloseFunc CloseCache = null;

        [NativeFunction(1, "krb5_cc_destroy")]
        public static CloseFunc DestroyCache = null;

        /// <summary>
        /// ResolveCache and ParseName share ResolveNameFunc: a string goes in and a handle comes
        /// out.
        /// </summary>
        [NativeFunction(1, "krb5_cc_resolve")]
        public static ResolveNameFunc ResolveCache = null;

        [NativeFunction(1, "krb5_parse_name")]
        public static ResolveNameFunc ParseName = null;

        [NativeFunction(1, "krb5_free_principal")]
        public static CloseFunc FreePrincipal = null;

        [NativeFunction(1, "krb5_get_init_creds_password")]
        public static GetInitCredsPasswordFunc GetInitCredsPassword = null;

        [NativeFunction(1, "krb5_free_cred_contents")]
        public static FreeProc FreeCredContents = null;

        [NativeFunction(1, "krb5_get_init_creds_opt_alloc")]
        public static AllocOptionsFunc AllocInitCredsOptions = null;

        [NativeFunction(1, "krb5_get_init_creds_opt_set_forwardable")]
        public static SetForwardableFunc SetForwardable = null;

        [NativeFunction(1, "krb5_get_init_creds_opt_set_out_ccache")]
        public static InitCacheFunc SetOutCache = null;

        [NativeFunction(1, "krb5_get_init_creds_opt_free")]
        public static FreeProc FreeInitCredsOptions = null;

        #endregion

        #region Interop function delegate types

        /// <summary>
        /// Returns a pointer to library-owned text; KerberosException copies it with
        /// PtrToStringAnsi and then hands it back through FreeErrorMessage.
        /// </summary>
        [UnmanagedFunctionPointer(CallConvention)]
        public delegate nint GetErrorMessageFunc(nint context, int code);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate void FreeProc(nint context, nint pointer);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate void AllocHandleFunc(out nint handle);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int InitContextFunc(out nint context);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int AllocOptionsFunc(nint context, out nint options);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int NewCacheFunc(nint context, string type, string hint, out nint cache);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int GetPrincipalFunc(nint context, nint cache, out nint principal);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int CloseFunc(nint context, nint handle);

        /// <summary>
        /// Authenticate passes zero for the prompter, prompter data and start time, and null for
        /// the service name.
        /// </summary>
        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int GetInitCredsPasswordFunc(nint context, nint credentials, nint client, string password, nint prompter,
            nint data, nint startTime, string service, nint options);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int FreeContextFunc(nint context);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int ResolveNameFunc(nint context, string name, out nint handle);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate int InitCacheFunc(nint context, nint first, nint second);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate nint GetCacheNameFunc(nint context, nint cache);

        [UnmanagedFunctionPointer(CallConvention)]
        public delegate void SetForwardableFunc(nint options, int forwardable);

        #endregion

        #region Private types

        /// <summary>
        /// Marks a static delegate field for BindFunctions. LibraryIndex is one-based into
        /// LibraryHandles, EntryPointName is the exported symbol, and IsOptional lets a missing
        /// symbol leave the field null instead of failing the load.
        /// </summary>
        private class NativeFunctionAttribute : System.Attribute
        {
            public int LibraryIndex;
            public string EntryPointName;
            public bool IsOptional;

            public NativeFunctionAttribute(int libraryIndex, string entryPointName, bool isOptional = false)
            {
                LibraryIndex = libraryIndex;
                EntryPointName = entryPointName;
                IsOptional = isOptional;
            }
        }

        #endregion

        #region Private const fields

        /// <summary>
        /// Each inner array holds the names for one attempt. The static constructor tries only the
        /// first name of each, in order, so the versioned soname is tried before the unversioned
        /// one.
        /// </summary>
        private static string[][] LibraryNames = [["libkrb5.so.3"], ["libkrb5.so"]];

        #endregion

        #region Private static fields

        /// <summary>
        /// Handles from dlopen, indexed by NativeFunctionAttribute.LibraryIndex minus one.
        /// TryLoadLibrary allocates two slots but fills only the first, and it resets the array to
        /// null when a load fails.
        /// </summary>
        private static nint[] LibraryHandles;

        #endregion

        #region Libraries enumerator

        /// <summary>
        /// Assign function pointers for all known Kerberos API methods
        /// </summary>
        /// <param name="type">Type object of this class, passed here because the method is static</param>
        /// <returns>true if the Kerberos API has been completely read in, false if it is missing functions</returns>
        internal static bool BindFunctions(System.Type type)
        {
            // Read function pointers from loaded libraries and assign them to methods in this class.

            System.Reflection.FieldInfo[] fields = type.GetFields(System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

            // The inner loop skips fields without the attribute, such as LibraryNames and
            // LibraryHandles.
            foreach (System.Reflection.FieldInfo field in fields)
            {
                // Each static field is assigned a function on the library
                foreach (object attribute in field.GetCustomAttributes(false))
                {
                    // Find the specific attribute that describes the function name
                    if (!(attribute is NativeFunctionAttribute)) continue;

                    NativeFunctionAttribute binding = (NativeFunctionAttribute)attribute;

                    // Find the function by name
                    nint address = DlSym(LibraryHandles[binding.LibraryIndex - 1], binding.EntryPointName);
                    // Stays null for an optional function whose symbol is missing, so the field is
                    // cleared rather than keeping a value from an earlier attempt.
                    object function = null;

                    // Create a delegate function for this method based on the pointer.
                    if (address != System.IntPtr.Zero)
                    {
                        // field.FieldType is the delegate type declared on the field, so the
                        // marshaller builds a delegate with that signature and calling convention.
                        function = Marshal.GetDelegateForFunctionPointer(address, field.FieldType);
                    }
                    else
                    {
                        // No function, except when the function is optional
                        if (!binding.IsOptional) { return false; }
                    }

                    // Assign the delegate to this field
                    field.SetValue(null, function);
                }
            }

            // Reached only when every required symbol was found.
            return true;
        }

        #endregion

        #region Library helpers

        /// <summary>
        /// Returns true only when the library opened and every required function bound. On any
        /// other outcome, including an exception during binding, the finally block closes whatever
        /// was opened and leaves LibraryHandles null.
        /// </summary>
        private static bool TryLoadLibrary(string fileName)
        {
            bool loaded = false;

            try
            {
                // Allocated fresh on each attempt, so a handle from an earlier failed attempt is
                // never reused.
                LibraryHandles = new nint[2];

                // Open the requested library
                nint handle = OpenLibrary(fileName);
                // The finally block still runs here; with every slot zero it closes nothing and
                // only nulls the array.
                if (handle == System.IntPtr.Zero) return false;

                LibraryHandles[0] = handle;

                if (BindFunctions(typeof(KerberosNative)))
                    loaded = true;
            }
            finally
            {
                if (!loaded && LibraryHandles != null)
                {
                    nint[] handles = LibraryHandles;
                    for (int index = 0; index < handles.Length; index++)
                    {
                        nint openHandle = handles[index];
                        if (!(openHandle == System.IntPtr.Zero))
                            DlClose(openHandle);
                    }

                    LibraryHandles = null;
                }
            }

            return loaded;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Runs once, before the first access to any member of KerberosNative, including the
        /// delegate fields that KerberosTicket calls.
        /// </summary>
        static KerberosNative()
        {
            EnsureGssInitialized();

            foreach (string[] names in LibraryNames)
            {
                // If libkrb5.so.3 opens and binds, the loop returns at once; if it fails,
                // libkrb5.so is tried next.
                if (TryLoadLibrary(names[0]))
                {
                    return;
                }
            }

            // An exception from a static constructor makes every later use of the type fail as
            // well, which is why KerberosTicket wraps its first InitContext call in a catch.
            throw new System.Exception("Failed to attach to Kerberos libraries");
        }

        #endregion
    }
}
