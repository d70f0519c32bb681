/*
 * Computes a system-wide alert state from average CPU percent and a CPU threshold from the policy.
 * Evaluate makes one window with an empty service list, sized by the interval for this policy's
 * label. GetState and Describe read that window.
 */
using System;
using Monitoring;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;

namespace Handlers {
  public class SystemProcessorPolicy : ResourcePolicy {
    private double threshold;

    public SystemProcessorPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
      // The threshold comes from the CPU parser rather than the count parser that the traffic and
      // disk policies use.
      this.threshold = ResourcePolicy.ParseCpuThreshold(policy);
    }

    public override void Evaluate() {
      Windows = new SampleWindow[1] {
        new SampleWindow()
      };
      // An empty service list is also used by the other system-wide policies.
      Windows[0].ServiceNames = new string[0];
      Windows[0].WindowSize = GetIntervalFor(GetLabel());
    }
    public override PolicyState GetState() {
      var status = Windows[0];
      // Percent is compared directly. With threshold 90 and a warn factor of 0.8, 75% is Warning,
      // 90% is Critical, and 72% stays Normal because the test is strictly greater.
      if (status.IsFull && status.Average.CpuPercent > threshold*WarnFactor()) {
        if (status.Average.CpuPercent >= threshold) return PolicyState.Critical;
        return PolicyState.Warning;
      }
      return PolicyState.Normal;
    }
    public override string Describe() {
      var status = Windows[0];
      return String.Format("System average CPU: {0:0.00}% (Threshold {1:0.00}%)", status.Average.CpuPercent, this.threshold);
    }
  }
}
