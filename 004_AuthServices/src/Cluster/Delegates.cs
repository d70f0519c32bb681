using AuthServices;
using Policy;

namespace Cluster
{
    public delegate void ShutdownCallback();

    /// <summary>
    /// A message the coordinator passed on or received: notify says whether to tell the node,
    /// local whether it came from this node.
    /// </summary>
    public delegate void ConfigureCallback(CommandMessage message, bool notify, bool local);

    public delegate void MessageCallback(CommandMessage message);

    /// <summary>
    /// Gives the command that undoes a job (null: none); flush ends the request once it has run.
    /// </summary>
    public delegate void CommandHook(Job job, ref CommandMessage compensation, ref bool flush);
}

// The coordinator's components (Cluster/Clients), whose namespace AuthServices/Delegates.cs imports.
namespace Cluster.Clients
{
}
