/*
 * Computes an alert state from an SQL instance's average disk throughput and a count threshold
 * from its policy. Evaluate builds one window for the instance, sized by the interval tied to this
 * policy's label. GetState and Describe read that window, so Evaluate has to run first.
 */
using System;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;
using Monitoring;


namespace Platform.Linux {
  public class InstanceDiskPolicy : ResourcePolicy {
    private double threshold;

    public InstanceDiskPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
      this.threshold = ResourcePolicy.ParseCountThreshold(policy);
    }

    public override void Evaluate() {
      SampleWindow status = ResourcePolicy.CreateWindowFor(GetTarget());
      status.WindowSize = GetIntervalFor(GetLabel());
      Windows = new SampleWindow[1] {
        status
      };
    }
    public override PolicyState GetState() {
      var status = Windows[0];
      // DiskKilobytes is used without any conversion, unlike the traffic policies, which divide
      // bytes by 1024.
      ulong kbps = status.Average.DiskKilobytes;
      // The state stays Normal until the window is full. With threshold 500 and a factor of 0.8,
      // 450 is Warning, 500 or more is Critical, and 400 stays Normal.
      if (status.IsFull && kbps > threshold*WarnFactor()) {
        if (kbps >= threshold) return PolicyState.Critical;
        return PolicyState.Warning;
      }
      return PolicyState.Normal;
    }
    public override string Describe() {
      var status = Windows[0];
      return String.Format(
        "SQL Instance {0} average disk: {1}KB/s ({2} {3}KB/s)",
        GetTarget(),
        status.Average.DiskKilobytes,
        (GetInstance()=="ALLOC" ? "Allocated" : "Threshold"),
        this.threshold);
    }
  }
}
