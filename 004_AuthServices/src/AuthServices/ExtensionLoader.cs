using Cluster;

namespace AuthServices
{
    /// <summary>
    /// The hooks of this process's coordinator (the HookDispatcher made last): F()/GetDefault()
    /// give it, and A fires a hook on the command modules that have it.
    /// </summary>
    internal static class ExtensionLoader
    {
        internal static HookDispatcher Default;

        public static HookDispatcher F() => Default;

        public static HookDispatcher GetDefault() => Default;
    }
}
