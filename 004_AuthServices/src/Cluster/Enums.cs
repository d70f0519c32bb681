global using LogSource = Cluster.Tier;
global using PolicyCategory = Cluster.UnitState;
using System;

namespace Cluster
{
    /// <summary>
    /// Numbers are not sequential and not ordered by name; they are fixed values, so don't renumber
    /// or compare by order.
    /// </summary>
    internal enum Tier
    {
        Primary = 6,
        Secondary = 4,
        Tertiary = 3,
        Backup = 8,
        Archive = 9,
    }

    /// <summary>
    /// Unknown (0) is the default for unset state.
    /// </summary>
    /// <remarks>
    /// Used as the application kind (002 calls it PolicyCategory); the letters are the same
    /// members under their other names, in order.
    /// </remarks>
    public enum UnitState
    {
        Unknown = 0,
        Offline = 1,
        Starting = 2,
        Online = 3,
        Stopping = 4,
        Failed = 5,
        Pending = 6,
        Restarting = 7,
        Disabled = 8,
        None = 0, A = 0, DX_APPTYPE_SCRIPT = 0,
        Node = 1, a = 1, Host = 1, DX_APPTYPE_SYSTEM = 1,
        Service = 2, B = 2, DX_APPTYPE_SERVICE = 2,
        Instance = 3, b = 3, SqlInstance = 3, Database = 3, Application = 3, DX_APPTYPE_SQL = 3,
        FileShare = 4, C = 4, DX_APPTYPE_SHARE = 4,
        Docker = 5, c = 5, DX_APPTYPE_DOCKER = 5,
        Ags = 6, D = 6, DX_APPTYPE_AVAILABILITYGROUP = 6,
        PgsqlReplication = 7, d = 7,
        PgsqlShared = 8, E = 8,
        Monitor = 9,
    }

    /// <summary>
    /// Values rise from Node up to Global; Custom (6) sits outside that order.
    /// </summary>
    public enum ScopeKind
    {
        None = 0,
        Node = 1,
        Group = 2,
        Cluster = 3,
        Site = 4,
        Global = 5,
        Custom = 6,
    }

    /// <remarks>
    /// Used as the status of configuration objects (001 ConfStatus has the same order); a is
    /// written as "" and stored as 1 for an enabled tunnel.
    /// </remarks>
    public enum EventKind
    {
        None = 0,
        Created = 1,
        Updated = 2,
        Deleted = 3,
        Started = 4,
        Stopped = 5,
        Unknown = 0, A = 0,
        Default = 1, a = 1,
        Active = 2, Online = 2, B = 2,
        Disabled = 3, Offline = 3, b = 3,
        Frozen = 4, C = 4,
        Down = 5, c = 5,
        Pending = 6,
        Manual = 7,
        Starting = 8,
        Removed = 9,
        Static = 10,
    }

    internal enum Tone
    {
        Neutral = 0,
        Positive = 1,
        Negative = 2,
        Warning = 3,
    }

    /// <summary>
    /// Values rise with rank, so a numeric compare orders Low &lt; Medium &lt; High.
    /// </summary>
    public enum Rank
    {
        Low = 0,
        Medium = 1,
        High = 2,
        Add = 0,
        Update = 1,
        Remove = 2,
    }

    [Flags]
    public enum Capabilities
    {
        None = 0,
        /// <summary>
        /// Access lists are in force.
        /// </summary>
        Enabled = 1,
    }
}
