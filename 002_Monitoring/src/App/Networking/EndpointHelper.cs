namespace App.Networking
{
	using System;

	/// <summary>
	/// One performance sample, of the whole system or summed over the processes of a service.
	/// Rates are per second: DiskKilobytes (the sampler's UserLoad) in KB, IoRate in major page
	/// faults, NetworkBytes in bytes. The system sample's bhj, bhk and bhm are its committed KB,
	/// used KB and network bytes: the PeakWorkingSetKb, WorkingSetKb and NetworkBytes of a process.
	/// </summary>
	public struct EndpointHelper
	{
		public double CpuPercent;
		public uint UserLoad;
		public uint WorkingSetKb;
		public uint PeakWorkingSetKb;
		public uint IoRate;
		public uint ThreadCount;
		public ulong IoByteRate;
		public ulong NetworkBytes;

		public uint DiskKilobytes { get { return UserLoad; } set { UserLoad = value; } }
		public uint bhj { get { return PeakWorkingSetKb; } set { PeakWorkingSetKb = value; } }
		public uint bhk { get { return WorkingSetKb; } set { WorkingSetKb = value; } }
		public ulong bhm { get { return NetworkBytes; } set { NetworkBytes = value; } }

		public static EndpointHelper operator +(EndpointHelper a, EndpointHelper b)
		{
			a.CpuPercent += b.CpuPercent;
			a.UserLoad += b.UserLoad;
			a.WorkingSetKb += b.WorkingSetKb;
			a.PeakWorkingSetKb += b.PeakWorkingSetKb;
			a.IoRate += b.IoRate;
			a.ThreadCount += b.ThreadCount;
			a.IoByteRate += b.IoByteRate;
			a.NetworkBytes += b.NetworkBytes;
			return a;
		}

		public static EndpointHelper operator -(EndpointHelper a, EndpointHelper b)
		{
			a.CpuPercent -= b.CpuPercent;
			a.UserLoad -= b.UserLoad;
			a.WorkingSetKb -= b.WorkingSetKb;
			a.PeakWorkingSetKb -= b.PeakWorkingSetKb;
			a.IoRate -= b.IoRate;
			a.ThreadCount -= b.ThreadCount;
			a.IoByteRate -= b.IoByteRate;
			a.NetworkBytes -= b.NetworkBytes;
			return a;
		}

		public static EndpointHelper operator /(EndpointHelper a, int count)
		{
			a.CpuPercent /= count;
			a.UserLoad /= (uint)count;
			a.WorkingSetKb /= (uint)count;
			a.PeakWorkingSetKb /= (uint)count;
			a.IoRate /= (uint)count;
			a.ThreadCount /= (uint)count;
			a.IoByteRate /= (ulong)count;
			a.NetworkBytes /= (ulong)count;
			return a;
		}

		public void Add(EndpointHelper sample)
		{
			this = this + sample;
		}

		/// <summary>
		/// False when taking the sample away would wrap any unsigned figure below zero.
		/// </summary>
		public bool CanSubtract(EndpointHelper sample)
		{
			return UserLoad >= sample.UserLoad && WorkingSetKb >= sample.WorkingSetKb &&
				PeakWorkingSetKb >= sample.PeakWorkingSetKb && IoRate >= sample.IoRate &&
				ThreadCount >= sample.ThreadCount && IoByteRate >= sample.IoByteRate &&
				NetworkBytes >= sample.NetworkBytes;
		}

		/// <summary>
		/// The figure a sampling-interval name ("processor", "memory", "disk", "network") averages.
		/// </summary>
		public IComparable GetValue(string label)
		{
			switch (label)
			{
				case "processor": return CpuPercent;
				case "memory": return WorkingSetKb;
				case "disk": return DiskKilobytes;
				case "network": return NetworkBytes;
				default: return null;
			}
		}
	}
}
