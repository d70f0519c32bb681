using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cluster;
using Xunit;

namespace Tests
{
	/// <summary>
	/// 004's certificate key store and 006's passkey-derived cluster key, each test on a key store
	/// folder of its own (the store's folder, `<userdata>/keystore`, pointed at a temporary one).
	/// </summary>
	public sealed class CertificateTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "keystore-" + Guid.NewGuid().ToString("N"));

		public CertificateTests()
		{
			UseStore(folder);
		}

		public void Dispose()
		{
			try { Directory.Delete(folder, true); } catch (IOException) { }
		}

		private static void UseStore(string path)
		{
			typeof(CertificateKeyStore).GetField("CertsDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, path);
		}

		private static string Hex(byte[] bytes) => Convert.ToHexString(bytes);

		[Fact]
		public void FindOrCreateMakesAKeyAndASelfSignedCertificateAndFindsThemAgain()
		{
			X509Certificate2 cert = CertificateKeyStore.FindOrCreateCertificate("node1", "node1.example");
			Assert.Equal("CN=node1.example", cert.Subject);
			Assert.Equal(cert.Subject, cert.Issuer);
			Assert.Equal(2048, cert.GetRSAPublicKey().KeySize);
			string keyFile = Path.Combine(folder, Hex(CertificateEncoder.GetPublicKey(cert)) + ".key");
			Assert.True(File.Exists(keyFile));
			Assert.Equal(keyFile, new FileInfo(Path.Combine(folder, "NODE1.key")).LinkTarget);
			string certFile = Path.Combine(folder, "NODE1.EXAMPLE.crt");
			Assert.Equal(cert.Thumbprint, X509CertificateLoader.LoadCertificateFromFile(certFile).Thumbprint);

			Assert.Equal(cert.Thumbprint, CertificateKeyStore.FindOrCreateCertificate("node1", "node1.example").Thumbprint);
			Assert.Equal(cert.Thumbprint, CertificateKeyStore.FindOrCreateCertificate("node1").Thumbprint);

			using (RSA key = RSA.Create())
			{
				key.ImportFromPem(Encoding.ASCII.GetString(CertificateKeyStore.ReadCertificateKey(cert)));
				Assert.Equal(cert.GetRSAPublicKey().ExportParameters(false).Modulus, key.ExportParameters(false).Modulus);
			}

			string[] lines = Run("openssl", "x509 -in " + certFile + " -noout -subject -dates").Split('\n');
			Assert.Equal("subject=CN = node1.example", lines[0]);
			Assert.Equal(cert.NotBefore.ToUniversalTime().ToString("MMM d HH:mm:ss yyyy"), Date(lines[1], "notBefore="));
			Assert.Equal(cert.NotAfter.ToUniversalTime().ToString("MMM d HH:mm:ss yyyy"), Date(lines[2], "notAfter="));
			Assert.InRange((cert.NotAfter - cert.NotBefore).TotalDays, 365 * 44, 365 * 45);
		}

		// openssl prints "notAfter=Jan  5 10:00:00 2070 GMT".
		private static string Date(string line, string prefix)
		{
			Assert.StartsWith(prefix, line);
			return string.Join(" ", line.Substring(prefix.Length).Replace(" GMT", "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void AStoreThatCannotBeWrittenEndsWithTheSystemsErrorText()
		{
			Directory.CreateDirectory(folder);
			Run("mount", "-t tmpfs -o ro,size=1m tmpfs " + folder);
			try
			{
				IOException error = Assert.Throws<IOException>(() => CertificateKeyStore.FindOrCreateCertificate("node1", "node1.example"));
				Assert.StartsWith("Read-only file system", error.Message);
			}
			finally
			{
				Run("umount", folder);
			}
		}

		[Fact]
		public void KeyParametersThatDoNotFormAKeyEndWithOpenSslsErrorText()
		{
			RSAParameters parameters = RSA.Create(2048).ExportParameters(true);
			parameters.D[parameters.D.Length - 1] ^= 2;
			Policy.NativeCryptoException error = Assert.Throws<Policy.NativeCryptoException>(() => CertificateKeyStore.ImportRsaCertificate("ObtaLio", "cluster1", parameters));
			Assert.Matches(@"^error:[0-9A-F]{8}:rsa routines::d e not congruent to 1 .*rsa_chk\.c:\d+$", error.ToString());
		}

		[Fact]
		public void TheSamePasskeyDerivesTheSameClusterKeyOnEveryNode()
		{
			byte[] passkey = Encoding.UTF8.GetBytes("passkey one");
			App.Clustering.ClusterKey first = new App.Clustering.ClusterKey(passkey, "cluster1");
			string keyFile = Path.Combine(folder, Hex(first.Thumbprint) + ".key");
			Assert.Equal(keyFile, new FileInfo(Path.Combine(folder, "CLUSTER1.key")).LinkTarget);
			Assert.Equal("CN=ObtaLio", first.Certificate.Subject);

			string other = folder + "-node2";
			UseStore(other);
			try
			{
				App.Clustering.ClusterKey second = new App.Clustering.ClusterKey(passkey, "cluster1");
				Assert.Equal(first.Thumbprint, second.Thumbprint);
				Assert.Equal(File.ReadAllBytes(keyFile), CertificateKeyStore.ReadCertificateKey(second.Certificate));
				Assert.NotEqual(first.Thumbprint, new App.Clustering.ClusterKey(Encoding.UTF8.GetBytes("passkey two"), "cluster1").Thumbprint);
			}
			finally
			{
				Directory.Delete(other, true);
			}
		}

		private static string Run(string file, string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true }))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
				return output;
			}
		}
	}
}
