/*
 * Declares four enums in which later members reuse the numbers of earlier ones, so most values
 * carry several names. ServiceFlags is a [Flags] enum whose four members use only bits 1 and 2.
 */
using System;

namespace AuthServices
{
    public enum ConnectionPhase
    {
        Connecting = 1,
        Handshake = 2,
        Authenticating = 3,
        Established = 4,
        Closing = 5,
        Closed = 6,
        /// <summary>
        /// Acquiring through HardFailed repeat 1 to 6, so Acquiring == Connecting, and ToString on
        /// such a value may give either name.
        /// </summary>
        Acquiring = 1,
        Active = 2,
        Degraded = 3,
        Denied = 4,
        Failed = 5,
        HardFailed = 6,
    }

    public enum SourceKind
    {
        None = 0,
        Local = 1,
        Remote = 2,
        Cluster = 3,
        Allowed = 0, Available = 0, Proceed = 0,
        Warning = 1, Busy = 1,
        Pending = 2, Blocked = 2,
        Denied = 3, Unavailable = 3,
    }

    public enum Direction
    {
        None = 0,
        Inbound = 1,
        Outbound = 2,
        A = 0,
        Share = 1, a = 1,
        Remote = 2, B = 2,
    }

    [Flags]
    public enum ServiceFlags
    {
        Primary = 1,
        Secondary = 2,
        /// <summary>
        /// DiskGroups equals Primary and Tunnel equals Secondary, so DiskGroups | Tunnel and
        /// Primary | Secondary are both 3.
        /// </summary>
        DiskGroups = 1,
        Tunnel = 2,
    }
}
