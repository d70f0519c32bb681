/*
 * Computes a system-wide alert state from average disk throughput and a count threshold. Evaluate
 * makes one window with an empty service list, sized by the interval for this policy's label.
 * GetState and Describe read that window.
 */
using System;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;
using Monitoring;

namespace Platform.Linux {
  public class SystemDiskPolicy : ResourcePolicy {
    private double threshold;

    public SystemDiskPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
      this.threshold = ResourcePolicy.ParseCountThreshold(policy);
    }

    public override void Evaluate() {
      Windows = new SampleWindow[1] {
        new SampleWindow()
      };
      Windows[0].ServiceNames = new string[0];
      Windows[0].WindowSize = GetIntervalFor(GetLabel());
    }
    public override PolicyState GetState() {
      var status = Windows[0];
      // The value is used in the same units that Describe prints, KB/s.
      ulong mbps = (ulong)status.Average.DiskKilobytes;
      // No state is raised until the window is full. Above threshold times WarnFactor() it is
      // Warning, and at or above the threshold it is Critical.
      if (status.IsFull && mbps > threshold * WarnFactor()) {
        if (mbps >= threshold) return PolicyState.Critical;
        return PolicyState.Warning;
      }
      return PolicyState.Normal;
    }
    public override string Describe() {
      var status = Windows[0];
      return String.Format("System average disk: {0}KB/s (Threshold {1}KB/s)", status.Average.DiskKilobytes, this.threshold);
    }
  }
}
