/*
 * Samples per-process and system-wide counters from a pluggable CounterProvider on a background
 * thread and turns successive readings into rates and percentages. Run holds _sync for its whole
 * life, releasing it only inside WaitForPulse. Each cycle calls TakeSample to rotate the current
 * reading into _previous and compute the elapsed time before ComputeSystemSample and the
 * SampleReady callback run. ComputeServiceSamples and ComputeProcessSample read the same
 * _current/_previous pair, so they need a prior TakeSample that returned true. SQL Server
 * instances also pass through SampleSink objects kept in two generations, disposed once a sample
 * goes by without them being applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using App.Networking;

namespace Monitoring
{
    public class PerformanceSampler : IDisposable  // takes periodic samples from the counter provider
    {
        //
        // Event and delegate forward declarations
        //

        public delegate void LogHandler(int id, string format, object[] args);

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        private LogHandler _logHandler;

        public delegate void SampleReadyHandler(PerformanceSampler sampler, EndpointHelper sample);

        //
        // Private data
        //

        private const long UpdatePeriod = 20000000;  // in units of 100ns intervals
        private ulong _previousTime;  // time of the previous sample
        private ulong _currentTime;  // time of the most recent sample
        private ulong _elapsed;  // time between the current and previous samples
        private Dictionary<uint, ProcessRecord> _previous;  // the previous sample's process hierarchy
        private Dictionary<uint, ProcessRecord> _current;  // the current sample's process hierarchy
        private Dictionary<string, SampleSink> _currentSinks;  // the sinks used during the current sample
        private Dictionary<string, SampleSink> _previousSinks;  // the sinks of the previous sample; those not used again are disposed after the next sample
        internal CounterProvider Counters;
        /// <summary>
        /// Running byte total last reported by ReadSystemSample; zero until the first system
        /// sample, which therefore reports a zero byte rate.
        /// </summary>
        private ulong _lastIoBytes;
        private Thread _thread;  // the sampling thread

        //
        // Locking
        //

        private object _sync;  // sync object for sampler thread
        /// <summary>
        /// Set by Stop under _sync; Run checks it on each loop.
        /// </summary>
        private bool _stopping;  // true if sampler is exiting
        public SampleReadyHandler SampleReady;  // the client's callback

        /// <summary>
        /// Used as the wait timeout in Run, so a change takes effect on the next wait; the
        /// constructor sets 1000.
        /// </summary>
        public int SampleIntervalMs;  // the sampling period, in ms.

        //
        // Constructor/destructor
        //

        public static uint ProcessorCount()
        {
            return CounterProvider.ProcessorCount;
        }

        public static uint TotalMemoryMb()
        {
            return CounterProvider.TotalMemoryMb;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public DateTime GetCurrentTime()
        {
            return Counters.GetCurrentTime();
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public object GetSyncRoot()
        {
            return _sync;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public void AddLogHandler(LogHandler handler)
        {
            // Lock-free add: combine with a snapshot of the field and publish it with
            // CompareExchange, retrying when another thread replaced the delegate in between so no
            // handler is lost.
            LogHandler local = _logHandler;
            LogHandler comparand;
            do
            {
                comparand = local;
                LogHandler value = (LogHandler)global::System.Delegate.Combine((global::System.Delegate)comparand, (global::System.Delegate)handler);
                local = global::System.Threading.Interlocked.CompareExchange<LogHandler>(ref _logHandler, value, comparand);
            }
            while (local != comparand);
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public void RemoveLogHandler(LogHandler handler)
        {
            // Same retry loop as AddLogHandler, removing the handler from the snapshot instead.
            LogHandler local = _logHandler;
            LogHandler comparand;
            do
            {
                comparand = local;
                LogHandler value = (LogHandler)global::System.Delegate.Remove((global::System.Delegate)comparand, (global::System.Delegate)handler);
                local = global::System.Threading.Interlocked.CompareExchange<LogHandler>(ref _logHandler, value, comparand);
            }
            while (local != comparand);
        }

        internal void Log(int id, string format, params object[] args)
        {
            if (_logHandler != null)
                _logHandler(id, format, args);
        }

        /// <summary>
        /// Changing this before constructing a sampler selects another provider; the type needs a
        /// public parameterless constructor and must derive from CounterProvider.
        /// </summary>
        public static System.Type CounterProviderType = typeof(global::Platform.Linux.LinuxStatsProvider);   // the counter provider to create

        public PerformanceSampler()
        {
            System.Type[] type = new System.Type[0];
            object[] params2 = new object[0];
            // An empty type array asks reflection for the parameterless constructor.
            Counters = (CounterProvider)CounterProviderType.GetConstructor(type).Invoke(params2);
            // Provider log messages are routed through this sampler's handler list.
            Counters.Logger = new CounterProvider.LogCallback(Log);
            _sync = new object();
            _stopping = false;
            SampleIntervalMs = 1000;
            _currentSinks = new Dictionary<string, SampleSink>();
            _previousSinks = new Dictionary<string, SampleSink>();
        }

        ~PerformanceSampler()
        {
            ReleaseResources(false);
        }
        public void Dispose()
        {
            ReleaseResources(true);
            System.GC.SuppressFinalize(this);
        }
        protected virtual void ReleaseResources(bool disposing)  // disposes the sampler object
        {
            // Stopping first keeps the sampler thread from using Counters or the sinks while they
            // are disposed.
            Stop();  // stop the sampler thread

            Counters.Dispose();

            foreach (IDisposable sink in _currentSinks.Values)
            {
                if (sink != null)
                    sink.Dispose();
            }
            // A sink can sit in either generation, so both are disposed.
            foreach (IDisposable sink in _previousSinks.Values)
            {
                if (sink != null)
                    sink.Dispose();
            }
        }

        private void LinkChildren(Dictionary<uint, ProcessRecord> records)
        {
            // Attach each record to its parent's list of children when the parent did not start later than the child

            foreach (ProcessRecord child in records.Values)
            {
                // Records that name themselves as parent, or whose parent is missing from this
                // reading, stay roots.
                if (child.ParentId != child.ProcessId && records.ContainsKey(child.ParentId))
                {
                    ProcessRecord parent = records[child.ParentId];
                    // A parent that started after the child cannot be its real parent, which
                    // happens when a process id has been reused.
                    if (parent.Timestamp <= child.Timestamp)
                    {
                        if (parent.Children == null)
                            parent.Children = new List<ProcessRecord>();
                        parent.Children.Add(child);
                    }
                }
            }
        }

        public bool TakeSample()  // samples the counters of all processes
        {
            // The rotation happens before the read, so after a failed read _previous and _current
            // hold the same reading and the method reports false.
            _previousTime = _currentTime;
            _previous = _current;
            try
            {
                _current = Counters.ReadCounters(out _currentTime);
            }
            catch
            {
                return false;
            }

            LinkChildren(_current);
            // The first reading has nothing to diff against; Run relies on this call to prime the
            // sampler.
            if (_previous == null)
                return false;

            // Sums the CPU time used by every process since the previous reading; a process not
            // seen before counts its whole CPU time.
            ulong count = 0;
            foreach (ProcessRecord record in _current.Values)
            {
                if (_previous.ContainsKey(record.ProcessId))
                    count += (record.Snapshot.CpuTime - _previous[record.ProcessId].Snapshot.CpuTime);
                else
                    count += record.Snapshot.CpuTime;
            }

            _elapsed = _currentTime - _previousTime;
            // Elapsed is raised to at least that CPU total, which keeps per-process CPU shares
            // bounded when the clock delta is shorter than the counted CPU time.
            if (_elapsed < count)
                _elapsed = count;

            // Dispose the sinks that were not used again during the last sample
            foreach (IDisposable sink in _previousSinks.Values)
            {
                if (sink != null)
                    sink.Dispose();
            }
            _previousSinks.Clear();

            // Sinks reused since the last rotation sit in _currentSinks; they become the previous
            // generation and must be applied again before the next TakeSample to survive.
            _previousSinks = _currentSinks;
            _currentSinks = new Dictionary<string, SampleSink>();

            return true;
        }

        public EndpointHelper ComputeProcessSample(uint processId, Dictionary<uint, ThreadStat> threadStats = null)  // returns the current sample for the process
        {
            EndpointHelper result;
            ulong cpu_busy_delta = 0;
            ulong user_mode_busy_delta = 0;
            ulong total_bytes_busy_delta = 0;
            ulong total_bytes_total_delta = 0;
            ulong total_working_set = 0;
            ulong queue_length = 0;
            uint total_cpu_count = 0;

            // Without precomputed statistics a single-process read is made; ComputeServiceSamples
            // passes one shared dictionary instead.
            if (threadStats == null)
            {
                HashSet<uint> ids = new global::System.Collections.Generic.HashSet<uint>();
                ids.Add(processId);
                threadStats = Counters.ReadThreadStats(ids);
            }

            // processId must be in the current reading; ProcessSnapshot is a struct, so counters
            // is a copy.
            ProcessSnapshot counters = _current[processId].Snapshot;

            if (threadStats.ContainsKey(processId))
            {
                counters.IoBytes = threadStats[processId].ByteCount;
                counters.ThreadCount = threadStats[processId].ThreadCount;
                // Writing the copy back stores the thread byte count and thread count in the
                // current reading, so the next sample's delta starts from them.
                _current[processId].Snapshot = counters;
            }

            total_bytes_busy_delta += counters.PeakWorkingSet;
            total_bytes_total_delta += counters.WorkingSet;

            total_cpu_count = counters.ThreadCount;

            if (!_previous.ContainsKey(processId))
            {  // first sample, so take the values accumulated since the process started
                cpu_busy_delta += counters.UserTime;
                user_mode_busy_delta += counters.CpuTime;
                total_working_set += counters.IoCount;
                queue_length += counters.IoBytes;
            }
            else
            {
                ProcessSnapshot prior_counters = _previous[processId].Snapshot;

                // A delta counts only when the counter grew; a lower value, as after a process id
                // is reused, contributes zero instead of wrapping the unsigned subtraction.
                if (counters.UserTime > prior_counters.UserTime)
                    cpu_busy_delta += counters.UserTime - prior_counters.UserTime;
                if (counters.CpuTime > prior_counters.CpuTime)
                    user_mode_busy_delta += counters.CpuTime - prior_counters.CpuTime;
                if (counters.IoCount > prior_counters.IoCount)
                    total_working_set += counters.IoCount - prior_counters.IoCount;
                if (counters.IoBytes > prior_counters.IoBytes)
                    queue_length += counters.IoBytes - prior_counters.IoBytes;
            }

            result = new EndpointHelper();
            // UserLoad is the UserTime delta converted to a per-second figure and divided by a
            // further 1024.
            result.UserLoad = (uint)(cpu_busy_delta * 10000000 / (_elapsed * 1024));
            // CpuPercent comes from the CpuTime delta: 5000000 over an elapsed 20000000 gives 25.
            result.CpuPercent = (double)(user_mode_busy_delta * 100) / _elapsed;
            result.PeakWorkingSetKb = (uint)(total_bytes_busy_delta / 1024);
            result.WorkingSetKb = (uint)(total_bytes_total_delta / 1024);

            // Snapshot times are in 100 ns units, so multiplying by 10000000 gives per-second
            // rates: an IoCount delta of 50 over an elapsed 20000000 (2 s) yields an IoRate of 25.
            result.IoRate = (uint)(total_working_set * 10000000 / _elapsed);

            result.ThreadCount = total_cpu_count;
            result.IoByteRate = queue_length * 10000000 / _elapsed;
            if (result.CpuPercent > 100)
                result.CpuPercent = 100;  // the sampling interval may be too small -- smooth it over.

            // The byte rate is capped at 2^40 bytes per second.
            if (result.IoByteRate > 1099511627776)
                result.IoByteRate = 1099511627776;

            return result;
        }

        public EndpointHelper ApplyHandle(string name, uint processId, EndpointHelper sample)  // lets the sink of the named instance modify the sample
        {
            try
            {
                SampleSink sink;
                // A sink from the previous generation is moved to the current one, which keeps it
                // from being disposed at the next TakeSample.
                if (_previousSinks.TryGetValue(name, out sink))
                {  // existing sink that continues into the next sample
                    _previousSinks.Remove(name);
                    _currentSinks.Add(name, sink);
                }
                else if (!_currentSinks.TryGetValue(name, out sink))
                {
                    //
                    // need to create it
                    //

                    sink = Counters.OpenHandle(name, processId);
                    // A null sink from OpenHandle is cached too, so the handle is not reopened
                    // while the name keeps being applied each sample; the sample then passes
                    // through unchanged.
                    _currentSinks.Add(name, sink);
                }

                if (sink != null)
                {
                    return sink.Apply(sample);
                }
                else
                {
                    return sample;
                }
            }
            catch
            {
                // Any failure in opening or applying yields a new default EndpointHelper instead
                // of the input sample.
                EndpointHelper empty;
                empty = new EndpointHelper();
                return empty;
            }
        }

        /*
            This is an optimization for calculating many processes at once -- the thread statistics are read once
            for all the processes.
        */

        public Dictionary<string, EndpointHelper> ComputeServiceSamples(IEnumerable<string> names)
        {
            Dictionary<string, uint[]> processIdsByName;
            Dictionary<uint, ThreadStat> threadStats = new Dictionary<uint, ThreadStat>();
            Dictionary<string, EndpointHelper> results = new Dictionary<string, EndpointHelper>();

            // Names with no mapping are skipped below and get no entry in the result.
            processIdsByName = Counters.MapProcessIds(names);

            // Retrieve the common set of PIDs in a single pass for all the processes
            global::System.Collections.Generic.HashSet<uint> processIds = new global::System.Collections.Generic.HashSet<uint>();
            foreach (uint[] ids in processIdsByName.Values)
            {
                foreach (uint id in ids)
                    processIds.Add(id);
            }
            // The provider is asked once for the union of all ids, and not at all when no name
            // matched a process.
            if (processIds.Any())
                threadStats = Counters.ReadThreadStats(processIds);

            foreach (string name in names)
            {
                if (!processIdsByName.ContainsKey(name))
                    continue;

                // SQL Server service names are either "MSSQLSERVER" or "MSSQL$" followed by the
                // instance name, which becomes the sink key.
                bool isSqlInstance = name.StartsWith("MSSQL$") || name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
                EndpointHelper total;
                total = new EndpointHelper();

                foreach (uint processId in processIdsByName[name])
                {
                    EndpointHelper sample = ComputeProcessSample(processId, threadStats);
                    if (isSqlInstance)
                    {
                        // Clearing the flag limits the sink to the first process of the name, so
                        // its value is not added once per process.
                        isSqlInstance = false;
                        global::System.String instanceName = name.StartsWith("MSSQL$") ? name.Substring(6) : name;
                        sample = ApplyHandle(instanceName, processId, sample);
                    }
                    total.Add(sample);
                }
                // The sum across several processes can exceed 100%, so it is capped like a single
                // process.
                if (total.CpuPercent > 100)
                    total.CpuPercent = 100;

                // Add throws if names contains the same name twice.
                results.Add(name, total);
            }
            return results;
        }

        public EndpointHelper ComputeSystemSample()  // calculates a summary sample for the whole system. Must be preceded by a TakeSample() call
        {
            EndpointHelper summary;
            summary = Counters.ReadSystemSample();
            ulong total_user = 0;
            // System rates are scaled by the provider's TickRate instead of the fixed 10000000
            // used per process.
            uint total_cpu_count = Counters.TickRate;

            if (_elapsed == 0)
                throw new global::System.Exception("Performance counter sampling interval too short");

            // Requires process id 0 in both readings. With an idle delta of 15000000 over an
            // elapsed 20000000, CpuPercent is 100 - 75 = 25.
            total_user = _current[0].Snapshot.CpuTime - _previous[0].Snapshot.CpuTime;  // the idle process (pid zero)
            summary.CpuPercent = 100 - ((double)(100 * total_user) / _elapsed);
            if (summary.CpuPercent > 100)
                summary.CpuPercent = 100;  // the sampling interval may be too small -- smooth it over.

            ulong count = 0;
            ulong count2 = 0;
            // Sums UserTime and IoCount deltas over all current processes; processes new in this
            // reading count their whole totals.
            foreach (uint processId in _current.Keys)
            {
                ulong sysbusy = _current[processId].Snapshot.UserTime;
                ulong qlen = _current[processId].Snapshot.IoCount;
                if (_previous.ContainsKey(processId))
                {
                    sysbusy -= _previous[processId].Snapshot.UserTime;
                    qlen -= _previous[processId].Snapshot.IoCount;
                }
                count2 += sysbusy;
                count += qlen;
            }

            summary.UserLoad = (uint)((count2 * total_cpu_count) / (_elapsed * 1024));
            summary.IoRate = (uint)((count * total_cpu_count) / _elapsed);

            ulong d;
            d = 0;

            // ReadSystemSample's IoByteRate is treated as a running byte total: its growth since
            // the last call, scaled by TickRate over elapsed, becomes the rate, and a total that
            // did not grow gives zero.
            if (_lastIoBytes > 0)
            {
                if (summary.IoByteRate > _lastIoBytes)
                    d = (uint)((summary.IoByteRate - _lastIoBytes) * total_cpu_count / _elapsed);
            }

            _lastIoBytes = summary.IoByteRate;
            summary.IoByteRate = d;

            return summary;
        }

        private void Run()  // the thread function that performs sampling and posts to the client callback
        {
            // The lock is held across the loop and released only while WaitForPulse waits, so
            // callers that lock GetSyncRoot run between samples, never during one.
            lock (_sync)
            {
                TakeSample();  // the initial sample is needed to know the elapsed time of the next one
                while (!_stopping)
                {
                    // True means Stop pulsed the lock; a timeout returns false and a sample is
                    // taken.
                    if (Counters.WaitForPulse(_sync, SampleIntervalMs))
                    {
                        break;
                    }

                    try
                    {
                        if (TakeSample())
                        {
                            EndpointHelper performance_counter_sample = ComputeSystemSample();

                            // The client callback runs on the sampler thread while _sync is held.
                            SampleReady(this, performance_counter_sample);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged with id 1001 and the loop continues with the next
                        // interval.
                        Log(1001, "SamplerThread caught exception: {0}", ex.ToString());
                    }
                }
            }
        }
        public void Start()  // starts the sampler thread
        {
            lock (_sync)
            {
                // A second Start while the thread exists does nothing.
                if (_thread == null)
                {
                    _stopping = false;
                    _thread = new Thread(Run);
                    _thread.Start();
                }
            }
        }
        public void Stop()  // stops the sampler thread
        {
            if (_thread != null)
            {
                lock (_sync)
                {
                    _stopping = true;
                    Monitor.Pulse(_sync);
                }
                // Joining happens after the lock is released, because Run must reacquire _sync to
                // return from its wait and exit.
                _thread.Join();
                _thread = null;
            }
        }
    }
}
