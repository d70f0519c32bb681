using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AuthServices
{
    internal class DirectoryExistenceCache : IDisposable
    {
        private object
            syncRoot; // internally locking variable to prevent run-time errors with overlapping thread usage
        /// <summary>
        /// This is how long an idle worker waits for new requests before it exits.
        /// </summary>
        public static int
           IdleWaitMs = 2000; // internal background thread permits instance activity only for specified interval

        private Dictionary<string, bool>
           knownResults; // stores remembered results, which gets added to even after the background thread shuts down

        /// <summary>
        /// Requests are served in order, oldest first.
        /// </summary>
        private List<ExistenceRequest> pendingRequests; // access is synchronized
        private Thread workerThread;
        private int timeoutMs;

        public DirectoryExistenceCache(int Timeout = 10000)
        {
            syncRoot = new object();
            knownResults = new Dictionary<string, bool>();
            pendingRequests = new List<ExistenceRequest>();
            workerThread = null;
            timeoutMs = Timeout;
        }

        public void Clear()
        {
            lock (syncRoot) knownResults.Clear(); // used between separate scanner activity
        }

        public bool Exists(string path
                        , bool noWait = false
        ) // Directory.Exists() may take up to a minute to throw an exception for a UNC directory path.
        {
            ExistenceRequest request;
            lock (syncRoot)
            {
                // Speed gains: if the exact same pathname is being checked multiple times.
                if (knownResults.ContainsKey(path)) return knownResults[path];

                // Speed gains: if a parent folder is being absent or blocked.
                var prefix = path.Length > 0 && path[0] == Path.DirectorySeparatorChar
                            ? Path.DirectorySeparatorChar.ToString()
                            : string.Empty;
                // Each prefix is built with a trailing separator, in the same form the worker
                // stores for a missing folder. For example, "/a/b/c" checks "/a/", "/a/b/" and
                // "/a/b/c/".
                foreach (var part in path.Split(new char[2]{Path.DirectorySeparatorChar , Path.AltDirectorySeparatorChar}))
                {
                    if (part == string.Empty) continue;
                    prefix = Path.Combine(prefix, part) + Path.DirectorySeparatorChar;
                    if (knownResults.ContainsKey(prefix) && !knownResults[prefix]) return false;
                }
            }

            // With noWait, an uncached path that has no known missing parent is reported as
            // existing, without any disk access.
            if (noWait) // never hang the main thread
                return true;

            request = new ExistenceRequest();
            request.Path = path;
            request.Completed = false;
            request.Found = false;

            // let the background thread do the actual work, which may take several seconds.
            lock (syncRoot)
            {
                pendingRequests.Add(request);
                Monitor.PulseAll(syncRoot); // Notify all waiting threads that a queue item was made
                if (workerThread == null)
                {
                    workerThread = new Thread(WorkerLoop);
                    workerThread.Start();
                }
            }
            lock (request)
            {
                // Completed is checked under the request lock before waiting, so a pulse sent
                // before this point is not missed.
                if (!request.Completed)
                {
                    Monitor.Wait(request, timeoutMs);
                    if (!request.Completed)
                        lock (syncRoot)
                        {
                            workerThread = null; // hopefully the frozen thread eventually completes after our response
                            if (pendingRequests.Any())
                            {
                                workerThread = new Thread(WorkerLoop);
                                workerThread.Start();
                            }
                        }
                }

                // When the check stopped early, either at a missing folder or at a timeout, the
                // result is stored under the deepest prefix reached, so later calls below that
                // prefix are answered by the parent scan. A timed-out request is stored as
                // missing.
                if (!request.Found && !string.IsNullOrEmpty(request.ResolvedPath))
                    path = request.ResolvedPath;
            }

            lock (syncRoot) knownResults[path] = request.Found;
            return request.Found;
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (workerThread != null)
                {
                    // This scheme doesn't guarantee the background thread has been shut down cleanly.
                    // However, it is usually freed up before the main thread tries to free up.
                    Thread t = workerThread;
                    workerThread = null;
                    Monitor.PulseAll(syncRoot);
                    // The lock is released before Join, because the worker needs it to see the
                    // cleared reference and return. Holding it would deadlock.
                    Monitor.Exit(syncRoot);
                    t.Join();
                    Monitor.Enter(syncRoot);
                }

                knownResults.Clear();
            }
        }


        private class ExistenceRequest
        {
            public string Path;
            public bool Completed;
            public bool Found;
            public string ResolvedPath;
        } // async status from design-by-contract Directory.Exists()

        private void WorkerLoop()
        {
            while (true)
            {
                ExistenceRequest request = null;
                lock (syncRoot)
                {
                    // A worker that is no longer the registered thread exits, so only one worker
                    // serves the queue at a time.
                    if (workerThread != Thread.CurrentThread) return;
                    if (!pendingRequests.Any())
                    {
                        Monitor.Wait(syncRoot, IdleWaitMs);
                        // After an idle wait with no work, the worker unregisters itself while
                        // holding the lock, so a request added later always starts a new thread.
                        if (!pendingRequests.Any() || workerThread != Thread.CurrentThread)
                        {
                            if (workerThread == Thread.CurrentThread)
                                workerThread = null;
                            return;
                        }
                    }
                    request = pendingRequests.First();
                    pendingRequests.RemoveAt(0);
                }

                var found = true;
                var prefix = request.Path.Length > 0 && request.Path[0] == Path.DirectorySeparatorChar
                            ? Path.DirectorySeparatorChar.ToString()
                            : string.Empty;
                foreach (var part in request.Path.Split(new char[2]{Path.DirectorySeparatorChar , Path.AltDirectorySeparatorChar}))
                {
                    if (part == string.Empty) continue;
                    prefix = Path.Combine(prefix, part) + Path.DirectorySeparatorChar;

                    // update the memory as a serially action to allow method's users to terminate their waiting.
                    lock (request) request.ResolvedPath = prefix;

                    found = Directory.Exists(prefix);
                    if (!found) break;
                }

                lock (request)
                {
                    request.Found = found;
                    request.Completed = true; // lets method users continue
                    Monitor.PulseAll(request);
                }
            }
        }
    }
}
