/*
 * Sample group for a container target, whose windows track the service "docker/" followed by the
 * container's id.
 */
using Monitoring;
using App.Networking;
using Platform.Linux;


namespace PolicyGroups {
  public class DockerPolicy : GroupPolicy {
    public DockerPolicy(string target) : base(PolicyCategory.Docker, target) { }

    protected override SampleWindow CreateSample(int I_ID) {
      SampleWindow status = new SampleWindow();
      string sz;
      // The id is looked up each time a window is created. An unknown target falls back to the
      // literal "none".
      if (!Handlers.DockerContainers.ContainerIds.TryGetValue(GetTarget(), out sz)) sz = "none";
      status.ServiceNames = new string[1] {
        "docker/" + sz
      };
      status.WindowSize = I_ID;
      return status;
    }
  }
}
