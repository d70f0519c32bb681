using System.Collections.Generic;
using AuthServices;
using Policy;

namespace Cluster
{
    /// <summary>
    /// One request the coordinator runs: the command with its reply channel (Connection) and the
    /// context its jobs share. While it runs it sits in the coordinator's queue under the vhost it
    /// is about (Name); a newer request for that vhost aborts it.
    /// </summary>
    public class CommandGroup
    {
        public ClusterCommand Connection;
        public RequestContext Context;
        public string Name;
        public string Key;
        public bool ShouldNotify;
        public bool IsFinished;
        public bool IsClosedGroup;
        public bool IsCancelled;
        public bool IsAborted;
        internal CommandGroup Next;
        internal CommandGroup Previous;
        internal readonly List<DependentCommandIssuer> Issuers = new List<DependentCommandIssuer>();

        public CommandGroup(ClusterCommand command, RequestContext context)
        {
            Connection = command;
            Context = context;
        }

        /// <summary>
        /// Stops the request: the node requests its jobs are waiting on are given up, so its job
        /// chains fail and unwind.
        /// </summary>
        public void Abort()
        {
            List<CommandJob> running = new List<CommandJob>();
            lock (Context.SyncRoot)
            {
                if (IsAborted) return;
                IsAborted = true;
                foreach (DependentCommandIssuer issuer in Issuers)
                {
                    foreach (Job job in issuer.Commands)
                    {
                        if (job.IsRunning && !job.IsReady && job.Endpoint != null) running.Add(job.Endpoint);
                    }
                }
            }
            foreach (CommandJob job in running) job.Abort();
        }
    }

    /// <summary>
    /// What the jobs of one request share: the lock they run under (SyncRoot), the nodes they go to
    /// unless a job names its own (Options.Arguments; null: every node), the request and the node
    /// it came from, and why it runs and for whom (for the log).
    /// </summary>
    public class RequestContext
    {
        public class RequestOptions
        {
            public string[] Arguments;
        }

        public readonly object SyncRoot = new object();
        public RequestOptions Options = new RequestOptions();
        /// <summary>
        /// The requester asked to be told of each job as it is sent.
        /// </summary>
        public bool AckRequested;
        public ClusterCommand Command;
        public ClusterCommandProcessor Processor;
        internal ILogger dmj;
        public string Description;
        public string InitiatedBy;
        public string Value;
        /// <summary>
        /// The node the request came from.
        /// </summary>
        public string dmk;
        /// <summary>
        /// Who the request runs for, as the access lists check it (null: no one in particular).
        /// </summary>
        public CommandContext User;

        internal RequestContext(ClusterCommandProcessor processor, ClusterCommand command, ILogger logger, string origin)
        {
            Processor = processor;
            Command = command;
            dmj = logger;
            dmk = origin;
        }

        public ClusterCommand dmi => Command;
        public string a { get => Description; set => Description = value; }
        public string Reason { get => Description; set => Description = value; }
        public string Key { get => Description; set => Description = value; }
        public string B { get => InitiatedBy; set => InitiatedBy = value; }
        public string Initiator { get => InitiatedBy; set => InitiatedBy = value; }
    }
}
