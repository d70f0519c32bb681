using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Cluster
{
    /// <summary>
    /// A helper process, started in a job or alone. A job here is a set of process groups: a child
    /// started in one leads a group of its own (through util-linux's setsid, which keeps its pid),
    /// and the processes it starts stay in that group.
    /// </summary>
    public class ChildProcess : Process
    {
        public void A(IntPtr job)
        {
            if (job != IntPtr.Zero)
            {
                StartInfo.Arguments = App.Net.Devices.BuildArguments(new List<string> { StartInfo.FileName }) + " " + StartInfo.Arguments;
                StartInfo.FileName = "setsid";
            }
            Start();
            if (job != IntPtr.Zero)
                ((JobHandle)GCHandle.FromIntPtr(job).Target).Add(Id);
        }
    }

    /// <summary>
    /// A job: closing it ends every process in its groups, those its children left behind too.
    /// B() is the handle ChildProcess.A takes.
    /// </summary>
    public class JobHandle : IDisposable
    {
        private const int SIGKILL = 9;

        [DllImport("libc.so.6", EntryPoint = "kill", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        private readonly List<int> groups = new List<int>();
        private GCHandle handle;

        public JobHandle()
        {
            handle = GCHandle.Alloc(this);
        }

        public IntPtr B() => GCHandle.ToIntPtr(handle);

        internal void Add(int group)
        {
            lock (groups)
                groups.Add(group);
        }

        public void Dispose()
        {
            lock (groups)
            {
                foreach (int group in groups)
                    kill(-group, SIGKILL);
                groups.Clear();
            }
            if (handle.IsAllocated)
                handle.Free();
        }
    }
}
