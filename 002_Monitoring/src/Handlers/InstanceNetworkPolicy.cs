/*
 * Computes an alert state from an SQL instance's average TCP/IP traffic and a count threshold read
 * from its policy. Evaluate builds the one sample window for the instance, sized by the interval
 * tied to this policy's label. GetState and Describe both read Windows[0], so Evaluate must run
 * before either of them.
 */
using System;
using Monitoring;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;


namespace Handlers {
  public class InstanceNetworkPolicy : ResourcePolicy {
    private double threshold;

    public InstanceNetworkPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
      this.threshold = ResourcePolicy.ParseCountThreshold(policy);
    }

    public override void Evaluate() {
      var status = ResourcePolicy.CreateWindowFor(GetTarget());
      status.WindowSize = GetIntervalFor(GetLabel());
      Windows = new SampleWindow[1] {
        status
      };
    }
    public override PolicyState GetState() {
      var status = Windows[0];
      // The byte count is cast to ulong and then integer-divided by 1024, so 2047 bytes gives 1
      // KB/s.
      ulong kbps = (ulong)status.Average.NetworkBytes/1024;
      // Nothing alerts until the window is full. With threshold 1000 and WarnFactor() at 0.8, 800
      // stays Normal, 900 is Warning and 1000 or more is Critical.
      if (status.IsFull && kbps > threshold*WarnFactor()) {
        if (kbps >= threshold) return PolicyState.Critical;
        return PolicyState.Warning;
      }
      return PolicyState.Normal;
    }
    public override string Describe() {
      var status = Windows[0];
      return String.Format(
        "SQL Instance {0} average TCP/IP: {1}KB/s ({2} {3}KB/s)",
        GetTarget(),
        status.Average.NetworkBytes/1024,
        (GetInstance() == "ALLOC" ? "Allocated" : "Threshold"),
        this.threshold);
    }
  }
}
