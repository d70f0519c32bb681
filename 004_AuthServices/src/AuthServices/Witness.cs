using Policy;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AuthServices
{
    /// <summary>
    /// Base class for cluster quorum witness implementations.
    /// </summary>
    public abstract class Witness : IDisposable
    {
        /// <summary>
        /// SyncRoot guards the state fields and is the monitor that WaitForState and Pause wait on.
        /// NotifyLock is always taken before SyncRoot, never after, so that state changes and their
        /// notifications go out one at a time and in order.
        /// </summary>
        protected object SyncRoot;
        protected object NotifyLock;
        protected SharePath Config;
        protected ConnectionPhase State;
        protected DateTime StateTime;
        protected string StatusMessage;
        protected Guid WitnessId;
        /// <summary>
        /// Seconds. Every wait converts it with "* 1000"; the default is 5, so 5000 ms.
        /// </summary>
        protected int Timeout;
        protected bool Confirmed;
        protected bool Suspended;

        private StateChangedHandler stateChanged;
        private LogHandler logged;
        public ContentChangedHandler ContentChanged;
        public CommandMessage Logger;

        private String lastError, lastErrorMessage;

        /// <summary>
        /// Adds a handler that is raised when the witness changes state.
        /// </summary>
        /// <remarks>
        /// The event handlers will execute with the interlock held and should
        /// avoid invoking other synchronous APIs that might cause deadlocks.
        /// </remarks>
        public void AddStateChanged(StateChangedHandler handler)
        {
            // Lock-free add: CompareExchange returns the value it found, and the loop retries
            // whenever another thread replaced the delegate between the read and the swap, so no
            // concurrent add or remove is lost.
            StateChangedHandler current, previous;
            current = this.stateChanged;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref this.stateChanged,
                    (StateChangedHandler)Delegate.Combine(previous, handler), previous);
            }
            while ((object)previous != (object)current);
        }

        /// <summary>
        /// Removes a handler for witness state changes.
        /// </summary>
        public void RemoveStateChanged(StateChangedHandler handler)
        {
            // Same retry loop as AddStateChanged. Removing a handler that was never added leaves
            // the delegate unchanged.
            StateChangedHandler current, previous;
            current = this.stateChanged;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref this.stateChanged,
                    (StateChangedHandler)Delegate.Remove(previous, handler), previous);
            }
            while ((object)previous != (object)current);
        }

        /// <summary>
        /// Adds a handler that is invoked when data can be logged.
        /// </summary>
        public void AddLogged(LogHandler handler)
        {
            // Same retry loop as AddStateChanged.
            LogHandler current, previous;
            current = this.logged;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref this.logged,
                    (LogHandler)Delegate.Combine(previous, handler), previous);
            }
            while ((object)previous != (object)current);
        }

        /// <summary>
        /// Removes a handler for logging.
        /// </summary>
        public void RemoveLogged(LogHandler handler)
        {
            // Same retry loop as AddStateChanged.
            LogHandler current, previous;
            current = this.logged;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref this.logged,
                    (LogHandler)Delegate.Remove(previous, handler), previous);
            }
            while ((object)previous != (object)current);
        }

        /// <summary>
        /// State of the witness together with an optional status message.
        /// </summary>
        public struct StatusReport
        {
            public ConnectionPhase State;
            public String Message;

            public StatusReport(ConnectionPhase state, String message = null)
            {
                State = state;
                Message = message;
            }
        }

        /// <summary>
        /// Delegate for witness state change handlers.
        /// </summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="state">State of the witness.</param>
        /// <param name="message">Status details (<c>null</c> if N/A).</param>
        public delegate void StateChangedHandler(Witness sender, ConnectionPhase state, String message);

        /// <summary>
        /// Delegate for <see cref="ContentChanged"/>.
        /// </summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="content">Content data.</param>
        public delegate void ContentChangedHandler(Witness sender, Byte[] content);

        /// <summary>
        /// Delegate for log handlers.
        /// </summary>
        /// <param name="code">Message code.</param>
        /// <param name="severity">Severity of the message.</param>
        /// <param name="format">Log message format.</param>
        /// <param name="args">Log message formatting arguments.</param>
        public delegate void LogHandler(Int32 code, Severity severity, String format, Object[] args);

        /// <summary>
        /// Constructs a new witness.
        /// </summary>
        /// <param name="config">Share path of the witness.</param>
        /// <param name="onStateChanged">Initial event handler for witness state
        /// changes.</param>
        /// <param name="onLog">Initial event handler for logging.</param>
        protected Witness(SharePath config, StateChangedHandler onStateChanged = null, LogHandler onLog = null)
        {
            SyncRoot = new Object();
            NotifyLock = new Object();
            // A new witness is Acquiring until its own work reports otherwise, so WaitForState
            // blocks right after construction.
            State = ConnectionPhase.Acquiring;
            StateTime = DateTime.Now;
            Timeout = 5;

            Config = config;

            if (onStateChanged != null)
                this.AddStateChanged(onStateChanged);
            if (onLog != null)
                this.AddLogged(onLog);
        }

        /// <remarks>
        /// Releases the witness.
        /// </remarks>
        ~Witness()
        {
            // Passes false; Dispose passes true and suppresses this finalizer.
            Release(false);
        }

        /// <summary>
        /// Read without SyncRoot, so the value may already be out of date when the caller uses it.
        /// </summary>
        public ConnectionPhase GetState()
        {
            return State;
        }

        public StatusReport GetStatus()
        {
            lock (SyncRoot)
            {
                return new StatusReport(State, StatusMessage);
            }
        }

        public void Dispose()
        {
            this.Release(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Waits while the witness is acquiring access or has failed.
        /// </summary>
        /// <param name="timeout">Milliseconds to wait; if zero, wait
        /// indefinitely.</param>
        /// <param name="until_active">Also keep waiting while the witness
        /// is denied.</param>
        public void WaitForState(Int32 timeout = 0, Boolean until_active = false)
        {
            // The start time is taken once, so the total wait is bounded by the timeout across all
            // wakeups and not restarted after each pulse.
            Clock now = Clock.Now();

            lock (SyncRoot)
            {
                // Loops because PulseAll also fires for message-only changes and for states that
                // still do not end the wait.
                while (State == ConnectionPhase.Acquiring || State == ConnectionPhase.Failed ||
                    (until_active && State == ConnectionPhase.Denied))
                {
                    if (timeout == 0)
                        Monitor.Wait(SyncRoot);
                    else
                    {
                        // Remaining time is recomputed per wakeup; with timeout 5000 and 1200 ms
                        // elapsed, the next wait is 3800 ms.
                        Int32 elapsed = (Clock.Now() - now).ToMilliseconds();
                        if (elapsed >= timeout)
                            throw new TimeoutException();
                        Monitor.Wait(SyncRoot, timeout - elapsed);
                    }
                }
            }
        }

        public virtual Boolean Matches(SharePath config)
        {
            return Config.Equals(config);
        }

        public virtual Boolean Conflicts(SharePath config)
        {
            return Config.IsSameShare(config);
        }

        public virtual Guid GetId()
        {
            return WitnessId;
        }

        public virtual void SetId(Guid id)
        {
            WitnessId = id;
        }

        public virtual Int32 GetTimeout()
        {
            return Timeout;
        }

        public virtual void SetTimeout(Int32 timeout)
        {
            Timeout = timeout;
        }

        public virtual Boolean IsSuspended()
        {
            return Suspended;
        }

        public virtual void SetSuspended(Boolean suspended)
        {
            Suspended = suspended;
        }

        /// <summary>
        /// Confirms access to the witness file.
        /// </summary>
        /// <remarks>
        /// If the witness is active, it is set back to acquiring access and
        /// marked as confirmed, so that its access is checked again.
        /// </remarks>
        public virtual void Confirm()
        {
            // Two phases: a dry run under SyncRoot alone decides whether a change is due, then the
            // change is applied under NotifyLock then SyncRoot.
            Boolean success = false;
            StatusReport state = new StatusReport(ConnectionPhase.Acquiring, "Confirming access");

            lock (SyncRoot)
            {
                if (State != ConnectionPhase.Active)
                    return;
                success = this.TryApply(state, false);
            }

            if (success)
            {
                lock (NotifyLock)
                {
                    lock (SyncRoot)
                    {
                        // The state may have changed while no lock was held, so it is checked
                        // again before applying.
                        if (State != ConnectionPhase.Active)
                            return;
                        success = this.TryApply(state, true);
                        if (success)
                            Confirmed = true;
                    }
                    if (success)
                        this.NotifyStateChanged();
                }
            }
        }

        /// <summary>
        /// The caller must hold SyncRoot. With apply false it only tells whether the report would
        /// change anything. A null message with an unchanged state counts as no change; a null
        /// message with a new state clears the old message.
        /// </summary>
        protected Boolean TryApply(StatusReport report, Boolean apply)
        {
            if (State != report.State)
            {
                if (apply)
                {
                    State = report.State;
                    StateTime = DateTime.Now;
                    StatusMessage = report.Message;
                    // Wakes WaitForState and Pause waiters.
                    Monitor.PulseAll(SyncRoot);
                }
                return true;
            }
            else if (report.Message != null && report.Message != StatusMessage)
            {
                if (apply)
                {
                    StatusMessage = report.Message;
                    Monitor.PulseAll(SyncRoot);
                }
                return true;
            }
            else
                return false;
        }

        protected void NotifyStateChanged()
        {
            if (stateChanged != null)
            {
                try
                {
                    stateChanged(this, State, StatusMessage);
                }
                catch (Exception e)
                {
                    // A throwing handler is logged and does not reach the caller or stop the state
                    // change.
                    this.ReportError(e);
                }
            }
        }

        /// <summary>
        /// Sets witness state (if appropriate) and invokes the
        /// state changed handlers (if there are any).
        /// </summary>
        /// <remarks>
        /// Not to be invoked with the interlock held.
        /// </remarks>
        protected void SetState(ConnectionPhase state, String format = null, params Object[] args)
        {
            Boolean success = false;

            // Formatting only happens when a format is given, so a message with no format ignores
            // args.
            if (format != null)
                format = string.Format(format, args);
            StatusReport report = new StatusReport(state, format);

            lock (SyncRoot)
            {
                // Confirm set this witness back to Acquiring; an Active report is ignored until
                // the worker clears Confirmed, so the file must be checked again first.
                if (Confirmed && state == ConnectionPhase.Active)
                    return;
                success = this.TryApply(report, false);
            }

            if (success)
            {
                lock (NotifyLock)
                {
                    lock (SyncRoot)
                    {
                        // Checked again because Confirmed may have been set while no lock was
                        // held.
                        if (Confirmed && state == ConnectionPhase.Active)
                            return;
                        success = this.TryApply(report, true);
                    }
                    if (success)
                        this.NotifyStateChanged();
                }
            }
        }

        /// <summary>
        /// Calls the log handlers (if any) with error severity.
        /// </summary>
        protected void Log(Int32 code, String format, params Object[] args)
        {
            if (logged != null)
                logged(code, Severity.Error, format, args);
        }

        /// <summary>
        /// Logs the exception unless it repeats the last one logged.
        /// </summary>
        protected void ReportError(Exception error)
        {
            String message = error.ToString();
            // Only a repeat of the immediately preceding error is dropped; the full text,
            // including the stack trace, must match.
            if (message == lastError)
                return;

            lastError = message;
            this.Log(1001, "Witness error: {0}", message);
        }

        protected void ReportErrorMessage(Exception error)
        {
            // Trailing line breaks are removed so the same message with different line endings
            // still counts as a repeat. It is tracked apart from ReportError.
            String message = error.Message.TrimEnd(new Char[] { '\r', '\n' });

            if (message == lastErrorMessage)
                return;

            lastErrorMessage = message;
            this.Log(1001, "Witness error: {0}", message);
        }

        /// <summary>
        /// Calls the log handlers (if any) with notice severity.
        /// </summary>
        protected void LogNotice(Int32 code, String format, params Object[] args)
        {
            if (logged != null)
                logged(code, Severity.Notice, format, args);
        }

        /// <summary>
        /// Calls the log handlers (if any) with the specified severity and parameters.
        /// </summary>
        protected void LogWith(Int32 code, Severity severity, String format, Object[] args)
        {
            if (logged != null)
                logged(code, severity, format, args);
        }

        /// <summary>
        /// Starts the background work of the witness.
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Called with true from Dispose and with false from the finalizer.
        /// </summary>
        protected abstract void Release(Boolean disposing);
    }
}
