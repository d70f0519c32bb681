using System;
using System.Collections.Generic;
using System.Linq;
using App.Networking;

namespace Monitoring
{
    public class SampleWindow  // a window of samples over a set of processes, used by a policy
    {
        internal RingBuffer Window;
        public int WindowSize;  // number of samples to average
        public string[] ServiceNames;  // empty array to monitor the entire system
        public EndpointHelper RunningSum;  // Accumulated sum
        public EndpointHelper Average;  // Computed average
        public bool IsFull;  // True if the window is fully populated
    }

    /// <summary>
    /// Capacity is the largest window size plus one, because Push reads the sample that drops out
    /// of each window after writing the new one.
    /// </summary>
    public sealed class RingBuffer : System.IDisposable  // sample history for a set of processes -- multiple windows may share it
    {
        private string[] _names;  // empty if used to monitor the entire system
        private EndpointHelper[] _samples;
        private int _next;  // index of the next entry to be written

        public System.Collections.Generic.List<SampleWindow> Windows;

        private bool _wrapped = false;

        //
        // Constructor/destructor
        //

        public RingBuffer(string[] names)
        {
            _names = names;
            Windows = new System.Collections.Generic.List<SampleWindow>();
        }
        public void Dispose()
        {
            _names = null;
            _samples = null;
            Windows.Clear();
            Windows = null;
        }
        public string[] GetNames()
        {
            return _names;
        }
        public int Count()
        {
            return _samples == null ? 0 : _wrapped ? _samples.Length : _next;
        }
        /// <summary>
        /// Keeps the newest min(size, population) samples, oldest first from index 0. Example:
        /// capacity 4, _next 1, wrapped, resized to 3. begpoint is (1+4-3)%4 = 2, indexes 2 and 3
        /// are copied, then index 0. The result is [s2, s3, s0] with _next 0 and wrapped true.
        /// </summary>
        private void Resize(int size)
        {
            if (size == 0)
            {  // All windows have been removed
                _samples = null;
                _next = 0;
                _wrapped = false;
            }
            else
            {
                if (_samples != null && size == _samples.Length)
                    return;

                EndpointHelper[] newSamples;
                newSamples = new EndpointHelper[size];

                int population = _samples == null ? 0 : _wrapped ? _samples.Length : _next;

                int count = size > population ? population : size;
                int begpoint = _samples == null ? 0 : (_next + _samples.Length - count) % _samples.Length;
                int length = count > 0 ? begpoint >= _next ? population - begpoint : _next - begpoint : 0;
                int length2 = count > 0 && begpoint >= _next ? _next : 0;

                if (length > 0)
                    global::System.Array.Copy(_samples, begpoint, newSamples, 0, length);
                if (length2 > 0)
                    global::System.Array.Copy(_samples, 0, newSamples, length, length2);

                _samples = newSamples;
                _next = count % size;
                _wrapped = count >= size;
            }
        }
        public int WindowCount()
        {
            return Windows.Count;
        }
        public void Subscribe(SampleWindow window)
        {  // the window is a reference type so it shouldn't be copied
            Windows.Add(window);
            window.Window = this;

            // Only grows the buffer. A smaller window reuses the existing storage.
            if (_samples == null || !(window.WindowSize < _samples.Length))
                Resize(window.WindowSize + 1);

            // Seeds the sum from the stored history, so a window joining a shared buffer can be
            // full at once.
            int population = Count() >= window.WindowSize ? window.WindowSize : Count();

            // Sum up the stored data; GetSample(0) is the newest
            for (int i = 0; i < population; i++)
                window.RunningSum += GetSample(i);

            // Calculate any average iff nonempty array
            if (population > 0)
                window.Average = window.RunningSum / population;

            // Mark if average valid
            window.IsFull = population >= window.WindowSize;
        }
        public void Unsubscribe(SampleWindow window)
        {
            // Storage shrinks only through ResizeForWindows.
            Windows.Remove(window);
            // The storage is not reduced here.
        }
        public void ResizeForWindows()
        {  // compute buffer size
            int count = 0;
            foreach (SampleWindow window in Windows)
                count = count < window.WindowSize ? window.WindowSize : count;
            if (count > 0)
                count++;
            Resize(count);
        }
        /// <summary>
        /// Requires storage, meaning at least one window has subscribed since the last resize to
        /// zero.
        /// </summary>
        public void Push(EndpointHelper sample)
        {
            _samples[_next] = sample;
            _next++;
            if (!(_next < _samples.Length))
            {
                _next = 0;
                _wrapped = true;
            }

            int population = Count();

            foreach (SampleWindow item in Windows)
            {  // each window is stored as a reference type
                SampleWindow window = item;
                if (population > window.WindowSize)
                {
                    // Accumulate the average as it moves along, by subtracting out the stale value.

                    EndpointHelper staleValue = GetSample(window.WindowSize);
                    // When the stale sample cannot be subtracted, the sum is rebuilt from the
                    // stored samples instead.
                    if (window.RunningSum.CanSubtract(staleValue))
                    {
                        window.RunningSum = window.RunningSum - staleValue;
                    }
                    else
                    {  // beware of the minuend following the subtrahend
                        window.RunningSum = new EndpointHelper();
                        for (int i2 = 1; i2 < window.WindowSize; i2++)
                            window.RunningSum += GetSample(i2);
                    }

                }

                window.RunningSum += sample;

                // Calculate any average iff nonempty array
                if (!(population < window.WindowSize))
                {
                    window.Average = window.RunningSum / window.WindowSize;
                    window.IsFull = true;
                }
                else
                {
                    window.Average = window.RunningSum / population;
                    window.IsFull = false;
                }
            }
        }
        /// <summary>
        /// Clears positions only. The windows' running sums and averages are not touched.
        /// </summary>
        public void Reset()
        {  // Clear sampled data
            _next = 0;
            _wrapped = false;
        }
        public EndpointHelper GetSample(int index)
        {  // Get the nth most recent sample
            // Throws when fewer than index samples are stored.
            if (Count() < index)
                throw new global::System.IndexOutOfRangeException();

            int offset = _samples.Length - (index + 1 % _samples.Length);
            int position = (_next + offset) % _samples.Length;
            return _samples[position];
        }
    }

    /// <summary>
    /// One buffer per distinct name list, shared by all windows with that list.
    /// </summary>
    public class MonitorService : IDisposable  // feeds the samples to the windows of the policies
    {
        internal PerformanceSampler Sampler;

        private Dictionary<string, RingBuffer> _buffers;  // sample buffers keyed with their process names
        private string[] _names;  // Cached names of processes referenced by the buffers

        public delegate void UpdatedHandler();
        public UpdatedHandler Updated;

        [global::System.Runtime.CompilerServices.SpecialName]
        public System.DateTime GetTime()
        {
            return Sampler.Counters.GetCurrentTime();
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public object GetSyncRoot()
        {
            return Sampler.GetSyncRoot();
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public int GetSampleInterval()
        {
            return Sampler.SampleIntervalMs;
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public void SetSampleInterval(int interval)
        {
            Sampler.SampleIntervalMs = interval;
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public void AddLogHandler(PerformanceSampler.LogHandler handler)
        {
            Sampler.AddLogHandler(handler);
        }
        [global::System.Runtime.CompilerServices.SpecialName]
        public void RemoveLogHandler(PerformanceSampler.LogHandler handler)
        {
            Sampler.RemoveLogHandler(handler);
        }

        //
        // Constructor/destructor
        //

        public MonitorService()
        {
            Sampler = new PerformanceSampler();
            _buffers = new System.Collections.Generic.Dictionary<string, RingBuffer>();
            _names = new string [0];
        }

        ~MonitorService()
        {
            ReleaseResources(false);
        }
        public void Dispose()
        {
            ReleaseResources(true);
            System.GC.SuppressFinalize(this);
        }
        protected virtual void ReleaseResources(bool disposing)  // disposes the sampler and the buffers
        {
            Sampler.Stop();  // stop the sampler thread
            Sampler.Dispose();

            foreach (RingBuffer buffer in _buffers.Values)
                buffer.Dispose();

            _buffers.Clear();
            _buffers = null;
        }

        //
        // Public methods
        //

        public void Start()
        {
            Sampler.SampleReady = OnSample;
            Sampler.Start();
        }
        public void Stop()
        {
            Sampler.Stop();
        }
        private void OnSample(PerformanceSampler sampler, EndpointHelper systemSample)
        {
            // A null _names means the windows changed. The list is rebuilt at the next sample.
            if (_names == null)
                _names = CollectNames();

            global::System.Collections.Generic.IDictionary<string, EndpointHelper> samples = sampler.ComputeServiceSamples((System.Collections.Generic.IEnumerable<string>) _names);

            // For each buffer requiring sampling...
            foreach (RingBuffer buffer in _buffers.Values)
            {
                EndpointHelper sample;
                // An empty name list stands for the whole system.
                if (buffer.GetNames().Length == 0)
                {  // Entire system
                    sample = systemSample;
                }
                else
                {  // Collective process
                    sample = new EndpointHelper();

                    foreach (string name in buffer.GetNames())
                        if (samples.ContainsKey(name))
                            sample = sample + samples[name];
                }

                buffer.Push(sample);
            }

            if (Updated != null)
                Updated();  // invoke list values changed delegate
        }
        private string[] CollectNames()
        {
            System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>();
            foreach (RingBuffer buffer in _buffers.Values)
            {
                foreach (string name in buffer.GetNames())
                    if (!names.Contains(name))
                        names.Add(name);
            }

            return System.Linq.Enumerable.ToArray(names);
        }

        /// <summary>
        /// The same names in the same order share a buffer. A different order gets a separate
        /// buffer.
        /// </summary>
        private string KeyFor(SampleWindow window)
        {
            return string.Join(",", window.ServiceNames);
        }

        public void Add(SampleWindow window)
        {
            RingBuffer buffer;
            RingBuffer instance = null;
            string key = KeyFor(window);

            try
            {
                // Determine if a buffer exists for the specified list of process name(s)
                if (_buffers.Keys.Contains(key))
                    buffer = _buffers[key];
                else
                {
                    instance = new RingBuffer(window.ServiceNames);
                    _buffers[key] = instance;
                    buffer = instance;
                }

                // Report addition to the instance
                _names = null;
                buffer.Subscribe(window);
            }
            catch
            {
                // Only a buffer created by this call is removed. An existing buffer is kept.
                if (instance != null)
                {
                    _buffers.Remove(key);
                    instance.Dispose();
                }
                throw;
            }
        }

        public void Remove(SampleWindow window)
        {
            string key = KeyFor(window);
            // Throws KeyNotFoundException for a window that was never added.
            RingBuffer buffer = _buffers[key];

            // Report deletion to the instance
            buffer.Unsubscribe(window);

            // If nobody else refers to it, delete the buffer
            if (buffer.WindowCount() == 0)
            {
                _buffers.Remove(key);
                // When a buffer is kept, its storage is not shrunk here.
                _names = null;
            }
        }
    }
}
