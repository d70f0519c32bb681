using System;
using System.IO;
using System.Text;
using Cluster;
using AuthServices;
using Policy;
using System.Threading;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Authenticators
{
    /// <summary>
    /// A worker thread keeps the witness file open exclusively and checks its marker text again
    /// after every timeout.
    /// </summary>
    public class FileWitness : Witness
    {
        private Boolean stopping;
        private Thread worker;
        private FileStore store;
        private Stream stream;

        public FileWitness(SharePath config, StateChangedHandler onStateChanged = null, LogHandler onLog = null)
            : base(config, onStateChanged, onLog)
        {
            stopping = false;
        }

        public override void Start()
        {
            Trace.Assert(worker == null);
            worker = new Thread(this.Run);
            worker.Start();
        }

        protected override void Release(Boolean disposing)
        {
            Thread abandoned = null;

            lock (SyncRoot)
            {
                if (!stopping)
                {
                    stopping = true;
                    // The worker is detached under the lock, so Release runs only once, and the
                    // pulse wakes it from Pause.
                    abandoned = worker;
                    worker = null;

                    Monitor.PulseAll(SyncRoot);
                }
            }

            // The worker closes the store itself when it stops; it is closed here only once the
            // worker has ended.
            if (abandoned != null && abandoned.Join(250))
                CloseStore();
        }

        public override String ToString()
        {
            return Config.path;
        }

        private void CloseStore()
        {
            if (stream != null)
            {
                try
                {
                    stream.Dispose();
                }
                catch
                {
                }
                stream = null;
            }

            if (store != null)
            {
                try
                {
                    store.Dispose();
                }
                catch
                {
                }
                store = null;
            }
        }

        private void Pause(Int32 timeout)
        {
            Clock now = Clock.Now();

            lock (SyncRoot)
            {
                while (!stopping && !Confirmed)
                {
                    Int32 elapsed = (Clock.Now() - now).ToMilliseconds();
                    if (elapsed >= timeout)
                    {
                        break;
                    }
                    Monitor.Wait(SyncRoot, timeout - elapsed);
                }
            }
        }

        private void Run()
        {
            Int32 buffer_size = 512;
            Task<Int32> task = null;

            while (true)
            {
                lock (SyncRoot)
                {
                    // Cleared on every pass, so the next Active report after a Confirm is
                    // accepted.
                    if (Confirmed)
                        Confirmed = false;

                    if (stopping)
                    {
                        // When stopping while suspended, the file is closed and deleted, so the
                        // share is no longer held.
                        if (IsSuspended() && store != null)
                        {
                            if (stream != null)
                            {
                                stream.Dispose();
                                stream = null;
                            }

                            try
                            {
                                store.Delete(GetId().ToString() + ".txt");
                            }
                            catch
                            {
                            }
                        }

                        CloseStore();
                        return;
                    }
                }

                String canary = "ObtaLio was here";

                try
                {
                    // An unavailable file store is HardFailed; other errors are Failed.
                    FileStore.CheckAvailability();
                }
                catch (Exception e)
                {
                    this.ReportErrorMessage(e);
                    this.SetState(ConnectionPhase.HardFailed, e.Message);
                    this.Pause(this.GetTimeout() * 1000);
                    continue;
                }

                if (store == null)
                {
                    Trace.Assert(State != ConnectionPhase.Active);

                    try
                    {
                        store = new FileStore(Config.path, Config.credentials);
                    }
                    catch (Exception e)
                    {
                        this.ReportErrorMessage(e);
                        this.SetState(ConnectionPhase.Failed, e.Message);
                        this.Pause(this.GetTimeout() * 1000);
                    }
                    // Always loops, so stopping is checked again before the file is opened.
                    continue;
                }

                try
                {
                    if (stream == null)
                    {
                        Trace.Assert(State != ConnectionPhase.Active);
                        // FileShare.None makes the open exclusive; while another holder keeps the
                        // file, the open fails and the error goes through the catch below.
                        stream = store.Open(this.GetId().ToString() + ".txt",
                            FileMode.OpenOrCreate, FileAccess.ReadWrite,
                            FileShare.None);
                        // Active is reported as soon as the exclusive open succeeds, before the
                        // marker is written.
                        this.SetState(ConnectionPhase.Active, null);
                        stream.SetLength(0);
                        // The marker is padded with zeros to 512 bytes; the reader cuts the text
                        // at the first zero.
                        Byte[] buffer = new Byte[buffer_size];
                        Byte[] text = Encoding.UTF8.GetBytes(canary);
                        text.CopyTo(buffer, 0);
                        stream.Write(buffer, 0, buffer.Length);
                    }
                    else
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        Byte[] buffer = new Byte[buffer_size];
                        task = stream.ReadAsync(buffer, 0, buffer.Length);

                        // A read that hangs counts as failed after the timeout.
                        if (!task.Wait(this.GetTimeout() * 1000))
                            throw new TimeoutException();

                        Int32 n = task.Result;
                        task.Dispose();

                        String text = Encoding.UTF8.GetString(buffer, 0, n);
                        Int32 mark = text.IndexOf('\0');
                        // Only cut when the zero is after the first byte; a buffer that starts
                        // with zero keeps its full text and fails the comparison.
                        if (mark > 0)
                            text = text.Substring(0, mark);

                        if (text != canary)
                        {
                            throw new Exception(
                                "Canary mismatch, witness file is corrupt");
                        }

                        this.SetState(ConnectionPhase.Active, null);
                        this.Pause(this.GetTimeout() * 1000);
                    }
                }
                catch (Exception e)
                {
                    this.ReportErrorMessage(e);

                    // A sharing violation is the one case reported as Denied; every other error is
                    // Failed. On Linux it is the IOException of flock's EWOULDBLOCK (HResult 11).
                    if ((e is Win32Exception && ((Win32Exception)e).NativeErrorCode == 32) ||
                        (e is IOException && e.HResult == 11))
                    {
                        this.SetState(ConnectionPhase.Denied,
                            "Access denied to witness file");
                    }
                    else
                    {
                        this.SetState(ConnectionPhase.Failed, e.Message);
                    }

                    // If the share root cannot be reached, store and stream are both closed so the
                    // next pass reconnects; otherwise only the stream is closed, so the next pass
                    // reopens the file and writes the marker again.
                    if (store != null)
                    {
                        Boolean failed = false;

                        try
                        {
                            failed = !store.Exists("");
                        }
                        catch
                        {
                            failed = true;
                        }

                        if (failed)
                            CloseStore();
                        else if (stream != null)
                        {
                            try
                            {
                                stream.Dispose();
                            }
                            catch
                            {
                            }
                            stream = null;
                        }
                    }

                    // Retries after one second, shorter than the normal check interval.
                    this.Pause(1000);
                    continue;
                }
            }
        }
    }
}
