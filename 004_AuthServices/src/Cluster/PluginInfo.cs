using System;
using AuthServices;
using ClusterManagement;
using Policy;

namespace Cluster
{
    /// <summary>
    /// The plan of a command the coordinator runs for a component (ExecuteAction): what it is
    /// about (Name the vhost, Title the application, Identifier its key, Source its kind), the
    /// rights it needs (InputFormat on the vhost, OutputFormat on the application, Formats on
    /// configuration sections), the oldest node version it allows, and what runs when it starts
    /// and once the configuration is in hand.
    /// </summary>
    public class PluginInfo
    {
        public string Name;
        public string Title;
        public string Identifier;
        public string Group;
        public UnitState Source;
        public bool IsEnabled;
        public bool IsTrusted;
        public bool IsBuiltIn;
        public bool IsHidden;
        public bool IsVisible = true;
        public AccessFlags InputFormat;
        public AccessFlags OutputFormat;
        public Version AssemblyVersion;
        public Tuple<string, string>[] Aliases;
        public Tuple<string, AccessFlags>[] Formats;
        public Action<CommandGroup, PluginInfo, ClusterManager> OnStarted;
        public Action<CommandGroup, ClusterManager, ClusterManager.VirtualHost, ClusterManager.Resource, DependentCommandIssuer> OnFinished;
    }
}
