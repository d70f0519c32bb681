using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

using Platform.Services;

namespace c
{
	/// <summary>
	/// A network interface of this host, read through System.Net.NetworkInformation. Addresses are
	/// added and removed, and their state read, with iproute2's `ip`; gratuitous ARP is sent with
	/// iputils' `arping`.
	/// </summary>
	public class NetworkAdapter
	{
		private readonly NetworkInterface nic;

		private NetworkAdapter(NetworkInterface nic)
		{
			this.nic = nic;
		}

		public static IEnumerable<NetworkAdapter> a()
		{
			return NetworkInterface.GetAllNetworkInterfaces().Select(nic => new NetworkAdapter(nic)).ToList();
		}

		/// <summary>
		/// The adapter that holds the address, else the first one that is up with the address in
		/// one of its subnets; null when there is none.
		/// </summary>
		public static NetworkAdapter a(IPAddress address)
		{
			var adapters = a();
			return adapters.FirstOrDefault(adapter => adapter.Find(address, true) != null) ?? adapters.FirstOrDefault(adapter => adapter.A() && adapter.Find(address, false) != null);
		}

		/// <summary>
		/// The unicast address of this adapter that is the address (exact) or has it in its subnet.
		/// </summary>
		internal UnicastIPAddressInformation Find(IPAddress address, bool exact)
		{
			foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
			{
				if (unicast.Address.AddressFamily != address.AddressFamily)
					continue;
				if (exact ? unicast.Address.Equals(address) : !IPAddress.IsLoopback(unicast.Address) && Masked(unicast.Address, unicast.PrefixLength).Equals(Masked(address, unicast.PrefixLength)))
					return unicast;
			}
			return null;
		}

		internal static IPAddress Masked(IPAddress address, int prefix)
		{
			byte[] bytes = address.GetAddressBytes();
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] &= (byte)(prefix >= 8 * (i + 1) ? 0xFF : prefix <= 8 * i ? 0 : 0xFF << (8 - prefix % 8));
			return new IPAddress(bytes);
		}

		internal int Index => nic.GetIPProperties().GetIPv4Properties().Index;

		private static NetworkAdapter ByIndex(int ifIndex)
		{
			NetworkAdapter adapter = a().FirstOrDefault(candidate => candidate.Index == ifIndex);
			if (adapter == null)
				throw new Exception("No network adapter has index " + ifIndex);
			return adapter;
		}

		/// <summary>
		/// Adds the address with the mask to the adapter of the index.
		/// </summary>
		public static void A(IPAddress address, IPAddress mask, int ifIndex)
		{
			Run("ip", string.Format("addr add {0}/{1} dev {2}", address, HostUtilities.c(mask), ByIndex(ifIndex).C()));
		}

		/// <summary>
		/// Removes the address from the adapter of the index.
		/// </summary>
		public static void A(IPAddress address, int ifIndex)
		{
			NetworkAdapter adapter = ByIndex(ifIndex);
			UnicastIPAddressInformation bound = adapter.Find(address, true);
			if (bound == null)
				throw new Exception(string.Format("{0} is not on {1}", address, adapter.C()));
			Run("ip", string.Format("addr del {0}/{1} dev {2}", address, bound.PrefixLength, adapter.C()));
		}

		/// <summary>
		/// Announces the address on the adapter of the index with a gratuitous ARP.
		/// </summary>
		public static void a(IPAddress address, int ifIndex)
		{
			Run("arping", string.Format("-U -c 1 -I {0} {1}", ByIndex(ifIndex).C(), address));
		}

		private static List<string> Run(string file, string arguments)
		{
			var output = new List<string>();
			var errors = new List<string>();
			int code = HostUtilities.Execute(file, arguments, 10000, output.Add, errors.Add);
			if (code != 0)
				throw new Exception(string.Format("{0} {1} failed ({2}): {3}", file, arguments, code, string.Join(" ", errors)));
			return output;
		}

		public bool A() => nic.OperationalStatus == OperationalStatus.Up;

		public IEnumerable<IPAddress> e() => nic.GetIPProperties().UnicastAddresses.Select(unicast => unicast.Address).ToList();

		/// <summary>
		/// The adapter's addresses with their state, as `ip -o addr show` gives them.
		/// </summary>
		public IEnumerable<AddressBinding.Lease> f()
		{
			var leases = new List<AddressBinding.Lease>();
			foreach (string line in Run("ip", "-o addr show dev " + C()))
			{
				string[] words = line.Split(new char[] { ' ', '\t', '\\' }, StringSplitOptions.RemoveEmptyEntries);
				int at = Array.FindIndex(words, word => word == "inet" || word == "inet6");
				if (at < 0 || at + 1 >= words.Length)
					continue;
				var lease = new AddressBinding.Lease { A = words[at + 1].Split('/')[0], aye = AddressBinding.LeaseState.C };
				if (words.Contains("dadfailed"))
					lease.aye = AddressBinding.LeaseState.B;
				else if (words.Contains("tentative"))
					lease.aye = AddressBinding.LeaseState.a;
				else if (words.Contains("deprecated"))
					lease.aye = AddressBinding.LeaseState.b;
				leases.Add(lease);
			}
			return leases;
		}

		/// <summary>
		/// Flushes the adapter's neighbour (ARP) cache.
		/// </summary>
		public void B()
		{
			Run("ip", "neigh flush dev " + C());
		}

		public string C() => nic.Name;

		// 002's names (HealthMonitor calls the class NetworkAdapter and NetworkInterface).
		public static IEnumerable<NetworkAdapter> GetAdapters() => a();

		public bool IsUp => A();

		public bool IsLoopback => nic.NetworkInterfaceType == NetworkInterfaceType.Loopback;

		public IEnumerable<AdapterAddress> GetAddresses() => e().Select(address => new AdapterAddress { Address = address.ToString() }).ToList();

		public sealed class AdapterAddress
		{
			public string Address;
		}
	}

	public static class AddressBinding
	{
		/// <summary>
		/// a tentative, b deprecated, B duplicate (duplicate address detection failed), C preferred.
		/// </summary>
		public enum LeaseState
		{
			a,
			b,
			B,
			C,
		}

		public static string A(LeaseState state)
		{
			switch (state)
			{
				case LeaseState.a: return "tentative";
				case LeaseState.b: return "deprecated";
				case LeaseState.B: return "duplicate";
				default: return "preferred";
			}
		}

		/// <summary>
		/// An address of an adapter (A, as text) and its state.
		/// </summary>
		public sealed class Lease
		{
			public string A;
			public LeaseState aye;
		}
	}
}
