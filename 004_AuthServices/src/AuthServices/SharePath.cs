using System;
using System.IO;
using C;

namespace AuthServices
{
    /// <summary>
    /// Where a witness lives and the credentials to reach it: a share folder (a local path or a
    /// mount; a UNC \\server\share is the same kind) or a remote witness named by a URL. Built from
    /// ClusterManager.WitnessConfig (Path, Credentials) or the witness.path/user/password settings.
    /// </summary>
    public class SharePath
    {
        public string path;
        public CredentialRecord credentials;

        public SharePath(string path, CredentialRecord credentials)
        {
            this.path = path;
            this.credentials = credentials;
        }

        public Direction Protocol()
        {
            if (string.IsNullOrEmpty(path))
                return Direction.None;
            if (path.StartsWith("/") || path.StartsWith(@"\\"))
                return Direction.Share;
            Uri uri;
            return Uri.TryCreate(path, UriKind.Absolute, out uri) && !uri.IsFile ? Direction.Remote : Direction.None;
        }

        /// <summary>
        /// The folder (or URL) itself, so that two spellings of one folder compare alike.
        /// </summary>
        private string Location()
        {
            return Protocol() == Direction.Share ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) : path.TrimEnd('/');
        }

        /// <summary>
        /// Another configuration of the same share: the same folder under another spelling or
        /// other credentials. An equal configuration is not a conflict.
        /// </summary>
        public bool IsSameShare(SharePath other)
        {
            return other != null && !Equals(other) && Location() == other.Location();
        }

        /// <summary>
        /// The server holding the share: a URL's or UNC path's host; for a folder, the server of
        /// the network mount that holds it, or this machine.
        /// </summary>
        public string Host()
        {
            if (Protocol() == Direction.Remote)
                return new Uri(path).Host;
            if (path.StartsWith(@"\\"))
                return path.Substring(2).Split('\\')[0];
            string folder = Location() + "/", mount = "", host = Environment.MachineName;
            foreach (string line in File.ReadLines("/proc/self/mounts"))
            {
                string[] fields = line.Split(' ');
                string point = fields[1].Replace("\\040", " ").TrimEnd('/') + "/";
                if (point.Length <= mount.Length || !folder.StartsWith(point))
                    continue;
                mount = point;
                // cifs mounts //server/share, nfs server:/export; other sources are local devices.
                host = fields[0].StartsWith("//") ? fields[0].Substring(2).Split('/')[0] :
                    fields[0].Contains(":/") ? fields[0].Substring(0, fields[0].IndexOf(":/")) : Environment.MachineName;
            }
            return host;
        }

        public override bool Equals(object obj)
        {
            SharePath other = obj as SharePath;
            return other != null && path == other.path &&
                (credentials == null ? other.credentials == null : credentials.A(other.credentials));
        }

        public override int GetHashCode()
        {
            return path == null ? 0 : path.GetHashCode();
        }
    }
}
