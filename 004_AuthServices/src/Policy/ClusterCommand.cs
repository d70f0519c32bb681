global using ClientRequest = Policy.ClusterCommand;
using System.Collections.Generic;
using System.Threading;

namespace Policy
{
    /// <summary>
    /// A request being handled and the replies it gets (006 calls it ClientRequest). Replies go to
    /// the monitors and handlers; the final one completes the request and wakes its waiters.
    /// </summary>
    public class ClusterCommand
    {
        public delegate void MonitorCallback(ClusterCommand command, CommandMessage response);

        public delegate void SendHandler(ClusterCommand command, CommandMessage message);

        /// <summary>
        /// The request.
        /// </summary>
        public CommandMessage ann;
        /// <summary>
        /// The last reply.
        /// </summary>
        public CommandMessage ant;
        /// <summary>
        /// The monitor's session the request came in on.
        /// </summary>
        public App.Clustering.ClientSession bbo;
        private readonly object syncRoot = new object();
        private bool completed;
        private Thread owner;
        private readonly List<MonitorCallback> monitors = new List<MonitorCallback>();
        private SendHandler responseHandler, errorHandler, completeHandler;

        public ClusterCommand(CommandMessage request)
        {
            ann = request;
        }

        public CommandMessage Message => ann;
        public CommandMessage Request => ann;
        public CommandMessage bbp => ann;
        public CommandMessage Response => ant;

        /// <summary>
        /// Delivers a reply; a final one completes the request.
        /// </summary>
        public void a(CommandMessage response)
        {
            MonitorCallback[] callbacks;
            lock (syncRoot)
            {
                if (completed) return;
                ant = response;
                completed = response.IsFinal();
                callbacks = monitors.ToArray();
                Monitor.PulseAll(syncRoot);
            }
            foreach (MonitorCallback callback in callbacks) callback(this, response);
            if (responseHandler != null) responseHandler(this, response);
            if (completed && completeHandler != null) completeHandler(this, response);
        }

        public void ReplyWith(CommandMessage response) => a(response);
        public void Respond(CommandMessage response) => a(response);

        public void SendError(CommandMessage error)
        {
            if (errorHandler != null) errorHandler(this, error);
            a(error);
        }

        /// <summary>
        /// Replies with a final message of the given status and arguments.
        /// </summary>
        public void SendResponse(int code, params string[] data)
        {
            CommandMessage response = ann.B(true);
            response.A(code);
            response.d().AddRange(data);
            a(response);
        }

        public void A(int code, params string[] data) => SendResponse(code, data);
        public void Reply(int code, params string[] data) => SendResponse(code, data);
        public void Fail(int code, params string[] data) => SendResponse(code, data);

        public bool IsCompleted() { lock (syncRoot) return completed; }
        public bool A() => IsCompleted();
        public bool IsPending() => !IsCompleted();
        public bool B() => IsPending();

        /// <summary>
        /// Waits up to ms milliseconds (-1: for ever) for the final reply.
        /// </summary>
        public bool Wait(int ms)
        {
            lock (syncRoot)
            {
                while (!completed)
                {
                    if (!Monitor.Wait(syncRoot, ms)) return completed;
                }
                return true;
            }
        }

        public bool A(int ms) => Wait(ms);

        public void SetOwnerThread(Thread thread) => owner = thread;
        public void A(Thread thread) => owner = thread;
        public bool HoldsLocks() => owner == Thread.CurrentThread;

        /// <summary>
        /// Adds a callback for each further reply; false once the request is complete.
        /// </summary>
        public bool TryRegisterCallback(MonitorCallback callback)
        {
            lock (syncRoot)
            {
                if (completed) return false;
                monitors.Add(callback);
                return true;
            }
        }

        public bool TryAddMonitor(MonitorCallback callback) => TryRegisterCallback(callback);
        public bool D(MonitorCallback callback) => TryRegisterCallback(callback);
        public void C(MonitorCallback callback) => TryRegisterCallback(callback);

        public void SetResponseHandler(SendHandler handler) => responseHandler = handler;
        public void SetErrorHandler(SendHandler handler) => errorHandler = handler;
        public void SetCompleteHandler(SendHandler handler) => completeHandler = handler;
    }
}
