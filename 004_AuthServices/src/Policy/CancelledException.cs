using System;

namespace Policy
{
    /// <summary>
    /// The operation was given up (the cluster is not ready, or the request was aborted).
    /// </summary>
    public class CancelledException : Exception
    {
    }
}
