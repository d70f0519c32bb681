using System;

namespace AuthServices
{
    /// <summary>
    /// Numbering starts at 1, so default(ConnectionPhase) 0 matches no phase.
    /// </summary>
    public enum ConnectionPhase
    {
        Connecting = 1,
        Handshake = 2,
        Authenticating = 3,
        Established = 4,
        Closing = 5,
        Closed = 6,
    }

    public enum SourceKind
    {
        None = 0,
        Local = 1,
        Remote = 2,
        Cluster = 3,
    }

    public enum Direction
    {
        None = 0,
        Inbound = 1,
        Outbound = 2,
    }

    /// <summary>
    /// [Flags] with no zero member; default(ServiceFlags) is 0 and has no name.
    /// </summary>
    [Flags]
    public enum ServiceFlags
    {
        Primary = 1,
        /// <summary>
        /// Primary|Secondary combine to 3.
        /// </summary>
        Secondary = 2,
    }
}
