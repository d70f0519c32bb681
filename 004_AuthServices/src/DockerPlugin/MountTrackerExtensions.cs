using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AuthServices;
using Cluster;
using ClusterManagement;
using Commands;

namespace DockerPlugin
{
    /// <summary>
    /// The volumes (a docker image "dck", a folder "fs") the applications of the vhosts running on
    /// this node hold. A refresh reads one vhost's applications again through their plugins
    /// (GetPolicies; an application being added holds none yet) and tells the module that claims a
    /// volume kind (its IRuleSet, as DockerCommands claims "dck") which volumes this node took and
    /// which it let go. A mount message is a volume's state as that module found it, in the log.
    /// </summary>
    internal static class MountTrackerExtensions
    {
        private static readonly ConditionalWeakTable<ClusterCommandProcessor, Dictionary<string, HashSet<VolumeRef>>> held = new ConditionalWeakTable<ClusterCommandProcessor, Dictionary<string, HashSet<VolumeRef>>>();

        public static void RefreshMountTracker(this ClusterCommandProcessor.ComponentBase component, string vhostName, object state)
        {
            HookDispatcher agents = component.Coordinator.GetEventDispatcher();
            ClusterManager manager = component.Coordinator.GetClusterManager();
            HashSet<VolumeRef> volumes = new HashSet<VolumeRef>();
            if (manager.TryGetVirtualHost(vhostName, out ClusterManager.VirtualHost vhost) && vhost.ActiveNode() != null &&
                vhost.ActiveNode().GetTarget().Equals(((CommandModule)component).NodeName(), StringComparison.OrdinalIgnoreCase))
            {
                foreach (ClusterManager.Resource resource in vhost.GetResources().Values)
                {
                    IEnumerable<VolumeRef> used = agents.GetProviderByKey(resource.GetUnitState())?.GetPolicies(manager, vhost, resource);
                    if (used != null) volumes.UnionWith(used);
                }
            }
            Dictionary<string, HashSet<VolumeRef>> byVhost = held.GetOrCreateValue(component.Coordinator);
            HashSet<VolumeRef> before, after;
            lock (byVhost)
            {
                before = new HashSet<VolumeRef>(byVhost.Values.SelectMany(set => set));
                byVhost[vhostName.ToUpper()] = volumes;
                after = new HashSet<VolumeRef>(byVhost.Values.SelectMany(set => set));
            }
            foreach (string kind in before.Concat(after).Select(volume => volume.Kind).Distinct())
            {
                if (CommandModule.AliasTypes.TryGetValue(kind, out Type type) && agents.Resolve(type) is IRuleSet rules)
                    rules.A(after.Where(volume => volume.Kind == kind && !before.Contains(volume)).ToList(), before.Where(volume => volume.Kind == kind && !after.Contains(volume)).ToList(), false);
            }
        }

        public static void SetMountMessage(this CommandModule component, VolumeRef volume, bool present, string message)
        {
            if (present) ((ILogger)component).A(3161, "Volume {0}: {1}", volume, message);
            else ((ILogger)component).a(3160, "Volume {0}: {1}", volume, message);
        }
    }
}
