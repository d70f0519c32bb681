using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cluster;
using Policy;

namespace AuthServices
{
    /// <summary>
    /// Runs a request's jobs as a graph: a job starts once every job it depends on has ended, and
    /// its Processor sends it (by default to the nodes it names, as a CommandJob). When a job fails
    /// and nobody handles its error, no further job starts; once the running ones have ended, the
    /// jobs that ran are unwound (ProcessBatch: each one's ChildSelector adds the jobs that undo
    /// it, such as remove-vhost for an add-vhost), and those run. The issuer is finished when
    /// nothing runs and nothing more can start; then its completed callbacks run and Wait returns.
    /// </summary>
    public class DependentCommandIssuer
    {
        public delegate void CompletedCallback(DependentCommandIssuer issuer);

        public readonly CommandGroup Scope;
        public readonly List<Job> Commands = new List<Job>();
        /// <summary>
        /// Set once the jobs have been unwound; the chain is not unwound twice.
        /// </summary>
        public bool IsClosed;
        private readonly bool unwind;
        private bool started;
        private bool failed;
        private bool finished;
        private CompletedCallback completed;

        /// <summary>
        /// unwind: a failed chain runs the jobs that undo what it did.
        /// </summary>
        public DependentCommandIssuer(CommandGroup scope, bool unwind)
        {
            Scope = scope;
            this.unwind = unwind;
            lock (scope.Context.SyncRoot) scope.Issuers.Add(this);
        }

        public RequestContext Context => Scope.Context;

        /// <summary>
        /// Adds a job that starts after the jobs given (none: at once).
        /// </summary>
        public void AddCommand(Job job, IEnumerable<Job> dependencies)
        {
            lock (Context.SyncRoot)
            {
                job.Owner = this;
                job.Sequence = Commands.Count;
                job.Dependents = new HashSet<Job>(dependencies ?? Enumerable.Empty<Job>());
                if (job.Children == null) job.Children = new Job[0];
                foreach (Job dependency in job.Dependents)
                {
                    dependency.Children = dependency.Children.Concat(new[] { job }).ToArray();
                    job.Depth = Math.Max(job.Depth, dependency.Depth + 1);
                }
                Commands.Add(job);
                finished = false;
            }
        }

        public void AddCompleted(CompletedCallback callback)
        {
            lock (Context.SyncRoot) completed += callback;
        }

        public IEnumerable<Job> GetRootCommands() => Commands.Where(job => job.Dependents.Count == 0);

        public void Start()
        {
            lock (Context.SyncRoot)
            {
                started = true;
                Advance();
            }
        }

        /// <summary>
        /// Starts the jobs that are ready. The caller holds Context.SyncRoot.
        /// </summary>
        public void Flush()
        {
            if (!started) return;
            foreach (Job job in Commands.ToArray())
            {
                if (job.IsRunning || job.IsReady) continue;
                if (failed && job.CanRun)
                {
                    // A failed chain starts only the jobs that clean up after it.
                    job.IsCancelled = true;
                    job.IsReady = true;
                    continue;
                }
                if (!job.ReadyCheck(job)) continue;
                job.IsRunning = true;
                job.Processor(job);
            }
        }

        /// <summary>
        /// Moves the chain on after a job has ended. The caller holds Context.SyncRoot.
        /// </summary>
        internal void Advance()
        {
            if (!started || finished) return;
            if (!failed && Commands.Any(job => job.IsReady && !job.IsCancelled && job.Error != null && !job.IsHandled)) failed = true;
            Flush();
            if (Commands.Any(job => job.IsRunning && !job.IsReady)) return;
            if (failed && unwind && !IsClosed)
            {
                Context.Processor.Unwind(this);
                Flush();
                if (Commands.Any(job => job.IsRunning && !job.IsReady)) return;
            }
            if (Commands.Any(job => !job.IsReady && job.ReadyCheck(job))) return;
            finished = true;
            Monitor.PulseAll(Context.SyncRoot);
            CompletedCallback callbacks = completed;
            if (callbacks == null) return;
            Monitor.Exit(Context.SyncRoot);
            try
            {
                callbacks(this);
            }
            catch (Exception error)
            {
                if (!(error is CancelledException)) Context.dmj.A(error);
            }
            finally
            {
                Monitor.Enter(Context.SyncRoot);
            }
        }

        /// <summary>
        /// A job that failed and that nobody handles, so the chain has failed.
        /// </summary>
        public bool HasWaiters()
        {
            lock (Context.SyncRoot) return failed || Commands.Any(job => job.Error != null && !job.IsHandled);
        }

        /// <summary>
        /// Waits until the chain has finished (ms -1: for ever). With cancel, a chain still running
        /// when the time is up is aborted.
        /// </summary>
        public bool Wait(int ms, bool cancel = false)
        {
            DateTime end = ms < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(ms);
            lock (Context.SyncRoot)
            {
                while (!finished)
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(Context.SyncRoot, ms < 0 ? Timeout.InfiniteTimeSpan : left))
                    {
                        if (finished) break;
                        if (cancel) Scope.Abort();
                        return false;
                    }
                }
                return true;
            }
        }

        public bool Wait(int ms) => Wait(ms, false);

        /// <summary>
        /// A job's default Processor: sends it to its nodes through the coordinator.
        /// </summary>
        public static void Issue(Job job)
        {
            ClusterCommandProcessor processor = job.Owner.Context.Processor;
            processor.DispatchCommand(job, processor.CreateJobRequest);
        }

        /// <summary>
        /// A job's default ReadyCheck: every job it depends on has ended.
        /// </summary>
        public static bool TryStart(Job job) => job.Dependents.All(dependency => dependency.IsReady);

        /// <summary>
        /// An aborted node request fails its job.
        /// </summary>
        public static void HandleAbort(CommandJob endpoint)
        {
            Job job = endpoint.Owner;
            if (job == null) return;
            lock (job.Owner.Context.SyncRoot)
            {
                if (job.Error == null) job.Error = new CommandException("Command aborted");
            }
        }
    }
}
