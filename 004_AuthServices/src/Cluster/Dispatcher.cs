using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Policy;

namespace Cluster
{
    /// <summary>
    /// The coordinator's command queue. A command waits here until the locks it asks for can be
    /// had, then its callback runs with them held: on the given ProcessDispatcher, or on a thread
    /// of its own. A callback may ask for more locks (TryAcquire); when another command holds
    /// them, the command goes back into the queue with all its locks and runs again from the start
    /// once they are free. Its locks are released when the callback returns, or, after
    /// Release(command, true), when the command gets its final reply.
    /// </summary>
    public class Dispatcher
    {
        public delegate void DispatchCallback(ClusterCommand command, object state, Dispatcher dispatcher);

        private class Entry
        {
            public ClusterCommand Command;
            public object State;
            public DispatchCallback Callback;
            public ProcessDispatcher Pump;
            public List<Condition> Locks;
            public bool Running;
            public bool Requeue;
            public bool Deferred;
            public DateTime Queued;
        }

        private readonly object sync = new object();
        private readonly List<Entry> waiting = new List<Entry>();
        private readonly List<Entry> holding = new List<Entry>();
        private readonly DispatchCallback defaultCallback;
        private readonly Action<Exception> onError;

        /// <summary>
        /// callback runs the commands queued without one; onError hears what a callback throws
        /// (the command gets the error as its reply).
        /// </summary>
        public Dispatcher(DispatchCallback callback, Action<Exception> onError)
        {
            defaultCallback = callback;
            this.onError = onError;
        }

        public void Enqueue(ClusterCommand command, object state, DispatchCallback callback, params Condition[] locks)
        {
            Enqueue(command, state, callback, null, locks);
        }

        public void Enqueue(ClusterCommand command, object state, DispatchCallback callback, ProcessDispatcher pump, params Condition[] locks)
        {
            Entry entry = new Entry { Command = command, State = state, Callback = callback ?? defaultCallback, Pump = pump, Locks = new List<Condition>(locks ?? new Condition[0]), Queued = DateTime.Now };
            lock (sync) waiting.Add(entry);
            Pump();
        }

        /// <summary>
        /// Starts every waiting command whose locks are free, in the order they came; a command
        /// does not pass an earlier one that wants a lock it conflicts with.
        /// </summary>
        private void Pump()
        {
            List<Entry> started = new List<Entry>();
            lock (sync)
            {
                List<Condition> claimed = new List<Condition>();
                foreach (Entry entry in waiting.ToArray())
                {
                    bool free = !entry.Locks.Any(wanted => claimed.Any(wanted.ConflictsWith) || Conflicts(wanted, entry));
                    claimed.AddRange(entry.Locks);
                    if (!free) continue;
                    waiting.Remove(entry);
                    entry.Running = true;
                    holding.Add(entry);
                    started.Add(entry);
                }
            }
            foreach (Entry entry in started)
            {
                if (entry.Pump != null) entry.Pump.A(state => Run((Entry)state), entry);
                else new Thread(() => Run(entry)) { IsBackground = true, Name = "Command " + entry.Command.Message.GetName() }.Start();
            }
        }

        private bool Conflicts(Condition wanted, Entry owner)
        {
            foreach (Entry other in holding)
            {
                if (other != owner && other.Locks.Any(wanted.ConflictsWith)) return true;
            }
            return false;
        }

        private void Run(Entry entry)
        {
            entry.Command.SetOwnerThread(Thread.CurrentThread);
            try
            {
                entry.Callback(entry.Command, entry.State, this);
            }
            catch (Exception error)
            {
                entry.Requeue = false;
                if (onError != null && !(error is CommandException) && !(error is CancelledException)) onError(error);
                if (entry.Command.IsPending())
                {
                    CommandException failure = error as CommandException;
                    if (failure != null) entry.Command.SendError(failure.GetResponse());
                    else entry.Command.SendResponse(1, ErrorFormatter.Format(error));
                }
            }
            finally
            {
                if (entry.Command.HoldsLocks()) entry.Command.SetOwnerThread(null);
            }
            lock (sync)
            {
                entry.Running = false;
                if (entry.Requeue)
                {
                    entry.Requeue = false;
                    holding.Remove(entry);
                    waiting.Insert(0, entry);
                }
                else if (!entry.Deferred) holding.Remove(entry);
            }
            Pump();
        }

        private Entry Current()
        {
            foreach (Entry entry in holding)
            {
                if (entry.Running && entry.Command.HoldsLocks()) return entry;
            }
            return null;
        }

        /// <summary>
        /// Adds locks to those of the command running on this thread. False when another command
        /// holds one of them: the command then runs again once all its locks are free, and the
        /// caller returns. Outside a command there is nothing to hold, and the answer is true.
        /// </summary>
        public bool TryAcquire(IEnumerable<Condition> locks)
        {
            lock (sync)
            {
                Entry entry = Current();
                if (entry == null) return true;
                List<Condition> wanted = locks.Where(c => c != null && !entry.Locks.Contains(c)).ToList();
                if (wanted.Any(c => Conflicts(c, entry)))
                {
                    entry.Locks.AddRange(wanted);
                    entry.Requeue = true;
                    return false;
                }
                entry.Locks.AddRange(wanted);
                return true;
            }
        }

        /// <summary>
        /// The command running on this thread keeps only the locks named, and lets the others go.
        /// </summary>
        public void Keep(IEnumerable<Condition> locks)
        {
            lock (sync)
            {
                Entry entry = Current();
                if (entry == null) return;
                entry.Locks.RemoveAll(c => !locks.Contains(c));
            }
            Pump();
        }

        /// <summary>
        /// Lets the command's locks go, now, or with untilCompleted once it has its final reply,
        /// for a command whose work goes on after its callback has returned.
        /// </summary>
        public void Release(ClusterCommand command, bool untilCompleted)
        {
            Entry entry;
            lock (sync)
            {
                entry = holding.FirstOrDefault(e => e.Command == command);
                if (entry == null) return;
                if (untilCompleted && command.IsPending())
                {
                    entry.Deferred = true;
                    if (command.TryRegisterCallback((c, reply) => { if (c.IsCompleted()) Release(c, false); })) return;
                }
                entry.Deferred = false;
                if (!entry.Running) holding.Remove(entry);
                else entry.Locks.Clear();
            }
            Pump();
        }

        /// <summary>
        /// The queue as text: the commands holding locks, then those waiting.
        /// </summary>
        public string d()
        {
            StringBuilder text = new StringBuilder();
            lock (sync)
            {
                foreach (Entry entry in holding) text.AppendLine(string.Format("  running {0} [{1}]", entry.Command.Message.GetText(), string.Join(", ", entry.Locks)));
                foreach (Entry entry in waiting) text.AppendLine(string.Format("  waiting {0} [{1}] since {2:T}", entry.Command.Message.GetText(), string.Join(", ", entry.Locks), entry.Queued));
            }
            return text.ToString();
        }

        /// <summary>
        /// The queue as XML elements, one per command.
        /// </summary>
        public string E()
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                lock (sync)
                {
                    foreach (Entry entry in holding.Concat(waiting))
                    {
                        writer.WriteStartElement("command");
                        writer.WriteAttributeString("name", entry.Command.Message.GetName() ?? "");
                        writer.WriteAttributeString("state", entry.Running || holding.Contains(entry) ? "running" : "waiting");
                        writer.WriteAttributeString("locks", string.Join(",", entry.Locks));
                        writer.WriteEndElement();
                    }
                }
            }
            return xml.ToString();
        }
    }
}
