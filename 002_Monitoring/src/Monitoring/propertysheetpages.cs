/*
 * Data types shared by the sampler and the counter providers: raw per-process counters, process
 * tree nodes, per-process thread statistics, and the abstract sink and provider bases.
 * CounterProvider is what PerformanceSampler reads from, and SampleSink is what a provider's
 * OpenHandle returns to adjust an instance's sample.
 */
using System;
using App.Networking;

namespace Monitoring
{
    public struct ProcessSnapshot
    {
        /// <summary>
        /// Cumulative values since the process started; PerformanceSampler diffs two snapshots to
        /// get rates, with times in 100 ns units.
        /// </summary>
        public ulong CpuTime;
        public ulong UserTime;
        public ulong PeakWorkingSet;
        public ulong WorkingSet;
        public ulong IoCount;
        public ulong IoBytes;
        public uint ThreadCount;

        /// <summary>
        /// Field-by-field copy with the same result as assigning the struct.
        /// </summary>
        static public ProcessSnapshot Copy(ProcessSnapshot source)
        {
            ProcessSnapshot copy = new ProcessSnapshot();

            copy.CpuTime = source.CpuTime;
            copy.UserTime = source.UserTime;
            copy.PeakWorkingSet = source.PeakWorkingSet;
            copy.WorkingSet = source.WorkingSet;
            copy.IoCount = source.IoCount;
            copy.IoBytes = source.IoBytes;
            copy.ThreadCount = source.ThreadCount;

            return copy;
        }
    }

    public class ProcessRecord  // a system/process hierarchy node
    {
        public uint ProcessId;
        public uint ParentId;
        /// <summary>
        /// Null until LinkChildren adds the first child.
        /// </summary>
        public System.Collections.Generic.List<ProcessRecord> Children;
        public ProcessSnapshot Snapshot;
        /// <summary>
        /// Compared by LinkChildren so that a parent is never newer than its children.
        /// </summary>
        public ulong Timestamp;
    }

    public struct ThreadStat
    {
        public uint ThreadCount;
        /// <summary>
        /// Written into the snapshot's IoBytes by ComputeProcessSample.
        /// </summary>
        public ulong ByteCount;

        public ThreadStat(uint threadCount, ulong byteCount)
        {
            ThreadCount = threadCount;
            ByteCount = byteCount;
        }
    }

    public abstract class SampleSink : IDisposable
    {
        /// <summary>
        /// Called with true from Dispose and false from the finalizer; Dispose suppresses
        /// finalization so the finalizer does not call it afterwards.
        /// </summary>
        protected abstract void Release(bool disposing);
        public abstract EndpointHelper Apply(EndpointHelper sample);  // modifies the current sample

        ~SampleSink()
        {
            Release(false);
        }
        public void Dispose()
        {
            Release(true);
            System.GC.SuppressFinalize(this);
        }
    }

    public abstract class CounterProvider : IDisposable  // reads the performance counters of the system
    {
        /// <summary>
        /// Static, so shared by every provider; read through PerformanceSampler for memory
        /// thresholds and free-memory checks.
        /// </summary>
        public static uint TotalMemoryMb;
        public static uint ProcessorCount;
        /// <summary>
        /// Scale factor for system-wide rates in ComputeSystemSample.
        /// </summary>
        public uint TickRate;
        public LogCallback Logger;
        
        [global::System.Runtime.CompilerServices.SpecialName]
        public abstract DateTime GetCurrentTime();
        public abstract System.Collections.Generic.Dictionary<uint, ProcessRecord> ReadCounters(out ulong time);
        public abstract System.Collections.Generic.Dictionary<string, uint[]> MapProcessIds(System.Collections.Generic.IEnumerable<string> names);
        public abstract System.Collections.Generic.Dictionary<uint, ThreadStat> ReadThreadStats(System.Collections.Generic.HashSet<uint> processIds);
        public abstract EndpointHelper ReadSystemSample();
        public abstract SampleSink OpenHandle(string name, uint processId);

        protected abstract void ReleaseResources(bool disposing);

        internal void Log(int id, string format, params object[] args)
        {
            if (Logger != null)
                Logger(id, format, args);
        }

        public virtual bool WaitForPulse(object syncRoot, int timeout)
        {
            // Must be called while holding syncRoot; returns true when pulsed and false on
            // timeout.
            return System.Threading.Monitor.Wait(syncRoot, timeout);
        }

        ~CounterProvider()
        {
            ReleaseResources(false);
        }
        public void Dispose()
        {
            ReleaseResources(true);
            System.GC.SuppressFinalize(this);
        }

        //
        // Event and delegate forward declarations
        //

        public delegate void LogCallback(int id, string format, object[] args);
    }
}
