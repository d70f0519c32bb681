using System;
using System.Collections.Generic;
using System.IO;

namespace App.Net
{
    /// <summary>
    /// What stands on a block device: the devices holding it (sysfs holders, such as a
    /// device-mapper map) and, for a watcher instance, the filesystems mounted from it. The
    /// watcher's handle is /proc/self/mountinfo, which polls POLLPRI when the mount table changes;
    /// ProcessEvents then reports each mount (1) and unmount (5).
    /// </summary>
    internal class DmHolders : IDisposable
    {
        public class DmHolderEntry
        {
            public string Name;
            public string DeviceName;
            public Devices.DeviceId Id;
        }

        public delegate void HolderHandler(DmHolderEntry entry, int kind);

        private int handle;
        private List<DmHolderEntry> mounts;
        private HolderHandler handlers;

        /// <summary>
        /// The devices holding id, from /sys/dev/block/M:m/holders: Name is the map's name where
        /// it is a device-mapper map, else its kernel name; DeviceName is the kernel name.
        /// </summary>
        public static DmHolderEntry[] GetHolders(Devices.DeviceId id)
        {
            List<DmHolderEntry> entries = new List<DmHolderEntry>();
            string folder = "/sys/dev/block/" + id + "/holders";
            if (!Directory.Exists(folder))
                return entries.ToArray();
            foreach (string holder in Directory.EnumerateFileSystemEntries(folder))
            {
                DmHolderEntry entry = new DmHolderEntry();
                entry.DeviceName = Path.GetFileName(holder);
                entry.Name = File.Exists(holder + "/dm/name") ? File.ReadAllText(holder + "/dm/name").Trim() : entry.DeviceName;
                if (File.Exists(holder + "/dev"))
                    Devices.DeviceId.TryParse(File.ReadAllText(holder + "/dev"), out entry.Id);
                entries.Add(entry);
            }
            return entries.ToArray();
        }

        public DmHolders()
        {
            handle = NativeDisk.Open("/proc/self/mountinfo", 0);
            if (handle == -1)
                throw new PartitionException();
            mounts = ReadMounts();
        }

        public void Subscribe(HolderHandler handler)
        {
            handlers += handler;
        }

        public IntPtr GetHandle()
        {
            return new IntPtr(handle);
        }

        /// <summary>
        /// Reads the mount table again and reports what left it, then what came into it.
        /// </summary>
        public void ProcessEvents()
        {
            List<DmHolderEntry> now = ReadMounts();
            List<DmHolderEntry> gone = mounts.FindAll(old => !now.Exists(entry => Same(entry, old)));
            List<DmHolderEntry> added = now.FindAll(entry => !mounts.Exists(old => Same(entry, old)));
            mounts = now;
            foreach (DmHolderEntry entry in gone)
                handlers?.Invoke(entry, 5);
            foreach (DmHolderEntry entry in added)
                handlers?.Invoke(entry, 1);
        }

        /// <summary>
        /// The filesystems mounted from id: Name is the mount point, DeviceName the mount source.
        /// </summary>
        public DmHolderEntry[] GetEntries(Devices.DeviceId id)
        {
            return mounts.FindAll(entry => entry.Id == id).ToArray();
        }

        public void Dispose()
        {
            if (handle != -1)
                NativeDisk.Close(handle);
            handle = -1;
        }

        private static bool Same(DmHolderEntry a, DmHolderEntry b)
        {
            return a.Id == b.Id && a.Name == b.Name && a.DeviceName == b.DeviceName;
        }

        /// <summary>
        /// A mountinfo line: "36 35 8:1 / /mnt rw,noatime shared:1 - ext4 /dev/sda1 rw"; the
        /// third field is the device, the fifth the mount point, the second after "-" the source.
        /// Spaces in paths are written as \040.
        /// </summary>
        private static List<DmHolderEntry> ReadMounts()
        {
            List<DmHolderEntry> entries = new List<DmHolderEntry>();
            foreach (string line in File.ReadAllLines("/proc/self/mountinfo"))
            {
                string[] fields = line.Split(' ');
                int separator = Array.IndexOf(fields, "-");
                DmHolderEntry entry = new DmHolderEntry();
                if (fields.Length < 5 || separator < 0 || separator + 2 >= fields.Length || !Devices.DeviceId.TryParse(fields[2], out entry.Id))
                    continue;
                entry.Name = fields[4].Replace("\\040", " ");
                entry.DeviceName = fields[separator + 2].Replace("\\040", " ");
                entries.Add(entry);
            }
            return entries;
        }
    }
}
