using System;
using System.Collections.Generic;
using ClusterManagement;

namespace AuthServices
{
    /// <summary>
    /// A verdict with its reason: whether a vhost may start on a host (Hashing.RuleFactory's
    /// result, IRuleEngine.GetPermission).
    /// </summary>
    public class ItemWrapper
    {
        public SourceKind Inner;
        public string Label;

        public ItemWrapper(SourceKind verdict, string reason)
        {
            Inner = verdict;
            Label = reason;
        }
    }

    /// <summary>
    /// Something an application uses that others must not change under it: a kind ("fs" a folder,
    /// "dck" a docker image) and a name. Equal kind and name are the same volume.
    /// </summary>
    public class VolumeRef : IEquatable<VolumeRef>
    {
        public readonly string Kind;
        public readonly string a;

        public VolumeRef(string kind, string name)
        {
            Kind = kind;
            a = name;
        }

        public bool Equals(VolumeRef other) => other != null && Kind == other.Kind && a == other.a;

        public override bool Equals(object other) => Equals(other as VolumeRef);

        public override int GetHashCode() => (Kind ?? "").GetHashCode() ^ (a ?? "").GetHashCode();

        public override string ToString() => Kind + ":" + a;
    }

    /// <summary>
    /// One node's view of a vhost as the placement compares it: the configuration it was read
    /// from, the host it names, the other names it is known by, and whether it is enabled.
    /// </summary>
    public class VhostConfig
    {
        public ClusterManager Request;
        public string Name;
        public ICollection<string> Aliases;
        public bool IsEnabled;
    }

    /// <summary>
    /// A user or group of an authenticator directory, with the groups or members it lists.
    /// </summary>
    public class AccountInfo
    {
        public string Name;
        public List<string> Groups = new List<string>();
    }
}
