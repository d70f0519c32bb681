using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using App.Net;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A loop device over a temporary file (losetup, as root), detached and deleted on Dispose.
	/// </summary>
	public sealed class LoopDisk : IDisposable
	{
		public readonly string File;

		public readonly string Device;

		public readonly long Size;

		private readonly int number = -1;

		/// <summary>
		/// fresh: on a loop device number that does not exist yet, which losetup makes (the kernel
		/// sends "add"), removed through /dev/loop-control on Dispose (the kernel sends "remove").
		/// </summary>
		public LoopDisk(int sectorSize, long size = 32 << 20, bool fresh = false)
		{
			File = Path.Combine(Path.GetTempPath(), "disk-" + Guid.NewGuid().ToString("N") + ".img");
			Size = size;
			using (FileStream stream = new FileStream(File, FileMode.CreateNew))
				stream.SetLength(size);
			while (fresh && (number < 0 || Directory.Exists("/sys/block/loop" + number)))
				number = Random.Shared.Next(1000, 100000);
			Device = Run("losetup", (fresh ? "/dev/loop" + number : "-f") + " --show --sector-size " + sectorSize + " " + File).Trim();
		}

		/// <summary>
		/// The form BlockDevice takes: its sysfs folder behind "block:".
		/// </summary>
		public string BlockPath
		{
			get { return "block:/sys/devices/virtual/block/" + Path.GetFileName(Device); }
		}

		/// <summary>
		/// Runs sfdisk on the device (or on the file) and returns its output; sfdisk's complaints
		/// (such as a corrupt GPT header) fail the test.
		/// </summary>
		public JsonElement ReadWithSfdisk()
		{
			List<string> errors = new List<string>();
			string json = Run("sfdisk", "--json " + Device, errors);
			Assert.Empty(errors);
			return JsonDocument.Parse(json).RootElement.GetProperty("partitiontable");
		}

		public static string Run(string file, string args, List<string> errors = null, string input = null)
		{
			List<string> output = new List<string>();
			List<string> error = errors ?? new List<string>();
			int rc = Devices.RunProcess(file, args, 30000, output.Add, error.Add, input, null);
			Assert.True(rc == 0, file + " " + args + ": " + string.Join("\n", error));
			return string.Join("\n", output);
		}

		public void Dispose()
		{
			Run("losetup", "-d " + Device);
			System.IO.File.Delete(File);
			if (number < 0)
				return;
			int control = NativeDisk.Open("/dev/loop-control", 2);
			Assert.Equal(0, NativeDisk.Ioctl(control, 0x4C81, (IntPtr)number)); // LOOP_CTL_REMOVE
			NativeDisk.Close(control);
		}
	}

	[Collection("loop devices")]
	public class StorageTests
	{
		private static readonly Guid LinuxData = new Guid("0FC63DAF-8483-4772-8E79-3D69D8477DE4");

		[Theory]
		[InlineData(512)]
		[InlineData(4096)]
		public void GptTableWrittenIsReadBackAndBySfdisk(int sectorSize)
		{
			using (LoopDisk disk = new LoopDisk(sectorSize))
			{
				LoopDisk.Run("sfdisk", "-q " + disk.Device, null, "label: gpt\n");
				Guid first = Guid.NewGuid(), second = Guid.NewGuid();
				using (BlockDevice device = new BlockDevice(disk.BlockPath))
				{
					BlockDevice.DeviceSizeInfo info = device.GetSectorInfo();
					Assert.Equal(sectorSize, info.SectorSize);
					Assert.Equal((ulong)disk.Size, info.SizeBytes);
					BlockDevice.PartitionTables tables = device.GetPartitionTables();
					Assert.Null(tables.Mbr);
					Assert.Empty(tables.Gpt.Partitions);
					tables.Gpt.Partitions.Add(new BlockDevice.GptPartition { Index = 0, StartOffset = 1 << 20, Length = 4 << 20, TypeGuid = LinuxData, PartitionGuid = first, Name = "data" });
					tables.Gpt.Partitions.Add(new BlockDevice.GptPartition { Index = 1, StartOffset = 5 << 20, Length = 8 << 20, TypeGuid = LinuxData, PartitionGuid = second, Name = "logs" });
					device.SetPartitionTable(tables);
					device.RefreshPartitions();
				}
				using (BlockDevice device = new BlockDevice(disk.BlockPath))
				{
					List<BlockDevice.GptPartition> read = device.GetPartitionTables().Gpt.Partitions;
					Assert.Equal(2, read.Count);
					Assert.Equal((5UL << 20, 8UL << 20, second, 1), (read[1].StartOffset, read[1].Length, read[1].PartitionGuid, read[1].Index));
					Assert.Equal("logs", read[1].Name.TrimEnd('\0'));
				}
				// sfdisk checks both headers and both arrays: a bad CRC in either is a complaint.
				JsonElement table = disk.ReadWithSfdisk();
				Assert.Equal("gpt", table.GetProperty("label").GetString());
				JsonElement[] parts = new List<JsonElement>(table.GetProperty("partitions").EnumerateArray()).ToArray();
				Assert.Equal(2, parts.Length);
				Assert.Equal((1 << 20) / sectorSize, parts[0].GetProperty("start").GetInt64());
				Assert.Equal((4 << 20) / sectorSize, parts[0].GetProperty("size").GetInt64());
				Assert.Equal((5 << 20) / sectorSize, parts[1].GetProperty("start").GetInt64());
				Assert.Equal((8 << 20) / sectorSize, parts[1].GetProperty("size").GetInt64());
				Assert.Equal(first, Guid.Parse(parts[0].GetProperty("uuid").GetString()));
				Assert.Equal(LinuxData, Guid.Parse(parts[1].GetProperty("type").GetString()));
				Assert.Equal("data", parts[0].GetProperty("name").GetString());
			}
		}

		[Theory]
		[InlineData(512)]
		[InlineData(4096)]
		public void MbrTableWrittenOnBlankDiskIsReadBackAndBySfdisk(int sectorSize)
		{
			using (LoopDisk disk = new LoopDisk(sectorSize))
			using (BlockDevice device = new BlockDevice(disk.BlockPath))
			{
				BlockDevice.PartitionTables tables = device.GetPartitionTables();
				Assert.Null(tables.Gpt);
				Assert.Null(tables.Mbr);
				BlockDevice.MbrTable mbr = new BlockDevice.MbrTable { DiskSignature = 0x1234abcd, Partitions = new List<BlockDevice.MbrPartition>() };
				mbr.Partitions.Add(new BlockDevice.MbrPartition { Index = 0, Type = 0x83, Bootable = true, StartOffset = 1 << 20, Length = 8 << 20 });
				mbr.Partitions.Add(new BlockDevice.MbrPartition { Index = 1, Type = 0x82, StartOffset = 9 << 20, Length = 4 << 20 });
				device.SetPartitionTable(new BlockDevice.PartitionTables { Mbr = mbr });

				BlockDevice.MbrTable read = device.GetPartitionTables().Mbr;
				Assert.Equal(0x1234abcdu, read.DiskSignature);
				Assert.Equal(2, read.Partitions.Count);
				Assert.Equal((9UL << 20, 4UL << 20, (byte)0x82, false), (read.Partitions[1].StartOffset, read.Partitions[1].Length, read.Partitions[1].Type, read.Partitions[1].Bootable));

				JsonElement table = disk.ReadWithSfdisk();
				Assert.Equal("dos", table.GetProperty("label").GetString());
				Assert.Equal("0x1234abcd", table.GetProperty("id").GetString());
				JsonElement[] parts = new List<JsonElement>(table.GetProperty("partitions").EnumerateArray()).ToArray();
				Assert.Equal(2, parts.Length);
				Assert.Equal((1 << 20) / sectorSize, parts[0].GetProperty("start").GetInt64());
				Assert.Equal((8 << 20) / sectorSize, parts[0].GetProperty("size").GetInt64());
				Assert.True(parts[0].GetProperty("bootable").GetBoolean());
				Assert.Equal("82", parts[1].GetProperty("type").GetString());
				Assert.Equal((9 << 20) / sectorSize, parts[1].GetProperty("start").GetInt64());

				// A table rewritten on the backing file is seen through the open device only once
				// RefreshPartitions has flushed the device's cache.
				LoopDisk.Run("sfdisk", "-q --no-reread " + disk.File, null, "label: dos\nlabel-id: 0x5566\nsize=2M, type=83\n");
				device.RefreshPartitions();
				Assert.Equal(0x5566u, device.GetPartitionTables().Mbr.DiskSignature);
			}
		}

		[Fact]
		public void GptHeaderWithBadCrcIsNotReadNorRewritten()
		{
			using (LoopDisk disk = new LoopDisk(512))
			{
				LoopDisk.Run("sfdisk", "-q " + disk.Device, null, "label: gpt\nsize=4M\n");
				// One byte of the primary header's disk GUID (LBA 1, offset 56) changes, so its CRC
				// no longer matches.
				using (FileStream stream = new FileStream(disk.Device, FileMode.Open, FileAccess.ReadWrite))
				{
					stream.Position = 512 + 56;
					int value = stream.ReadByte();
					stream.Position = 512 + 56;
					stream.WriteByte((byte)(value ^ 0xff));
				}
				using (BlockDevice device = new BlockDevice(disk.BlockPath))
				{
					// The code falls back to the MBR: the protective one, a single 0xEE entry.
					BlockDevice.PartitionTables tables = device.GetPartitionTables();
					Assert.Null(tables.Gpt);
					Assert.Equal((byte)0xEE, Assert.Single(tables.Mbr.Partitions).Type);

					BlockDevice.GptTable gpt = new BlockDevice.GptTable { Partitions = new List<BlockDevice.GptPartition>() };
					Exception refused = Assert.ThrowsAny<Exception>(() => device.SetPartitionTable(new BlockDevice.PartitionTables { Gpt = gpt }));
					Assert.Contains("Mismatch in primary GPT header", refused.Message);
				}
			}
		}

		[Fact]
		public void DeviceMapperCallsFailCleanlyWithoutTheDevice()
		{
			// Without device-mapper in the kernel every task fails; with it, a missing name does.
			if (!File.ReadAllText("/proc/misc").Contains("device-mapper"))
				Assert.Throws<PartitionException>(() => LibDevMapper.GetDeviceNames());
			Assert.Throws<PartitionException>(() => LibDevMapper.GetTable("clusterd-test-none"));
			Assert.Throws<PartitionException>(() => LibDevMapper.SetTable("clusterd-test-none", new LibDevMapper.DmTarget[0]));
		}

		private static T Parse<T>(string parser, string text)
		{
			MethodInfo method = typeof(LibDevMapper).GetMethod(parser, BindingFlags.NonPublic | BindingFlags.Static);
			return (T)method.Invoke(null, new object[] { text });
		}

		private static Devices.DeviceId Id(string text)
		{
			return Devices.DeviceId.Parse(text);
		}

		[Fact]
		public void DeviceMapperTableLinesOfEachTargetType()
		{
			LibDevMapper.LinearTarget linear = Parse<LibDevMapper.LinearTarget>("ParseLinear", "8:16 2048");
			Assert.Equal((Id("8:16"), 2048UL), (linear.Device, linear.Offset));

			LibDevMapper.StripedTarget striped = Parse<LibDevMapper.StripedTarget>("ParseStriped", "2 128 8:16 0 8:32 4096");
			Assert.Equal(128u, striped.ChunkSize);
			Assert.Equal((Id("8:32"), 4096UL), (striped.Stripes[1].Device, striped.Stripes[1].Offset));

			LibDevMapper.CryptTarget crypt = Parse<LibDevMapper.CryptTarget>("ParseCrypt", "aes-xts-plain64 :64:logon:cryptsetup:key 0 8:16 4096 1 allow_discards");
			Assert.Equal(("aes-xts-plain64", Id("8:16"), 4096UL), (crypt.Cipher, crypt.Device, crypt.Offset));
			Assert.Equal(new[] { "allow_discards" }, crypt.Options);

			// raid: <type> <#params> <params> <#devices> then <metadata device> <data device> pairs.
			LibDevMapper.RaidTarget raid = Parse<LibDevMapper.RaidTarget>("ParseRaid", "raid1 3 64 region_size 1024 2 8:17 8:18 - 8:34");
			Assert.Equal(("raid1", 64u, "1024"), (raid.RaidType, raid.StripeSize, raid.Options["region_size"]));
			Assert.Equal(new[] { Id("8:17"), Devices.DeviceId.Empty }, raid.MetadataDevices);
			Assert.Equal(new[] { Id("8:18"), Id("8:34") }, raid.DataDevices);

			LibDevMapper.SnapshotTarget snapshot = Parse<LibDevMapper.SnapshotTarget>("ParseSnapshot", "8:16 8:32 P 16");
			Assert.Equal((Id("8:16"), Id("8:32"), "P", 16UL), (snapshot.Origin, snapshot.CowDevice, snapshot.Persist, snapshot.ChunkSize));
			Assert.Equal(Id("8:48"), Parse<LibDevMapper.SnapshotOriginTarget>("ParseSnapshotOrigin", "8:48").Device);

			// thin: <pool device> <device id inside the pool> [<external origin device>].
			LibDevMapper.ThinTarget thin = Parse<LibDevMapper.ThinTarget>("ParseThin", "253:2 7 8:48");
			Assert.Equal((Id("253:2"), 7UL, Id("8:48")), (thin.Pool, thin.DevId, thin.ExternalOrigin));

			// thin-pool: <metadata> <data> <block size> <low water mark> [<#features> <features>].
			LibDevMapper.ThinPoolTarget pool = Parse<LibDevMapper.ThinPoolTarget>("ParseThinPool", "253:0 253:1 128 32768 1 skip_block_zeroing");
			Assert.Equal((Id("253:0"), Id("253:1"), 128UL, 32768UL), (pool.MetadataDevice, pool.DataDevice, pool.BlockSize, pool.LowWaterMark));
			Assert.Equal(new[] { "skip_block_zeroing" }, pool.Features);
		}

		[Fact]
		public void MultipathTableAndStatusLines()
		{
			LibDevMapper.MultipathTarget multipath = Parse<LibDevMapper.MultipathTarget>("ParseMultipath", "1 queue_if_no_path 1 alua 2 1 round-robin 0 1 1 8:16 1 round-robin 0 2 1 8:32 1 8:48 1");
			Assert.Equal(("queue_if_no_path", "alua"), (multipath.Features, multipath.HardwareHandler));
			Assert.Equal(2, multipath.Groups.Length);
			Assert.Equal(Id("8:16"), multipath.Groups[0].Paths[0].Device);
			Assert.Equal(Id("8:48"), multipath.Groups[1].Paths[1].Device);

			// Status: 2 features (queue_io 0, pg_init_count 3), no handler, 2 groups, next group 2;
			// each group: state, 0, #paths, #path args; each path: device, A or F, fail count.
			MethodInfo status = typeof(LibDevMapper).GetMethod("ParseMultipathStatus", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.True((bool)status.Invoke(null, new object[] { multipath, "2 0 3 0 2 2 E 0 1 0 8:16 A 0 A 0 2 0 8:32 F 4 8:48 A 0" }));
			Assert.Equal(2, multipath.NextGroup);
			Assert.Equal(LibDevMapper.PathState.Active, multipath.Groups[0].Paths[0].State);
			Assert.Equal(LibDevMapper.PathState.Failed, multipath.Groups[1].Paths[0].State);
		}
	}
}
