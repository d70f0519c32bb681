using System;
using System.Collections.Generic;
using System.Globalization;
using Platform.Services;

namespace DockerPlugin
{
    /// <summary>
    /// The Docker engine through its command, docker on the PATH: the images it holds, and what it
    /// says of a container.
    /// </summary>
    internal static class DockerEngine
    {
        internal class DockerImageInfo
        {
            public string A;        // repository
            public string a;        // tag
            public string B;        // id, "sha256:..."
            public DateTime bhp;    // created
        }

        public static IEnumerable<DockerImageInfo> A()
        {
            List<DockerImageInfo> images = new List<DockerImageInfo>();
            foreach (string line in Run("images --no-trunc --format \"{{.Repository}}\\t{{.Tag}}\\t{{.ID}}\\t{{.CreatedAt}}\""))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 4) continue;
                // "2024-01-02 15:04:05 +0000 UTC": the zone's name is left out.
                DateTimeOffset.TryParse(fields[3].Length > 25 ? fields[3].Substring(0, 25) : fields[3], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset created);
                images.Add(new DockerImageInfo { A = fields[0], a = fields[1], B = fields[2], bhp = created.UtcDateTime });
            }
            return images;
        }

        public static string a(string name) => string.Join("\n", Run("inspect " + name));

        private static List<string> Run(string arguments)
        {
            List<string> output = new List<string>(), errors = new List<string>();
            int code = HostUtilities.Execute("docker", arguments, 30000, output.Add, errors.Add);
            if (code != 0) throw new Exception(string.Format("docker {0} failed with status {1}: {2}", arguments.Split(' ')[0], code, string.Join(" ", errors)));
            return output;
        }
    }
}
