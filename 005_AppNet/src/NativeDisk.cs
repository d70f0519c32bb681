using System;
using System.IO;
using System.Runtime.InteropServices;

namespace App.Net
{
    /// <summary>
    /// libc calls on block devices: open, read and write at an offset, ioctl. Calls set errno
    /// for PartitionException().
    /// </summary>
    internal static class NativeDisk
    {
        private const string LibC = "libc.so.6";

        public const ulong BLKGETSIZE64 = 0x80081272;
        public const ulong BLKSSZGET = 0x1268;
        public const ulong BLKRRPART = 0x125F;
        public const ulong BLKFLSBUF = 0x1261;
        public const ulong HDIO_GETGEO = 0x0301;

        /// <summary>
        /// struct hd_geometry. A class, so a pinned instance is the memory the ioctl fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DiskGeometry
        {
            public byte Heads;
            public byte Sectors;
            public ushort Cylinders;
            public nuint Start;
        }

        public class DeviceRange
        {
            public nuint Start;
            public nuint Length;
            public nuint SectorSize;
        }

        [DllImport(LibC, EntryPoint = "open", SetLastError = true)]
        public static extern int Open(string path, int flags);

        [DllImport(LibC, EntryPoint = "close", SetLastError = true)]
        public static extern int Close(int fd);

        [DllImport(LibC, EntryPoint = "fsync", SetLastError = true)]
        public static extern int Fsync(int fd);

        [DllImport(LibC, EntryPoint = "fcntl", SetLastError = true)]
        public static extern int Fcntl(int fd, int command, int arg);

        [DllImport(LibC, EntryPoint = "ioctl", SetLastError = true)]
        public static extern int Ioctl(int fd, ulong request, ref IntPtr arg);

        [DllImport(LibC, EntryPoint = "ioctl", SetLastError = true)]
        public static extern int Ioctl(int fd, ulong request, IntPtr arg);

        [DllImport(LibC, EntryPoint = "ioctl", SetLastError = true)]
        public static extern int Ioctl(int fd, ulong request, [In, Out] BlockDevice.ScsiCommand command);

        [DllImport(LibC, EntryPoint = "read", SetLastError = true)]
        private static extern nint read(int fd, IntPtr buf, IntPtr count);

        [DllImport(LibC, EntryPoint = "pread64", SetLastError = true)]
        private static extern nint pread64(int fd, IntPtr buf, IntPtr count, IntPtr offset);

        [DllImport(LibC, EntryPoint = "pwrite64", SetLastError = true)]
        private static extern nint pwrite64(int fd, IntPtr buf, IntPtr count, IntPtr offset);

        public static int Read(int fd, IntPtr buf, IntPtr count) => (int)read(fd, buf, count);

        public static int PRead(int fd, IntPtr buf, IntPtr count, IntPtr offset) => (int)pread64(fd, buf, count, offset);

        public static int PWrite(int fd, IntPtr buf, IntPtr count, IntPtr offset) => (int)pwrite64(fd, buf, count, offset);

        /// <summary>
        /// Start and length of a block device from its sysfs folder (a whole disk starts at 0).
        /// sysfs counts both in 512-byte units, whatever the logical block size, so SectorSize is
        /// 512. Returns 0, or -1 with errno ENODEV when the folder has no size.
        /// </summary>
        public static int GetDeviceRange(string path, DeviceRange range)
        {
            try
            {
                range.Length = nuint.Parse(File.ReadAllText(Path.Combine(path, "size")).Trim());
                string start = Path.Combine(path, "start");
                range.Start = File.Exists(start) ? nuint.Parse(File.ReadAllText(start).Trim()) : 0;
                range.SectorSize = 512;
                return 0;
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is UnauthorizedAccessException)
            {
                Marshal.SetLastPInvokeError(19);
                return -1;
            }
        }
    }
}
