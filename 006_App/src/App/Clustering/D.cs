/*
 * Data types for cluster membership and identity. ClusterMember carries endpoint and address data
 * and has a structural equality comparer. ClusterDescriptor holds a cluster's name, endpoints and
 * certificate hashes, and compares the hashes without regard to order. ClusterKey builds its
 * certificate from RSA parameters that RsaKeyGenerator derives from password bytes. JoinRequest
 * gathers the endpoints of a join with a de-duplicated seed set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace App.Clustering
{
	public class ClusterMember
	{
		public IPEndPoint EndPoint;
		public IPAddress Address;
		public IPAddress PublicAddress;
		public bool IsActive;
		public ClusterMember[] Peers = null;

		public static IEqualityComparer<ClusterMember> Comparer;

		static ClusterMember ()
		{
			Comparer = new ClusterMemberComparer ();
		}

		public ClusterMember (IPEndPoint ep, IPAddress ip, IPAddress from = null)
		{
			EndPoint = ep;
			Address = ip;
			PublicAddress = from;

			IsActive = true;
		}
		private class ClusterMemberComparer : IEqualityComparer<ClusterMember>
		{
			/// <summary>
			/// All scalar fields must match, and a null PublicAddress equals only another null.
			/// Null and empty Peers count as the same. Otherwise the lengths must match and every
			/// peer of x must equal, recursively, some peer of y, so [A, B] equals [B, A].
			/// </summary>
			public bool Equals (ClusterMember x, ClusterMember y)
			{
				if (x.EndPoint.Equals (y.EndPoint)
					&& x.Address.Equals (y.Address)
					&& ((x.PublicAddress == null && y.PublicAddress == null) || (x.PublicAddress != null && x.PublicAddress.Equals (y.PublicAddress)))
					&& x.IsActive == y.IsActive)
				{
					if (x.Peers == null || x.Peers.Length == 0)
					{
						return (y.Peers == null || y.Peers.Length == 0);
					}
					else
					{
						if (y.Peers == null || y.Peers.Length != x.Peers.Length)
							return false;
						foreach (ClusterMember member in x.Peers)
						{
							bool found = false;
							foreach (ClusterMember other in y.Peers)
								if (Equals (member, other))
								{
									found = true;
									break;
								}
							if (!found)
								return false;
						}
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Uses only EndPoint and Address, which Equals requires to match, so members that
			/// compare equal always hash the same.
			/// </summary>
			public int GetHashCode (ClusterMember obj)
			{
				return obj.EndPoint.GetHashCode () + obj.Address.GetHashCode ();
			}
		}
	}

	public class ClusterDescriptor
	{
		public string Name;																				// Human readable name of the cluster
		public IEnumerable<IPEndPoint> Endpoints;														// Known endpoints of this cluster
		public int[] Ports;
		public byte[][] Keys;

		public ClusterDescriptor (string Label, IEnumerable<IPEndPoint> Eps, byte[][] ListOfCertHashes = null)
		{
			Name = Label;
			Endpoints = Eps;
			// A null or empty list leaves Keys null; ToArray copies the outer array while the hash
			// arrays inside are shared.
			if (ListOfCertHashes != null && ListOfCertHashes.Length != 0) {
				Keys = ListOfCertHashes.ToArray ();
			}
		}
		public ClusterDescriptor (string Label, IEnumerable<IPEndPoint> Eps, byte[] CertHash)
		{
			Name = Label;
			Endpoints = Eps;

			if (CertHash != null) {
				Keys = new byte[][] { CertHash };
			}
		}
		public ClusterDescriptor (ClusterDescriptor c)
		{
			Name = c.Name;
			// Endpoints is materialized into an array, so later changes to the source sequence do
			// not reach the copy.
			Endpoints = c.Endpoints.ToArray ();
			if (c.Keys != null && c.Keys.Length != 0)
				Keys = c.Keys.ToArray ();
		}

		/* <summary>
		 * Compares two lists of certificate hashes.
		 * </summary>
		 * <returns>True when both lists contain the same contents in any order.</returns>
		 */
		public static bool KeysEqual (byte[][] self, byte[][] target)
		{
			// A null list counts as empty, so null and an empty array compare equal. Otherwise the
			// sizes must match and the hashes are compared as sets under e.amw, so [h1, h2] equals
			// [h2, h1].
			int left = (self == null ? 0 : self.Length);
			int right = (target == null ? 0 : target.Length);
			if (left != right)
				return false;
			if (left == 0)
				return true;

			HashSet<byte[]> selfSet = new HashSet<byte[]> (self, e.amw);
			HashSet<byte[]> targetSet = new HashSet<byte[]> (target, e.amw);

			return selfSet.SetEquals (targetSet);
		}
	}

	public class ClusterKey
	{
		public byte[] KeyBytes;
		public X509Certificate2 Certificate;
		public byte[] Thumbprint;

		public ClusterKey (byte[] PasswordBytes, string ClusterName)
		{
			KeyBytes = PasswordBytes;
			// The same password bytes always give the same 2048-bit RSA parameters. Thumbprint is
			// P.a of the result, the same function CertificateValidator applies to a presented
			// certificate.
			Certificate = global::a.g.A ("ObtaLio", ClusterName, RsaKeyGenerator.GenerateRsaParameters (PasswordBytes, 2048));
			Thumbprint = P.a (Certificate);
		}
		public bool MatchesKey (ClusterKey p)
		{
			// KeyBytes must both be null or byte-equal, and the certificates must both be null or
			// share a Thumbprint string; the Thumbprint field is not compared.
			return ((p.KeyBytes == null && KeyBytes == null)
				|| (p.KeyBytes != null && KeyBytes != null && KeyBytes.SequenceEqual (p.KeyBytes)))
				&& (((p.Certificate == null && Certificate == null)
				|| (p.Certificate != null && Certificate != null) && Certificate.Thumbprint == p.Certificate.Thumbprint));
		}
		public override bool Equals (object obj)
		{
			return obj is ClusterKey && MatchesKey ((ClusterKey)obj);
		}
		public override int GetHashCode ()
		{
			return (KeyBytes == null ? 0 : (int) i.A (KeyBytes, 0, KeyBytes.Length)) + (Certificate == null ? 0 : Certificate.GetHashCode ());
		}
	}

	public class JoinRequest
	{
		public IPEndPoint LocalEndpoint;
		public IPEndPoint RemoteEndpoint;
		public string Name;
		public HashSet<IPEndPoint> SeedEndpoints;

		public JoinRequest (IPEndPoint l, IPEndPoint r, string name, IEnumerable<IPEndPoint> AllConnectedList)
		{
			LocalEndpoint = l;
			RemoteEndpoint = r;
			Name = name;
			// A null list becomes an empty set, and duplicate endpoints collapse into one entry.
			if (AllConnectedList == null)
				AllConnectedList = new IPEndPoint[0];
			SeedEndpoints = new HashSet<IPEndPoint> (AllConnectedList);
		}
	}
}
