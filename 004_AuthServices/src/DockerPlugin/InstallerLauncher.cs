using System.Collections.Generic;
using AuthServices;
using Cluster;
using Policy;

namespace DockerPlugin
{
    /// <summary>
    /// Runs an installer command line on this node as a helper process, as the node workers run
    /// (ExternalProcess): its "Status: N" / "Info: ..." lines, or its exit code, answer the command.
    /// </summary>
    internal static class InstallerLauncher
    {
        public static void Run(ClusterCommandProcessor.ComponentBase owner, ClusterCommand command, UnitState kind, string instance, string commandLine, string user, string password, string domain)
        {
            ExternalProcess process = new ExternalProcess(owner, owner.Pump, command);
            process.SetCommandLine(commandLine);
            process.CaptureOutput = true;
            process.LogErrors = true;
            process.Start();
        }
    }

    /// <summary>
    /// The node versions from which a feature's command form is understood.
    /// </summary>
    internal static class ClientVersions
    {
        /// <summary>run-installer (older nodes take install-sql with the installer line only).</summary>
        public static readonly System.Version RunInstaller = ClusterCommandProcessor.MinimumVersion;
    }

    /// <summary>
    /// Gathers the replies of the sub-commands a client command sends and answers the client
    /// command with them once all have ended: status 0 when each succeeded, else the first
    /// failure's status; the replies' texts in order.
    /// </summary>
    internal class SubcommandRouter
    {
        private readonly ClusterCommand command;
        private readonly List<ClusterCommand> sent = new List<ClusterCommand>();

        public SubcommandRouter(ClusterCommand command)
        {
            this.command = command;
        }

        public void SendWithSession(ClusterCommand subcommand) => sent.Add(subcommand);

        public void Poll()
        {
            int status = 0;
            List<string> texts = new List<string>();
            foreach (ClusterCommand subcommand in sent)
            {
                subcommand.Wait(-1);
                CommandMessage reply = subcommand.Response;
                if (reply == null) continue;
                if (status == 0) status = reply.GetStatus();
                texts.AddRange(reply.GetArguments());
            }
            command.Reply(status, texts.ToArray());
        }
    }
}
