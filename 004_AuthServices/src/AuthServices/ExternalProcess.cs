/*
 * Runs one child program and turns its redirected standard output into a single result for a
 * caller, through a small line protocol. Start launches the program under an optional start
 * timeout and hooks the process events. Output, error and exit notifications arrive on other
 * threads; they are queued under a shared lock and handed to a dispatcher, which runs Pump. Pump
 * handles queued lines in arrival order and processes the exit only after the queue is empty. A
 * state field moves from Launching through Running, Exiting and Exited to Closed, and other
 * threads wait on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AuthServices
{
    /// <summary>
    /// Every field that changes after Start is read and written under sync, and each state change
    /// is followed by PulseAll so that WaitForExited and WaitForClosed wake and recheck.
    /// </summary>
    internal class ExternalProcess
    {
        /// <summary>
        /// A completed handler receives the same CommandMessage that is then passed to ResultSink,
        /// so it sees the final exit code and info lines.
        /// </summary>
        public delegate void ProcessCompletedHandler(ExternalProcess process, global::Policy.CommandMessage result);
        public delegate void ProcessEventHandler(ExternalProcess process);
        public delegate void ProcessExitedHandler(ExternalProcess process, int exitCode);

        // Primary API

        static bool startTimedOut;
        /// <summary>
        /// Lock object for the state, queue and protocol fields, and the monitor that the wait
        /// methods block on.
        /// </summary>
        object sync;
        global::Cluster.ILogger logger;
        global::Cluster.ChildProcess process;
        global::Cluster.ProcessDispatcher dispatcher;

        /// <summary>
        /// Optional. When set it takes the result in Complete, and the start timeout only fires
        /// while it is non-null; Close sets it to null.
        /// </summary>
        public global::Policy.ClusterCommand ResultSink;

        public string FileName;
        public string Arguments;

        /// <summary>
        /// Reads the live process object, so this throws if called before Start has created it or
        /// after Close has cleared it.
        /// </summary>
        public int GetProcessId() // Only valid after the started handlers are triggered
        {
            return process.Id;
        }

        public global::Cluster.JobHandle JobHandle;
        public List<string> TempFiles;
        public List<IDisposable> disposables;
        /// <summary>
        /// Setting this turns on the Status/Info/Operation Finished protocol in HandleOutputLine,
        /// and the first config-update wait in Start.
        /// </summary>
        public bool CaptureOutput; // Only valid before running

        /// <summary>
        /// Moves forward only: Launching, then Running on the first Status line, Exiting once a
        /// result is fixed, Exited after Complete, and Closed at the end. Only Complete moves
        /// Exiting to Exited, and it asserts that the state is Exiting.
        /// </summary>
        enum ProcessState
        {
            Launching,
            Running,
            Exiting,
            Exited,
            Closed,
        }
        /// <summary>
        /// A value of zero or less means no start timeout, and no timer is created.
        /// </summary>
        public int TimeoutSeconds;
        public bool LogOutput;
        public bool LogErrors;

        ProcessState state;
        /// <summary>
        /// Holds the number from the latest "Status: N" line. The child's real exit code is used
        /// only if the process ends while still Launching, and the start failure path sets it to 1.
        /// </summary>
        int exitCode;
        List<string> infoLines;

        /// <summary>
        /// True from Start, when CaptureOutput is set, until the first "Configuration Updated"
        /// line, Status line while Running, or exit. Only the Launching paths raise the
        /// config-updated handlers.
        /// </summary>
        bool awaitingConfigUpdate;

        /// <summary>
        /// pumpScheduled means a Pump call is already queued on the dispatcher, so no more are
        /// queued. draining means a Pump is inside its loop, so a second one returns at once.
        /// </summary>
        bool pumpScheduled;
        bool draining;
        bool exitPending;

        /// <summary>
        /// Lines not yet handled, with true for standard error and false for standard output, in
        /// arrival order. A null line can appear here; it reaches the handlers, which skip it.
        /// </summary>
        List<Tuple<bool, string>> pendingLines;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ProcessEventHandler startedHandlers;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ProcessEventHandler configUpdatedHandlers;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ProcessCompletedHandler completedHandlers;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ProcessExitedHandler exitedHandlers;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ProcessEventHandler timeoutHandlers;

        // Event binding:

        public void AddStarted(ProcessEventHandler handler) { ProcessEventHandler tmp = startedHandlers, tmp2; do { tmp2 = tmp; ProcessEventHandler nv = (ProcessEventHandler)Delegate.Combine(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref startedHandlers, nv, tmp2); } while (tmp != tmp2); }
        /// <summary>
        /// Each Add/Remove pair below swaps the delegate in without a lock. It builds the combined
        /// or reduced delegate from a snapshot and installs it with CompareExchange, and retries if
        /// another thread changed the field in the meantime. Raising code copies the field to a
        /// local first, so it uses a stable invocation list.
        /// </summary>
        public void RemoveStarted(ProcessEventHandler handler) { ProcessEventHandler tmp = startedHandlers, tmp2; do { tmp2 = tmp; ProcessEventHandler nv = (ProcessEventHandler)Delegate.Remove(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref startedHandlers, nv, tmp2); } while (tmp != tmp2); }

        public void AddConfigUpdated(ProcessEventHandler handler) { ProcessEventHandler tmp = configUpdatedHandlers, tmp2; do { tmp2 = tmp; ProcessEventHandler nv = (ProcessEventHandler)Delegate.Combine(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref configUpdatedHandlers, nv, tmp2); } while (tmp != tmp2); }
        public void RemoveConfigUpdated(ProcessEventHandler handler) { ProcessEventHandler tmp = configUpdatedHandlers, tmp2; do { tmp2 = tmp; ProcessEventHandler nv = (ProcessEventHandler)Delegate.Remove(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref configUpdatedHandlers, nv, tmp2); } while (tmp != tmp2); }

        public void AddCompleted(ProcessCompletedHandler handler) { ProcessCompletedHandler tmp = completedHandlers, tmp2; do { tmp2 = tmp; ProcessCompletedHandler nv = (ProcessCompletedHandler)Delegate.Combine(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref completedHandlers, nv, tmp2); } while (tmp != tmp2); }
        public void RemoveCompleted(ProcessCompletedHandler handler) { ProcessCompletedHandler tmp = completedHandlers, tmp2; do { tmp2 = tmp; ProcessCompletedHandler nv = (ProcessCompletedHandler)Delegate.Remove(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref completedHandlers, nv, tmp2); } while (tmp != tmp2); }

        public void AddExited(ProcessExitedHandler handler) { ProcessExitedHandler tmp = exitedHandlers, tmp2; do { tmp2 = tmp; ProcessExitedHandler nv = (ProcessExitedHandler)Delegate.Combine(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref exitedHandlers, nv, tmp2); } while (tmp != tmp2); }
        public void RemoveExited(ProcessExitedHandler handler) { ProcessExitedHandler tmp = exitedHandlers, tmp2; do { tmp2 = tmp; ProcessExitedHandler nv = (ProcessExitedHandler)Delegate.Remove(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref exitedHandlers, nv, tmp2); } while (tmp != tmp2); }

        public void AddTimedOut(ProcessEventHandler handler) { ProcessEventHandler tmp = timeoutHandlers, tmp2; do { tmp2 = tmp; ProcessEventHandler nv = (ProcessEventHandler)Delegate.Combine(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref timeoutHandlers, nv, tmp2); } while (tmp != tmp2); }
        public void RemoveTimedOut(ProcessEventHandler handler) { ProcessEventHandler tmp = timeoutHandlers, tmp2; do { tmp2 = tmp; ProcessEventHandler nv = (ProcessEventHandler)Delegate.Remove(tmp2, handler); tmp = System.Threading.Interlocked.CompareExchange(ref timeoutHandlers, nv, tmp2); } while (tmp != tmp2); }

        // Constructor

        public ExternalProcess(global::Cluster.ILogger logger, global::Cluster.ProcessDispatcher dispatcher, global::Policy.ClusterCommand resultSink, string fileName = null, string arguments = null)
        {
            // No process is created here; until Start runs, process is null, and
            // FinishWithoutProcess depends on that.
            sync = new object();
            this.logger = logger;
            this.dispatcher = dispatcher;

            state = ProcessState.Launching;
            ResultSink = resultSink;

            LogOutput = false;
            LogErrors = false;
            JobHandle = null;
            TempFiles = new List<string>();

            pendingLines = new List<Tuple<bool, string>>();
            disposables = new List<IDisposable>();

            CaptureOutput = false;
            FileName = fileName;
            Arguments = arguments;
        }

        /// <summary>
        /// The first parsed token becomes FileName and the rest go back through ArgumentParser.A as
        /// Arguments. An input with no tokens fails at i[0].
        /// </summary>
        public void SetCommandLine(string commandLine) // Read the file name and arguments combined in one, so that it can be split.
        {
            List<string> i = new List<string>(global::Policy.ArgumentParser.j(commandLine));
            FileName = i[0];
            i.RemoveAt(0);
            Arguments = global::Policy.ArgumentParser.A(i);
        }

        /// <summary>
        /// Everything up to and including process.A runs under the optional timer. If anything
        /// throws before watcher.Started is set, a failed result is produced through the same
        /// Complete and Close path as a normal run, so the caller still gets exactly one result.
        /// </summary>
        public void Start()
        {
            TimeoutWatcher watcher = new TimeoutWatcher();
            watcher.Owner = this;
            watcher.Started = false;
            Timer t = null;

            try
            {
                // startTimedOut is static. Once any instance's timer has fired, every later Start
                // throws here before creating a process and goes straight to the failure path.
                if (startTimedOut) throw new TimeoutException();
                process = new global::Cluster.ChildProcess();
                process.StartInfo.FileName = FileName;
                process.StartInfo.Arguments = Arguments;
                // The child runs in this application's base directory, not in the current
                // directory of the host process.
                process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(this.OnExited);

                IntPtr jobObject = IntPtr.Zero;
                // JobHandle.B is called only when a handle was supplied; otherwise IntPtr.Zero is
                // passed on to process.A.
                if (JobHandle != null) jobObject = JobHandle.B();

                // This is set before any output can be read, so the first "Configuration Updated"
                // line is always recognised.
                if (CaptureOutput) awaitingConfigUpdate = true;
                if (LogOutput || CaptureOutput)
                {
                    process.StartInfo.RedirectStandardOutput = true;
                }
                if (LogErrors) process.StartInfo.RedirectStandardError = true;

                process.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(this.OnOutputData);
                process.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(this.OnErrorData);
                if (ResultSink != null) ResultSink.A((Thread)null);

                if (TimeoutSeconds > 0) // Timeout
                {
                    System.Threading.TimerCallback st = new System.Threading.TimerCallback(watcher.OnTimeout);
                    // Fires once, since a period of -1 disables repeats, after TimeoutSeconds *
                    // 1000 ms; for example, 30 gives 30000 ms.
                    t = new Timer(st, null, TimeoutSeconds * 1000, -1);
                }

                // The timer is armed before this call, so a hang inside it is what the watcher can
                // report.
                process.A(jobObject);

                // Detach the timeout so that the started handlers can now be triggered synchronously:
                watcher.Started = true;
                // Disposing the timer here, after Started is true, means a callback that is
                // already running sees Started and does nothing.
                if (t != null)
                {
                    t.Dispose();
                    t = null;
                }

                {
                    // Handler exceptions are passed to logger.A and not rethrown, so a faulty
                    // subscriber cannot send Start into its failure path.
                    ProcessEventHandler tmp = startedHandlers;
                    if (!(tmp == null)) { try { tmp(this); } catch (Exception ex) { logger.A(ex); } }
                }

                // Reading starts only after the started handlers have run, so a handler runs
                // before any output line is handled.
                if (LogOutput || CaptureOutput) process.BeginOutputReadLine();
                if (LogErrors) process.BeginErrorReadLine();
            }
            catch (Exception ar)
            {
                logger.A(ar);
                if (t != null) t.Dispose();
                // Once Started is true, the process exists and its exit path will finish the run,
                // so a late exception here is only passed to logger.A.
                if (!watcher.Started) // If we haven't started, do:
                {
                    lock (sync)
                    {
                        exitCode = 1;
                        infoLines = new List<string>();
                        infoLines.Add("Failed to start process: " + ar.ToString());
                        state = ProcessState.Exiting;
                    }
                    // Complete needs state Exiting, which was set under the lock above; the temp
                    // files are then deleted, and Close wakes any WaitForClosed caller.
                    Complete();
                    DeleteFiles(TempFiles);
                    Close();
                }
            }
        }

        /// <summary>
        /// Blocks until a result has been reported. Closed also counts, so a waiter cannot hang if
        /// Close runs first.
        /// </summary>
        public void WaitForExited()
        {
            lock (sync)
            {
                while (!(state == ProcessState.Exited || state == ProcessState.Closed)) Monitor.Wait(sync);
            }
        }
        /// <summary>
        /// Blocks until Close has run, which comes after temp files are deleted and handlers have
        /// run on the exit path.
        /// </summary>
        public void WaitForClosed()
        {
            lock (sync)
            {
                while (!(state == ProcessState.Closed)) Monitor.Wait(sync);
            }
        }

        /// <summary>
        /// Reports completion with no process. The state is moved to Exiting before Complete runs.
        /// </summary>
        public void FinishWithoutProcess()
        {
            // Only valid before Start has created a process; it reports a result with the current
            // exitCode and infoLines, and then closes.
            Trace.Assert(process == null);
            lock (sync)
            {
                state = ProcessState.Exiting;
                Monitor.PulseAll(sync);
            }
            Complete();
            Close();
        }

        // Events

        private void SchedulePump()
        {
            // Callers hold sync. After Close, nothing more is queued to the dispatcher.
            if (!pumpScheduled && state != ProcessState.Closed)
            {
                dispatcher.A(Pump, null);
                pumpScheduled = true;
            }
        }

        private void OnOutputData(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            string i = e.Data;
            lock (sync)
            {
                // The line is only queued here; handling happens in Pump on the dispatcher,
                // outside the reader thread.
                pendingLines.Add(new Tuple<bool, string>(false, i));
                SchedulePump();
            }
        }
        private void OnErrorData(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            string i = e.Data;
            lock (sync)
            {
                pendingLines.Add(new Tuple<bool, string>(true, i));
                SchedulePump();
            }
        }

        private void OnExited(object sender, EventArgs e)
        {
            // Exited can come before the last output lines: the end of the output is awaited first.
            ((System.Diagnostics.Process)sender).WaitForExit();
            // exitPending is raised only after the output has been drained, so Pump handles it
            // after every earlier line.
            lock (sync)
            {
                exitPending = true;
                SchedulePump();
            }
        }

        /// <summary>
        /// Only one Pump drains at a time. A second call while draining returns at once, because
        /// the running loop checks the queue again before it stops.
        /// </summary>
        private void Pump(object context)
        {
            lock (sync)
            {
                // Close calls Pump(null) directly. When nothing is scheduled or a drain is already
                // running, that call does nothing.
                if (draining || !pumpScheduled) return;
                draining = true;

                while (true)
                {
                    Trace.Assert(pumpScheduled);
                    Trace.Assert(draining);

                    if (pendingLines.Count > 0) // There are still lines in the queue
                    {
                        // The whole batch is taken and swapped for an empty list, so new lines can
                        // be queued while this batch runs with the lock released.
                        List<Tuple<bool, string>> sq = pendingLines;
                        pendingLines = new List<Tuple<bool, string>>();
                        // The lock is released while handlers run, because HandleOutputLine takes
                        // sync itself and raises outside handlers. The finally block takes it back
                        // before the loop checks the queue again.
                        Monitor.Exit(sync);

                        try
                        {
                            try
                            {
                                foreach (Tuple<bool, string> i in sq)
                                {
                                    if (!i.Item1) this.HandleOutputLine(i.Item2);
                                    else this.HandleErrorLine(i.Item2);
                                }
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
                    else if (exitPending) // There are no more lines in the queue, and we haven't handled the exit yet.
                    {
                        // Cleared before the lock is released, so the exit is handled only once,
                        // even if more events are scheduled while HandleExit runs.
                        exitPending = false;
                        Monitor.Exit(sync);
                        try
                        {
                            try
                            {
                                this.HandleExit();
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

                        // More lines may have come in meanwhile, so go through the loop again.
                    }
                    else
                    {
                        // Both flags are cleared in the same locked step that finds nothing left
                        // to do. Any later event therefore schedules a fresh Pump.
                        pumpScheduled = false;
                        draining = false;
                        break;
                    }
                }
            }
        }

        private void HandleOutputLine(string line)
        {
            // Null or empty lines are dropped before the protocol and logging, including the null
            // that marks the end of a stream.
            if (string.IsNullOrEmpty(line)) return;
            if (CaptureOutput)
            {
                bool configUpdated = false;
                bool finished = false;
                lock (sync)
                {
                    int ah;
                    switch (state)
                    {
                        case ProcessState.Launching:
                            // Substring(8) skips "Status: ", so "Status: 3" sets exitCode to 3 and
                            // moves to Running with an empty info list. A line whose number fails
                            // int.TryParse is ignored.
                            if (line.StartsWith("Status: ") && int.TryParse(line.Substring(8), out ah))
                            {
                                exitCode = ah;
                                infoLines = new List<string>();
                                state = ProcessState.Running;
                                Monitor.PulseAll(sync);
                            }
                            else if (awaitingConfigUpdate && line == "Configuration Updated") // (even if not running)
                            {
                                // The handlers are raised after the lock is released, using this
                                // flag, so they never run while sync is held.
                                configUpdated = true;
                                awaitingConfigUpdate = false;
                                Monitor.PulseAll(sync);
                            }
                            break;
                        case ProcessState.Running:
                            // A later Status line replaces the code and starts a new info list;
                            // earlier Info lines are dropped.
                            if (line.StartsWith("Status: ") && int.TryParse(line.Substring(8), out ah))
                            {
                                exitCode = ah;
                                infoLines = new List<string>();

                                if (awaitingConfigUpdate)
                                {
                                    awaitingConfigUpdate = false;
                                    Monitor.PulseAll(sync);
                                }
                            }
                            else if (line.StartsWith("Info: "))
                            {
                                // "Info: " is six characters, so "Info: ok" adds "ok" to the
                                // result.
                                infoLines.Add(line.Substring(6));
                            }
                            else if (line == "Operation Finished")
                            {
                                // Once the state is Exiting, later protocol lines fall through the
                                // switch, and HandleExit takes no action except to wait for the
                                // result.
                                state = ProcessState.Exiting;
                                finished = true;

                                Monitor.PulseAll(sync);
                            }
                            break;
                    }
                }
                // Complete runs outside the lock because it calls the completed handlers and
                // ResultSink, and only then takes sync to move to Exited.
                if (configUpdated) RaiseConfigUpdated();
                if (finished) Complete();
            }

            global::Cluster.ILogger lg = logger;
            // Output lines are logged whether or not they were protocol lines.
            if (LogOutput && lg != null && !string.IsNullOrEmpty(line)) lg.A(1005, "{0}", line);
        }

        private void HandleErrorLine(string line)
        {
            global::Cluster.ILogger lg = logger;
            // Error lines are only logged and never affect the result.
            if (LogErrors && lg != null && !string.IsNullOrEmpty(line)) lg.B(1005, "{0}", line);
        }

        private void HandleExit()
        {
            // finished becomes true only when this exit is what ends the run. If "Operation
            // Finished" already did that, the state is Exiting or Exited and the switch does
            // nothing.
            bool configUpdated = false;
            bool finished = false; // Sometimes we complete without "Operation Finished"
            lock (sync)
            {
                switch (state)
                {
                    case ProcessState.Launching:
                        if (awaitingConfigUpdate) // Even if not yet running the primary operation...
                        {
                            awaitingConfigUpdate = false;
                            configUpdated = true;
                        }
                        // No Status line was seen, so the child's own exit code is used, with a
                        // single info line such as "Process exited with code 2".
                        exitCode = process.ExitCode;
                        infoLines = new List<string>();
                        infoLines.Add("Process exited with code " + exitCode);
                        state = ProcessState.Exiting;
                        finished = true;

                        Monitor.PulseAll(sync);
                        break;
                    case ProcessState.Running:
                        // A Status code was seen but no "Operation Finished". The Status code is
                        // kept, and a generic line is added only if there were no Info lines.
                        if (!infoLines.Any()) infoLines.Add("Process exited with code " + exitCode);
                        state = ProcessState.Exiting;
                        finished = true;

                        Monitor.PulseAll(sync);
                        break;
                }
            }
            if (configUpdated) RaiseConfigUpdated();

            // Otherwise Complete ran earlier during this drain, and WaitForExited returns as soon
            // as the state is Exited.
            if (finished) Complete(); else WaitForExited();

            {
                ProcessExitedHandler tmp = exitedHandlers;
                if (!(tmp == null)) { try { tmp(this, exitCode); } catch (Exception ex) { logger.A(ex); } }
            }

            // The exited handlers run before the temp files are deleted, so they can still read
            // the files.
            DeleteFiles(TempFiles);
            Close();
        }

        private void RaiseConfigUpdated()
        {
            {
                ProcessEventHandler tmp = configUpdatedHandlers;
                if (!(tmp == null)) { try { tmp(this); } catch (Exception ex) { logger.A(ex); } }
            }
        }

        /// <summary>
        /// The message is built from exitCode and infoLines as they are now. Callers set state to
        /// Exiting first, because the assertion below depends on it.
        /// </summary>
        private void Complete()
        {
            global::Policy.CommandMessage result = new global::Policy.CommandMessage(global::Policy.LogLevel.a);
            result.a(true);
            result.A(exitCode);
            if (infoLines != null) result.d().AddRange(infoLines);

            {
                ProcessCompletedHandler tmp = completedHandlers;
                if (!(tmp == null)) { try { tmp(this, result); } catch (Exception ex) { logger.A(ex); } }
            }

            // Exceptions thrown by the sink are discarded, so the state still reaches Exited and
            // waiters are released.
            if (ResultSink != null)
            {
                try
                {
                    ResultSink.a(result);
                }
                catch
                {
                }
            }

            lock (sync)
            {
                // Complete must run exactly once per run; a second call would find the state
                // Exited and fail this assertion.
                Trace.Assert(state == ProcessState.Exiting);
                state = ProcessState.Exited;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Safe to call more than once for the state change, but the fields it clears are not
        /// restored.
        /// </summary>
        private void Close()
        {
            lock (sync)
            {
                if (state != ProcessState.Closed)
                {
                    state = ProcessState.Closed;
                    Monitor.PulseAll(sync);
                }
            }

            // Pump is called once more here; it does nothing when no drain is scheduled or one is
            // already running.
            Pump(null);

            global::Cluster.ChildProcess jp = process;
            // The process is disposed before the field is cleared, and the logger, sink, job
            // handle and extra disposables are released after it.
            if (jp != null) jp.Dispose();

            logger = null;
            process = null;
            ResultSink = null;
            if (JobHandle != null) JobHandle.Dispose();
            if (disposables != null)
            {
                foreach (IDisposable iguana in disposables) if (iguana != null) iguana.Dispose();
                disposables = null;
            }
        }

        // Diagnostics:

        public override string ToString()
        {
            global::Cluster.ChildProcess proc = process;
            if (proc != null) return string.Format("ExternalProcess (pid {2}): {0} {1}", FileName, Arguments, proc.Id);
            else return string.Format("ExternalProcess: {0} {1}", FileName, Arguments);
        }

        public string StateXml()
        {
            global::Cluster.ChildProcess proc = process;
            switch (state)
            {
                // A process Id of 0 or less counts as still starting; a positive Id is reported as
                // a pid attribute.
                case ProcessState.Launching:
                case ProcessState.Running:
                    if (proc == null)
                        return string.Format("<proc state=\"unstarted\">{0} {1}</proc>", FileName, Arguments);
                    else if (proc.Id <= 0)
                        return string.Format("<proc state=\"starting\">{0} {1}</proc>", FileName, Arguments);
                    else
                        return string.Format("<proc state=\"running\" pid=\"{2}\">{0} {1}</proc>", FileName, Arguments, proc.Id);
                case ProcessState.Exiting:
                case ProcessState.Exited:
                    // Exiting and Exited print the same output; the pid is added only while a
                    // process object with a positive Id still exists.
                    if ((proc != null) && (proc.Id > 0))
                        return string.Format("<proc state=\"complete\" pid=\"{2}\">{0} {1}</proc>", FileName, Arguments, proc.Id);
                    else
                        return string.Format("<proc state=\"complete\">{0} {1}</proc>", FileName, Arguments);
                case ProcessState.Closed:
                    return string.Format("<proc state=\"complete\">{0} {1}</proc>", FileName, Arguments);
                default:
                    return "Unknown state";

            }
        }

        // Support:

        public static void DeleteFiles(System.Collections.Generic.IEnumerable<string> paths)
        {
            // A null list does nothing. Each delete has its own try, so one locked or missing file
            // does not stop the rest.
            if (paths != null)
            {
                foreach (string da in paths)
                {
                    try
                    {
                        System.IO.File.Delete(da);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// One watcher per Start call. Started is set by Start after process.A returns, and the
        /// timer callback reads it.
        /// </summary>
        private sealed class TimeoutWatcher
        {
            public bool Started;
            public ExternalProcess Owner;
            internal void OnTimeout(object context)
            {
                // It fires only when launch has not finished and a ResultSink is still set; after
                // a normal start it does nothing.
                if (!Started && Owner.ResultSink != null)
                {
                    // This flag is static, so it affects every instance, not just this one, and
                    // nothing in the class clears it. timeoutHandlers is then raised without a try
                    // block.
                    startTimedOut = true;
                    {
                        ProcessEventHandler tmp = Owner.timeoutHandlers;
                        if (!(tmp == null)) tmp(Owner);
                    }
                }
            }
        }
    }
}
