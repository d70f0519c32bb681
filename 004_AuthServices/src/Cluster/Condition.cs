global using ArgumentItem = Cluster.Condition;
using System;
using ClusterManagement;

namespace Cluster
{
    /// <summary>
    /// A lock a command holds while it runs: a name, taken shared or exclusive. Two conditions
    /// conflict when they name the same thing and one of them is exclusive.
    /// </summary>
    public class Condition : IEquatable<Condition>
    {
        private readonly string name;
        public readonly bool Exclusive;

        public Condition(string name, bool exclusive)
        {
            this.name = name;
            Exclusive = exclusive;
        }

        public string GetName() => name;

        public bool ConflictsWith(Condition other) => name == other.name && (Exclusive || other.Exclusive);

        public bool Equals(Condition other) => other != null && name == other.name && Exclusive == other.Exclusive;

        public override bool Equals(object other) => Equals(other as Condition);

        public override int GetHashCode() => name.GetHashCode() ^ (Exclusive ? 1 : 0);

        public override string ToString() => (Exclusive ? "X:" : "S:") + name;
    }

    /// <summary>
    /// The locks the commands take, by what they guard.
    /// </summary>
    public static class LockKeys
    {
        /// <summary>
        /// The configuration documents (DxVhost.xml and the settings).
        /// </summary>
        public static readonly Condition Configuration = new Condition("configuration", true);
        public static readonly Condition TunnelConfig = new Condition("tunnels", true);
        public static readonly Condition ClusterMonitor = new Condition("monitor", true);
        public static readonly Condition ClusterStatus = new Condition("status", true);
        public static readonly Condition Startup = new Condition("startup", true);
        /// <summary>
        /// Taken by every vhost start; the coordinator holds it exclusively while it has no quorum.
        /// </summary>
        public static readonly Condition QuorumWait = new Condition("quorum", false);
        /// <summary>
        /// The whole node, shared by the commands that run side by side, exclusive for one that
        /// must run alone.
        /// </summary>
        public static readonly Condition Shared = new Condition("cluster", false);
        public static readonly Condition Exclusive = new Condition("cluster", true);
        public static readonly Condition Installer = new Condition("installer", true);
        public static readonly Condition Aliases = new Condition("aliases", true);
        public static readonly Condition Instance = new Condition("instance", true);
        public static readonly Condition dix = Configuration;
        public static readonly Condition f = TunnelConfig;
        public static readonly Condition F = ClusterMonitor;
        public static readonly Condition B = Shared;
        public static readonly Condition diw = Shared;

        public static Condition ForVhost(string name, bool exclusive) => new Condition("vhost:" + name.ToUpper(), exclusive);

        public static Condition A(string name, bool exclusive) => ForVhost(name, exclusive);

        public static Condition ForNode(string name, bool exclusive) => new Condition("node:" + name.ToUpper(), exclusive);

        public static Condition ForApplication(UnitState kind, string name, bool exclusive) => new Condition("app:" + ClusterManager.GetKindCode(kind) + ":" + name.ToUpper(), exclusive);
    }
}
