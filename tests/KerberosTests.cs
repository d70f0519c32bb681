using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Kerberos.Interop;
using Platform.Services;
using Xunit;

namespace Tests
{
	/// <summary>
	/// 003's ticket cache against an MIT KDC (Debian krb5-kdc, krb5-admin-server, krb5-user) for a
	/// realm of its own on loopback, found through KRB5_CONFIG.
	/// </summary>
	public sealed class KerberosTests : IDisposable
	{
		[DllImport("libc.so.6")]
		private static extern int setenv(string name, string value, int overwrite);

		[DllImport("libc.so.6")]
		private static extern IntPtr getenv(string name);

		private readonly string folder = Path.Combine(Path.GetTempPath(), "krb5-" + Guid.NewGuid().ToString("N"));
		private readonly Process kdc;

		public KerberosTests()
		{
			Directory.CreateDirectory(folder);
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			File.WriteAllText(Path.Combine(folder, "krb5.conf"), $"[libdefaults]\n default_realm = TEST.REALM\n dns_lookup_kdc = false\n rdns = false\n[realms]\n TEST.REALM = {{\n  kdc = 127.0.0.1:{port}\n }}\n");
			File.WriteAllText(Path.Combine(folder, "kdc.conf"), $"[kdcdefaults]\n kdc_ports = {port}\n kdc_tcp_ports = {port}\n[realms]\n TEST.REALM = {{\n  database_name = {folder}/principal\n  key_stash_file = {folder}/stash\n  acl_file = {folder}/kadm5.acl\n  default_principal_flags = +preauth\n }}\n");
			setenv("KRB5_CONFIG", Path.Combine(folder, "krb5.conf"), 1);
			Run("kdb5_util", "create", "-s", "-r", "TEST.REALM", "-P", "master");
			Run("kadmin.local", "-r", "TEST.REALM", "-q", "addprinc -pw secret user");
			kdc = Process.Start(Start("krb5kdc", "-n"));
			for (int i = 0; i < 100; i++)
			{
				try { using (new TcpClient("127.0.0.1", port)) break; }
				catch (SocketException) { Thread.Sleep(100); }
			}
		}

		private ProcessStartInfo Start(string file, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (string arg in args) start.ArgumentList.Add(arg);
			start.Environment["KRB5_CONFIG"] = Path.Combine(folder, "krb5.conf");
			start.Environment["KRB5_KDC_PROFILE"] = Path.Combine(folder, "kdc.conf");
			return start;
		}

		private string Run(string file, params string[] args)
		{
			using (Process process = Process.Start(Start(file, args)))
			{
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, file + ": " + output);
				return output;
			}
		}

		private static string CacheName() => Marshal.PtrToStringAnsi(getenv("KRB5CCNAME"));

		public void Dispose()
		{
			kdc.Kill();
			kdc.WaitForExit();
			kdc.Dispose();
			Directory.Delete(folder, true);
		}

		[Fact]
		public void AcquireWritesACacheThatKlistReadsAndActivateExposesIt()
		{
			string name, copyName;
			using (TicketCache cache = TicketCache.Acquire("user@test.realm", "secret"))
			{
				cache.Activate();
				name = CacheName();
				Assert.StartsWith("FILE:", name);
				string listed = Run("klist", "-c", name);
				Assert.Contains("Default principal: user@TEST.REALM", listed);
				Assert.Contains("krbtgt/TEST.REALM@TEST.REALM", listed);
				cache.Deactivate();
				Assert.Equal(string.Empty, CacheName());

				// The same cache, handed on in base64, is written to a file of its own.
				using (TicketCache copy = TicketCache.FromKeytab(Convert.ToBase64String(File.ReadAllBytes(name.Substring(5)))))
				{
					copy.Activate();
					copyName = CacheName();
					Assert.NotEqual(name, copyName);
					Assert.Contains("Default principal: user@TEST.REALM", Run("klist", "-c", copyName));
					copy.Deactivate();
				}
				Assert.False(File.Exists(copyName.Substring(5)));
			}
			Assert.False(File.Exists(name.Substring(5)));
		}

		[Fact]
		public void AWrongPasswordGivesTheKdcsError()
		{
			KerberosException error = Assert.Throws<KerberosException>(() => TicketCache.Acquire("user@TEST.REALM", "wrong"));
			Assert.Equal("Preauthentication failed", error.Message);
		}
	}
}
