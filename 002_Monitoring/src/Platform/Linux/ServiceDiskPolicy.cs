/*
 * Computes an alert state from one service's average disk throughput and a count threshold.
 * Evaluate builds a single window limited to the target service and sized by the interval tied to
 * this policy's label. GetState and Describe then read that window.
 */
using System;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;
using Monitoring;

namespace Platform.Linux {
  public class ServiceDiskPolicy : ResourcePolicy {
    private double threshold;

    public ServiceDiskPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
      this.threshold = ResourcePolicy.ParseCountThreshold(policy);
    }

    public override void Evaluate() {
      SampleWindow status = new SampleWindow();
      status.ServiceNames = new string[1] {
        GetTarget()
      };
      status.WindowSize = GetIntervalFor(GetLabel());
      Windows = new SampleWindow[1] {
        status
      };
    }
    public override PolicyState GetState() {
      var status = Windows[0];
      // The cast to ulong truncates any fraction before the comparison.
      ulong kbps = (ulong)status.Average.DiskKilobytes;
      // Example with threshold 200 and a factor of 0.5: 120 is Warning, 200 is Critical, and 100
      // stays Normal because the test is strictly greater.
      if (status.IsFull && kbps > threshold*WarnFactor()) {
        if (kbps >= threshold) return PolicyState.Critical;
        return PolicyState.Warning;
      }
      return PolicyState.Normal;
    }
    public override string Describe() {
      var status = Windows[0];
      return String.Format(
        "Service {0} average disk: {1}KB/s ({2} {3}KB/s)",
        GetTarget(),
        status.Average.DiskKilobytes,
        (GetInstance()=="ALLOC" ? "Allocated" : "Threshold"),
        this.threshold);
    }
  }
}
