using Cluster;

namespace AuthServices
{
    /// <summary>
    /// The coordinator of this process, as the components reach it without a reference: the
    /// node's service flags (ServiceFlags.Tunnel when "TUN" is licensed) are set on it.
    /// </summary>
    internal static partial class ExtensionLoader
    {
        internal static ClusterCommandProcessor Default;

        public static void SetEnabled(ServiceFlags flag, bool enabled) => Default?.SetFlag(flag, enabled);

        // The hooks of this process's coordinator (its HookDispatcher, the last one created):
        // F()/GetDefault() give it, and A fires a hook on the command modules that have it.
        internal static HookDispatcher Hooks;

        public static HookDispatcher F() => Hooks;

        public static HookDispatcher GetDefault() => Hooks;
    }
}
