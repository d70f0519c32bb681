using System;
using System.IO;
using C;

namespace AuthServices
{
    /// <summary>
    /// The share client of FileWitness. A share here is a folder, local or a mount: a network
    /// share is mounted by the system with its own credentials, so the credentials given are not
    /// used to reach it.
    /// </summary>
    public class FileStore : IDisposable
    {
        private readonly string root;

        /// <summary>
        /// Connects to the share: throws when its folder cannot be reached.
        /// </summary>
        public FileStore(string path, CredentialRecord credentials)
        {
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException(string.Format("Witness share {0} cannot be reached", path));
            root = path;
        }

        /// <summary>
        /// Folders are reached through the file system, which needs no client to be loaded, so the
        /// store is always available.
        /// </summary>
        public static void CheckAvailability()
        {
        }

        /// <summary>
        /// FileShare.None holds the file with an exclusive lock (flock) that any other open of it,
        /// in this process or another, is refused with a sharing violation.
        /// </summary>
        public Stream Open(string name, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(Path.Combine(root, name), mode, access, share);
        }

        public void Delete(string name)
        {
            File.Delete(Path.Combine(root, name));
        }

        /// <summary>
        /// Whether a file or folder of the share exists; "" names the share's root.
        /// </summary>
        public bool Exists(string name)
        {
            string path = Path.Combine(root, name);
            return File.Exists(path) || Directory.Exists(path);
        }

        public void Dispose()
        {
        }
    }
}
