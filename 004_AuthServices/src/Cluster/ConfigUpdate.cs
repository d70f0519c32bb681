using System.Collections.Generic;

namespace Cluster
{
    /// <summary>
    /// What a stored configuration change did to the clients' entitlements (the state a component
    /// hands to Store with the change): a tunnel's clients and groups whose listeners go.
    /// </summary>
    internal class ConfigUpdate
    {
        public enum ConfigTargetKind { User, Group, Tunnel }

        public ConfigTargetKind Kind;
        public string Name;
        public List<string> Users;
        public List<string> Groups;

        public static ConfigUpdate ForTunnel(string tunnel, List<string> users, List<string> groups) => new ConfigUpdate { Kind = ConfigTargetKind.Tunnel, Name = tunnel, Users = users, Groups = groups };
    }
}
