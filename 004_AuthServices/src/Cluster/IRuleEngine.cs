/*
 * Contract for an engine tied to one application type. It reports that type, its kind, its name
 * and whether it is enabled. For a given manager, virtual host and resource, it answers permission
 * checks, supergroup validation, moves and membership changes, and builds Job sequences for start,
 * stop and remove. Each Create*Task method takes the Jobs it must follow as dependencies and
 * returns new Jobs, so one step's result can feed the next step's dependencies.
 */
using System.Collections.Generic;
using System.Xml;
using AuthServices;
using ClusterManagement;

namespace Cluster
{
    internal interface IRuleEngine
    {
        UnitState AppType();

        /// <summary>
        /// Forwards to AppType() by default, so implementers need define only AppType.
        /// </summary>
        UnitState c() => AppType();

        string Kind();

        string Name();

        bool IsEnabled();

        ItemWrapper GetPermission(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, ClusterManager.HostEntry host);

        void ValidateSupergroup(ClusterManager manager, string name, ClusterManager.VirtualHost vhost);

        void OnApplicationMoved(ClusterManager manager, ClusterManager.VirtualHost source, ClusterManager.Resource resource, ClusterManager.VirtualHost target, ClusterManager.Resource targetResource);

        void UpdateMembers(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, ClusterManager.VirtualHost target, IEnumerable<ClusterManager.HostEntry> hosts);

        void OnMembersChanged(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, ClusterManager.VirtualHost target, IEnumerable<ClusterManager.HostEntry> hosts);

        /// <summary>
        /// This method takes a single HostEntry and puts the issuer fourth, after the resource,
        /// unlike the three task builders below.
        /// </summary>
        IEnumerable<Job> CreateTasks(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, DependentCommandIssuer issuer, ClusterManager.HostEntry host, IEnumerable<Job> dependencies, bool force, bool graceful, bool cleanup);

        /// <summary>
        /// Parameter order differs between the builders. Start puts force before dependencies and
        /// adds cleanup and wait, while stop and remove put force after dependencies. With several
        /// adjacent bools, named arguments avoid silent swaps.
        /// </summary>
        IEnumerable<Job> CreateStartTask(DependentCommandIssuer issuer, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, bool force, IEnumerable<Job> dependencies, bool graceful, bool cleanup, bool wait);

        IEnumerable<Job> CreateStopTask(DependentCommandIssuer issuer, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, IEnumerable<Job> dependencies, bool force, bool graceful);

        IEnumerable<Job> CreateRemoveTask(DependentCommandIssuer issuer, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, IEnumerable<Job> dependencies, bool force, bool graceful);

        /// <summary>
        /// Takes a sequence of VhostConfig records and returns a sequence of the same type for the
        /// given location.
        /// </summary>
        IEnumerable<VhostConfig> FilterRecords(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, IEnumerable<VhostConfig> records);

        bool UpdateStatusAttribute(XmlElement element, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource);
    }
}
