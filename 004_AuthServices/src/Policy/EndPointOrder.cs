using System.Collections.Generic;
using System.Net;

namespace Policy
{
    /// <summary>
    /// The order of endpoints the client listener sets use (ClusterClientHandler): the monitor's
    /// EndPointComparer.
    /// </summary>
    internal static class w
    {
        public static readonly IComparer<IPEndPoint> bdt = App.Clustering.EndPointComparer.Instance;
    }
}
