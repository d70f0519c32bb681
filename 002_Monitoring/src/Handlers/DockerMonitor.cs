namespace Handlers
{
	using System;
	using System.Collections.Generic;
	using Platform.Services;

	/// <summary>
	/// The containers the Docker engine runs, by name, for the DCK health monitors, listed with
	/// `docker ps`; their ids also go to DockerContainers for the DCK policies.
	/// </summary>
	internal static class DockerMonitor
	{
		private static readonly object sync = new object();
		private static DateTime refreshed = DateTime.MinValue;

		public static Dictionary<string, string> Containers { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Lists the running containers again, unless that was done less than a second ago (force:
		/// always), so the monitors of several containers share one listing.
		/// </summary>
		public static void Refresh(bool force)
		{
			lock (sync)
			{
				if (!force && DateTime.UtcNow - refreshed < TimeSpan.FromSeconds(1))
					return;
				Dictionary<string, string> running = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				List<string> errors = new List<string>();
				int code = HostUtilities.Execute("docker", "ps --no-trunc --format \"{{.Names}} {{.ID}}\"", 30000, line =>
				{
					string[] words = line.Split(' ');
					if (words.Length == 2)
						running[words[0]] = words[1];
				}, errors.Add);
				if (code != 0)
					throw new Exception(string.Format("docker ps failed with status {0}: {1}", code, string.Join(" ", errors)));
				Containers = running;
				refreshed = DateTime.UtcNow;
				lock (DockerContainers.ContainerIds)
				{
					DockerContainers.ContainerIds.Clear();
					foreach (var container in running)
						DockerContainers.ContainerIds[container.Key] = container.Value;
				}
			}
		}
	}
}
