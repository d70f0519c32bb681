using System.Collections.Generic;

namespace Cluster
{
    /// <summary>
    /// What a stored configuration change did to the clients' entitlements (the state a component
    /// hands to Store with the change): a tunnel's clients and groups whose listeners go, a
    /// client's changed groups, a group's changed clients and tunnels.
    /// </summary>
    internal class ConfigUpdate
    {
        public enum ConfigTargetKind { User, Group, Tunnel, A = User, a = Group, B = Tunnel }

        public ConfigTargetKind Kind;
        public string Name;
        public List<string> Users;
        public List<string> Groups;
        public List<string> Tunnels;

        public static ConfigUpdate ForTunnel(string tunnel, List<string> users, List<string> groups) => new ConfigUpdate { Kind = ConfigTargetKind.Tunnel, Name = tunnel, Users = users, Groups = groups };

        // ClusterClientHandler's names.
        public ConfigTargetKind cpu => Kind;
        public string cpv => Name;
        public List<string> cpw => Users;
        public List<string> cpx => Groups;
        public List<string> B => Tunnels;

        public static ConfigUpdate A(string user, List<string> groups) => new ConfigUpdate { Kind = ConfigTargetKind.User, Name = user, Groups = groups };

        public static ConfigUpdate A(string tunnel, List<string> users, List<string> groups) => ForTunnel(tunnel, users, groups);

        public static ConfigUpdate a(string group, List<string> users, List<string> tunnels) => new ConfigUpdate { Kind = ConfigTargetKind.Group, Name = group, Users = users, Tunnels = tunnels };
    }
}
