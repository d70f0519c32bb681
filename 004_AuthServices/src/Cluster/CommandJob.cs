using System.Collections.Generic;
using System.Linq;
using AuthServices;
using Policy;

namespace Cluster
{
    /// <summary>
    /// One request sent to several nodes, with each node's final reply (Responses; null for a node
    /// that left before it replied). Once every node has answered, or the job is aborted, its
    /// command gets one final reply (status 0 when every node succeeded, else the failure summary)
    /// and the completion given to Start runs.
    /// </summary>
    public class CommandJob : App.Networking.ResultSet
    {
        public delegate void AbortPredicate(CommandJob job, CommandMessage reply);
        public delegate void AbortHandler(CommandJob job);

        public Job Owner;
        public readonly int Sequence;
        public readonly List<string> Targets;
        private readonly ClusterCommand command;
        private readonly Dictionary<string, CommandMessage> responses = new Dictionary<string, CommandMessage>();
        private AbortPredicate completion;
        private AbortHandler abortHandler;
        private bool done;
        private bool aborted;

        public CommandJob(ClusterCommand command, int sequence, IEnumerable<string> targets)
        {
            this.command = command;
            Sequence = sequence;
            Targets = targets.Distinct().ToList();
        }

        public Dictionary<string, CommandMessage> Responses => responses;
        public Dictionary<string, CommandMessage> Replies => responses;
        public Dictionary<string, CommandMessage> Results => responses;
        public Dictionary<string, CommandMessage> agd => responses;
        public Dictionary<string, CommandMessage> ayg() => responses;

        public ClusterCommand GetCommand() => command;
        public CommandMessage GetMessage() => command.Message;
        public CommandMessage GetRequest() => command.Message;

        public bool IsDone { get { lock (responses) return done; } }

        public bool IsAborted { get { lock (responses) return aborted; } }

        /// <summary>
        /// Takes the completion; false when the job has already ended (it has no nodes to go to,
        /// or it was aborted), and then the caller completes it itself with its reply.
        /// </summary>
        public bool Start(AbortPredicate completion)
        {
            lock (responses)
            {
                this.completion = completion;
                if (done) return false;
                if (Targets.Count > 0) return true;
            }
            Complete();
            return false;
        }

        public void SetAbortHandler(AbortHandler handler) => abortHandler = handler;

        /// <summary>
        /// A node's reply; a final one counts as its answer.
        /// </summary>
        public void Receive(string node, CommandMessage reply)
        {
            if (Owner != null) Owner.RaiseReceived(node, reply);
            if (!reply.IsFinal()) return;
            lock (responses)
            {
                if (done || !Targets.Contains(node) || responses.ContainsKey(node)) return;
                responses[node] = reply;
                if (responses.Count < Targets.Count) return;
            }
            Complete();
        }

        /// <summary>
        /// The node left the cluster before it answered.
        /// </summary>
        public void Lost(string node)
        {
            lock (responses)
            {
                if (done || !Targets.Contains(node) || responses.ContainsKey(node)) return;
                responses[node] = null;
                if (responses.Count < Targets.Count) return;
            }
            Complete();
        }

        public void Abort()
        {
            lock (responses)
            {
                if (done) return;
                aborted = true;
            }
            Complete();
            if (abortHandler != null) abortHandler(this);
        }

        private void Complete()
        {
            AbortPredicate handler;
            lock (responses)
            {
                if (done && command.IsCompleted()) return;
                done = true;
                foreach (string node in Targets)
                {
                    if (!responses.ContainsKey(node)) responses[node] = null;
                }
                handler = completion;
            }
            CommandMessage reply;
            if (aborted) reply = new CommandException("Command aborted").GetResponse();
            else if (HasFailed()) reply = new CommandException(this, null).GetResponse();
            else
            {
                reply = command.Message.B(true);
                reply.A(0);
            }
            command.a(reply);
            if (handler != null) handler(this, command.Response);
        }

        /// <summary>
        /// Some node failed, or none replied; a node that left before it replied is not counted
        /// (as in the failure summary): it is brought in line when it returns.
        /// </summary>
        public bool HasFailed()
        {
            lock (responses) return aborted || responses.Values.Any(r => r != null && r.GetStatus() != 0) || responses.Values.All(r => r == null);
        }

        public bool HasErrors() => HasFailed();
        public bool IsFaulted() => HasFailed();
        public bool B() => HasFailed();

        public bool Wait(int ms) => command.Wait(ms);
        public bool A(int ms) => command.Wait(ms);
    }
}
