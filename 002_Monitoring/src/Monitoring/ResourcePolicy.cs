/*
 * Base class for monitoring policies built from a cluster ResourceFilter or from explicit values.
 * Refresh places the interval map in Thresholds only while the derived Evaluate builds Windows,
 * then hands each window to a MonitorService, and Detach removes them again. GetState and Describe
 * read the windows filled in between. Static helpers parse threshold strings into megabytes,
 * percentages or counts and build windows from executable paths.
 */
using System;
using System.Collections.Generic;
using App.Networking;
using ClusterConfig = ClusterManagement.ClusterManager;

namespace Monitoring
{
    public abstract class ResourcePolicy : IDisposable  // represents a policy that monitors a metric
    {
        private string _name;
        private string _instance;
        private PolicyCategory _kind;
        private string _target;
        private int _interval;  // number of samples to average, 0 means use the configured mapping
        private int _warnThreshold;  // 0 means 80% of the threshold, nonzero is a percentage
        private bool _enabled;

        /// <summary>
        /// Null until Evaluate runs and again after Detach or Release; derived GetState and
        /// Describe index it directly.
        /// </summary>
        internal SampleWindow[] Windows;
        internal PolicyState State;
        internal Dictionary<string, int> Thresholds;  // Source -> Interval mappings for policy windows
        internal string Label;
        internal bool ProcessBound;

        //
        // Public methods
        //

        public abstract void Evaluate();

        public abstract PolicyState GetState();

        public abstract String Describe();

        [global::System.Runtime.CompilerServices.SpecialName]
        public String GetName()
        {
            return _name;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public String GetInstance()
        {
            return _instance;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public PolicyCategory GetKind()
        {
            return _kind;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public String GetTarget()
        {
            return _target;
        }

        // keys into global policy map
        [global::System.Runtime.CompilerServices.SpecialName]
        public String GetKey()
        {
            // Joins the prefix for the policy kind and the target with a colon.
            return string.Concat(ClusterConfig.GetTargetPrefix(_kind), ":", _target);
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public PolicyState ComputeState()
        {
            // Computed afresh from the windows, whereas StoredState returns the State field, which
            // starts as Normal.
            return GetState();
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public PolicyState StoredState()
        {
            return State;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public String Summary()
        {
            return Describe();
        }

        // true if the policy has windows associated
        [global::System.Runtime.CompilerServices.SpecialName]
        public bool HasWindows()
        {
            return Windows != null;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsEnabled()
        {
            return _enabled;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public String GetLabel()
        {
            return Label;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsProcessBound()
        {
            return ProcessBound;
        }

        public double WarnFactor()  // 0% means pick a default
        {
            // Zero or negative picks 80%, 100 or more gives 1.0 so the warning level equals the
            // threshold, and 90 gives 0.9.
            if (!(_warnThreshold > 0))
                return 0.8;
            else if (!(_warnThreshold < 100))
                return 1.0;
            else
                return (double)(_warnThreshold) / 100.0;
        }

        //
        // Constructor/destructor
        //

        private void Init(String name, String instance, PolicyCategory kind, String target, bool enabled)
        {
            _name = name;
            _instance = instance;
            _kind = kind;
            _target = target;
            _enabled = enabled;

            Windows = null;
            State = PolicyState.Normal;
            Label = "";
            ProcessBound = false;
        }

        protected ResourcePolicy(String name, String instance, PolicyCategory kind, String target)
        {
            Init(name, instance, kind, target, true);
        }

        protected ResourcePolicy(ClusterConfig.ResourceFilter policy)
        {
            Init(policy.Id(), policy.Category(), policy.Kind(), policy.ObjectName(), policy.Enabled());
            // Both optional attributes must be numeric; Convert.ToInt32 throws on other text,
            // failing construction.
            if (policy.Attributes().ContainsKey("interval"))
                _interval = Convert.ToInt32(policy.Attributes()["interval"]);
            if (policy.Attributes().ContainsKey("warnthreshold"))
                _warnThreshold = Convert.ToInt32(policy.Attributes()["warnthreshold"]);

            //
            // Internal state
            //

            Label = policy.Threshold();
            ProcessBound = policy.Disabled();
        }

        ~ResourcePolicy()
        {
            Release(false);
        }
        public void Dispose()
        {
            Release(true);
            System.GC.SuppressFinalize(this);
        }
        protected virtual void Release(bool disposing)  // disposes the policy object
        {
            // Only drops the windows; removing them from a MonitorService is done by Detach.
            Windows = null;
        }

        //
        // Static methods that parse definitions of policies
        //

        internal static double ParseCpuThreshold(ClusterConfig.ResourceFilter policy)
        {
            // Must end with "%": "75%" parses to 75.0, while "75" throws.
            String x = policy.Attributes()["threshold"];
            if (!x.EndsWith("%"))
                throw new Exception("Threshold for CPU policy must be a percentage");
            return Convert.ToDouble(x.Substring(0, x.Length - 1));
        }
        internal static int ParseMemoryThreshold(ClusterConfig.ResourceFilter policy)
        {
            String x = policy.Attributes()["threshold"];
            // A percentage is taken of total physical memory and truncated, so "10%" with 16384 MB
            // gives 1638 MB; a plain number is read as MB.
            if (x.EndsWith("%"))
                return (int)(Convert.ToDouble(x.Substring(0, x.Length - 1)) * PerformanceSampler.TotalMemoryMb() / 100.0);
            else
                return Convert.ToInt32(x);
        }
        internal static int ParseCountThreshold(ClusterConfig.ResourceFilter policy)
        {
            String x = policy.Attributes()["threshold"];
            return Convert.ToInt32(x);
        }

        protected int GetIntervalFor(string label)
        {
            // An explicit interval wins, then a nonzero entry for the label in Thresholds, else
            // one sample. Thresholds is only set during Refresh, so with _interval zero this must
            // be called from Evaluate.
            if (_interval != 0)
                return _interval;
            else if (Thresholds.ContainsKey(label) && Thresholds[label] != 0)
                return Thresholds[label];
            else
                return 1;
        }

        public virtual void Refresh(MonitorService service, Dictionary<string, int> intervals)
        {
            // Cleared straight after Evaluate so the map is not held beyond the call.
            Thresholds = intervals;
            Evaluate();
            Thresholds = null;

            // Each window is registered with the service, which attaches it to the sample buffer
            // for its service names.
            foreach (SampleWindow window in Windows)
                service.Add(window);
        }
        public virtual void Detach(MonitorService service)
        {
            // Must follow a Refresh; Windows stays null afterwards until the next one.
            foreach (SampleWindow window in Windows)
                service.Remove(window);
            Windows = null;  // dereference the policy windows
        }

        //
        // Static methods to convert an executable path to the executable name
        //

        public static string[] ToServiceNames(string path)
        {
            // Keeps only the file name, so "/opt/app/worker" becomes "worker".
            return new string[] { System.IO.Path.GetFileName(path) };
        }

        public static SampleWindow CreateWindowFor(string path)
        {
            SampleWindow instance = new global::Monitoring.SampleWindow();
            instance.ServiceNames = ToServiceNames(path);
            return instance;
        }

        public static global::Monitoring.SampleWindow CreateEmptyWindow()
        {
            SampleWindow instance = new SampleWindow();
            // An empty name list selects the whole-system sample in MonitorService.
            instance.ServiceNames = new string[0];
            return instance;
        }
    }
}
