/*
 * Callback signatures of two sorts. Five take a ClusterManager for cluster work, and the job and
 * property ones take ids, unit names and D-Bus ObjectPaths. RuleFactory is the only one that
 * returns a value.
 */
using System.Collections.Generic;
using AuthServices;
using ClusterManagement;
using Policy;
using Tmds.DBus;

namespace Hashing
{
    /// <summary>
    /// source and target arrive as plain strings, not HostEntry objects.
    /// </summary>
    public delegate void RuleEventHandler(ClusterManager manager, ClusterManager.VirtualHost vhost, string source, string target, DependentCommandIssuer issuer, List<Job> pending, List<Job> completed);

    public delegate void ZoneEventHandler(ClusterManager manager, ClusterManager.VirtualHost vhost, IEnumerable<ClusterManager.HostEntry> hosts);

    public delegate void ZoneAction(ClusterManager manager);

    public delegate void ErrorHandler(string message, List<ClusterCommand> commands);

    public delegate void PropertyChangedHandler(string name, ObjectPath path);

    public delegate void JobRemovedHandler(uint id, ObjectPath job, string unit, string result);

    public delegate void ReloadHandler();

    /// <summary>
    /// Builds an ItemWrapper for one manager, virtual host and host.
    /// </summary>
    public delegate ItemWrapper RuleFactory(ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.HostEntry host);

    public delegate void TaskHandler(CommandMessage message, ClusterManager manager, object state);

    public delegate void ErrorCallback(string message);

    public delegate void JobCreatedHandler(uint id, ObjectPath job, string unit);

    /// <summary>
    /// The six ulongs are positional and unnamed, so producer and handler must agree on their
    /// order.
    /// </summary>
    public delegate void PropertyListHandler(ulong first, ulong second, ulong third, ulong fourth, ulong fifth, ulong sixth);

    public delegate void BoolHandler(bool value);
}
