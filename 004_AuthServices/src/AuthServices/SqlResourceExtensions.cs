/*
 * Extension methods let any cluster component reach the coordinator's SqlAgResource: one returns
 * the instance's SQL Server version string, the other a login-probe job. If the coordinator has no
 * SqlAgResource, they return an empty string and null instead of throwing.
 */
using Cluster;
using Cluster.Clients;

namespace AuthServices
{
    internal static class SqlResourceExtensions
    {
        public static string GetSqlValue(this ClusterCommandProcessor.ComponentBase component, string instanceName)
        {
            var resource = component.Coordinator.GetComponent<SqlAgResource>();
            if (resource == null)
                return string.Empty;

            return resource.FindSyncCommand(instanceName);
        }

        public static Job GetProbeResult(this ClusterCommandProcessor.ComponentBase component, string instanceName, string upn, global::C.CredentialRecord credential)
        {
            var resource = component.Coordinator.GetComponent<SqlAgResource>();
            if (resource == null)
                return null;

            return resource.ProbeLogin(instanceName, upn, credential);
        }
    }
}
