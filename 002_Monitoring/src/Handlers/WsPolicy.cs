/*
 * Five resource policies, each building a single sample window in Evaluate and grading its average
 * in GetState as Normal, Warning or Critical. The window size comes from GetIntervalFor with the
 * policy's label, and GetState reports Normal until the window is full. A warning level is derived
 * from the configured threshold with WarnFactor, and crossing the threshold itself is Critical.
 * Memory policies compare megabytes and CPU policies compare percentages.
 */
using System;
using Monitoring;
using ClusterConfig = ClusterManagement.ClusterManager;

namespace Handlers
{
    public class FreeMemoryPolicy : global::Monitoring.ResourcePolicy  // system wide free memory
    {
        private int _threshold;
        public FreeMemoryPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
            _threshold = global::Monitoring.ResourcePolicy.ParseMemoryThreshold(policy);
        }
        public override void Evaluate()
        {
            Windows = new global::Monitoring.SampleWindow [1];
            Windows[0] = new global::Monitoring.SampleWindow();
            Windows[0].ServiceNames = new string [0];  // Monitor the entire system
            Windows[0].WindowSize = GetIntervalFor(GetLabel());
        }
        public override PolicyState GetState()
        {
            global::Monitoring.SampleWindow window = Windows[0];

            // Free memory is TotalMemoryMb minus the whole-system average working set in MB.
            // Dividing by WarnFactor puts the warning level above the threshold: with a 1000 MB
            // threshold and factor 0.8, free memory under 1250 MB warns and under 1000 MB is
            // critical.
            if (window.IsFull && (global::Monitoring.PerformanceSampler.TotalMemoryMb() - window.Average.WorkingSetKb / 1024) < _threshold / WarnFactor())
            {
                if ((long)(global::Monitoring.PerformanceSampler.TotalMemoryMb() - window.Average.WorkingSetKb / 1024) < _threshold)
                    return PolicyState.Critical;
                else
                    return PolicyState.Warning;
            }
            else
                return PolicyState.Normal;
        }
        public override String Describe()
        {
            global::Monitoring.SampleWindow window = Windows[0];
            // Reports the same free-memory figure GetState tests, using truncating integer
            // division of the kilobytes.
            return string.Format("Free memory: {0}MB (Threshold {1}MB)", global::Monitoring.PerformanceSampler.TotalMemoryMb() - window.Average.WorkingSetKb / 1024, _threshold);
        }
    }


    public class SqlInstanceMemoryPolicy : global::Monitoring.ResourcePolicy
    {
        private int _threshold;
        public SqlInstanceMemoryPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
            _threshold = global::Monitoring.ResourcePolicy.ParseMemoryThreshold(policy);
        }
        public override void Evaluate()
        {
            // The window is keyed on the file name of the target path, so a full executable path
            // and its bare name share one sample buffer.
            global::Monitoring.SampleWindow window = global::Monitoring.ResourcePolicy.CreateWindowFor(GetTarget());
            window.WindowSize = GetIntervalFor(GetLabel());
            Windows = new global::Monitoring.SampleWindow[1];
            Windows[0] = window;
        }
        public override PolicyState GetState()
        {
            global::Monitoring.SampleWindow window = Windows[0];

            // Adding 512 before dividing rounds to the nearest MB: 1535 KB gives 1 MB and 1536 KB
            // gives 2 MB.
            uint workingSetMb = (window.Average.WorkingSetKb + 512) / 1024;

            // With a 2000 MB threshold and the default factor 0.8, a full window warns above 1600
            // MB and is critical above 2000 MB; exactly 2000 MB is still a warning.
            if (window.IsFull && workingSetMb > WarnFactor() * _threshold)
            {
                if ((long)workingSetMb > _threshold)
                    return PolicyState.Critical;
                else
                    return PolicyState.Warning;
            }
            else
                return PolicyState.Normal;
        }
        public override String Describe()
        {
            global::Monitoring.SampleWindow window = Windows[0];
            // "ALLOC" as the instance only changes the wording of the limit; the number shown is
            // the same threshold GetState uses.
            return string.Format("SQL Instance {0} Working Set: {1}MB ({2} {3}MB)", GetTarget(), (window.Average.WorkingSetKb + 512) / 1024, GetInstance() == "ALLOC" ? "Allocated" : "Threshold", _threshold);
        }
    }

    // Policy to monitor the working set for services hosted in a service host
    public class ServiceMemoryPolicy : global::Monitoring.ResourcePolicy  
    {
        private int _threshold;
        public ServiceMemoryPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
            _threshold = global::Monitoring.ResourcePolicy.ParseMemoryThreshold(policy);
        }
        public override void Evaluate()
        {
            // Unlike the SQL instance policies, the target is used as the service name as it
            // stands, without taking the file name of a path.
            global::Monitoring.SampleWindow window = new global::Monitoring.SampleWindow();
            window.ServiceNames = new String [1];
            window.ServiceNames[0] = GetTarget();
            window.WindowSize = GetIntervalFor(GetLabel());
            Windows = new global::Monitoring.SampleWindow [1];
            Windows[0] = window;
        }
        public override PolicyState GetState()
        {
            global::Monitoring.SampleWindow window = Windows[0];

            uint workingSetMb = (window.Average.WorkingSetKb + 512) / 1024;

            if (window.IsFull && workingSetMb > WarnFactor() * _threshold)
            {
                if ((long)workingSetMb > _threshold)
                    return PolicyState.Critical;
                else
                    return PolicyState.Warning;
            }
            else
                return PolicyState.Normal;
        }
        public override String Describe()
        {
            global::Monitoring.SampleWindow window = Windows[0];
            return string.Format("Service {0} Working Set: {1}MB ({2} {3}MB)", GetTarget(), (window.Average.WorkingSetKb + 512) / 1024, GetInstance() == "ALLOC" ? "Allocated" : "Threshold", _threshold);
        }
    }

    public class SqlInstanceCpuPolicy : global::Monitoring.ResourcePolicy
    {
        private double _threshold;
        public SqlInstanceCpuPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
            _threshold = global::Monitoring.ResourcePolicy.ParseCpuThreshold(policy);
        }
        public override void Evaluate()
        {
            // Built the same way as the SQL instance memory window, so both policies on one target
            // share a buffer keyed on the same name list.
            global::Monitoring.SampleWindow window = global::Monitoring.ResourcePolicy.CreateWindowFor(GetTarget());
            window.WindowSize = GetIntervalFor(GetLabel());
            Windows = new global::Monitoring.SampleWindow [1];
            Windows[0] = window;
        }
        public override PolicyState GetState()
        {
            global::Monitoring.SampleWindow window = Windows[0];

            // With a 50% threshold and factor 0.8, a full window warns above 40% and is critical
            // from 50% up; unlike the memory policies, the critical test includes equality.
            if (window.IsFull && window.Average.CpuPercent > _threshold * WarnFactor())
            {
                if (window.Average.CpuPercent >= _threshold)
                    return PolicyState.Critical;
                else
                    return PolicyState.Warning;
            }
            else
                return PolicyState.Normal;
        }
        public override String Describe()
        {
            global::Monitoring.SampleWindow window = Windows[0];
            // The average and the threshold are both shown to two decimal places.
            return string.Format("SQL Instance {0} average CPU: {1:0.00}% ({2} {3:0.00}%)", GetTarget(), window.Average.CpuPercent, GetInstance() == "ALLOC" ? "Allocated" : "Threshold", _threshold);
        }
    }

    // Policy to monitor the CPU utilization for services hosted in a service host
    public class ServiceCpuPolicy : global::Monitoring.ResourcePolicy
    {
        private double _threshold;
        public ServiceCpuPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
            _threshold = global::Monitoring.ResourcePolicy.ParseCpuThreshold(policy);
        }
        public override void Evaluate()
        {
            global::Monitoring.SampleWindow window = new global::Monitoring.SampleWindow();
            window.ServiceNames = new String [1];
            window.ServiceNames[0] = GetTarget();
            window.WindowSize = GetIntervalFor(GetLabel());
            Windows = new global::Monitoring.SampleWindow [1];
            Windows[0] = window;
        }
        public override PolicyState GetState()
        {
            global::Monitoring.SampleWindow window = Windows[0];

            // Same grading as the SQL instance CPU policy, applied to the named service's summed
            // sample.
            if (window.IsFull && window.Average.CpuPercent > _threshold * WarnFactor())
            {
                if (window.Average.CpuPercent >= _threshold)
                    return PolicyState.Critical;
                else
                    return PolicyState.Warning;
            }
            else
                return PolicyState.Normal;
        }
        public override String Describe()
        {
            global::Monitoring.SampleWindow window = Windows[0];
            return string.Format("Service {0} average CPU: {1:0.00}% ({2} {3:0.00}%)", GetTarget(), window.Average.CpuPercent, GetInstance() == "ALLOC" ? "Allocated" : "Threshold", _threshold);
        }
    }
}
