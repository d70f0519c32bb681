/*
 * Computes a system-wide alert state from average TCP/IP traffic and a count threshold. Evaluate
 * makes one window with an empty service list, sized by the interval for this policy's label.
 * GetState and Describe read that window.
 */
using System;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;
using Monitoring;

namespace Platform.Linux {
  public class SystemNetworkPolicy : ResourcePolicy {
    private double threshold;

    public SystemNetworkPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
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
      // Bytes are cast to ulong and then integer-divided, so 1536 bytes gives 1 KB/s.
      ulong kbps = (ulong)status.Average.NetworkBytes/1024;
      // With threshold 1000 and a factor of 0.8, 850 is Warning, 1000 is Critical, and 800 stays
      // Normal.
      if (status.IsFull && kbps > threshold * WarnFactor()) {
        if (kbps >= threshold) return PolicyState.Critical;
        return PolicyState.Warning;
      }
      return PolicyState.Normal;
    }
    public override string Describe() {
      var status = Windows[0];
      return String.Format("System average TCP/IP: {0}KB/s (Threshold {1}KB/s)", status.Average.NetworkBytes/1024, this.threshold);
    }
  }
}
