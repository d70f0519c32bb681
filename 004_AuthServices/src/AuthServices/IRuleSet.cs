/*
 * Contract whose A() returns a set of strings, while the A overload takes added and removed
 * VolumeRef sequences with a replace flag. HandleResourceUpdate receives a virtual host's volumes
 * as a HashSet.
 */
using System.Collections.Generic;
using ClusterManagement;

namespace AuthServices
{
    internal interface IRuleSet
    {
        ISet<string> A();

        void A(IEnumerable<VolumeRef> added, IEnumerable<VolumeRef> removed, bool replace);

        void HandleResourceUpdate(ClusterManager manager, ClusterManager.VirtualHost vhost, HashSet<VolumeRef> volumes);
    }
}
