using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace App.Clustering
{
	/// <summary>
	/// The certificate hash a cluster key and a peer's certificate are pinned by: the key store's
	/// thumbprint of the certificate's public key, which is the same on every node that derives the
	/// key from the same passkey.
	/// </summary>
	public static class P
	{
		public static byte[] a (X509Certificate2 certificate) => Cluster.CertificateEncoder.GetPublicKey (certificate);
	}

	public static class e
	{
		/// <summary>
		/// Compares byte arrays (certificate hashes) by their contents.
		/// </summary>
		public static readonly IEqualityComparer<byte[]> amw = EqualityComparer<byte[]>.Create (
			(x, y) => x == y || (x != null && y != null && x.AsSpan ().SequenceEqual (y)),
			x => { HashCode hash = new HashCode (); hash.AddBytes (x); return hash.ToHashCode (); });
	}
}

namespace a
{
	/// <summary>
	/// 006's name of the certificate key store's ImportRsaCertificate.
	/// </summary>
	internal static class g
	{
		public static X509Certificate2 A (string subjectname, string filename, System.Security.Cryptography.RSAParameters rsaparameters)
			=> Cluster.CertificateKeyStore.ImportRsaCertificate (subjectname, filename, rsaparameters);
	}
}
