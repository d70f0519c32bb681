using System;
using System.Collections.Generic;
using System.Threading;

namespace Cluster
{
    /// <summary>
    /// One thread that runs the callbacks queued on it, one at a time, in order (ExternalProcess
    /// hands it its output and exit; the coordinator its own work). A() starts the thread; Dispose
    /// lets it run what is queued, then ends it.
    /// </summary>
    public class ProcessDispatcher : IDisposable
    {
        public delegate void PumpCallback(object state);

        private readonly object sync = new object();
        private readonly Queue<Tuple<PumpCallback, object>> queue = new Queue<Tuple<PumpCallback, object>>();
        private Thread thread;
        private bool stopping;

        public void A()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "ProcessDispatcher" };
            thread.Start();
        }

        public void A(PumpCallback callback, object state)
        {
            lock (sync)
            {
                queue.Enqueue(Tuple.Create(callback, state));
                Monitor.Pulse(sync);
            }
        }

        private void Run()
        {
            while (true)
            {
                Tuple<PumpCallback, object> item;
                lock (sync)
                {
                    while (queue.Count == 0 && !stopping)
                        Monitor.Wait(sync);
                    if (queue.Count == 0)
                        return;
                    item = queue.Dequeue();
                }
                item.Item1(item.Item2);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                stopping = true;
                Monitor.Pulse(sync);
            }
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }
    }
}
