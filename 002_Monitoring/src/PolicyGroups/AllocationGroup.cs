/*
 * Group with Host kind and an empty target whose windows come from CreateEmptyWindow, each sized
 * by the value Evaluate passes in.
 */
using Monitoring;
using App.Networking;
using Platform.Linux;

namespace PolicyGroups {
  public class AllocationGroup : GroupPolicy {
    public AllocationGroup() : base(PolicyCategory.Host, "") { }

    protected override SampleWindow CreateSample(int I_ID) {
      SampleWindow status = ResourcePolicy.CreateEmptyWindow();
      status.WindowSize = I_ID;
      return status;
    }
  }
}
