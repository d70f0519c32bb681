/*
 * Computes an alert state from one service's average TCP/IP traffic and a count threshold read
 * from its policy. Evaluate builds a single window limited to the target service, sized by the
 * interval tied to this policy's label. GetState and Describe read that window afterwards, so
 * Evaluate must run first.
 */
using System;
using Monitoring;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;


namespace Handlers {
  public class ServiceNetworkPolicy : ResourcePolicy {
    private double threshold;

    public ServiceNetworkPolicy(ClusterConfig.ResourceFilter policy) : base(policy) {
      this.threshold = ResourcePolicy.ParseCountThreshold(policy);
    }

    public override void Evaluate() {
      SampleWindow status = new SampleWindow();
      // The window is restricted to one service name, the policy target.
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
      // The value is cast to ulong and then integer-divided, so 3000 bytes becomes 2 KB/s.
      ulong kbps = (ulong)status.Average.NetworkBytes/1024;
      // The state stays Normal while the window is still filling. Above threshold times
      // WarnFactor() it is Warning, and at or above the full threshold it is Critical.
      if (status.IsFull && kbps > threshold*WarnFactor()) {
        if (kbps >= threshold) return PolicyState.Critical;
        return PolicyState.Warning;
      }
      return PolicyState.Normal;
    }
    public override string Describe() {
      var status = Windows[0];
      return String.Format(
        "Service {0} average TCP/IP: {1}KB/s ({2} {3}KB/s)",
        GetTarget(),
        status.Average.NetworkBytes/1024,
        (GetInstance() == "ALLOC" ? "Allocated" : "Threshold"),
        this.threshold);
    }
  }
}
