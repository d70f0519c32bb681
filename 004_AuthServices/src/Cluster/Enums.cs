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

    public enum EventKind
    {
        None = 0,
        Created = 1,
        Updated = 2,
        Deleted = 3,
        Started = 4,
        Stopped = 5,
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
    }
}
