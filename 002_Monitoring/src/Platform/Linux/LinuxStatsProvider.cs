/*
 * Collects Linux system and per-process counters by reading /proc and /sys files through libc open
 * and read and raw getdents64 calls. The constructor sets the tick rate and processor count and
 * takes a first memory sample. Each ReadCounters call builds one record per process plus a system
 * record under id 0, stores the CPU tick delta and shifts the per-interface network totals.
 * ReadSystemSample reads /proc/meminfo and turns the network difference between the last two
 * ReadCounters calls into a per-second rate, so that rate depends on ReadCounters having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Monitoring;

namespace Platform.Linux
{
	/**************************************************************************/

	internal class LinuxStatsProvider : CounterProvider
	{
		/// <summary>
		/// Per-interface received plus transmitted byte totals; ReadCounters moves the current map
		/// to PreviousNetBytes before reading a new one.
		/// </summary>
		public Dictionary<string,ulong> CurrentNetBytes;
		public Dictionary<string,ulong> PreviousNetBytes;
		/// <summary>
		/// Cumulative user, system and idle ticks from the last ReadCounters call; on the first
		/// call LastCpuTotal is zero, so CpuTicksDelta becomes the whole total.
		/// </summary>
		public ulong LastCpuTotal;
		public uint CpuTicksDelta;
		
		/* "Linux" only code. */
		
		private const int ScClkTck  = 0x0002;
		private const int DtUnknown  = 0;
		private const int DtFifo  = 1;
		
		/* from /usr/include/bits/fcntl.h: O_DIRECTORY is 0x10000 on x86-64 and 0x4000 on arm64, where 0x10000 is O_DIRECT */
		
		private const int ORdWr   = 0x0002;
		private static readonly int ODirectory = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 0x4000 : 0x10000;
		private const int ORdOnly   = 0;
		private const int OWrOnly   = 1;
		
		/* from /usr/include/dirent.h */
		
		private const int DtChr   = 0x0002;
		private const int DtDir  = 0x0004;
		private const int DtBlk     = 0x0006;
		private const int DtReg       = 0x0008;
		private const int DtLnk      = 0x000A;
		private const int DtSock     = 0x000C;
		
		/* from /usr/include/asm/unistd.h: getdents64 is 217 on x86-64 and 61 on arm64, which lacks getdents (78) */
		
		private static readonly int SysGetdents = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 61 : 217;
		
		private const string LibC = "libc.so.6";
		
		[DllImport(LibC,EntryPoint="sysconf")]
		private static extern long Sysconf(int name);
		
		[DllImport(LibC,SetLastError=true,CharSet=CharSet.Ansi,EntryPoint="open")]
		private static extern int Open(string path, int flags);
		
		[DllImport(LibC, EntryPoint="close")]
		private static extern int Close(int fd);

		[DllImport(LibC, SetLastError=true, EntryPoint="read")]
		private static extern int Read(int fd, nint buffer, nint count);

		[DllImport(LibC, SetLastError=true, EntryPoint="syscall")]
		private static extern int Syscall(int number, int fd, nint buffer, uint count);
		
		#region CounterProvider Overrides
		public LinuxStatsProvider()
		{
			// sysconf(_SC_CLK_TCK) returns clock ticks per second.
			base.TickRate = (uint)Sysconf(ScClkTck);
			CounterProvider.ProcessorCount = (uint)App.Networking.y.c().a;
			
			CurrentNetBytes = new Dictionary<string,ulong>();
			PreviousNetBytes = new Dictionary<string,ulong>();
			
			// CpuTicksDelta is still zero here, so this first sample has no network rate.
			ReadSystemSample();
		}
		
		protected override void ReleaseResources(bool disposing)
		{
		}
		
		public override DateTime GetCurrentTime()
		{
			return DateTime.Now;
		}
		
		public override Dictionary<uint,ThreadStat> ReadThreadStats(HashSet<uint> processIds)
		{
			Dictionary<uint,ThreadStat> stats = new Dictionary<uint,ThreadStat>();
			return stats;
		}

		/// <summary>
		/// Reads the whole file through raw open and read in 4096-byte chunks until read returns 0,
		/// decoding the bytes as ASCII; open or read failures throw k. The buffer is pinned so the
		/// native call can write into it, and the finally block unpins it and closes the descriptor
		/// even when an exception is thrown.
		/// </summary>
		static private string ReadFile(string path)
		{
			byte[] buffer = new byte[4096];
			int fd = -1;
			GCHandle handle;
			handle = new GCHandle();
			string text = "";

			try
			{
				fd = Open(path,ORdOnly);
				if (fd < 0)
					throw new App.Networking.k();
				handle = GCHandle.Alloc(buffer,GCHandleType.Pinned);
				while (true)
				{
					int bytesRead = Read(fd,handle.AddrOfPinnedObject(),new nint(buffer.Length));
					if (bytesRead < 0)
						throw new App.Networking.k();
					if (bytesRead > 0)
						text += System.Text.Encoding.ASCII.GetString(buffer,0,bytesRead);
					
					// Try to determine if we have
					// reached the end of the file,
					// or just exhausted our read buffer
					if (bytesRead > 0)
						continue;
					break;
				}
				return text;
			}
			finally
			{
				if (handle.IsAllocated)
					handle.Free();
				if (fd >= 0)
					Close(fd);
			}
		}
		
		/// <summary>
		/// Lines without a colon are skipped, and a duplicate interface name makes Add throw, so
		/// that line is dropped by the catch. Example: "eth0: 1000 5 0 0 0 0 0 0 2000 7 ..." stores
		/// 3000 for eth0.
		/// </summary>
		static private Dictionary<string,ulong> ReadNetworkBytes()
		{
			Dictionary<string,ulong> totals = new Dictionary<string,ulong>();
			
			string[] lines = ReadFile("/proc/net/dev").Split('\n');
			foreach (string rawLine in lines)
			{
				string line = rawLine.TrimStart();
				try
				{
					ulong received = 0,transmitted = 0;
					int colon = line.IndexOf(':');
					if (colon < 0)
						continue;
					string name = line.Substring(0,colon).TrimStart();
					int column = 0;
					
					// Skips the colon, then counts only non-empty fields, so runs of spaces (or
					// none, when the received bytes fill their column) do not shift the columns.
					// Column 0 is received bytes and column 8 is transmitted bytes.
					string[] fields = line.Substring(colon+1).Split(' ');
					foreach (string field in fields)
					{
						if (String.IsNullOrEmpty(field))
							continue;
						switch (column++)
						{
						case 0:
							ulong.TryParse(field,out received);
							break;
						case 8:
							ulong.TryParse(field,out transmitted);
							break;
						}
					}
					totals.Add(name,received+transmitted);
				}
				catch
				{
					continue;
				}
			}
			
			return totals;
		}
		
		public override Dictionary<uint,ProcessRecord> ReadCounters(out ulong cpuTotal)
		{
			Dictionary<uint,ProcessRecord> records = new Dictionary<uint,ProcessRecord>();
			// The first line of /proc/stat is the aggregate "cpu" line over all processors.
			string line = ReadFile("/proc/stat").Split('\n')[0];
			ProcessRecord systemRecord = new ProcessRecord();
			systemRecord.ProcessId = 0;
			systemRecord.Snapshot = new ProcessSnapshot();
			// The system record reuses the snapshot fields: CpuTime receives idle ticks and
			// UserTime receives disk bytes.
			records.Add(systemRecord.ProcessId, systemRecord);
			
			/* Example data
			cpu  5208189 5354 2159601 610512249 2318740 0 7764 0 0 0
			cpu1 764140 531 1184221 306932235 2112707 0 7038 0 0 0
			cpu2 4444048 4823 975379 303580013 206032 0 726 0 0 0
			intr 1064990341 31 2281 0 0 1 0 2210780 8 0 0 0 0 0 0 0 1249536792 29459968 519675013 0 14489 1561337361 0 11527392 413233030 128454 435264238 0 0 0 65301157 0 240949
			ctxt 4792388161
			btime 934509318
			processes 57544
			procs_running 1
			procs_blocked 0
			*/
			int column = 0;
			ulong user = 0,kernel = 0,idle = 0;
			
			// Only non-empty tokens are counted: column 0 is the "cpu" label, 1 user, 2 nice
			// (skipped), 3 system and 4 idle, after which the loop stops. With the example above,
			// 5208189 + 2159601 + 610512249 gives a cpuTotal of 617880039.
			string[] columns = line.Split(' ');
			for (int i=0; i<columns.Length; ++i)
			{
				string value = columns[i];
				if (String.IsNullOrEmpty(value))
					continue;
				switch (column++)
				{
				case 1:
					ulong.TryParse(value,out user);
					break;
				case 3:
					ulong.TryParse(value,out kernel);
					break;
				case 4:
					ulong.TryParse(value,out idle);
					i = columns.Length;
					break;
				}
			}
			
			systemRecord.Snapshot.CpuTime = idle;
			
			cpuTotal = user+kernel+idle;
			// Subtracted as long and then truncated to uint.
			this.CpuTicksDelta = (uint)((long)cpuTotal-(long)this.LastCpuTotal);
			this.LastCpuTotal = cpuTotal;

			string[] diskLines = ReadFile("/proc/diskstats").Split('\n');
			foreach (string diskLine in diskLines)
			{
				line = diskLine.TrimStart();
				try
				{
					// Skips the major number and the padding after it. fields[1] is then the
					// device name, and fields[4] and fields[8] are its sectors read and written.
					int space = line.IndexOf(' ');
					int start = space+1;
					while (line[start] == ' ')
						++start;
					
					string[] fields = line.Substring(start).Split(' ');
					string device = fields[1];
					// Only whole sd disks are counted; names ending in a digit, such as partitions
					// like sda1, are skipped so that their sectors are not added twice. Sectors
					// count 512 bytes, so 100 read and 50 written add 76800; empty or short lines
					// throw and are caught.
					if (!device.StartsWith("sd")) // Even RHEL8 device id's are /dev/sda or /dev/sba.
						continue;
					if (Char.IsDigit(device[device.Length-1]))
						continue;
					ulong reads,writes;
					if (ulong.TryParse(fields[4],out reads) && ulong.TryParse(fields[8],out writes))
						systemRecord.Snapshot.UserTime += 512 * (reads+writes);
				}
				catch
				{
					continue;
				}
			}
			
			// https://www.kernel.org/doc/Documentation/filesystems/proc.txt
			foreach (DirEntry entry in new DirEntryEnumerable("/proc"))
			{
				if (entry.EntryType != DtDir)
					continue;

				string name = entry.Name;

				uint pid;
				if (!uint.TryParse(name,out pid))
					continue;

				string dir = "/proc/"+name;

				string stat;
				try
				{
					stat = ReadFile(dir+"/stat");
				}
				catch (Exception)
				{
					continue;
				}

				ProcessRecord record = new ProcessRecord();
				int nameStart, nameEnd;
				// The stat line is "pid (comm) rest"; the name is found by its parentheses because
				// it may contain spaces. After the ") " the first field is the state, so each
				// field index is the documented field number minus 3.
				if (!( (nameStart = stat.IndexOf(' ')) >= 1 && stat[nameStart+1] == '(' &&
					(nameEnd = stat.IndexOf(')',nameStart+2)) >= 0 && stat[nameEnd+1] == ' ' &&
					uint.TryParse(stat.Substring(0,nameStart),out record.ProcessId)))
					continue;
				
				string[] fields = stat.Substring(nameEnd+2).Split(' ');
				
				record.Snapshot = new ProcessSnapshot();
				ulong userTime,kernelTime;
				long rss;
				if (!(	uint.TryParse(fields[1],out record.ParentId) &&	// 4 (parent pid)
						ulong.TryParse(fields[9],out record.Snapshot.IoCount) &&	// 12 (major page faults)
						ulong.TryParse(fields[11],out userTime) &&		// 14 (user time)
						ulong.TryParse(fields[12],out kernelTime) && 	// 15 (kernel time)
						ulong.TryParse(fields[19],out record.Timestamp) &&	// 22 (start time)
						ulong.TryParse(fields[20],out record.Snapshot.PeakWorkingSet) && // 23 (virtual size)
						long.TryParse(fields[21],out rss)))		// 24 (resident pages)
					continue;

				// Both times are in clock ticks. Example: rss 250 gives a WorkingSet of 1024000
				// bytes.
				record.Snapshot.CpuTime = userTime+kernelTime;
				// The virtual size is in bytes; the resident pages are multiplied by 4096, assuming
				// 4096-byte pages.
				record.Snapshot.WorkingSet = (ulong)(rss*4096);

				records.Add(record.ProcessId,record);
			}

			// The shift happens once per ReadCounters call, so the next ReadSystemSample measures
			// traffic over this interval.
			this.PreviousNetBytes = this.CurrentNetBytes;
			this.CurrentNetBytes = ReadNetworkBytes();
			return records;
		}

		/// <summary>
		/// Each name gets exactly one entry, an empty array when its cgroup.procs file cannot be
		/// read. "docker/&lt;id&gt;" tries the docker scope under system.slice and falls back to
		/// the docker directory; other names map to "&lt;name&gt;.service". A repeated name makes
		/// Add throw.
		/// </summary>
		public override Dictionary<string,uint[]> MapProcessIds(IEnumerable<string> names)
		{
			Dictionary<string,uint[]> map = new Dictionary<string,uint[]>();

			foreach (string name in names)
			{
				List<uint> pids = new List<uint>();
				string[] lines = null;
				try
				{
					if (name.StartsWith("docker/"))
					{
						string containerId = name.Substring(7);
						
						try
						{
							lines = ReadFile(String.Format("/sys/fs/cgroup/systemd/system.slice/docker-{0}.scope/cgroup.procs",containerId)).Split('\n');
						}
						catch (App.Networking.k)
						{
							lines = ReadFile(String.Format("/sys/fs/cgroup/systemd/docker/{0}/cgroup.procs",containerId)).Split('\n');
						}
					}
					else
						lines = ReadFile(String.Format("/sys/fs/cgroup/systemd/system.slice/{0}.service/cgroup.procs",name)).Split('\n');
				}
				catch (App.Networking.k)
				{
				}
				// Non-numeric lines, such as the empty one after the final newline, are ignored.
				if (lines != null)
				{
					uint pid;
					foreach (string line in lines)
						if (uint.TryParse(line,out pid))
							pids.Add(pid);
				}
				map.Add(name,pids.ToArray());
			}

			return map;
		}

		public override SampleSink OpenHandle(string name,uint processId)
		{
			return null;
		}
		#endregion

		/// <summary>
		/// Drops the leading spaces and the trailing unit, so " 16318436 kB" parses as 16318436.
		/// </summary>
		static private bool TryParseKilobytes(string text,out ulong value)
		{
			string trimmed = text.TrimStart(' ');
			int unit = trimmed.LastIndexOf(' ');
			if (unit > 0)
				trimmed = trimmed.Substring(0,unit);
			return ulong.TryParse(trimmed,out value);
		}

		/// <summary>
		/// The sample's bhj receives Committed_AS in KB, bhk the used memory in KB and bhm the
		/// network byte rate.
		/// </summary>
		public override App.Networking.EndpointHelper ReadSystemSample()
		{
			App.Networking.EndpointHelper sample = default(App.Networking.EndpointHelper);
			
			ulong cached = 0,free = 0;
			
			string[] lines = ReadFile("/proc/meminfo").Split('\n');
			foreach (string line in lines)
			{
				string[] parts = line.Split(':');
				if (parts.Length != 2)
					continue;
				
				ulong value;
				switch (parts[0])
				{
				case "MemTotal":
					if (TryParseKilobytes(parts[1],out value))
						CounterProvider.TotalMemoryMb = (uint)(value/1024);
					break;
				case "MemFree":
					if (TryParseKilobytes(parts[1],out value))
						free = value;
					break;
				case "Buffers":
				case "Cached":
					if (TryParseKilobytes(parts[1],out value))
						cached += value;
					break;
				case "Committed_AS":
					if (TryParseKilobytes(parts[1],out value))
						sample.bhj = (uint)value;
					break;
				}
			}

			// used: total less free, buffers and cached, in KB
			sample.bhk = (uint)(1024 * CounterProvider.TotalMemoryMb - (free + cached));

			// Skipped while no CPU ticks separate the two network samples, which also avoids
			// dividing by zero.
			if (this.CpuTicksDelta != 0)
			{
				ulong bytes = 0;
				foreach (KeyValuePair<string,ulong> current in this.CurrentNetBytes)
				{
					ulong previous = 0;
					// An interface missing from the previous sample counts from zero, so its full
					// total is added.
					this.PreviousNetBytes.TryGetValue(current.Key,out previous);
					bytes += (current.Value-previous);
				}
				// Converts bytes per CPU-tick interval into bytes per second; the ticks are summed
				// over all processors. For example, 10000 bytes over 200 ticks of one processor at
				// 100 ticks per second gives 5000.
				sample.bhm = bytes*base.TickRate*CounterProvider.ProcessorCount/this.CpuTicksDelta;
			}
			
			return sample;
		}

		#region DirEntryEnumerable Class Definition
		/// <summary>
		/// Every GetEnumerator call opens the directory again; each enumerator holds a descriptor
		/// until it is disposed, which foreach does.
		/// </summary>
		class DirEntryEnumerable : IEnumerable<DirEntry>
		{
			string path;
			public DirEntryEnumerable(string path)
			{
				this.path = path;
			}
			public IEnumerator<DirEntry>GetEnumerator()
			{
				return new DirEntryEnumerator(this.path);
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return new DirEntryEnumerator(this.path);
			}
		}
		#endregion

		#region DirEntry Class Definition
		/// <summary>
		/// One directory entry: its name and its d_type value.
		/// </summary>
		class DirEntry
		{
			public string Name;
			public int EntryType;
		}
		#endregion

		#region DirEntryEnumerator Class Definition
		sealed class DirEntryEnumerator : IEnumerator<DirEntry>
		{
			/// <summary>
			/// Opening with the directory flag fails for paths that are not directories, and that
			/// failure throws k.
			/// </summary>
			public DirEntryEnumerator(string path) {
				fd = Open(path, ODirectory);
				if (fd < 0)
					throw new App.Networking.k();
			}

			public void Dispose() {
				Close(fd);
			}
			int fd;
			Queue<DirEntry> pending = null;
			/// <summary>
			/// Fills the queue from one getdents call and returns false when the directory is
			/// exhausted. Each getdents64 record is laid out as d_ino and d_off (8 bytes each), then a
			/// 16-bit reclen, then the d_type byte, then the name.
			/// </summary>
			bool ReadEntries() {
				byte[] buffer = new byte[4096];
				GCHandle handle = new GCHandle();
				// On 64-bit this is 20, so reclen is read at offset 16, d_type at 18 and the name
				// from 19 within each record.
				int headerSize = IntPtr.Size*2+4;
				try {
					handle = GCHandle.Alloc(buffer,GCHandleType.Pinned);
					nint address = handle.AddrOfPinnedObject();
					int length = Syscall(SysGetdents,fd,address,(uint)buffer.Length);
					if (length < 0) {
						throw new App.Networking.k();
					}
					if (length == 0)
						return false;

					for (int offset=0;offset<length;) {
						DirEntry entry = new DirEntry();
						int recordLength = Marshal.ReadInt16(address,offset+headerSize-4);
						// Guards against records shorter than a header or running past the bytes
						// returned.
						if (recordLength < headerSize || offset+recordLength > length)
							throw new Exception("Invalid data returned by getdents()");
						entry.Name = Marshal.PtrToStringAnsi(IntPtr.Add(address,offset+headerSize-1));
						entry.EntryType = Marshal.ReadByte(address,offset+headerSize-2);
						// MoveNext creates the queue before calling ReadEntries, so pending is
						// never null here.
						this.pending.Enqueue(entry);
						offset += recordLength;
					}
				}
				catch (Exception e) {
					// Logs the exception to the console and rethrows it unchanged.
					Console.WriteLine("Caught ex: {0}",e);
					throw;
				}
				finally {
					if (handle.IsAllocated)
						handle.Free();
				}
				return true;
			}

		#region IEnumerator<DirEntry> Implementation
			/// <summary>
			/// The current entry is the head of the queue; reading it before the first MoveNext or
			/// after the end throws.
			/// </summary>
			DirEntry IEnumerator<DirEntry>.Current {
				get {
					if (pending == null)
						throw new InvalidOperationException();
					return pending.Peek();
				}
			}
		#endregion
		#region IEnumerator Implementation
			public object Current {
				get {
					return ((IEnumerator<DirEntry>)this).Current;
				}
			}

			/// <summary>
			/// The first call creates the queue; later calls drop the current head, and an empty
			/// queue is refilled by one getdents call. The kernel also returns "." and "..", which
			/// callers filter out. At the end pending is reset to null, so Current throws again.
			/// </summary>
			public bool MoveNext()
			{
				if (pending == null)
					pending = new Queue<DirEntry>();
				else
					pending.Dequeue();
				if (pending.Count > 0 || this.ReadEntries()) {
					return true;
				}
				pending = null;
				return false;
			}

			/// <summary>
			/// Does nothing, so the enumerator cannot restart; a new one is needed to list the
			/// directory again.
			/// </summary>
			public void Reset()
			{
			}
		#endregion
		}
		#endregion
	}

	/**************************************************************************/
}
