using System.Threading;

namespace Cluster
{
    /// <summary>
    /// A one-shot timer whose callback A runs, with state cez, on the ProcessDispatcher that armed
    /// it (ProcessDispatcher.A(timer, ms) arms, A(timer) disarms).
    /// </summary>
    public class RetryTimer
    {
        public ProcessDispatcher.PumpCallback A;
        public object cez;
        internal ProcessDispatcher owner;
        internal Timer timer;
        internal bool running;
    }
}
