using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using App.Net;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The device monitor (005 UdevMonitor) on the kernel's uevents for loop devices, which the
	/// udevd stand-in (stubs/udevd, built beside the tests) passes on to libudev's monitor group.
	/// </summary>
	[Collection("loop devices")]
	public sealed class DeviceMonitorTests : IDisposable
	{
		private readonly Process udevd;

		public DeviceMonitorTests()
		{
			udevd = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "udevd")) { RedirectStandardOutput = true });
			udevd.OutputDataReceived += (s, e) => { };
			udevd.BeginOutputReadLine();
		}

		public void Dispose()
		{
			udevd.Kill();
			udevd.WaitForExit();
		}

		private static string SysPath(LoopDisk disk)
		{
			return "/sys/devices/virtual/block/" + Path.GetFileName(disk.Device);
		}

		/// <summary>
		/// run-service -f (diskwatcher.enable is on by default): the devices present come in the first
		/// batch, then a new loop device arrives, changes (a partition table written: the stand-in's
		/// watch), is mounted and unmounted (DmHolders' mount watcher), and goes.
		/// </summary>
		[Fact]
		public void RunServiceLogsALoopDeviceArrivingChangingMountedAndGone()
		{
			using (ProgramRun program = new ProgramRun("useDbus", "false"))
			{
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("Device change: kind 1 Block /sys/devices/virtual/block/loop"), program.Output);
				string mount = Path.Combine(program.Folder, "mnt"), path;
				Directory.CreateDirectory(mount);
				using (LoopDisk disk = new LoopDisk(512, fresh: true))
				{
					path = "Block " + SysPath(disk);
					Assert.True(program.WaitForOutput("kind 1 " + path), program.Output);
					Thread.Sleep(500); // losetup's own changes
					Func<int> changes = () => Regex.Matches(program.Output, Regex.Escape("kind 2 " + path + " VOLUME_CHANGE")).Count;
					int before = changes();
					LoopDisk.Run("sfdisk", "-q " + disk.Device, null, "label: gpt\n,8M\n");
					Assert.True(SpinWait.SpinUntil(() => changes() > before, 30000), program.Output);
					LoopDisk.Run("mkfs.ext4", "-q " + disk.Device);
					Thread.Sleep(500); // its change, in a batch before the mount's
					LoopDisk.Run("mount", disk.Device + " " + mount);
					Assert.True(program.WaitForOutput("kind 2 " + path + " VOLUME_MOUNT"), program.Output);
					LoopDisk.Run("umount", mount);
					Assert.True(program.WaitForOutput("kind 2 " + path + " VOLUME_DISMOUNT"), program.Output);
				}
				Assert.True(program.WaitForOutput("kind 5 " + path), program.Output);
			}
		}

		[Fact]
		public void RunServiceWithDiskWatcherOffWatchesNoDevice()
		{
			using (ProgramRun program = new ProgramRun("useDbus", "false"))
			{
				Directory.CreateDirectory(Path.Combine(program.Folder, "config"));
				File.WriteAllText(Path.Combine(program.Folder, "config", "DxVhost.xml"), "<dxvhost><globalsettings><setting name='diskwatcher.enable' value='false'/></globalsettings></dxvhost>");
				program.Start(null, "run-service", "-f");
				Assert.True(program.WaitForOutput("started"), program.Output);
				using (new LoopDisk(512, fresh: true))
					Thread.Sleep(1000);
				Thread.Sleep(1000);
				Assert.DoesNotContain("Device change", program.Output);
			}
		}

		/// <summary>
		/// What reaches the monitor while its subscriber is busy with a batch comes in the next one,
		/// merged per device: one that came and went is not reported, one that came and changed is
		/// one arrival.
		/// </summary>
		[Fact]
		public void ChangesWhileTheSubscriberIsBusyComeMergedInTheNextBatch()
		{
			List<UdevMonitor.DeviceChange> changes = new List<UdevMonitor.DeviceChange>();
			ManualResetEventSlim open = new ManualResetEventSlim(true);
			Func<string, int, bool> seen = (path, kind) => { lock (changes) return changes.Exists(c => c.Path == path && c.Kind == kind); };
			using (UdevMonitor monitor = new UdevMonitor())
			using (LoopDisk first = new LoopDisk(512, fresh: true))
			{
				monitor.DeviceChanged += change =>
				{
					lock (changes)
						changes.Add(change);
					open.Wait();
					return 0;
				};
				monitor.EnableClass(DeviceClass.Block);
				Assert.True(SpinWait.SpinUntil(() => seen(SysPath(first), 1), 10000));
				try
				{
					open.Reset();
					// (A change merged into a batch still being handed out is asked for again.)
					Assert.True(SpinWait.SpinUntil(() => { File.WriteAllText("/sys/block/" + Path.GetFileName(first.Device) + "/uevent", "change"); return SpinWait.SpinUntil(() => seen(SysPath(first), 2), 2000); }, 10000));
					string gone;
					using (LoopDisk disk = new LoopDisk(512, fresh: true))
						gone = SysPath(disk);
					using (LoopDisk kept = new LoopDisk(512, fresh: true))
					{
						Thread.Sleep(500);
						int before;
						lock (changes)
							before = changes.Count;
						open.Set();
						Assert.True(SpinWait.SpinUntil(() => seen(SysPath(kept), 1), 10000));
						Thread.Sleep(500);
						lock (changes)
						{
							List<UdevMonitor.DeviceChange> after = changes.Skip(before).ToList();
							Assert.DoesNotContain(after, c => c.Path == gone);
							Assert.Single(after, c => c.Path == SysPath(kept));
						}
					}
				}
				finally
				{
					open.Set(); // else Dispose waits for the blocked batch
				}
			}
		}

		[Fact]
		public void ListDevicesListsALoopDeviceAsABlockDeviceAndNotAsADisk()
		{
			using (LoopDisk disk = new LoopDisk(512))
			{
				string name = Path.GetFileName(disk.Device);
				Assert.Contains(UdevMonitor.ListDevices(DeviceClass.Block), c => c.Path == SysPath(disk) && c.Kind == 1 && c.Class == DeviceClass.Block);
				Assert.DoesNotContain(UdevMonitor.ListDevices(DeviceClass.ScsiDisk), c => c.Path.Contains(name));
			}
		}
	}
}
