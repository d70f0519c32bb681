using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;

namespace E
{
    /// <summary>
    /// A configuration file held under a file lock; 003 calls it c.ConfigFile, 006 App.Tunnels.p and
    /// 001 XmlConfigWriterHandle. The lock is an flock on "path.lock" (FileShare.None takes it
    /// exclusive, FileShare.Read shared), so one writer at a time, between processes and threads
    /// alike. A save goes to "path.tmp" and is renamed over the file: the file is the old one or the
    /// new one, never part of one.
    /// </summary>
    public class LockedFile : Cluster.IXmlSink
    {
        public delegate void LockChangedHandler(LockedFile file);

        /// <summary>
        /// Raised after each save.
        /// </summary>
        public event LockChangedHandler LockChanged;

        private readonly string path;

        private readonly FileStream lockFile;

        private Pending pending;

        /// <summary>
        /// Opens the file for writing. With create false a missing file throws
        /// FileNotFoundException; with true it reads as empty until the first save.
        /// </summary>
        public LockedFile(string path, bool create, int ms) : this(path, true, create, ms)
        {
        }

        /// <summary>
        /// Waits up to ms for the lock, then throws FileLoadException.
        /// </summary>
        protected LockedFile(string path, bool write, bool create, int ms)
        {
            if (!create && !File.Exists(path))
                throw new FileNotFoundException("File not found", path);
            this.path = path;
            Stopwatch watch = Stopwatch.StartNew();
            while (lockFile == null)
            {
                try
                {
                    lockFile = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.Read, write ? FileShare.None : FileShare.Read);
                }
                catch (IOException e) when (e.GetType() == typeof(IOException))
                {
                    if (watch.ElapsedMilliseconds >= ms)
                        throw new FileLoadException(string.Format("{0} is locked", path), path, e);
                    Thread.Sleep(50);
                }
            }
        }

        public static LockedFile OpenForRead(string path, int ms)
        {
            return new LockedFile(path, false, false, ms);
        }

        /// <summary>
        /// Reads the file under a shared lock; the lock is let go before the reader is returned.
        /// </summary>
        public static XmlReader OpenReadSync(string path, int ms)
        {
            using (LockedFile file = OpenForRead(path, ms))
                return XmlReader.Create(new MemoryStream(file.ReadAll()));
        }

        public static XmlDocument A(string path, int ms)
        {
            XmlDocument document = new XmlDocument();
            using (LockedFile file = OpenForRead(path, ms))
                file.Load(document);
            return document;
        }

        public static XmlDocument Load(string path, int ms) => A(path, ms);

        /// <summary>
        /// True when the file is missing or empty.
        /// </summary>
        public bool A()
        {
            return !File.Exists(path) || new FileInfo(path).Length == 0;
        }

        public bool IsOpen => lockFile.CanRead;

        public void Load(XmlDocument document)
        {
            document.Load(path);
        }

        public void A(XmlDocument document) => Load(document);

        public byte[] ReadAll()
        {
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// The document written to the writer replaces the file when the writer is closed.
        /// </summary>
        public XmlWriter CreateWriter()
        {
            return XmlWriter.Create(Begin(), new XmlWriterSettings { Indent = true, CloseOutput = true });
        }

        public XmlWriter a() => CreateWriter();

        /// <summary>
        /// A document that fails to write leaves the file as it was.
        /// </summary>
        public void Write(XmlDocument document)
        {
            XmlWriter writer = CreateWriter();
            document.Save(writer);
            writer.Dispose();
        }

        public void Write(byte[] data)
        {
            Pending stream = Begin();
            stream.Write(data, 0, data.Length);
            stream.Dispose();
        }

        void Cluster.IXmlSink.Append(XmlDocument document) => Write(document);

        private Pending Begin()
        {
            Discard();
            pending = new Pending(this);
            // A key file keeps its mode when it is rewritten.
            if (File.Exists(path))
                File.SetUnixFileMode(pending.Name, File.GetUnixFileMode(path));
            return pending;
        }

        private void Discard()
        {
            Pending open = pending;
            pending = null;
            if (open != null)
            {
                open.Dispose();
                File.Delete(path + ".tmp");
            }
        }

        public void Dispose()
        {
            Discard();
            lockFile.Dispose();
        }

        /// <summary>
        /// The next content of the file; closing it puts it in place, unless it was discarded.
        /// </summary>
        private sealed class Pending : FileStream
        {
            private readonly LockedFile file;

            internal Pending(LockedFile file) : base(file.path + ".tmp", FileMode.Create, FileAccess.Write)
            {
                this.file = file;
            }

            protected override void Dispose(bool disposing)
            {
                bool commit = disposing && file.pending == this;
                if (commit)
                {
                    file.pending = null;
                    Flush(true);
                }
                base.Dispose(disposing);
                if (commit)
                {
                    File.Move(file.path + ".tmp", file.path, true);
                    if (file.LockChanged != null)
                        file.LockChanged(file);
                }
            }
        }
    }
}

namespace c
{
    public class ConfigFile : E.LockedFile
    {
        public ConfigFile(string path, bool create, int ms) : base(path, create, ms)
        {
        }
    }
}

namespace App.Tunnels
{
    public class p : E.LockedFile
    {
        public p(string path, bool create, int ms) : base(path, create, ms)
        {
        }

        private p(string path, int ms) : base(path, false, false, ms)
        {
        }

        public static p a(string path, int ms) => new p(path, ms);
    }
}
