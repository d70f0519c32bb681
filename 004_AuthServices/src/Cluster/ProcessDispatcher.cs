using System;
using System.Collections.Generic;
using System.Threading;

namespace Cluster
{
    /// <summary>
    /// One thread that runs the callbacks queued on it, one at a time, in order (ExternalProcess
    /// hands it its output and exit; the coordinator its own work). A() starts the thread; Dispose
    /// lets it run what is queued, then ends it. A RetryTimer armed on it with A(timer, ms) queues
    /// its callback here once the time is up; A(timer) disarms it.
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

        /// <summary>
        /// Arms the timer: after ms milliseconds (0: at once) its callback is queued here with its
        /// state. An armed timer is moved to the new time.
        /// </summary>
        public void A(RetryTimer timer, int ms)
        {
            lock (sync)
            {
                if (stopping) return;
                if (timer.timer != null) timer.timer.Dispose();
                timer.owner = this;
                timer.timer = new Timer(Fire, timer, Math.Max(ms, 0), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Disarms the timer; false while its callback is queued or running (it is then the
        /// callback's to arm it again), else true.
        /// </summary>
        public bool A(RetryTimer timer)
        {
            lock (sync)
            {
                if (timer == null || timer.running) return false;
                if (timer.timer != null && timer.owner == this) timer.timer.Dispose();
                timer.timer = null;
                return true;
            }
        }

        private void Fire(object state)
        {
            RetryTimer timer = (RetryTimer)state;
            lock (sync)
            {
                if (timer.owner != this || timer.timer == null) return;
                timer.timer.Dispose();
                timer.timer = null;
                timer.running = timer.A != null;
            }
            if (timer.A != null) A(state => { try { timer.A(state); } finally { lock (sync) timer.running = false; } }, timer.cez);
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
