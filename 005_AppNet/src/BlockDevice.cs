/*
 * Wraps one Linux block device, named by a sysfs path with an optional "block:" or "dmmp:" prefix,
 * and gives partition-table, partition-discovery and SCSI access to it. Two native handles are
 * opened lazily and reopened read-write only when a write needs it: a block-node handle for
 * byte-addressed reads and writes, and a SCSI generic handle for INQUIRY and
 * persistent-reservation commands sent through the SG_IO ioctl. GetPartitionTables and
 * SetPartitionTable parse and rewrite a GPT (primary plus a cross-checked backup) or an MBR
 * through ReadAt and WriteAt, then fsync; RefreshPartitions asks the kernel, and kpartx for
 * multipath devices, to reread them. Partition discovery walks udev attributes and device-mapper
 * tables recursively, and reservation-out commands go either straight to SG_IO or, for multipath
 * devices, through the mpathpersist tool. Dispose or the finalizer closes whatever handles were
 * opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace App.Net
{
    /// <summary>
    /// Holds up to two native descriptors and a cached device-mapper name; each public operation
    /// opens the handle it needs first, so operations can be called in any order, but the object
    /// should be disposed to release the descriptors promptly.
    /// </summary>
    public class BlockDevice : IDisposable
    {
        /// <summary>
        /// Path with any "block:" or "dmmp:" prefix removed; HandleUdevCheck appends suffixes such
        /// as "/generic" or "/block/&lt;name&gt;" to it before asking udev for a device node.
        /// </summary>
        private string path;
        /// <summary>
        /// Descriptor for the SCSI generic node; -1 means not open, and both ReleaseHandles and
        /// SetupGenericHandle rely on that sentinel.
        /// </summary>
        private int handle_generic;
        /// <summary>
        /// Descriptor for the block device node used by ReadAt, WriteAt and the ioctls; -1 means
        /// not open.
        /// </summary>
        private int handle_block;
        /// <summary>
        /// True when handle_generic was opened with the write mode; a later read-write request on a
        /// read-only handle closes and reopens it.
        /// </summary>
        private bool generic_rw;
        /// <summary>
        /// True when handle_block was opened for writing; ReleaseHandles fsyncs only such a handle
        /// before closing it.
        /// </summary>
        private bool block_rw;
        /// <summary>
        /// Set by the "dmmp:" prefix; it routes RefreshPartitions through updatepartitions,
        /// reservation-out through mpathpersist, and lets GetDisplayName use the dm name.
        /// </summary>
        private bool dm;
        /// <summary>
        /// Set when the path has no prefix; it selects sysfs VPD files instead of SG_IO INQUIRY and
        /// adds the "/generic" and "/block/&lt;name&gt;" suffixes when opening nodes.
        /// </summary>
        private bool udev;
        /// <summary>
        /// Cache for GetDmName; stays null until a read of the dm/name attribute succeeds, so a
        /// failed read is retried on the next call.
        /// </summary>
        private string upath;

        public const ulong DefaultKey = 1;
        private const ulong GptSignature = 0x4546492050415254; // "EFI PART", read big-endian
        private const int InquiryOpcode = 18;
        /// <summary>
        /// Reservation type codes meant for the rtype argument of Reserve, Release and Preempt;
        /// PersistentReserveOut keeps only their low four bits when it builds the CDB.
        /// </summary>
        public const byte WriteExclusiveType = 1;
        public const byte ExclusiveAccessType = 3;
        public const byte WriteExclusiveRegistrantsType = 5;
        public const byte ExclusiveAccessRegistrantsType = 6;
        /// <summary>
        /// SG_IO ioctl request number and the sg_io_hdr data-direction values; the INQUIRY and
        /// reservation builders pick one direction per command.
        /// </summary>
        private const int SG_IO = 0x2285;
        private const int SG_DXFER_NONE = -1;
        private const int SG_DXFER_TO_DEV = -2;
        private const int SG_DXFER_FROM_DEV = -3;
        private const int SG_DXFER_TO_FROM_DEV = -4;
        /// <summary>
        /// Command opcodes; the action values that follow are service actions placed in the low
        /// five bits of CDB byte 1, and MpathPersist maps most of them to command-line options.
        /// </summary>
        private const int PersistentReserveInOpcode = 94;
        private const int PersistentReserveOutOpcode = 95;
        private const int ReadKeysAction = 0;
        private const int ReadReservationAction = 1;
        private const int PrRegister = 0;
        private const int PrReserve = 1;
        private const int PrRelease = 2;
        private const int PrClear = 3;
        private const int PrPreempt = 4;
        private const int PrPreemptAbort = 5;
        private const int PrRegisterIgnoreExisting = 6;

        public string DevicePath
        {
            get { return path; }
        }
        public string DeviceName
        {
            get { return LastComponent(path); }
        }
        /// <summary>
        /// Each call returns a new SafeFileHandle wrapping a zero pointer with ownsHandle false, so
        /// disposing it never closes any descriptor.
        /// </summary>
        public SafeFileHandle NullHandle
        {
            get { return new SafeFileHandle(IntPtr.Zero, false); }
        }
        /// <summary>
        /// Strips a known prefix and records the kind; for example
        /// "dmmp:/sys/devices/virtual/block/dm-3" gives path "/sys/devices/virtual/block/dm-3" with
        /// dm true and udev false, while a bare "/sys/block/sdb" sets only udev. No handle is
        /// opened here.
        /// </summary>
        public BlockDevice(string spath)
        {
            if (spath.StartsWith("block:"))
            {
                spath = spath.Substring(6);
            }
            else if (spath.StartsWith("dmmp:"))
            { // A multipath device
                spath = spath.Substring(5);
                dm = true;
            }
            else
            { // No prefix: a sysfs device path
                udev = true;
            }
            path = spath;
            handle_generic = -1;
            handle_block = -1;
        }

        /// <summary>
        /// Finalizer fallback for callers that skip Dispose; it closes the native descriptors only,
        /// since no managed state needs releasing.
        /// </summary>
        ~BlockDevice()
        {
            ReleaseHandles(false);
        }

        /// <summary>
        /// Releases the handles and suppresses the finalizer so they are not closed twice.
        /// </summary>
        public void Dispose()
        {
            ReleaseHandles(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes both handles and resets them to -1, so a later operation would reopen them; a
        /// writable block handle is fsynced through CloseBlock before close so buffered writes
        /// reach the device.
        /// </summary>
        protected virtual void ReleaseHandles(bool disposing)
        {
            if (handle_generic != -1)
            {
                NativeDisk.Close(handle_generic);
                handle_generic = -1;
            }
            if (handle_block != -1)
            {
                if (block_rw)
                    CloseBlock();
                NativeDisk.Close(handle_block);
                handle_block = -1;
            }
        }

        #region SCSI Block Device Functions

        /// <summary>
        /// Turns path plus suffix into a device node by asking udev for the device at that syspath
        /// and reading its devnode; throws PartitionException when either lookup fails, and always
        /// drops the udev references in the finally block, even when throwing.
        /// </summary>
        private string HandleUdevCheck(string suffix = "")
        {
            IntPtr hu = IntPtr.Zero;
            IntPtr hd = IntPtr.Zero;
            string _path;
            try
            {
                hu = NativeUdev.New();
                hd = NativeUdev.DeviceFromSyspath(hu, path + suffix);
                if (hd == IntPtr.Zero)
                    throw new PartitionException();
                _path = NativeUdev.GetDevnode(hd);
                if (string.IsNullOrEmpty(_path))
                    throw new PartitionException();
            }
            finally
            {
                if (hd != IntPtr.Zero)
                    NativeUdev.DeviceUnref(hd);
                if (hu != IntPtr.Zero)
                    NativeUdev.Unref(hu);
            }
            return _path;
        }

        /// <summary>
        /// Resolves the node through HandleUdevCheck and opens it, passing 2 as the open mode when
        /// write is set and 0 otherwise; a -1 result becomes a PartitionException, so callers never
        /// store an invalid descriptor.
        /// </summary>
        private int WinHandle(string suffix = "", bool write = false)
        {
            string pDevice = HandleUdevCheck(suffix);
            int handle = NativeDisk.Open(pDevice, write ? 2 : 0);
            if (handle == -1)
                throw new PartitionException();
            return handle;
        }

        /// <summary>
        /// Opens the SCSI generic node on demand and keeps it for later commands; an existing
        /// handle is reused unless read-write is now requested and it was opened read-only.
        /// </summary>
        private void SetupGenericHandle(bool rw = true)
        {
            // Only devices given by a bare sysfs path may get a writable generic handle; for
            // prefixed devices the request is quietly downgraded to read-only.
            if (!udev)
                rw = false;
            if (rw && !generic_rw && handle_generic != -1)
            { // Current handle is ro, need rw now
                NativeDisk.Close(handle_generic);
                handle_generic = -1;
            }
            if (handle_generic == -1)
            {
                // For sysfs devices the generic node is the "generic" child of the path; otherwise
                // the path itself is resolved.
                string app = udev ? "/generic" : "";
                handle_generic = WinHandle(app, rw);
                generic_rw = rw;
            }
        }

        /// <summary>
        /// Opens the block node on demand with the same reopen rule as SetupGenericHandle; ReadAt
        /// asks for read-only, WriteAt for read-write, so the first write after reads reopens the
        /// descriptor.
        /// </summary>
        private void SetupBlockHandle(bool rw)
        {
            if (rw && !block_rw && handle_block != -1)
            { // Current handle is ro, need rw now
                NativeDisk.Close(handle_block);
                handle_block = -1;
            }
            if (handle_block == -1)
            {
                string sdisk = "";
                if (udev)
                {
                    // A sysfs SCSI device has its disk under the "block" subdirectory; with no
                    // such child there is no node to open, so the method throws instead of opening
                    // the bare path.
                    string sname = FindBlockName();
                    if (string.IsNullOrEmpty(sname))
                        throw new PartitionException(15);
                    sdisk = "/block/" + sname;
                }
                handle_block = WinHandle(sdisk, rw);
                block_rw = rw;
            }
        }

        /// <summary>
        /// Sets or clears bit 0x4000 in the block handle's file status flags through fcntl; does
        /// nothing when no block handle is open, so it must follow an operation that opened one.
        /// </summary>
        public void SetWriteFlag(bool bOn)
        {
            if (handle_block != -1)
            {
                int f1 = NativeDisk.Fcntl(handle_block, 3, 0); // F_GETFL
                // Only that bit changes: with f1 = 0x8002 and bOn true, f2 = 0xC002; with bOn
                // false and f1 = 0xC002, f2 = 0x8002. The set call is skipped when nothing would
                // change.
                int f2 = (f1 & ~0x4000) | (bOn ? 0x4000 : 0);
                if (f2 != f1)
                    NativeDisk.Fcntl(handle_block, 4, f2); // F_SETFL
            }
        }

        /// <summary>
        /// Prefixed devices use the last path component; sysfs devices return the first directory
        /// under "block" in enumeration order, or null when the directory is missing or empty.
        /// </summary>
        public string FindBlockName()
        {
            if (!udev)
                return LastComponent(path);
            if (Directory.Exists(path + "/block"))
            {
                foreach (string e in Directory.EnumerateDirectories(path + "/block"))
                    return LastComponent(e);
            }
            return null;
        }

        /// <summary>
        /// Reads a sysfs attribute file below path, such as "inquiry" or "vpd_pg83", into a pinned
        /// 4096-byte buffer and returns exactly the bytes read, or null on any failure.
        /// </summary>
        private byte[] GetVPD(string vpd)
        {
            int fd = -1;
            GCHandle hVPD = new GCHandle();
            try
            {
                fd = NativeDisk.Open(path + "/" + vpd, 0);
                if (fd == -1)
                    throw new PartitionException();
                byte[] fvpd = new byte[4096];
                hVPD = GCHandle.Alloc(fvpd, GCHandleType.Pinned);
                int rl = NativeDisk.Read(fd, hVPD.AddrOfPinnedObject(), new IntPtr(fvpd.Length));
                // A negative read count is an error; a shorter read is normal and the array is cut
                // down so callers see the real page length.
                if (rl < 0)
                    throw new PartitionException();
                if (rl < 4096)
                { // Truncate needed
                    byte[] tvpd = new byte[rl];
                    Array.Copy(fvpd, tvpd, rl);
                    fvpd = tvpd;
                }
                return fvpd;
            }
            catch (Exception) { }
            finally
            {
                if (fd != -1)
                    NativeDisk.Close(fd);
                if (hVPD.IsAllocated)
                    hVPD.Free();
            }
            // Reached only after an exception was swallowed by the empty catch, so open, read and
            // pin failures all come back as null.
            return null;
        }

        /// <summary>
        /// Queries the block node with BLKGETSIZE64 for the size in bytes and BLKSSZGET for the
        /// logical sector size, reusing one IntPtr as the ioctl output for both.
        /// </summary>
        public DeviceSizeInfo GetSectorInfo()
        {
            DeviceSizeInfo smbr = new DeviceSizeInfo();

            SetupBlockHandle(false);

            IntPtr pDevSize = IntPtr.Zero;
            NativeDisk.Ioctl(handle_block, NativeDisk.BLKGETSIZE64, ref pDevSize);
            smbr.SizeBytes = (ulong)pDevSize.ToInt64();
            // Get sector size
            NativeDisk.Ioctl(handle_block, NativeDisk.BLKSSZGET, ref pDevSize);
            smbr.SectorSize = (int)pDevSize.ToInt64();

            return smbr;
        }

        /// <summary>
        /// Orders partitions by byte start offset; used by both SortPartitions methods.
        /// </summary>
        static private int ComparePartitions(PartitionExtent a, PartitionExtent b)
        {
            return a.StartOffset.CompareTo(b.StartOffset);
        }
        /// <summary>
        /// Reads the first 512 bytes of the device and decodes the four primary MBR entries;
        /// returns null when the boot signature is absent, so GetPartitionTables reports no MBR.
        /// The sector argument only scales LBAs into byte offsets.
        /// </summary>
        private MbrTable ReadMBR(int sector)
        {
            byte[] mbr = new byte[512];
            Read(0, mbr);

            // ReadU16 is little-endian, so on-disk bytes 0x55 then 0xAA give 0xAA55.
            int mgc = ReadU16(mbr, 510);
            if (mgc != 0xAA55)
                return null; // No partition table

            MbrTable mbr_data = new MbrTable();

            mbr_data.DiskSignature = _Get32LittleEndian(mbr, 440);
            mbr_data.Partitions = new List<MbrPartition>();

            // Read the four primary partition table entries
            for (int i = 0; i < 4; i++)
            {
                // Work out where in the table we are
                int entryOff = 446 + i * 16;

                // Entry i occupies 16 bytes starting at 446 + 16 * i (slot 2 starts at 478); byte
                // 4 is the type, and type zero marks an empty slot that is skipped, so Partitions
                // can hold fewer than four items with gaps in Index.
                byte pt = mbr[entryOff + 4];
                if (pt == 0)
                    continue; // Slot not used

                MbrPartition partitionData = new MbrPartition();
                partitionData.Index = i;
                partitionData.Type = pt;

                // The starting LBA at entry offset 8 and the sector count at offset 12 are turned
                // into bytes, e.g. LBA 2048 with 512-byte sectors gives StartOffset 1048576.
                partitionData.StartOffset = (ulong)_Get32LittleEndian(mbr, entryOff + 8) * (uint)sector;
                partitionData.Length = (ulong)_Get32LittleEndian(mbr, entryOff + 12) * (uint)sector;
                // Only bit 7 of the status byte is tested, so any value with that bit set counts
                // as bootable.
                partitionData.Bootable = (mbr[entryOff] & (1 << 7)) != 0;

                mbr_data.Partitions.Add(partitionData);
            }

            return mbr_data;
        }

        /// <summary>
        /// Encodes an LBA as the three CHS bytes of an MBR entry; with 255 heads and 63 sectors,
        /// LBA 2048 gives cylinder 0, head 32 and sector 33, written as 32, 33, 0. Cylinders above
        /// 1023 are clamped so the ten-bit field stays valid.
        /// </summary>
        static private void WriteSectorBufferCHS(uint sector, NativeDisk.DiskGeometry dg, byte[] buf, int off)
        {
            uint cylsize = (uint)dg.Heads * (uint)dg.Sectors;
            uint cylind = sector / cylsize;
            if (cylind > 1023)
                cylind = 1023; // CHS addressing caps at cylinder 1023
            sector %= cylsize;
            uint head = sector / dg.Sectors;
            uint ssector = (sector % dg.Sectors) + 1; // Sectors start from 1
            buf[off + 0] = (byte)(head & 0xFF);
            // The sector number keeps six bits and cylinder bits 8-9 land in the top two bits; for
            // cylinder 1023 this ORs 0xC0 and the next byte becomes 0xFF.
            buf[off + 1] = (byte)((ssector & 0x3F) | ((cylind >> 2) & 0xC0));  // Cylinder bits 8-9 go to the top of the sector byte
            buf[off + 2] = (byte)(cylind & 0xFF);
        }

        /// <summary>
        /// Rewrites sector 0 in place: the existing sector is read first so boot code and untouched
        /// bytes survive, then the disk signature and all four entries are written from oldmbr and
        /// the sector goes back to offset 0.
        /// </summary>
        private void WriteMBR(MbrTable oldmbr, int sector, NativeDisk.DiskGeometry dg)
        {
            byte[] mbr = new byte[512];
            Read(0, mbr);

            // Set the disk signature
            _Set32LittleEndian(mbr, 440, oldmbr.DiskSignature);

            // Marks which of the four slots oldmbr supplies, so the remaining slots can be cleared
            // afterwards.
            bool[] pused = new bool[4];
            foreach (MbrPartition p in oldmbr.Partitions)
            {
                if (p.Index < 0 || p.Index >= 4) // Only support up to the standard 4 partitions
                    throw new ArgumentException("Invalid partition number");
                // Write back partition data
                int entryOff = 446 + p.Index * 16;
                // start is the first LBA and end is the sector count, not a last LBA; e.g.
                // StartOffset 1048576 and Length 104857600 with 512-byte sectors give 2048 and
                // 204800, and the CHS end is start + end - 1.
                uint start = (uint)(p.StartOffset / (uint)sector);
                uint end = (uint)(p.Length / (uint)sector);

                // The whole status byte is rewritten, so only the bootable bit can be set and any
                // other bits read from disk are lost.
                mbr[entryOff] = (byte)(p.Bootable ? (1 << 7) : 0);

                // Starting sector
                WriteSectorBufferCHS(start, dg, mbr, entryOff + 1);

                // Type
                mbr[entryOff + 4] = p.Type;

                // Ending sector
                WriteSectorBufferCHS(start + end - 1, dg, mbr, entryOff + 5);

                _Set32LittleEndian(mbr, entryOff + 8, start);
                _Set32LittleEndian(mbr, entryOff + 12, end);

                // Marked after all fields of the entry are written; a partition whose Index
                // repeats an earlier one simply overwrites that slot.
                pused[p.Index] = true;
            }
            // Clear unused partition slots
            for (int i = 0; i < pused.Length; i++)
            {
                // Unused slots get status, type and both LBA fields zeroed, which is enough for
                // ReadMBR to skip them; their CHS bytes are left as read.
                if (pused[i])
                    continue;
                int entryOff = 446 + i * 16;
                mbr[entryOff] = 0;
                mbr[entryOff + 4] = 0;
                _Set32LittleEndian(mbr, entryOff + 8, 0);
                _Set32LittleEndian(mbr, entryOff + 12, 0);
            }

            // Rewrite magic;
            WriteU16(mbr, 510, 0x55AA);
            // Written at byte offset 0 through WriteAt, which reopens the block handle read-write
            // if it was read-only.
            Write(0, mbr);
        }

        /// <summary>
        /// Decodes one GPT partition entry at offset o; an all-zero type GUID marks an unused slot
        /// and returns null so ReadGPT skips it and its slot number.
        /// </summary>
        private GptPartition ReadGPTPartitionEntry(byte[] b, int o, int sector)
        {
            byte[] gb = new byte[16];
            Array.Copy(b, o, gb, 0, gb.Length);
            Guid g = new Guid(gb);
            if (g.Equals(Guid.Empty))
                return null; // ID 0 is for unused partition slots

            GptPartition pinfo = new GptPartition();

            pinfo.TypeGuid = g;

            Array.Copy(b, o + 16, gb, 0, gb.Length);
            pinfo.PartitionGuid = new Guid(gb);

            UInt64 spos = _Get64LittleEndian(b, o + 32);
            pinfo.StartOffset = spos * (uint)sector;
            // The ending LBA at o + 40 is inclusive, hence the + 1: start 2048 and end 4095 with
            // 512-byte sectors give StartOffset 1048576 and Length 1048576.
            pinfo.Length = (1 + _Get64LittleEndian(b, o + 40) - spos) * (uint)sector;
            pinfo.Attributes = _Get64LittleEndian(b, o + 48);
            // The name field is 72 bytes of UTF-16LE, 36 code units; unused trailing zero bytes
            // come through as NUL characters in the string.
            pinfo.Name = System.Text.Encoding.Unicode.GetString(b, o + 56, 72);
            return pinfo;
        }
        /// <summary>
        /// Reads and validates the GPT header at LBA lbapos, reads its partition array and returns
        /// the non-empty entries with byte offsets; returns null when the header is invalid, does
        /// not sit at lbapos, its array runs off the disk, or the array CRC differs.
        /// </summary>
        private GptTable ReadGPT(int partEntSize, ulong lbapos)
        {
            byte[] header = new byte[partEntSize];
            // partEntSize is the device sector size here: the header is read from byte lbapos *
            // size into a buffer one sector long, and GptHeader.Parse uses that buffer length as
            // the sector size.
            Read((uint)partEntSize * lbapos, header);

            GptHeader hd = GptHeader.Parse(header);
            if (hd == null || hd.MyLba != lbapos || !EntriesFitOnDisk(hd, partEntSize))
                return null;

            // Read partition table
            byte[] ptab = new byte[(long)hd.EntrySectors * partEntSize];
            // The array buffer covers whole sectors, EntrySectors of them, so its length can
            // exceed PartitionEntryCount * PartitionEntrySize.
            Read((uint)partEntSize * hd.PartitionEntriesLba, ptab);

            // The CRC runs over the whole buffer, so trailing bytes in the last sector count too.
            if (hd.PartitionArrayCrc != Devices.Crc32(ptab, 0, ptab.Length))
                return null; // Partition table looks bad, don't return it

            GptTable di = new GptTable();
            // Both values are stored in bytes: FirstUsableLba 34 with 512-byte sectors gives
            // 17408, and UsableBytes is (last - first + 1) sectors scaled the same way.
            di.FirstUsableLba = hd.FirstUsableLba * (uint)partEntSize;
            di.UsableBytes = (hd.LastUsableLba - hd.FirstUsableLba + 1) * (uint)partEntSize;
            byte[] diskID = new byte[16];
            Array.Copy(header, 56, diskID, 0, 16);
            di.DiskGuid = new Guid(diskID);

            di.Partitions = new List<GptPartition>();

            // The table may not all be in one block, so use this to track where we are
            uint ptoff = 0;
            int pindex = 0;
            // Read all the partitions from the GPT
            for (int i = 0; i < (long)hd.EntrySectors; i++)
            {
                // Each sector holds EntriesPerSector entries, but the last sector may be only
                // partly used; e.g. 130 entries at 4 per sector leave 2 in the 33rd sector, so alb
                // is cut to 2.
                int alb = (int)hd.EntriesPerSector;
                if (pindex + alb > (long)hd.PartitionEntryCount)
                    alb = (int)hd.PartitionEntryCount - pindex; // Truncate last block of entries if needed
                int basei = 0;
                for (int j = 0; j < alb; j++)
                {
                    // ptoff is the byte start of the current sector in ptab and basei the offset
                    // within it, so entry j of sector i is read at i * sectorSize + j *
                    // PartitionEntrySize.
                    GptPartition pi = ReadGPTPartitionEntry(ptab, (int)((long)ptoff + basei), partEntSize);
                    basei += (int)hd.PartitionEntrySize;
                    if (pi == null)
                        continue; // Not a valid partition
                    // Index is the zero-based slot in the on-disk array, which WriteGPT later uses
                    // to put the entry back in the same slot.
                    pi.Index = pindex + j;
                    di.Partitions.Add(pi);
                }
                ptoff += (uint)partEntSize;
                pindex += alb;
            }
            return di;
        }

        /// <summary>
        /// Encodes one GPT entry at offset o: type and partition GUIDs, first and inclusive last
        /// LBA, attributes and a name truncated to 72 bytes with the rest zeroed.
        /// </summary>
        private void WriteGPTPartitionEntryOffset(byte[] b, int o, GptPartition pi, int sector)
        {
            Array.Copy(pi.TypeGuid.ToByteArray(), 0, b, o, 16);
            Array.Copy(pi.PartitionGuid.ToByteArray(), 0, b, o + 16, 16);

            ulong spos = pi.StartOffset / (uint)sector;
            // The length is rounded up to whole sectors before the inclusive end is formed:
            // StartOffset 1048576 and Length 1000 with 512-byte sectors give spos 2048 and epos
            // 2048 + 2 - 1 = 2049.
            ulong epos = spos + ((pi.Length + (uint)(sector - 1)) / (uint)sector) - 1;
            _Set64LittleEndian(b, o + 32, spos);
            _Set64LittleEndian(b, o + 40, epos);
            _Set64LittleEndian(b, o + 48, pi.Attributes);
            byte[] nameBin;
            if (!string.IsNullOrEmpty(pi.Name))
                nameBin = System.Text.Encoding.Unicode.GetBytes(pi.Name);
            else
                nameBin = new byte[0];
            int sib = nameBin.Length;
            // A long name is cut at 72 bytes; with UTF-16 that is 36 code units, and cutting never
            // splits a code unit because 72 is even.
            if (sib > 72) sib = 72; // Truncate name if too long
            Array.Copy(nameBin, 0, b, o + 56, sib);
            if (sib < 72) // Clear unused portion
                Array.Clear(b, o + 56 + sib, 72 - sib);
        }
        /// <summary>
        /// Rewrites the partition entries of an existing GPT from hint while keeping the primary
        /// header's layout: it rereads and checks the primary header at UpdateSector, the backup
        /// header if one is recorded, and the current array CRC, throws before writing anything if
        /// any check fails, then writes the new array and headers.
        /// </summary>
        private void WriteGPT(GptTable hint, ulong UpdateSector, int sector)
        {
            // Every buffer handed to ReadAt or WriteAt is over-allocated by one page and used from
            // a page-aligned offset, so the native I/O always receives an address that is a
            // multiple of the system page size.
            int pagesize = Environment.SystemPageSize;

            GCHandle gpthandle = new GCHandle();
            GCHandle cgpthandle = new GCHandle();
            GCHandle ptabhandle = new GCHandle();
            try
            {
                byte[] gpt_buf = new byte[sector + pagesize];
                gpthandle = GCHandle.Alloc(gpt_buf, GCHandleType.Pinned);
                long r = gpthandle.AddrOfPinnedObject().ToInt64();
                // Example with 4096-byte pages: a pinned array whose address leaves remainder 560
                // gets padL = 4096 - 560 = 3536, so reading starts at the next page boundary; a
                // remainder of 0 gives padL 0.
                int roff = (int)(r % pagesize);
                int padL = roff > 0 ? (pagesize - roff) : 0;
                ReadAt((uint)sector * UpdateSector, sector, IntPtr.Add(gpthandle.AddrOfPinnedObject(), padL));

                // Parse zeros the CRC field inside gpt_buf while checking it; Serialize later
                // rewrites the whole header, so that change never reaches the disk unfinished.
                GptHeader gpth = GptHeader.Parse(gpt_buf, padL, sector);

                if (gpth == null || gpth.MyLba != UpdateSector)
                    throw new Exception("Mismatch in primary GPT header, not rewriting");
                if (!EntriesFitOnDisk(gpth, sector))
                    throw new Exception("GPT partition array lies outside the disk, not rewriting");

                // Read backup GPT header if one is recorded
                bool backupValid = (gpth.AlternateLba != 0) && (gpth.AlternateLba != UpdateSector);
                byte[] backup_buf = null;
                int padB = 0;
                GptHeader gptBh = null;
                // A backup exists only when AlternateLba is nonzero and not the primary's own LBA;
                // it must point back at the primary and agree on usable range, entry count and
                // array CRC, otherwise the two copies would disagree after rewriting only one set.
                if (backupValid)
                { // The backup header must match the primary one
                    backup_buf = new byte[sector + pagesize];
                    cgpthandle = GCHandle.Alloc(backup_buf, GCHandleType.Pinned);
                    r = cgpthandle.AddrOfPinnedObject().ToInt64();
                    roff = (int)(r % pagesize);
                    padB = roff > 0 ? (pagesize - roff) : 0;
                    ReadAt((uint)sector * gpth.AlternateLba, sector, IntPtr.Add(cgpthandle.AddrOfPinnedObject(), padB));

                    gptBh = GptHeader.Parse(backup_buf, padB, sector);
                    if (gptBh == null || gptBh.MyLba != gpth.AlternateLba || gptBh.AlternateLba != UpdateSector ||
                        gptBh.FirstUsableLba != gpth.FirstUsableLba || gptBh.LastUsableLba != gpth.LastUsableLba || gptBh.PartitionEntryCount != gpth.PartitionEntryCount ||
                        gptBh.PartitionArrayCrc != gpth.PartitionArrayCrc)
                        throw new Exception("Mismatch in backup GPT header, not rewriting");
                }

                // Read the existing partition array
                int brSize = (int)gpth.EntrySectors * sector;
                // Same one-page slack as the header buffers; only brSize bytes from padPt are
                // read, written and checksummed.
                byte[] br_buf = new byte[brSize + pagesize];
                ptabhandle = GCHandle.Alloc(br_buf, GCHandleType.Pinned);
                r = ptabhandle.AddrOfPinnedObject().ToInt64();
                roff = (int)(r % pagesize);
                int padPt = roff > 0 ? (pagesize - roff) : 0;
                ReadAt((uint)sector * gpth.PartitionEntriesLba, brSize, IntPtr.Add(ptabhandle.AddrOfPinnedObject(), padPt));
                // Confirms the on-disk array is the one the header describes before overwriting
                // it, so a damaged or foreign table is never replaced.
                if (gpth.PartitionArrayCrc != Devices.Crc32(br_buf, padPt, brSize))
                    throw new Exception("Mismatch in existing partition table CRC, not rewriting");

                // Fill in table with new entries
                bool[] pused = new bool[(int)gpth.PartitionEntryCount];
                GptPartition fakep;
                // Each partition is written into its slot by Index, so indices must be zero-based
                // slots below PartitionEntryCount; an out-of-range index aborts before any write.
                foreach (GptPartition p in hint.Partitions)
                {
                    if (p.Index >= (long)gpth.PartitionEntryCount)
                        throw new Exception(string.Format("Partition #{0} exceeds the size of the GPT, not rewriting", p.Index));
                    // Block to write within
                    int bwp = p.Index / (int)gpth.EntriesPerSector;
                    // Offset in block
                    int pwp = p.Index % (int)gpth.EntriesPerSector;

                    // Slot to buffer position: Index 5 with four 128-byte entries per 512-byte
                    // sector gives bwp 1 and pwp 1, so the entry lands at padPt + 512 + 128.
                    WriteGPTPartitionEntryOffset(br_buf, padPt + bwp * sector + pwp * (int)gpth.PartitionEntrySize, p, sector);

                    pused[p.Index] = true;
                }

                // An entry with all fields at default values writes zero GUIDs and a blank name,
                // which ReadGPTPartitionEntry treats as an unused slot.
                fakep = new GptPartition();
                // Clear unused partition entries
                for (int i = 0; i < pused.Length; i++)
                {
                    if (pused[i])
                        continue;
                    int bwp = i / (int)gpth.EntriesPerSector;
                    int pwp = i % (int)gpth.EntriesPerSector;
                    WriteGPTPartitionEntryOffset(br_buf, padPt + bwp * sector + pwp * (int)gpth.PartitionEntrySize, fakep, sector);
                }
                // Rewrite partition table
                WriteAt(gpth.PartitionEntriesLba * (uint)sector, brSize, IntPtr.Add(ptabhandle.AddrOfPinnedObject(), padPt));

                // Rewrite primary GPT header
                gpth.PartitionArrayCrc = Devices.Crc32(br_buf, padPt, brSize);
                // The primary header keeps every field but the array CRC; Serialize recomputes the
                // header CRC after the new array CRC is in place, so the array is written before
                // its header.
                gpth.Serialize(gpt_buf, padL);
                WriteAt(UpdateSector * (uint)sector, sector, IntPtr.Add(gpthandle.AddrOfPinnedObject(), padL));

                // Rewrite backup table and header too, if present
                if (backupValid)
                {
                    // The backup array goes to the backup header's own PartitionEntriesLba, then
                    // that header gets the same array CRC and is reserialized.
                    WriteAt(gptBh.PartitionEntriesLba * (uint)sector, brSize, IntPtr.Add(ptabhandle.AddrOfPinnedObject(), padPt));
                    gptBh.PartitionArrayCrc = gpth.PartitionArrayCrc;
                    gptBh.Serialize(backup_buf, padB);
                    WriteAt(gptBh.MyLba * (uint)sector, sector, IntPtr.Add(cgpthandle.AddrOfPinnedObject(), padB));
                }
            }
            finally
            {
                // The pinned buffers are always unpinned, whether writing finished or a check
                // threw.
                if (ptabhandle.IsAllocated)
                    ptabhandle.Free();
                if (cgpthandle.IsAllocated)
                    cgpthandle.Free();
                if (gpthandle.IsAllocated)
                    gpthandle.Free();
            }
        }

        /// <summary>
        /// True when the partition array, from PartitionEntriesLba for EntrySectors sectors, lies
        /// within the device; comparing against diskSectors - PartitionEntriesLba after the first
        /// test keeps the sum from overflowing. The size comes from GetSectorInfo, which may open
        /// the block handle.
        /// </summary>
        private bool EntriesFitOnDisk(GptHeader hd, int sector)
        {
            ulong diskSectors = GetSectorInfo().SizeBytes / (uint)sector;
            return hd.PartitionEntriesLba <= diskSectors && hd.EntrySectors <= diskSectors - hd.PartitionEntriesLba;
        }

        /// <summary>
        /// Reads the GPT at LBA 1 first and only tries the MBR when no valid GPT is found, so at
        /// most one of Gpt and Mbr is set and both are null on a disk with neither table.
        /// </summary>
        public PartitionTables GetPartitionTables()
        {
            PartitionTables di = new PartitionTables();

            DeviceSizeInfo info = GetSectorInfo();

            di.Gpt = ReadGPT(info.SectorSize, 1);
            if (di.Gpt != null)
                return di;

            di.Mbr = ReadMBR(info.SectorSize);
            return di;
        }

        /// <summary>
        /// Writes the GPT if one is given (its Mbr is ignored), otherwise the MBR, and fsyncs the
        /// block handle afterwards; it does not ask the kernel to reread the table, which
        /// RefreshPartitions does.
        /// </summary>
        public void SetPartitionTable(PartitionTables dskINF)
        {
            DeviceSizeInfo info = GetSectorInfo();

            if (dskINF.Gpt != null)
            {
                WriteGPT(dskINF.Gpt, 1, info.SectorSize); // GPT Primary
                CloseBlock();
            }
            else if (dskINF.Mbr != null)
            {
                NativeDisk.DiskGeometry geometry;
                try
                {
                    // GetGeometry throws when HDIO_GETGEO fails; the catch then supplies 255 heads
                    // and 63 sectors per track, which WriteSectorBufferCHS uses for the CHS
                    // fields.
                    geometry = GetGeometry();
                }
                catch
                { // Fall back to the usual translated geometry
                    geometry = new NativeDisk.DiskGeometry();
                    geometry.Cylinders = 1024;
                    geometry.Heads = 255;
                    geometry.Sectors = 63;
                }
                WriteMBR(dskINF.Mbr, info.SectorSize, geometry);
                CloseBlock();
            }
            else
                throw new ArgumentException("No partition table given");
        }
        /// <summary>
        /// Rereads partitions for a multipath device: each member path that is not itself a "dmmp:"
        /// device is refreshed through a fresh BlockDevice, then the device itself gets BLKRRPART,
        /// and kpartx -u is run on its node with a 30-second timeout.
        /// </summary>
        private void updatepartitions()
        {
            IntPtr pu = IntPtr.Zero;
            IntPtr dk = IntPtr.Zero;
            IntPtr hs = IntPtr.Zero;
            try
            {
                pu = NativeUdev.New();
                dk = NativeUdev.DeviceFromSyspath(pu, path);

                // The member device numbers come from UdevMonitor.ReadDeviceInfo; a missing device
                // info or member list skips straight to the device's own reread.
                UdevMonitor.DeviceInfo findDisk = UdevMonitor.ReadDeviceInfo(path, dk);
                if (findDisk != null && findDisk.MemberIds != null)
                {
                    foreach (Devices.DeviceId h in findDisk.MemberIds)
                    {
                        // Errors for one member are swallowed so the rest are still refreshed; hs
                        // is released and reset in the finally so the outer finally never releases
                        // it twice.
                        try
                        {
                            hs = NativeUdev.DeviceFromDevnum(pu, 'b', h);
                            if (hs == IntPtr.Zero)
                                continue;
                            string ps = NativeUdev.GetSyspath(hs);
                            UdevMonitor.DeviceInfo ddi = UdevMonitor.ReadDeviceInfo(ps, hs);
                            if (ddi != null && !string.IsNullOrEmpty(ddi.DevNode) && !ddi.DevNode.StartsWith("dmmp:"))
                            {
                                using (BlockDevice dd = new BlockDevice(ddi.DevNode))
                                    dd.RefreshPartitions();
                            }
                        }
                        catch (Exception) { }
                        finally
                        {
                            if (hs != IntPtr.Zero)
                            {
                                NativeUdev.DeviceUnref(hs);
                                hs = IntPtr.Zero;
                            }
                        }
                    }
                }

                // The handle is closed right after the ioctl and reset to -1 so a later call opens
                // a fresh descriptor rather than one taken before the reread.
                SetupBlockHandle(false);
                NativeDisk.Ioctl(handle_block, NativeDisk.BLKRRPART, IntPtr.Zero);
                NativeDisk.Close(handle_block);
                handle_block = -1;

                // Update the partition mappings of the multipath device
                Devices.RunProcess("kpartx", Devices.BuildArguments(new List<string> { "-u", HandleUdevCheck("") }), 30000, null, null, null, null);
            }
            finally
            {
                if (dk != IntPtr.Zero)
                    NativeUdev.DeviceUnref(dk);
                if (hs != IntPtr.Zero)
                    NativeUdev.DeviceUnref(hs);
                if (pu != IntPtr.Zero)
                    NativeUdev.Unref(pu);
            }
        }

        /// <summary>
        /// Asks the kernel to reread the partition table of this node only, without flushing
        /// buffers or touching multipath mappings.
        /// </summary>
        public void ReReadPartitions()
        {
            SetupBlockHandle(false);
            NativeDisk.Ioctl(handle_block, NativeDisk.BLKRRPART, IntPtr.Zero);
        }

        /// <summary>
        /// Multipath devices take the updatepartitions route; other devices get BLKRRPART followed
        /// by BLKFLSBUF on the block handle.
        /// </summary>
        public void RefreshPartitions()
        {
            if (dm)
                updatepartitions();
            else
            {
                SetupBlockHandle(false);
                NativeDisk.Ioctl(handle_block, NativeDisk.BLKRRPART, IntPtr.Zero);
                NativeDisk.Ioctl(handle_block, NativeDisk.BLKFLSBUF, IntPtr.Zero);
            }
        }

        /// <summary>
        /// The first argument is used as a byte position: every caller passes sector number times
        /// sector size, and it is passed unchanged as the offset of the positioned read. Fewer
        /// bytes than requested raise PartitionException(5), so callers get all bytes or an
        /// exception.
        /// </summary>
        public void ReadAt(UInt64 sector, int byteLen, IntPtr buf)
        {
            SetupBlockHandle(false);
            int bytesRead = NativeDisk.PRead(handle_block, buf, new IntPtr(byteLen), new IntPtr((long)sector));
            if (bytesRead < byteLen)
                throw new PartitionException(5);
        }

        /// <summary>
        /// Pins buf for the duration of the read so the native call can write straight into it.
        /// </summary>
        private void Read(UInt64 sector, byte[] buf)
        {
            GCHandle bufHandle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            { ReadAt(sector, buf.Length, bufHandle.AddrOfPinnedObject()); }
            finally { bufHandle.Free(); }
        }

        /// <summary>
        /// Same byte-position rule as ReadAt; it opens the block handle read-write first, which may
        /// close a read-only one, and a short write raises PartitionException(5).
        /// </summary>
        public void WriteAt(UInt64 sector, int byteLen, IntPtr buf)
        {
            SetupBlockHandle(true);
            int bytesWritten = NativeDisk.PWrite(handle_block, buf, new IntPtr(byteLen), new IntPtr((long)sector));
            if (bytesWritten < byteLen)
                throw new PartitionException(5);
        }

        /// <summary>
        /// Rejects an offset and count running past the end of buf before pinning it.
        /// </summary>
        private void Write(UInt64 sector, byte[] buf, int offset, int count)
        {
            if (offset + count > buf.Length)
                throw new IndexOutOfRangeException();
            GCHandle bufHandle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            { WriteAt(sector + (uint)offset, count, bufHandle.AddrOfPinnedObject()); }
            finally { bufHandle.Free(); }
        }

        private void Write(UInt64 sector, byte[] buf)
        {
            Write(sector, buf, 0, buf.Length);
        }

        /// <summary>
        /// Asks NativeDisk for the start and length of the device at path in sectors and returns
        /// both in bytes, e.g. start 2048 with 512-byte sectors gives 1048576; a negative result
        /// throws PartitionException.
        /// </summary>
        public static Tuple<UInt64, UInt64> GetDeviceExtent(string path)
        {
            NativeDisk.DeviceRange fs = new NativeDisk.DeviceRange();
            if (NativeDisk.GetDeviceRange(path, fs) < 0)
                throw new PartitionException();
            return new Tuple<UInt64, UInt64>(fs.Start.ToUInt64() * fs.SectorSize.ToUInt32(), fs.Length.ToUInt64() * fs.SectorSize.ToUInt32());
        }

        /// <summary>
        /// Only fsyncs the block handle; the descriptor stays open, and nothing happens when none
        /// is open.
        /// </summary>
        public void CloseBlock()
        {
            if (handle_block != -1)
                NativeDisk.Fsync(handle_block);
        }
        #endregion

        #region Generic SCSI Device Functions
        /// <summary>
        /// Sends a 6-byte INQUIRY CDB on the generic handle: page 0 asks for standard data, any
        /// other page sets byte 1 to 1 and requests that VPD page. The allocation length is the
        /// buffer length split big-endian into bytes 3 and 4, e.g. 252 gives 0 and 252.
        /// </summary>
        private int Inquiry(int page, byte[] buf)
        {
            ScsiCommand cmd = new ScsiCommand();
            cmd.DxferDirection = SG_DXFER_FROM_DEV;

            ushort alloc_len = (ushort)buf.Length;
            byte[] cdb = new byte[6];
            cdb[0] = InquiryOpcode;
            cdb[1] = (byte)(page == 0 ? 0 : 1); // EVPD
            cdb[2] = (byte)page;
            cdb[3] = (byte)((alloc_len >> 8) & 0xFF);
            cdb[4] = (byte)(alloc_len & 0xFF);

            // The generic handle must already be open; callers run SetupGenericHandle first. SCSI
            // errors surface as ScsiException from SGExecCheck.
            SGExecCheck(handle_generic, cmd, cdb, buf);
            return (int)cmd.DxferLength;
        }

        /// <summary>
        /// Collects standard inquiry data and the identification descriptors from VPD page 0x83,
        /// read from sysfs for sysfs devices or by INQUIRY otherwise; a page that cannot be read
        /// yields an empty Designators array rather than an error.
        /// </summary>
        public ScsiDeviceInfo GetDeviceIdentity()
        {
            ScsiDeviceInfo info = new ScsiDeviceInfo();
            info.Inquiry = GetInquiryData();
            List<VpdDesignator> designators = new List<VpdDesignator>();
            byte[] page = null;
            int pageLen, bufLen;
            if (udev)
                page = GetVPD("vpd_pg83");
            else
            {
                SetupGenericHandle(false);
                // Starts with 252 bytes and retries while the page reports more data: if bytes 2-3
                // give a page length of 300, the buffer grows to 304 and the command is sent
                // again. A SCSI error ends the loop with page null.
                bufLen = 252;
                while (true)
                {
                    page = null;
                    byte[] buf = new byte[bufLen];
                    try
                    {
                        Inquiry(0x83, buf);
                        page = buf;
                    }
                    catch (ScsiException)
                    {
                        break;
                    }
                    pageLen = page[2] << 8 | page[3];
                    if (pageLen + 4 > page.Length)
                        bufLen = pageLen + 4; // Retry with a buffer large enough for the whole page
                    else
                        break;
                }
            }
            // The page length is capped to the bytes actually held, so a truncated sysfs page is
            // parsed only as far as it goes.
            if (page != null && page.Length >= 4)
            {
                pageLen = page[2] << 8 | page[3];
                int off = 4;
                int end = pageLen + off;
                if (end > page.Length)
                    end = page.Length;
                // Each descriptor has a 4-byte header: protocol in the low nibble of byte 0, type
                // in the low nibble of byte 1, association in bits 4-5 of byte 1 and value length
                // in byte 3. A descriptor whose value would pass the end stops parsing and is
                // dropped.
                while (off + 4 <= end)
                {
                    VpdDesignator d = new VpdDesignator();
                    d.ProtocolId = (ProtocolId)(page[off] & 15);
                    d.DesignatorType = (DesignatorType)(page[off + 1] & 15);
                    d.Association = (DesignatorAssociation)((page[off + 1] >> 4) & 3);
                    int dlen = page[off + 3];
                    if (off + 4 + dlen > end)
                        break;
                    d.Value = new byte[dlen];
                    Array.Copy(page, off + 4, d.Value, 0, dlen);
                    designators.Add(d);
                    off += 4 + dlen;
                }
            }
            info.Designators = designators.ToArray();
            return info;
        }

        /// <summary>
        /// Multipath devices use the dm name when it can be read; otherwise the block name from
        /// FindBlockName.
        /// </summary>
        public string GetDisplayName()
        {
            if (dm)
            {
                string name = GetDmName();
                if (name != null)
                    return name;
            }
            return FindBlockName();
        }

        /// <summary>
        /// For a device-mapper device whose first target is linear over another device-mapper
        /// device with a multipath table, lists for each path the partition child whose start
        /// offset equals the linear offset. Returns null when the chain does not match that shape,
        /// and an empty array when no path has a matching partition.
        /// </summary>
        public string[] GetPartitionNames()
        {
            List<string> names = new List<string>();
            IntPtr hu = IntPtr.Zero;
            IntPtr hd = IntPtr.Zero;
            IntPtr target = IntPtr.Zero;
            IntPtr part = IntPtr.Zero;
            IntPtr en = IntPtr.Zero;
            try
            {
                hu = NativeUdev.New();
                hd = NativeUdev.DeviceFromSyspath(hu, path);
                if (hd == IntPtr.Zero)
                    throw new Exception("Unable to find udev device for " + path);
                // A device without a dm/name attribute is not device-mapper, so no partition names
                // apply and null is returned.
                string dmName = NativeUdev.GetSysattrValue(hd, "dm/name");
                if (string.IsNullOrEmpty(dmName))
                    return null;
                LibDevMapper.DmTarget[] table = LibDevMapper.GetTable(GetDmName());
                LibDevMapper.LinearTarget linear;
                // Only the first target is examined, and it must be linear; its Device is the
                // lower device and Offset is in that device's sectors.
                if (!(table != null && table.Length >= 1) || (linear = table[0].Details as LibDevMapper.LinearTarget) == null)
                    return null;
                target = NativeUdev.DeviceFromDevnum(hu, 'b', linear.Device);
                if (target == IntPtr.Zero)
                    throw new Exception(string.Format("Unable to find udev device for {0}", linear));
                // The lower device must itself be device-mapper, because its own table is read as
                // a multipath table below.
                string mpName = NativeUdev.GetSysattrValue(target, "dm/name");
                if (string.IsNullOrEmpty(mpName))
                    return null;
                int ss = GetSectorSize(target);
                // The linear offset becomes bytes with the lower device's sector size, e.g. 2048
                // sectors of 512 bytes gives 1048576, to compare with partition starts later.
                ulong offset = linear.Offset * (uint)ss;
                string val = NativeUdev.GetSysattrValue(target, "size");
                // The size attribute is only required to parse as a number; its value is not used.
                if (string.IsNullOrEmpty(val) || !ulong.TryParse(val, out _))
                    return null;
                table = LibDevMapper.GetTable(mpName);
                LibDevMapper.MultipathTarget mp;
                if (!(table != null && table.Length >= 1) || (mp = table[0].Details as LibDevMapper.MultipathTarget) == null)
                    return null;
                // Every path in every path group is searched; the target and enumerator from the
                // previous path are released before reuse so references do not pile up.
                foreach (LibDevMapper.PathGroup group in mp.Groups)
                {
                    foreach (LibDevMapper.MultipathPath mpath in group.Paths)
                    {
                        if (target != IntPtr.Zero)
                        {
                            NativeUdev.DeviceUnref(target);
                            target = IntPtr.Zero;
                        }
                        target = NativeUdev.DeviceFromDevnum(hu, 'b', mpath.Device);
                        if (target == IntPtr.Zero)
                            continue;
                        ss = GetSectorSize(target);
                        if (en != IntPtr.Zero)
                        {
                            NativeUdev.EnumerateUnref(en);
                            en = IntPtr.Zero;
                        }
                        // Lists block devices whose parent is the path device, which includes its
                        // partitions; entries without a "partition" attribute are skipped.
                        en = NativeUdev.EnumerateNew(hu);
                        NativeUdev.EnumerateAddMatchSubsystem(en, "block");
                        NativeUdev.EnumerateAddMatchParent(en, target);
                        NativeUdev.EnumerateScanDevices(en);
                        for (IntPtr entry = NativeUdev.EnumerateGetListEntry(en); entry != IntPtr.Zero; entry = NativeUdev.ListEntryGetNext(entry))
                        {
                            string sp = NativeUdev.ListEntryGetName(entry);
                            if (part != IntPtr.Zero)
                            {
                                NativeUdev.DeviceUnref(part);
                                part = IntPtr.Zero;
                            }
                            part = NativeUdev.DeviceFromSyspath(hu, sp);
                            if (part == IntPtr.Zero)
                                continue;
                            val = NativeUdev.GetSysattrValue(part, "partition");
                            if (string.IsNullOrEmpty(val))
                                continue;
                            val = NativeUdev.GetSysattrValue(part, "start");
                            ulong start;
                            if (string.IsNullOrEmpty(val) || !ulong.TryParse(val, out start))
                                continue;
                            // The partition's start attribute is in sectors and is scaled by this
                            // path's sector size so it compares in bytes with offset.
                            start *= (uint)ss;
                            val = NativeUdev.GetSysattrValue(part, "size");
                            if (string.IsNullOrEmpty(val) || !ulong.TryParse(val, out _))
                                continue;
                            // Only the first matching partition per path is kept; the break moves
                            // on to the next path.
                            if (start == offset)
                            {
                                names.Add(LastComponent(sp));
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                if (en != IntPtr.Zero)
                    NativeUdev.EnumerateUnref(en);
                if (hd != IntPtr.Zero)
                    NativeUdev.DeviceUnref(hd);
                if (target != IntPtr.Zero)
                    NativeUdev.DeviceUnref(target);
                if (part != IntPtr.Zero)
                    NativeUdev.DeviceUnref(part);
                if (hu != IntPtr.Zero)
                    NativeUdev.Unref(hu);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Returns the device node that HandleUdevCheck resolves, through the "/block/&lt;name&gt;"
        /// child for sysfs devices, or null when any step fails.
        /// </summary>
        public string TryGetDmName()
        {
            string suffix = "";
            try
            {
                if (udev)
                {
                    string sname = FindBlockName();
                    if (!string.IsNullOrEmpty(sname))
                        suffix = "/block/" + sname;
                }
                return HandleUdevCheck(suffix);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Text after the last slash, e.g. "/sys/block/sdb" gives "sdb"; a path without a slash
        /// gives null, as does DeviceName for such a path.
        /// </summary>
        private static string LastComponent(string spath)
        {
            int pos = spath.LastIndexOf('/');
            if (pos >= 0)
                return spath.Substring(pos + 1);
            return null;
        }

        /// <summary>
        /// Reads the last path component as host:channel:target:lun, e.g. "2:0:1:3" gives Host 2,
        /// Channel 0, Target 1, Lun 3. Parts beyond the fourth are ignored, and a missing part or a
        /// value over 255 raises PartitionException(19).
        /// </summary>
        public ScsiAddress GetScsiAddress()
        {
            string name = LastComponent(path);
            if (!string.IsNullOrEmpty(name))
            {
                string[] parts = name.Split(':', StringSplitOptions.None);
                ScsiAddress addr = new ScsiAddress();
                if (parts.Length >= 4 && byte.TryParse(parts[0], out addr.Host) && byte.TryParse(parts[1], out addr.Channel) &&
                    byte.TryParse(parts[2], out addr.Target) && byte.TryParse(parts[3], out addr.Lun))
                    return addr;
            }
            throw new PartitionException(19);
        }

        /// <summary>
        /// Fills vendor, product and revision from standard inquiry data and the serial from VPD
        /// page 0x80, each from sysfs for sysfs devices or by INQUIRY otherwise; a page that cannot
        /// be read leaves its fields null instead of failing.
        /// </summary>
        public InquiryData GetInquiryData()
        {
            InquiryData data = new InquiryData();
            byte[] buf = null;
            if (udev)
                buf = GetVPD("inquiry");
            else
            {
                SetupGenericHandle(false);
                byte[] ibuf = new byte[128];
                try
                {
                    Inquiry(0, ibuf);
                    buf = ibuf;
                }
                catch (ScsiException) { }
            }
            if (buf != null)
            {
                // Standard inquiry layout: vendor in bytes 8-15, product in 16-31, revision in
                // 32-35, all space-padded, hence the Trim.
                data.VendorId = Encoding.UTF8.GetString(buf, 8, 8).Trim();
                data.ProductId = Encoding.UTF8.GetString(buf, 16, 16).Trim();
                data.Revision = Encoding.UTF8.GetString(buf, 32, 4).Trim();
            }
            // Unit serial number page
            if (udev)
                buf = GetVPD("vpd_pg80");
            else
            {
                buf = null;
                SetupGenericHandle(false);
                byte[] sbuf = new byte[128];
                try
                {
                    Inquiry(0x80, sbuf);
                    buf = sbuf;
                }
                catch (ScsiException) { }
            }
            // Byte 3 of page 0x80 holds the serial length and the serial starts at byte 4, so a
            // 12-byte serial is read from bytes 4 to 15.
            if (buf != null)
                data.SerialNumber = Encoding.UTF8.GetString(buf, 4, buf[3]).Trim();
            return data;
        }

        /// <summary>
        /// Opens the device node of a udev device read-only just to query BLKSSZGET; 512 is
        /// returned when the node is missing or cannot be opened. The descriptor is closed in the
        /// finally block.
        /// </summary>
        private int GetSectorSize(IntPtr device)
        {
            int fd = -1;
            try
            {
                string node = NativeUdev.GetDevnode(device);
                if (!string.IsNullOrEmpty(node))
                {
                    fd = NativeDisk.Open(node, 0);
                    if (fd >= 0)
                    {
                        IntPtr size = IntPtr.Zero;
                        NativeDisk.Ioctl(fd, NativeDisk.BLKSSZGET, ref size);
                        return size.ToInt32();
                    }
                }
            }
            finally
            {
                if (fd >= 0)
                    NativeDisk.Close(fd);
            }
            return 512;
        }

        /// <summary>
        /// Fetches the geometry with HDIO_GETGEO on the block handle; any nonzero ioctl result
        /// throws, which SetPartitionTable treats as a signal to use its default geometry.
        /// </summary>
        private NativeDisk.DiskGeometry GetGeometry()
        {
            NativeDisk.DiskGeometry geometry = new NativeDisk.DiskGeometry();
            GCHandle handle = GCHandle.Alloc(geometry, GCHandleType.Pinned);
            try
            {
                if (NativeDisk.Ioctl(handle_block, NativeDisk.HDIO_GETGEO, handle.AddrOfPinnedObject()) != 0)
                    throw new PartitionException();
                return geometry;
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Follows one device-mapper target onto the device it maps to and adds that device's
        /// partitions, shifted and clipped to the target's window. visited holds the syspaths on
        /// the current recursion chain so a cycle returns false instead of recursing forever.
        /// </summary>
        private bool CollectTargetPartitions(LibDevMapper.DmTarget target, Devices.DeviceId id, ulong start, IntPtr hu, IntPtr parent, string parentPath, List<SysfsPartition> result, HashSet<string> visited = null)
        {
            IntPtr dev;
            if (id.Equals(Devices.DeviceId.Empty) || (dev = NativeUdev.DeviceFromDevnum(hu, 'b', id)) == IntPtr.Zero)
                return false;
            bool found = false;
            string added = null;
            try
            {
                string sp = NativeUdev.GetSyspath(dev);
                // A fresh walk seeds visited with the starting device, so a table that maps back
                // to it is seen as a cycle.
                if (visited == null)
                    visited = new HashSet<string>() { parentPath };
                if (!visited.Add(sp))
                    return false; // Already being walked
                added = sp;
                List<SysfsPartition> sub = new List<SysfsPartition>();
                CollectPartitions(hu, dev, sp, sub, visited);
                ulong length = target.Length;
                ulong offset = start;
                // Start and length arrive in the lower device's sectors and are scaled by its
                // sector size; when both are zero the scaling, and the extra node open it needs,
                // is skipped.
                if (offset != 0 || length != 0)
                {
                    int ss = GetSectorSize(dev);
                    offset *= (uint)ss;
                    length *= (uint)ss;
                }
                foreach (SysfsPartition p in sub)
                {
                    // Partitions that end before the window start are dropped; the rest move by
                    // offset and are clipped to the window, e.g. Length 10 MiB, offset 1 MiB and
                    // target length 4 MiB give StartOffset + 1 MiB and Length 4 MiB.
                    if (p.Length > offset)
                    {
                        p.StartOffset += offset;
                        p.Length = Math.Min(p.Length - offset, length);
                        result.Add(p);
                        found = true;
                    }
                }
            }
            finally
            {
                NativeUdev.DeviceUnref(dev);
                // The syspath is removed again on return, so only the current chain is blocked and
                // a sibling target may visit the same device.
                if (added != null)
                    visited.Remove(added);
            }
            return found;
        }

        /// <summary>
        /// Describes the physical extents behind a device and adds them to result in bytes: plain
        /// SCSI disks or partitions give one entry, stacked devices recurse through their "slaves"
        /// directory, and device-mapper devices recurse through their table targets. If nothing
        /// deeper is found, the device itself is added as a single extent.
        /// </summary>
        private bool CollectPartitions(IntPtr hu, IntPtr dev, string syspath, List<SysfsPartition> result, HashSet<string> visited = null)
        {
            IntPtr baseDev = dev;
            string basePath = syspath;
            int partNo = -1;
            ulong start = 0;
            ulong size = 0;
            bool found = false;
            // Size and start attributes are in sectors; the later scaling turns them into bytes
            // with the base device's sector size.
            string val = NativeUdev.GetSysattrValue(dev, "size");
            if (!string.IsNullOrEmpty(val))
                ulong.TryParse(val, out size);
            val = NativeUdev.GetSysattrValue(dev, "dm/name");
            if (string.IsNullOrEmpty(val))
            {
                val = NativeUdev.GetSysattrValue(dev, "partition");
                // For a partition the walk continues from its parent disk, keeping the partition's
                // own start and size, so the entry is named after the disk but covers only the
                // partition's byte range.
                if (!string.IsNullOrEmpty(val) && int.TryParse(val, out partNo))
                { // A partition, work from its disk
                    baseDev = NativeUdev.GetParent(dev);
                    basePath = NativeUdev.GetSyspath(baseDev);
                    val = NativeUdev.GetSysattrValue(dev, "start");
                    if (!string.IsNullOrEmpty(val))
                        ulong.TryParse(val, out start);
                }
                IntPtr parent = NativeUdev.GetParent(baseDev);
                string devType = NativeUdev.GetDevtype(parent);
                // A base device whose parent has devtype "scsi_device" is the bottom of the stack
                // and yields one entry named after the disk.
                if (devType == "scsi_device")
                {
                    SysfsPartition p = new SysfsPartition();
                    p.Name = LastComponent(basePath);
                    if (start != 0 || size != 0)
                    {
                        int ss = GetSectorSize(baseDev);
                        start *= (uint)ss;
                        size *= (uint)ss;
                    }
                    p.StartOffset = start;
                    p.Length = size;
                    result.Add(p);
                    found = true;
                }
                else if (Directory.Exists(basePath + "/slaves"))
                {
                    // Each slave is walked with a fresh visited set; the udev reference for it is
                    // released even when the recursion throws.
                    foreach (string slave in Directory.EnumerateFileSystemEntries(basePath + "/slaves"))
                    {
                        IntPtr sd = NativeUdev.DeviceFromSyspath(hu, slave);
                        if (sd != IntPtr.Zero)
                        {
                            try
                            {
                                found |= CollectPartitions(hu, sd, slave, result, null);
                            }
                            finally
                            {
                                NativeUdev.DeviceUnref(sd);
                            }
                        }
                    }
                }
            }
            else
            {
                // A device-mapper device is described by its table: multipath targets are taken as
                // the bottom and recorded under the dm name, other targets are followed into each
                // device they reference.
                LibDevMapper.DmTarget[] table = LibDevMapper.GetTable(val);
                foreach (LibDevMapper.DmTarget target in table)
                {
                    LibDevMapper.MultipathTarget mp = target.Details as LibDevMapper.MultipathTarget;
                    if (mp != null)
                    {
                        SysfsPartition p = new SysfsPartition();
                        p.Name = val;
                        // The multipath entry uses the first target's length, scaled by this
                        // device's sector size, with start left at zero.
                        size = table[0].Length;
                        if (size != 0)
                        {
                            int ss = GetSectorSize(dev);
                            size *= (uint)ss;
                        }
                        p.StartOffset = start;
                        p.Length = size;
                        result.Add(p);
                        found = true;
                    }
                    else
                    {
                        foreach (LibDevMapper.TargetDevice td in target.Details.GetDevices())
                            found |= CollectTargetPartitions(target, td.Device, td.Offset, hu, dev, syspath, result, visited);
                    }
                }
            }
            // Fallback so the result never misses the device: any device that produced no entry
            // becomes one extent of its own size and start.
            if (!found)
            {
                SysfsPartition p = new SysfsPartition();
                p.Name = LastComponent(basePath);
                if (start != 0 || size != 0)
                {
                    int ss = GetSectorSize(baseDev);
                    start *= (uint)ss;
                    size *= (uint)ss;
                }
                p.StartOffset = start;
                p.Length = size;
                result.Add(p);
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Gathers the partition UUID udev reports, whether anything holds the device open through
        /// sysfs "holders", and the byte extents found by CollectPartitions; throws
        /// PartitionException when udev does not know the path.
        /// </summary>
        public PartitionInfo GetPartitionInfo()
        {
            PartitionInfo info = new PartitionInfo();
            List<SysfsPartition> parts = new List<SysfsPartition>();
            IntPtr hu = IntPtr.Zero;
            IntPtr hd = IntPtr.Zero;
            try
            {
                hu = NativeUdev.New();
                hd = NativeUdev.DeviceFromSyspath(hu, path);
                if (hd == IntPtr.Zero)
                    throw new PartitionException();
                string uuid = NativeUdev.GetPropertyValue(hd, "ID_PART_ENTRY_UUID");
                // An unparsable UUID leaves PartitionUuid as Guid.Empty rather than failing.
                if (!string.IsNullOrEmpty(uuid))
                    Guid.TryParse(uuid, out info.PartitionUuid);
                // One entry is enough to set HasHolders; the loop stops right after it.
                if (Directory.Exists(path + "/holders"))
                {
                    foreach (string holder in Directory.EnumerateFileSystemEntries(path + "/holders"))
                    {
                        info.HasHolders = true;
                        break;
                    }
                }
                CollectPartitions(hu, hd, path, parts, null);
            }
            finally
            {
                if (hd != IntPtr.Zero)
                    NativeUdev.DeviceUnref(hd);
                if (hu != IntPtr.Zero)
                    NativeUdev.Unref(hu);
            }
            info.Partitions = parts.ToArray();
            return info;
        }

        /// <summary>
        /// Runs mount with the resolved device node and mountPoint, using /bin/mount or else
        /// /usr/bin/mount, with no timeout; both output streams are collected and put into the
        /// exception text on a nonzero exit code.
        /// </summary>
        public void MountFilesystem(string mountPoint)
        {
            List<string> output = new List<string>();
            string mount = "/bin/mount";
            if (!File.Exists(mount))
                mount = "/usr/bin/mount";
            List<string> args = new List<string>();
            args.Add(HandleUdevCheck(""));
            args.Add(mountPoint);
            Devices.OutputCollector collect = line => output.Add(line);
            int rc = Devices.RunProcess(mount, Devices.BuildArguments(args), -1, collect, collect, null, null);
            if (rc != 0)
                throw new Exception(string.Format("Failed to mount filesystem: {0}", string.Join(" ", output)));
        }

        /// <summary>
        /// Reads the "dev" attribute of the udev device at syspath and parses it into a DeviceId;
        /// an unknown path raises PartitionException and a missing attribute
        /// PartitionException(19).
        /// </summary>
        private static Devices.DeviceId GetDeviceId(string syspath)
        {
            IntPtr hu = IntPtr.Zero;
            IntPtr hd = IntPtr.Zero;
            string dev;
            try
            {
                hu = NativeUdev.New();
                hd = NativeUdev.DeviceFromSyspath(hu, syspath);
                if (hd == IntPtr.Zero)
                    throw new PartitionException();
                dev = NativeUdev.GetSysattrValue(hd, "dev");
                if (string.IsNullOrEmpty(dev))
                    throw new PartitionException(19);
            }
            finally
            {
                if (hd != IntPtr.Zero)
                    NativeUdev.DeviceUnref(hd);
                if (hu != IntPtr.Zero)
                    NativeUdev.Unref(hu);
            }
            return Devices.DeviceId.Parse(dev);
        }

        /// <summary>
        /// Returns the Name of every entry DmHolders lists for the device number of syspath, in the
        /// order given.
        /// </summary>
        public static string[] GetSlaveNames(string syspath)
        {
            Devices.DeviceId id = GetDeviceId(syspath);
            List<string> names = new List<string>();
            foreach (DmHolders.DmHolderEntry entry in DmHolders.GetHolders(id))
                names.Add(entry.Name);
            return names.ToArray();
        }

        /// <summary>
        /// Returns the DeviceName field of the first DmHolders entry, or null when there are none.
        /// </summary>
        public static string GetFirstSlaveName(string syspath)
        {
            Devices.DeviceId id = GetDeviceId(syspath);
            DmHolders.DmHolderEntry[] entries = DmHolders.GetHolders(id);
            if (entries.Length > 0)
                return entries[0].DeviceName;
            return null;
        }

        /// <summary>
        /// Reads dm/name under syspath with line endings and spaces trimmed; missing files surface
        /// as exceptions for the caller to handle.
        /// </summary>
        private static string ReadDmName(string syspath)
        {
            return File.ReadAllText(syspath + "/dm/name").Trim(new char[] { '\n', '\r', ' ' });
        }

        /// <summary>
        /// Caches a successful read in upath; a failure is swallowed and returns null, and will be
        /// tried again on the next call.
        /// </summary>
        private string GetDmName()
        {
            if (upath == null)
            {
                try
                {
                    upath = ReadDmName(path);
                }
                catch
                {
                }
            }
            return upath;
        }

        /// <summary>
        /// Pins the CDB, data and sense buffers, stores their addresses and lengths in the header
        /// and issues SG_IO; the pointers are valid only for this call, because all three buffers
        /// are unpinned in the finally block. Null or empty buffers leave their header fields
        /// untouched.
        /// </summary>
        private static int SGExec(int gid, ScsiCommand sg_header, byte[] cdb, byte[] data, byte[] sense)
        {
            GCHandle cHndl = new GCHandle();
            GCHandle dHndl = new GCHandle();
            GCHandle sHndl = new GCHandle();
            try
            {
                if (cdb != null && cdb.Length != 0)
                {
                    cHndl = GCHandle.Alloc(cdb, GCHandleType.Pinned);
                    sg_header.CommandPointer = cHndl.AddrOfPinnedObject();
                    // The header's length fields are single bytes, so lengths over 255 are capped
                    // at 255.
                    sg_header.CommandLength = cdb.Length > 255 ? (byte)255 : (byte)cdb.Length;
                }
                if (data != null && data.Length != 0)
                {
                    dHndl = GCHandle.Alloc(data, GCHandleType.Pinned);
                    sg_header.DataPointer = dHndl.AddrOfPinnedObject();
                    sg_header.DxferLength = (uint)data.Length;
                }
                if (sense != null && sense.Length != 0)
                {
                    sHndl = GCHandle.Alloc(sense, GCHandleType.Pinned);
                    sg_header.SensePointer = sHndl.AddrOfPinnedObject();
                    sg_header.SenseBufferLength = sense.Length > 255 ? (byte)255 : (byte)sense.Length;
                }
                return NativeDisk.Ioctl(gid, SG_IO, sg_header);
            }
            finally
            {
                if (cHndl.IsAllocated)
                    cHndl.Free();
                if (dHndl.IsAllocated)
                    dHndl.Free();
                if (sHndl.IsAllocated)
                    sHndl.Free();
            }
        }
        /// <summary>
        /// Runs a command and turns failures into exceptions: a negative ioctl result gives
        /// PartitionException, status 0 returns, and other statuses give ScsiException. With status
        /// 2 and more than 14 sense bytes, the sense key, ASC and ASCQ come from bytes 2, 12 and 13
        /// of the sense buffer.
        /// </summary>
        private static void SGExecCheck(int gid, ScsiCommand sg_header, byte[] cdb, byte[] data)
        {
            byte[] sense_buffer = new byte[64];
            int busyRetries = 3;
            for (; ; )
            {
                int r = SGExec(gid, sg_header, cdb, data, sense_buffer);
                if (r < 0)
                    throw new PartitionException();

                if (sg_header.Status == 0)
                    return; // No error, all done

                if (sg_header.Status == 2 && sg_header.SenseLengthWritten > 14)
                { // Sense format
                    byte sense = (byte)(sense_buffer[2] & 15);
                    byte asc = sense_buffer[12];
                    byte ascq = sense_buffer[13];

                    // busyRetries starts at 3 and is decremented before the test, so sense key 6
                    // with ASC 0x29 or 0x2A is retried twice after a 10 ms pause, and the third
                    // such result is thrown.
                    if (sense == 6 && (asc == 0x29 || asc == 0x2A) && (--busyRetries > 0))
                    {
                        Thread.Sleep(10);
                        continue; // Device reset
                    }
                    throw new ScsiException(sg_header.Status, sense, asc, ascq);
                }

                throw new ScsiException(sg_header.Status, 0, 0, 0);
            }
        }

        #endregion

        #region Persitent Reservation support

        /// <summary>
        /// Sends a 10-byte PERSISTENT RESERVE IN with the service action in the low five bits of
        /// byte 1 and the buffer length big-endian in bytes 7-8; the generic handle must already be
        /// open.
        /// </summary>
        private void PersistentReserveIn(int action, byte[] buf)
        {
            ScsiCommand cmd = new ScsiCommand();
            cmd.DxferDirection = SG_DXFER_FROM_DEV;

            ushort alloc_len = (ushort)buf.Length;
            byte[] cdb = new byte[]
            {
                PersistentReserveInOpcode,
                (byte)(action & 31),
                0,
                0,
                0,
                0,
                0,
                (byte)((alloc_len >> 8) & 0xFF),
                (byte)(alloc_len & 0xFF),
                0
            };

            SGExecCheck(handle_generic, cmd, cdb, buf);
        }

        /// <summary>
        /// Runs mpathpersist on the device node for multipath devices, mapping each supported
        /// action to an option; PrPreemptAbort and other values throw ArgumentException. Keys are
        /// written in hexadecimal and omitted when zero, and a nonzero exit code becomes a
        /// ScsiException carrying the tool's output.
        /// </summary>
        private void MpathPersist(int action, ulong key, ulong serviceKey, int type, bool aptpl)
        {
            StringBuilder output = new StringBuilder();
            string actionName;
            Devices.OutputCollector collect = line => output.AppendLine(line);
            string option;
            switch (action)
            {
                case PrRegister:
                    option = "-G";
                    actionName = "REGISTER";
                    break;
                case PrRegisterIgnoreExisting:
                    option = "-I";
                    actionName = "REGISTER AND IGNORE EXISTING";
                    break;
                case PrRelease:
                    option = "-L";
                    actionName = "REPLACE";
                    break;
                case PrPreempt:
                    option = "-P";
                    actionName = "PREEMPT";
                    break;
                case PrClear:
                    option = "-C";
                    actionName = "CLEAR";
                    break;
                case PrReserve:
                    option = "-R";
                    actionName = "RESERVE";
                    break;
                default:
                    throw new ArgumentException("ricmd");
            }
            string node = HandleUdevCheck("");
            // {5} precedes {4}, so the APTPL flag comes before the node: Reserve with key 0x1A and
            // type 5 gives "-R -o -T 5 -K 1A /dev/..." with the node last.
            string args = string.Format("{0} -o -T {1}{2}{3}{5} {4}", option, type,
                key != 0 ? string.Format(" -K {0:X}", key) : "",
                serviceKey != 0 ? string.Format(" -S {0:X}", serviceKey) : "",
                node, aptpl ? " --param-aptpl" : "");
            int rc = Devices.RunProcess("/sbin/mpathpersist", args, 15000, collect, collect, null, null);
            if (rc != 0)
                throw new ScsiException(string.Format("Error executing mpathpersist for {0}: {1}", actionName, output.ToString()), 24, 0, 0, 0);
        }

        /// <summary>
        /// Non-multipath devices get a 10-byte PERSISTENT RESERVE OUT: service action in the low
        /// five bits of byte 1, type in the low four bits of byte 2 and parameter length 24
        /// big-endian in bytes 7-8.
        /// </summary>
        private void PersistentReserveOut(int action, ulong key, ulong serviceKey, int type, bool aptpl)
        {
            if (dm)
            {
                MpathPersist(action, key, serviceKey, type, aptpl);
            }
            else
            {
                ScsiCommand cmd = new ScsiCommand();
                cmd.DxferDirection = SG_DXFER_TO_DEV;

                ushort param_len = 24;
                byte[] cdb = new byte[]
                {
                    PersistentReserveOutOpcode,
                    (byte)(action & 31),
                    (byte)(type & 15),
                    0,
                    0,
                    0,
                    0,
                    (byte)((param_len >> 8) & 0xFF),
                    (byte)(param_len & 0xFF),
                    0
                };
                // Parameter list: reservation key big-endian in bytes 0-7, service action key in
                // 8-15, and byte 20 set to 1 when aptpl is requested.
                byte[] param = new byte[24];
                Set64BigEndian(key, param, 0);
                Set64BigEndian(serviceKey, param, 8);
                if (aptpl)
                    param[20] = 1;
                // Asks for a writable generic handle, which SetupGenericHandle grants only for
                // sysfs devices; other devices send the command on a read-only handle.
                SetupGenericHandle(true);
                SGExecCheck(handle_generic, cmd, cdb, param);
            }
        }

        /// <summary>
        /// Little-endian: bytes 0x55, 0xAA give 0xAA55.
        /// </summary>
        static ushort ReadU16(byte[] buf, int off)
        {
            return (ushort)((buf[off + 1] << 8) | buf[off]);
        }
        /// <summary>
        /// Big-endian, the opposite order of ReadU16, so WriteU16(0x55AA) stores 0x55 then 0xAA and
        /// ReadU16 reads that back as 0xAA55.
        /// </summary>
        static void WriteU16(byte[] buf, int off, ushort val)
        {
            buf[off] = (byte)(val >> 8); buf[off + 1] = (byte)val;
        }
        /// <summary>
        /// Little-endian: bytes 01 02 03 04 give 0x04030201.
        /// </summary>
        static uint _Get32LittleEndian(byte[] buf, int off)
        {
            return (uint)((buf[off + 3] << 24) | (buf[off + 2] << 16) | (buf[off + 1] << 8) | buf[off]);
        }
        static void _Set32LittleEndian(byte[] buf, int off, uint val)
        {
            buf[off] = (byte)val; buf[off + 1] = (byte)(val >> 8);
            buf[off + 2] = (byte)(val >> 16); buf[off + 3] = (byte)(val >> 24);
        }
        /// <summary>
        /// Big-endian: bytes 01 02 03 04 give 0x01020304; used for reservation generation and
        /// length fields.
        /// </summary>
        static uint Get32BigEndian(byte[] buf, int off)
        {
            return (uint)(((buf[off] << 24) | (buf[off + 1] << 16) | (buf[off + 2] << 8) | buf[off + 3]) & uint.MaxValue);
        }
        static void Set32BigEndian(uint val, byte[] buf, int off)
        {
            buf[off] = (byte)(val >> 24); buf[off + 1] = (byte)(val >> 16); buf[off + 2] = (byte)(val >> 8); buf[off + 3] = (byte)val;
        }
        /// <summary>
        /// Little-endian 64-bit read used for GPT fields.
        /// </summary>
        static UInt64 _Get64LittleEndian(byte[] buf, int off)
        {
            return (((UInt64)buf[off + 7] << 56) | ((UInt64)buf[off + 6] << 48) | ((UInt64)buf[off + 5] << 40) | ((UInt64)buf[off + 4] << 32) | ((UInt64)buf[off + 3] << 24) | ((UInt64)buf[off + 2] << 16) | ((UInt64)buf[off + 1] << 8) | buf[off]);
        }
        /// <summary>
        /// Big-endian 64-bit read used for reservation keys and the GPT signature comparison.
        /// </summary>
        static UInt64 Get64BigEndian(byte[] buf, int off)
        {
            return ((UInt64)buf[off] << 56) | ((UInt64)buf[off + 1] << 48) | ((UInt64)buf[off + 2] << 40) | ((UInt64)buf[off + 3] << 32) | ((UInt64)buf[off + 4] << 24) | ((UInt64)buf[off + 5] << 16) | ((UInt64)buf[off + 6] << 8) | buf[off + 7];
        }
        static void _Set64LittleEndian(byte[] buf, int off, UInt64 val)
        {
            buf[off] = (byte)val;
            buf[off + 1] = (byte)(val >> 8);
            buf[off + 2] = (byte)(val >> 16);
            buf[off + 3] = (byte)(val >> 24);
            buf[off + 4] = (byte)(val >> 32);
            buf[off + 5] = (byte)(val >> 40);
            buf[off + 6] = (byte)(val >> 48);
            buf[off + 7] = (byte)(val >> 56);
        }
        static void Set64BigEndian(UInt64 val, byte[] buf, int off)
        {
            buf[off] = (byte)(val >> 56);
            buf[off + 1] = (byte)(val >> 48);
            buf[off + 2] = (byte)(val >> 40);
            buf[off + 3] = (byte)(val >> 32);
            buf[off + 4] = (byte)(val >> 24);
            buf[off + 5] = (byte)(val >> 16);
            buf[off + 6] = (byte)(val >> 8);
            buf[off + 7] = (byte)val;
        }
        /// <summary>
        /// Reads registered keys with a 4096-byte buffer: bytes 0-3 are the generation and 4-7 the
        /// length of the key list that follows. The length is capped at 4088 so only keys in the
        /// buffer are read, e.g. a length of 16 gives two keys from bytes 8-23.
        /// </summary>
        UInt64[] PrGetKeys(out uint PrGen)
        {
            // Reserve/Key size is expected to be 4096 or so.
            byte[] prInRawData = new byte[0x1000];
            PersistentReserveIn(ReadKeysAction, prInRawData);

            PrGen = Get32BigEndian(prInRawData, 0 * 4);
            uint prLen = Get32BigEndian(prInRawData, 1 * 4);
            if (prLen > prInRawData.Length - 8)
                prLen = (uint)prInRawData.Length - 8;
            UInt64[] CurKeys = new UInt64[prLen / 8];
            int prOff = 2 * 4;
            for (int i = 0; i < CurKeys.Length; i++)
            {
                CurKeys[i] = Get64BigEndian(prInRawData, prOff);
                prOff += 8;
            }
            return CurKeys;
        }

        /// <summary>
        /// Reads the reservation and then the key list and returns them once both carry the same
        /// generation, so the keys match the reservation. A mismatch sleeps 500 ms and retries; the
        /// twelfth mismatch throws, after about 5.5 seconds of waiting.
        /// </summary>
        public ReservationState ReadConsistentState()
        {
            SetupGenericHandle(false);
            int attempts = 0;

            for (; ; )
            { // Loop while reserve changes out of sync with keys
                ReservationState ret = ReadReservation();
                uint genPrKeys;
                ret.Keys = PrGetKeys(out genPrKeys);
                if (ret.Keys == null || genPrKeys == ret.Generation)
                    return ret;

                if (attempts++ > 10)
                    throw new Exception(string.Format("Unable to read consistent reservation state from {0}, reserve_gen={1}, keys_gen={2}", path, ret.Generation, genPrKeys));

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Returns the key list alone; its generation is read but dropped.
        /// </summary>
        public UInt64[] ReadRegisteredKeys()
        {
            SetupGenericHandle(false);
            uint throwGen;
            return PrGetKeys(out throwGen);
        }

        /// <summary>
        /// Reads the current reservation with a 256-byte buffer: generation in bytes 0-3 and list
        /// length in 4-7. With no reservation the length is below 16, and the key, type and scope
        /// keep their zero defaults.
        /// </summary>
        public ReservationState ReadReservation()
        {
            SetupGenericHandle(false);
            ReservationState ret = new ReservationState();

            byte[] prInRawData = new byte[0x100];
            PersistentReserveIn(ReadReservationAction, prInRawData);

            ret.Generation = Get32BigEndian(prInRawData, 0 * 4);
            int prLen = (int)Get32BigEndian(prInRawData, 1 * 4);

            // A reservation descriptor has the key in bytes 8-15 and byte 21 holds the type in the
            // low nibble and the scope in the high nibble.
            if (prLen >= (4 * 4))
            {
                ret.ReservationKey = Get64BigEndian(prInRawData, 2 * 4);
                ret.ReservationType = (byte)(prInRawData[21] & 0xF);
                ret.ReservationScope = (byte)((prInRawData[21] >> 4) & 0xF);
            }
            return ret;
        }
        /// <summary>
        /// fresh sends REGISTER with reservation key 0 and the new key as service action key;
        /// otherwise REGISTER AND IGNORE EXISTING with key in both fields, which does not need the
        /// current registration.
        /// </summary>
        public void Register(UInt64 key, bool fresh = false, bool aptpl = false)
        {
            if (fresh)
                PersistentReserveOut(PrRegister, 0, key, 0, aptpl);
            else
                PersistentReserveOut(PrRegisterIgnoreExisting, key, key, 0, aptpl);
        }
        /// <summary>
        /// REGISTER with the current key and the replacement as service action key.
        /// </summary>
        public void ReplaceKey(UInt64 oldKey, UInt64 newKey)
        {
            PersistentReserveOut(PrRegister, oldKey, newKey, 0, false);
        }
        /// <summary>
        /// Key 0 uses REGISTER AND IGNORE EXISTING and any other key uses REGISTER, in both cases
        /// with service action key 0.
        /// </summary>
        public void RegisterKeyOnly(UInt64 key)
        {
            PersistentReserveOut(key == 0 ? PrRegisterIgnoreExisting : PrRegister, key, 0, 0, false);
        }
        /// <summary>
        /// Reserve, Release, Preempt and Clear each send one PERSISTENT RESERVE OUT with the given
        /// key; only Preempt passes a service action key, and only the first three pass a type.
        /// </summary>
        public void Reserve(UInt64 key, int rtype)
        {
            PersistentReserveOut(PrReserve, key, 0, rtype, false);
        }
        public void Release(UInt64 key, int rtype)
        {
            PersistentReserveOut(PrRelease, key, 0, rtype, false);
        }
        public void Preempt(UInt64 key, UInt64 skey, int rtype)
        {
            PersistentReserveOut(PrPreempt, key, skey, rtype, false);
        }
        public void Clear(UInt64 key)
        {
            PersistentReserveOut(PrClear, key, 0, 0, false);
        }
        #endregion

        #region Data types
        /// <summary>
        /// Sector size and total device size in bytes, filled by GetSectorInfo.
        /// </summary>
        public class DeviceSizeInfo
        {
            public int SectorSize;
            public ulong SizeBytes;
        }
        /// <summary>
        /// Result of GetPartitionTables and input to SetPartitionTable; the reader sets at most one
        /// of the two, and the writer prefers Gpt when both are present.
        /// </summary>
        public class PartitionTables
        {
            public GptTable Gpt;
            public MbrTable Mbr;
        }
        /// <summary>
        /// Decoded MBR; each partition's Index is its slot 0-3 and offsets are in bytes.
        /// </summary>
        public class MbrTable
        {
            public uint DiskSignature;
            public List<MbrPartition> Partitions;
            /// <summary>
            /// Removes p and moves each higher Index down by one, e.g. removing Index 1 from 0, 1,
            /// 3 leaves 0 and 2; nothing changes when p is not in the list.
            /// </summary>
            public void RemovePartition(MbrPartition p)
            {
                if (Partitions.Remove(p))
                {
                    foreach (MbrPartition i in Partitions)
                        if (i.Index > p.Index)
                            i.Index--;
                }
            }
            public void SortPartitions()
            {
                Partitions.Sort(ComparePartitions);
            }
        }
        /// <summary>
        /// Decoded GPT. FirstUsableLba and UsableBytes are both byte values, and each partition's
        /// Index is its slot in the entry array.
        /// </summary>
        public class GptTable
        {
            public Guid DiskGuid;
            public ulong FirstUsableLba;
            public ulong UsableBytes;
            public int EntryCount;
            public List<GptPartition> Partitions;
            /// <summary>
            /// Inserts p in StartOffset order and gives it an Index fitting its neighbours,
            /// assuming Partitions is already sorted by start. A partition after all others gets
            /// the largest Index plus one, which is 1 in an empty list.
            /// </summary>
            public void AddPartition(GptPartition p)
            {
                int i_low = -1;
                for (int i = 0; i < Partitions.Count; i++)
                {
                    GptPartition ci = Partitions[i];
                    if (ci.StartOffset > p.StartOffset)
                    {
                        i_low = i;
                        break;
                    }
                }
                if (i_low == -1)
                {
                    int maxIndex = 0;
                    foreach (GptPartition pi in Partitions)
                        if (pi.Index > maxIndex)
                            maxIndex = pi.Index;
                    Partitions.Add(p);
                    p.Index = maxIndex + 1;
                    return;
                }
                // Before the first partition the Index is 1; otherwise p takes the Index of the
                // following partition, lowered by one when the preceding partition leaves a gap,
                // e.g. neighbours 1 and 3 give 2.
                if (i_low == 0)
                    p.Index = 1;
                else
                {
                    p.Index = Partitions[i_low].Index;
                    if (Partitions[i_low - 1].Index != p.Index - 1)
                        p.Index -= 1;
                }

                bool found = false;
                foreach (GptPartition pi in Partitions)
                    if (pi.Index == p.Index)
                    {
                        found = true;
                        break;
                    }
                // If the chosen Index is taken, every partition at or above it moves up one:
                // neighbours 1 and 2 give p Index 2, and the old 2 becomes 3.
                if (found)
                {
                    foreach (GptPartition pi in Partitions)
                        if (pi.Index >= p.Index)
                            pi.Index += 1;
                }
                Partitions.Insert(i_low, p);
            }
            /// <summary>
            /// Same renumbering as MbrTable.RemovePartition: later indices move down by one when p
            /// was present.
            /// </summary>
            public void RemovePartition(GptPartition p)
            {
                if (Partitions.Remove(p))
                {
                    foreach (GptPartition i in Partitions)
                        if (i.Index > p.Index)
                            i.Index--;
                }
            }
            public void SortPartitions()
            {
                Partitions.Sort(ComparePartitions);
            }
        }
        /// <summary>
        /// Base for both partition kinds; StartOffset and Length are bytes, not sectors.
        /// </summary>
        public class PartitionExtent
        {
            public UInt64 StartOffset;
            public UInt64 Length;
            public int Index;
        }
        public class MbrPartition : PartitionExtent
        {
            public byte Type;
            public bool Bootable;
            public bool IsActive;
            public int Order;
        }
        public class GptPartition : PartitionExtent
        {
            public Guid TypeGuid;
            public Guid PartitionGuid;
            public UInt64 Attributes;
            public string Name;
        }

        // Internal struct for keeping GPT discs in sync
        private class GptHeader
        {
            public UInt64 Signature;
            public UInt32 Revision;
            public UInt32 HeaderSize;
            public UInt32 Crc32;
            public UInt64 MyLba;
            public UInt64 AlternateLba;
            public UInt64 FirstUsableLba;
            public UInt64 LastUsableLba;
            public Guid DiskGuid;
            public UInt64 PartitionEntriesLba;
            public UInt32 PartitionEntryCount;
            public UInt32 PartitionEntrySize;
            public UInt32 PartitionArrayCrc;
            /// <summary>
            /// Derived when parsing rather than stored on disk: entries per sector and the number
            /// of sectors the entry array fills.
            /// </summary>
            public UInt32 EntriesPerSector;
            public UInt32 EntrySectors;
            /// <summary>
            /// Decodes a GPT header at offset and returns null unless the signature matches, the
            /// header and entry sizes fit in a sector, the header CRC matches and the entry size is
            /// 128 times a power of two. The array must also end at or before FirstUsableLba or
            /// start after LastUsableLba, so it never overlaps partition space. The CRC field in
            /// block is zeroed as a side effect.
            /// </summary>
            public static GptHeader Parse(byte[] block, int offset, int sectorSize)
            {
                GptHeader gptp = new GptHeader();
                gptp.Signature = Get64BigEndian(block, offset + 0);
                gptp.Revision = _Get32LittleEndian(block, offset + 8);
                gptp.HeaderSize = _Get32LittleEndian(block, offset + 12);
                gptp.Crc32 = _Get32LittleEndian(block, offset + 16);
                gptp.MyLba = _Get64LittleEndian(block, offset + 24);
                gptp.AlternateLba = _Get64LittleEndian(block, offset + 32);
                gptp.FirstUsableLba = _Get64LittleEndian(block, offset + 40);
                gptp.LastUsableLba = _Get64LittleEndian(block, offset + 48);
                byte[] dh = new byte[16];
                Array.Copy(block, offset + 56, dh, 0, 16);
                gptp.DiskGuid = new Guid(dh);
                gptp.PartitionEntriesLba = _Get64LittleEndian(block, offset + 72);
                gptp.PartitionEntryCount = _Get32LittleEndian(block, offset + 80);
                gptp.PartitionEntrySize = _Get32LittleEndian(block, offset + 84);
                gptp.PartitionArrayCrc = _Get32LittleEndian(block, offset + 88);

                // The header CRC is computed with its own field zeroed
                block[offset + 16] = 0;
                block[offset + 17] = 0;
                block[offset + 18] = 0;
                block[offset + 19] = 0;

                // HeaderSize is checked against sectorSize before it bounds the CRC length, so the
                // checksum never reads past the sector.
                if (gptp.Signature != GptSignature || gptp.HeaderSize > sectorSize || gptp.PartitionEntrySize > sectorSize || gptp.Crc32 != Devices.Crc32(block, offset, (int)gptp.HeaderSize))
                    return null; // Not a GPT header or bad CRC

                // Entries are 128 * 2^n bytes long
                if (gptp.PartitionEntrySize < 128 || (gptp.PartitionEntrySize & (gptp.PartitionEntrySize - 1)) != 0)
                    return null;

                // With 512-byte sectors and 128-byte entries, EntriesPerSector is 4, and 128
                // entries need (128 + 3) / 4 = 32 sectors; the sum is done in ulong so a huge
                // count cannot wrap.
                gptp.EntriesPerSector = (uint)sectorSize / gptp.PartitionEntrySize;
                gptp.EntrySectors = (uint)(((ulong)gptp.PartitionEntryCount + gptp.EntriesPerSector - 1) / gptp.EntriesPerSector);
                // The array is read into one byte array, so a size that does not fit in an int is
                // refused here.
                if ((ulong)gptp.EntrySectors * (uint)sectorSize > int.MaxValue)
                    return null; // Partition array too large to hold in one buffer

                // The partition array must not overlap the usable area
                if (!(gptp.PartitionEntriesLba + gptp.EntrySectors <= gptp.FirstUsableLba && gptp.PartitionEntriesLba <= gptp.FirstUsableLba) &&
                    !(gptp.PartitionEntriesLba > gptp.LastUsableLba))
                    return null;
                return gptp;
            }

            /// <summary>
            /// Parses a buffer that holds exactly one sector, using its length as the sector size.
            /// </summary>
            public static GptHeader Parse(byte[] block)
            {
                return Parse(block, 0, block.Length);
            }
            /// <summary>
            /// Writes every header field at offset, then computes the CRC over HeaderSize bytes
            /// with the CRC field still zero and stores it there, updating Crc32 as well. Bytes
            /// beyond offset 92 are left as they are in block.
            /// </summary>
            public void Serialize(byte[] block, int offset)
            {
                Set64BigEndian(Signature, block, offset);
                _Set32LittleEndian(block, offset + 8, Revision);
                _Set32LittleEndian(block, offset + 12, HeaderSize);
                _Set32LittleEndian(block, offset + 16, 0);
                _Set64LittleEndian(block, offset + 24, MyLba);
                _Set64LittleEndian(block, offset + 32, AlternateLba);
                _Set64LittleEndian(block, offset + 40, FirstUsableLba);
                _Set64LittleEndian(block, offset + 48, LastUsableLba);
                Array.Copy(DiskGuid.ToByteArray(), 0, block, offset + 56, 16);
                _Set64LittleEndian(block, offset + 72, PartitionEntriesLba);
                _Set32LittleEndian(block, offset + 80, PartitionEntryCount);
                _Set32LittleEndian(block, offset + 84, PartitionEntrySize);
                _Set32LittleEndian(block, offset + 88, PartitionArrayCrc);

                Crc32 = Devices.Crc32(block, offset, (int)HeaderSize);
                _Set32LittleEndian(block, offset + 16, Crc32);
            }
        }

        /// <summary>
        /// Result of GetDeviceIdentity: inquiry strings plus the identification descriptors from
        /// VPD page 0x83.
        /// </summary>
        public class ScsiDeviceInfo
        {
            public VpdDesignator[] Designators;
            public InquiryData Inquiry;
        }
        public class ScsiAddress
        {
            public byte Host;
            public byte Channel;
            public byte Target;
            public byte Lun;
        }
        /// <summary>
        /// One identification descriptor; Value is a copy of the descriptor's bytes, without the
        /// 4-byte header.
        /// </summary>
        public class VpdDesignator
        {
            public ProtocolId ProtocolId;
            public DesignatorType DesignatorType;
            public DesignatorAssociation Association;
            public byte[] Value;
        }
        public class InquiryData
        {
            public string VendorId;
            public string ProductId;
            public string Revision;
            public string SerialNumber;
        }
        /// <summary>
        /// One byte extent found by CollectPartitions, named after the disk or dm device it lies
        /// on.
        /// </summary>
        public class SysfsPartition
        {
            public string Name;
            public ulong StartOffset;
            public ulong Length;
        }
        /// <summary>
        /// Result of GetPartitionInfo; PartitionUuid stays Guid.Empty when udev reports none.
        /// </summary>
        public class PartitionInfo
        {
            public SysfsPartition[] Partitions;
            public Guid PartitionUuid;
            public bool HasHolders;
        }
        /// <summary>
        /// Generation, key list and reservation details; Keys is filled only by
        /// ReadConsistentState, and the other fields keep zero when no reservation is held.
        /// </summary>
        public class ReservationState
        {
            public uint Generation;
            public UInt64[] Keys;
            public UInt64 ReservationKey;
            public byte ReservationType;
            public byte ReservationScope;
        }

        // Linux sg_io_hdr
        [StructLayout(LayoutKind.Sequential)]
        public class ScsiCommand
        {
            /// <summary>
            /// Fields follow the Linux sg_io_hdr order with sequential layout, so the object can be
            /// passed straight to the SG_IO ioctl; the header fields after UserPointer are written
            /// back by the driver.
            /// </summary>
            public int InterfaceId;
            public int DxferDirection;
            public byte CommandLength;
            public byte SenseBufferLength;
            public ushort IovecCount;
            public uint DxferLength;
            public IntPtr DataPointer;
            public IntPtr CommandPointer;
            public IntPtr SensePointer;
            public uint Timeout;
            public int Flags;
            public int PackId;
            public IntPtr UserPointer;
            public byte Status;
            public byte MaskedStatus;
            public byte MessageStatus;
            public byte SenseLengthWritten;
            public ushort HostStatus;
            public ushort DriverStatus;
            public int Residual;
            public uint Duration;
            public uint Info;
            /// <summary>
            /// SG_IO rejects a header whose interface id is not 'S', so the constructor sets it for
            /// every command.
            /// </summary>
            public ScsiCommand()
            {
                InterfaceId = 'S';
            }
        }

        /// <summary>
        /// Values of the designator-type nibble in a page 0x83 descriptor.
        /// </summary>
        public enum DesignatorType : int
        {
            VendorSpecific = 0,
            T10VendorId = 1,
            EuiId = 2,
            NaaId = 3,
            RelativeTargetPort = 4,
            TargetPortGroup = 5,
            LogicalUnitGroup = 6,
            Md5LogicalUnit = 7,
            ScsiNameString = 8
        }
        /// <summary>
        /// Values of the two association bits in a page 0x83 descriptor.
        /// </summary>
        public enum DesignatorAssociation : int
        {
            LogicalUnit = 0,
            TargetPort = 1,
            TargetDevice = 2
        }
        /// <summary>
        /// Values of the protocol-identifier nibble in a page 0x83 descriptor; other values are
        /// cast to this enum unchanged.
        /// </summary>
        public enum ProtocolId : int
        {
            Fcp = 0,
            Spi = 1,
            Ssa = 2,
            Sas = 3
        }
        #endregion
    }
}
