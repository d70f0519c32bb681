/*
 * Base for policies that only collect samples. Evaluate builds a size-1 window plus one window per
 * Thresholds entry, using each value as a window size, and subclasses decide how each window is
 * made. GetState is always Normal and Describe is empty, so groups never alert, and callers read
 * averages through GetName and FindSample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClusterConfig = ClusterManagement.ClusterManager;
using App.Networking;
using Monitoring;

namespace Platform.Linux {
  public class GroupPolicy : ResourcePolicy {
    public GroupPolicy(PolicyCategory kind, string target) : base("", "", kind, target) { }

    /// <summary>
    /// The base throws, so every subclass must override this.
    /// </summary>
    protected virtual SampleWindow CreateSample(int I_ID) {
      throw new Exception();
    }

    public override void Evaluate() {
      List<SampleWindow> l = new List<SampleWindow>();
      l.Add(CreateSample(1));
      foreach (KeyValuePair<string, int> kvp in this.Thresholds) {
        l.Add(CreateSample(kvp.Value));
      }

      this.Windows = l.ToArray();
    }
    public override PolicyState GetState() {
      return PolicyState.Normal;
    }
    public override string Describe() {
      return "";
    }
    /// <summary>
    /// Returns the average of the size-1 window, which Evaluate always places first.
    /// </summary>
    public EndpointHelper GetName() {
      return Windows[0].Average;
    }
    /// <summary>
    /// Returns the first window whose size matches, or default when none does.
    /// </summary>
    public EndpointHelper FindSample(int I_ID) {
      foreach (var status in Windows) {
        if (status.WindowSize == I_ID) return status.Average;
      }
      return default(EndpointHelper);
    }
  }
}
