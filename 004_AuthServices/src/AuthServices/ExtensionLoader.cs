using Cluster;

namespace AuthServices
{
    /// <summary>
    /// The hooks of this process's coordinator (its HookDispatcher, the last one created).
    /// </summary>
    internal static class ExtensionLoader
    {
        internal static HookDispatcher Default;

        public static HookDispatcher GetDefault() => Default;
    }
}
