using Cluster;

namespace DockerPlugin
{
    /// <summary>
    /// The services (systemd units) of a virtual host: add-, remove-, start-, stop- and
    /// rehost-service as VirtualHostAppBase runs them, on the nodes through the service worker.
    /// </summary>
    class ServiceCommands : VirtualHostAppBase
    {
        public ServiceCommands(ClusterCommandProcessor p) : base(p, UnitState.Service)
        {
            supportsRehost = true;
            base.FindLocalCommand("Service");
        }
    }
}
