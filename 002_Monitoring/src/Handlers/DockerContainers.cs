namespace Handlers
{
	using System.Collections.Generic;

	/// <summary>
	/// Docker container ids by application name, for the DCK group's "docker/&lt;id&gt;" cgroup. The
	/// health monitors' DockerMonitor lists the containers; until it fills this table a DCK group
	/// samples "docker/none".
	/// </summary>
	internal static class DockerContainers
	{
		public static readonly Dictionary<string, string> ContainerIds = new Dictionary<string, string>();
	}
}
