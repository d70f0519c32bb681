/*
 * Sample group for an SQL instance, whose windows are built by CreateWindowFor on the target and
 * sized by the value Evaluate passes in.
 */
using Monitoring;
using App.Networking;
using Platform.Linux;

namespace PolicyGroups {
  public class SqlPolicy : GroupPolicy {
    public SqlPolicy(string target) : base(PolicyCategory.SqlInstance, target) { }

    protected override SampleWindow CreateSample(int I_ID) {
      SampleWindow status = ResourcePolicy.CreateWindowFor(GetTarget());
      status.WindowSize = I_ID;
      return status;
    }
  }
}
