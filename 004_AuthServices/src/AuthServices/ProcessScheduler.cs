/*
 * Limits how many ExternalProcess runs are active at once and starts queued ones in FIFO order.
 * Enqueue subscribes to each process's events and adds it to the queue. Each completion frees a
 * slot, and more are started until the limit is reached. All queue and set changes happen under
 * one lock, which is released only around Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AuthServices
{
    /// <summary>
    /// Only the completed event frees a slot; the started and exited events are only logged.
    /// </summary>
    internal class ProcessScheduler
    {
        // External processes manager.  Essentially a glorified limiting task queue

        object sync; // mutex
        HashSet<ExternalProcess> active; // active processes
        Queue<ExternalProcess> waiting; // waiting tasks
        global::Cluster.ILogger logger;

        /// <summary>
        /// Starts at 1. Raising it starts waiting processes at once; lowering it stops no running
        /// process and only delays new starts.
        /// </summary>
        int maxProcesses; // max processes
        public int GetMaxProcesses()
        {
            return maxProcesses;
        }
        public void SetMaxProcesses(int value)
        {
            lock (sync)
            {
                // Dispatch runs only when the value actually changes, and it needs sync held,
                // which the lock here provides.
                if (maxProcesses != value)
                {
                    maxProcesses = value;
                    Dispatch();
                }
            }
        }

        public ProcessScheduler(global::Cluster.ILogger logger)
        {
            sync = new object();
            active = new HashSet<ExternalProcess>();
            waiting = new Queue<ExternalProcess>();
            maxProcesses = 1;

            this.logger = logger;
        }

        // Events:

        private void OnStarted(ExternalProcess process)
        {
            logger.A(1004, "{0} started", process);
        }
        /// <summary>
        /// A process that fails to start calls Complete inside Start. That reaches here while
        /// Dispatch has the lock released, so this can lock and dispatch again.
        /// </summary>
        private void OnCompleted(ExternalProcess process, global::Policy.CommandMessage result)
        {
            lock (sync)
            {
                if (active.Contains(process))
                {
                    active.Remove(process);
                }
                else
                {
                    Trace.Assert(active.Contains(process));
                }
                Dispatch();
            }
        }
        private void OnExited(ExternalProcess process, int exitCode)
        {
            logger.A(1006, "{0} exited with code {1}", process, exitCode);
        }

        // Methods:

        private void Dispatch()
        {
            // Callers must hold sync, because the loop releases and retakes it. For example, with
            // a limit of 2, one active and three waiting, one process is started here.
            while (waiting.Any() && active.Count < maxProcesses)
            {
                ExternalProcess i = waiting.Dequeue();
                active.Add(i);
                // A process is added to active before the lock is released, so a completion during
                // Start finds it and removes it.
                Monitor.Exit(sync);
                try
                {
                    try
                    {
                        i.Start();
                    }
                    catch (Exception e)
                    {
                        logger.A(e);
                    }
                }
                finally
                {
                    Monitor.Enter(sync);
                }
            }
        }

        public void Enqueue(ExternalProcess process)
        {
            // Handlers are attached before queuing, because Start can run and complete during the
            // Dispatch call below.
            process.AddStarted(OnStarted);
            process.AddCompleted(OnCompleted);
            process.AddExited(OnExited);
            lock (sync)
            {
                waiting.Enqueue(process);
                Dispatch();
            }
        }

        // Diagnostics:

        public string DebugStatus()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            lock (sync)
            {
                if (active.Any())
                {
                    sb.AppendLine("ProcessesActive:");
                    foreach (ExternalProcess i in active) sb.AppendLine("\t" + i.ToString());
                }
                if (waiting.Any())
                {
                    sb.AppendLine("ProcessesWaiting:");
                    foreach (ExternalProcess i in waiting) sb.AppendLine("\t" + i.ToString());
                }
            }
            return sb.ToString();
        }
        public string StateXml()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            lock (sync)
            {
                // Active processes come first and waiting ones follow in queue order; each appends
                // its own proc element with no wrapper around them.
                if (active.Count > 0)
                {
                    foreach (ExternalProcess i in active)
                    {
                        sb.Append(i.StateXml());
                    }
                }
                if (waiting.Count > 0)
                {
                    foreach (ExternalProcess i in waiting)
                    {
                        sb.Append(i.StateXml());
                    }
                }
            }
            return sb.ToString();
        }
    }
}
