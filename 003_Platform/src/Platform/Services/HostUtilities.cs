namespace Platform.Services
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Configuration;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Net.Mail;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// Host facts and process settings shared by every part (002 calls it HostInfo, 006 i: both
	/// derive from it, so its static members are theirs). Folders come from appSettings
	/// (installFolder, dataFolder, configFolder, userDataFolder), by default the program's folder
	/// and folders in it.
	/// </summary>
	public class HostUtilities
	{
		private const string LIBC = "libc.so.6";

		private const int PR_SET_NAME = 15;

		private const int PR_SET_KEEPCAPS = 8;

		private const int LOG_PID = 1;

		private const int LOG_DAEMON = 3 << 3;

		private static IntPtr logIdentity;

		/// <summary>
		/// True when the appSetting useDbus is false: the daemon then runs without the system bus.
		/// </summary>
		public static bool SkipDBus = !ParseBoolean(ConfigurationManager.AppSettings["useDbus"] ?? "true");

		[DllImport(LIBC, EntryPoint = "prctl", SetLastError = true)]
		private static extern int prctl(int option, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

		[DllImport(LIBC, EntryPoint = "openlog")]
		private static extern void openlog(IntPtr ident, int option, int facility);

		[DllImport(LIBC, EntryPoint = "getpwnam", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern IntPtr getpwnam(string name);

		[DllImport(LIBC, EntryPoint = "initgroups", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern int initgroups(string user, uint group);

		[DllImport(LIBC, EntryPoint = "setgid", SetLastError = true)]
		private static extern int setgid(uint gid);

		[DllImport(LIBC, EntryPoint = "setuid", SetLastError = true)]
		private static extern int setuid(uint uid);

		[DllImport(LIBC, EntryPoint = "chown", SetLastError = true)]
		private static extern int changeOwner(string path, int uid, int gid);

		public delegate void OutputLineHandler(string line);

		private static OutputLineHandler errorHandlers;

		public static bool avz
		{
			get { return SkipDBus; }
			set { SkipDBus = value; }
		}

		public static string GetHostName()
		{
			return System.Net.Dns.GetHostName();
		}

		/// <summary>
		/// The node's name in the cluster: the appSetting nodeName, else the machine's name.
		/// </summary>
		public static string a()
		{
			return ConfigurationManager.AppSettings["nodeName"] ?? Environment.MachineName;
		}

		public static string GetComputerName() => a();

		public static string GetLocalNodeName() => a();

		public static string b()
		{
			return ConfigurationManager.AppSettings["installFolder"] ?? AppContext.BaseDirectory;
		}

		public static string GetInstallDirectory() => b();

		public static string DataRoot() => Folder("dataFolder", "data");

		public static string ConfigDirectory() => Folder("configFolder", "config");

		public static string GetUserDataDirectory() => Folder("userDataFolder", "userdata");

		/// <summary>
		/// The node's vhost configuration file; only its folder is used here.
		/// </summary>
		public static string IniFile => Path.Combine(ConfigDirectory(), "DxVhost.xml");

		private static string Folder(string key, string name)
		{
			string folder = ConfigurationManager.AppSettings[key] ?? Path.Combine(b(), name);
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string J()
		{
			return typeof(HostUtilities).Assembly.GetName().Version.ToString();
		}

		/// <summary>
		/// The appSetting key as a number, else the default.
		/// </summary>
		public static int A(int defaultValue, string key)
		{
			int value;
			return TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
		}

		/// <summary>
		/// The cluster monitor's TCP port (appSetting tcpPort).
		/// </summary>
		public static int D(int defaultPort) => A(defaultPort, "tcpPort");

		public static bool TryParse(string text, out int value)
		{
			return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>
		/// "address", "address:port" or "[v6 address]:port"; with no port, the default.
		/// </summary>
		public static bool TryParse(string text, out IPEndPoint endPoint, int defaultPort)
		{
			if (!IPEndPoint.TryParse(text ?? "", out endPoint))
				return false;
			if (endPoint.Port == 0)
				endPoint.Port = defaultPort;
			return true;
		}

		/// <summary>
		/// "true", "yes", "on" and non-zero numbers are true; anything else is false.
		/// </summary>
		public static bool ParseBoolean(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;
			text = text.Trim().ToLowerInvariant();
			int number;
			if (int.TryParse(text, out number))
				return number != 0;
			return text == "true" || text == "yes" || text == "on";
		}

		public static bool C(string text) => ParseBoolean(text);

		public static bool IsTrue(string text) => ParseBoolean(text);

		/// <summary>
		/// Splits a command line as RunProcess's programs get it: blanks separate, double quotes
		/// group, a backslash escapes a quote (2n backslashes before a quote give n).
		/// </summary>
		public static List<string> SplitCommandLine(string line)
		{
			List<string> words = new List<string>();
			StringBuilder word = new StringBuilder();
			bool quoted = false, started = false;
			for (int i = 0; i < line.Length; i++)
			{
				char ch = line[i];
				if (ch == '\\')
				{
					int n = 1;
					while (i + n < line.Length && line[i + n] == '\\')
						n++;
					bool quote = i + n < line.Length && line[i + n] == '"';
					word.Append('\\', quote ? n / 2 : n);
					if (quote && n % 2 == 1)
					{
						word.Append('"');
						i++;
					}
					i += n - 1;
					started = true;
				}
				else if (ch == '"')
				{
					if (quoted && i + 1 < line.Length && line[i + 1] == '"')
						word.Append(line[++i]);
					else
						quoted = !quoted;
					started = true;
				}
				else if (char.IsWhiteSpace(ch) && !quoted)
				{
					if (started)
						words.Add(word.ToString());
					word.Clear();
					started = false;
				}
				else
				{
					word.Append(ch);
					started = true;
				}
			}
			if (started)
				words.Add(word.ToString());
			return words;
		}

		public static void SplitCommandLine(string line, out string fileName, out string arguments)
		{
			List<string> words = SplitCommandLine(line);
			fileName = words[0];
			words.RemoveAt(0);
			arguments = App.Net.Devices.BuildArguments(words);
		}

		/// <summary>
		/// Lines the program writes to its errors go to these handlers when Execute is given none.
		/// </summary>
		public static void AddOutputHandler(OutputLineHandler handler) => errorHandlers += handler;

		public static void RemoveOutputHandler(OutputLineHandler handler) => errorHandlers -= handler;

		public static int Execute(string file, string arguments, int timeoutMs, OutputLineHandler output) => Execute(file, arguments, timeoutMs, output, errorHandlers);

		public static int Execute(string file, string arguments, int timeoutMs, OutputLineHandler output, OutputLineHandler error) => A(file, arguments, timeoutMs, output, error, null, null);

		/// <summary>
		/// Devices.RunProcess, the program's one process helper: -1 when the time ran out.
		/// </summary>
		public static int A(string file, string arguments, int timeoutMs, OutputLineHandler output, OutputLineHandler error, string input, string workingDirectory)
		{
			return App.Net.Devices.RunProcess(file, arguments, timeoutMs, output == null ? null : output.Invoke, error == null ? null : error.Invoke, input, workingDirectory);
		}

		public static uint A(byte[] data, int offset, int count) => App.Net.Devices.Crc32(data, offset, count);

		public static void chmod(string path, int mode)
		{
			File.SetUnixFileMode(path, (UnixFileMode)mode);
		}

		public static void chown(string path, int uid, int gid)
		{
			if (changeOwner(path, uid, gid) != 0)
				throw new ErrnoException();
		}

		/// <summary>
		/// Keeps count backups of the file that file holds locked for writing: its content now
		/// becomes path.1, path.1 becomes path.2 and so on; an empty file is not kept. Called before
		/// the save, so the backups are the versions before it.
		/// </summary>
		public static void A(string path, E.LockedFile file, int count)
		{
			if (file.A())
				return;
			for (int k = count - 1; k >= 1; k--)
				if (File.Exists(path + "." + k))
					File.Move(path + "." + k, path + "." + (k + 1), true);
			File.WriteAllBytes(path + ".1", file.ReadAll());
		}

		/// <summary>
		/// The backups of path, newest first.
		/// </summary>
		public static IEnumerable<string> p(string path)
		{
			for (int k = 1; File.Exists(path + "." + k); k++)
				yield return path + "." + k;
		}

		public static string Decrypt(string text) => Policy.ArgumentParser.C(text);

		/// <summary>
		/// Sends one mail through the SMTP server (port 0: 25). The password may be stored
		/// encoded (ArgumentParser.b) or plain.
		/// </summary>
		public static void SendMail(string server, int port, string user, string password, string from, string to, string subject, string body)
		{
			using (SmtpClient client = new SmtpClient(server, port == 0 ? 25 : port))
			{
				if (!string.IsNullOrEmpty(user))
				{
					try { password = Decrypt(password); }
					catch { }
					client.Credentials = new NetworkCredential(user, password);
				}
				client.Send(from, to, subject, body);
			}
		}

		/// <summary>
		/// Sets the name the kernel shows for this process (ps, top).
		/// </summary>
		public static void SetProgramName(string name)
		{
			if (string.IsNullOrEmpty(name))
				return;
			IntPtr text = Marshal.StringToHGlobalAnsi(name);
			prctl(PR_SET_NAME, text, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			Marshal.FreeHGlobal(text);
		}

		/// <summary>
		/// Sets the syslog identity; syslog keeps the pointer, so the text is never freed.
		/// </summary>
		public static void SetLogIdentity(string name)
		{
			if (string.IsNullOrEmpty(name))
				return;
			logIdentity = Marshal.StringToHGlobalAnsi(name);
			openlog(logIdentity, LOG_PID, LOG_DAEMON);
		}

		/// <summary>
		/// Switches the process to the user and its groups. PR_SET_KEEPCAPS keeps the permitted
		/// capabilities across setuid, so a later cap_set_proc can still raise them.
		/// </summary>
		public static void SwitchUser(string user)
		{
			IntPtr entry = getpwnam(user);
			if (entry == IntPtr.Zero)
				throw new ArgumentException(string.Format("Unknown user {0}", user));
			// struct passwd: two pointers (name, password), then uid and gid.
			uint uid = (uint)Marshal.ReadInt32(entry, 2 * IntPtr.Size);
			uint gid = (uint)Marshal.ReadInt32(entry, 2 * IntPtr.Size + 4);
			if (prctl(PR_SET_KEEPCAPS, (IntPtr)1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0
				|| initgroups(user, gid) != 0 || setgid(gid) != 0 || setuid(uid) != 0)
				throw new ErrnoException();
		}

		/// <summary>
		/// The interface index of the adapter that holds the address (existingOnly), or of an up
		/// adapter with the address in its subnet; -1 when there is none.
		/// </summary>
		public static int A(IPAddress address, bool existingOnly)
		{
			foreach (global::c.NetworkAdapter adapter in global::c.NetworkAdapter.a())
				if (adapter.Find(address, true) != null || (!existingOnly && adapter.A() && adapter.Find(address, false) != null))
					return adapter.Index;
			return -1;
		}

		public static IPAddress A(string address) => IPAddress.Parse(address);

		/// <summary>
		/// The mask of the local subnet that holds the address (all ones when none does).
		/// </summary>
		public static IPAddress D(IPAddress address)
		{
			global::c.NetworkAdapter adapter = global::c.NetworkAdapter.a(address);
			System.Net.NetworkInformation.UnicastIPAddressInformation unicast = adapter == null ? null : adapter.Find(address, true) ?? adapter.Find(address, false);
			byte[] ones = Enumerable.Repeat((byte)0xFF, address.GetAddressBytes().Length).ToArray();
			return global::c.NetworkAdapter.Masked(new IPAddress(ones), unicast == null ? ones.Length * 8 : unicast.PrefixLength);
		}

		/// <summary>
		/// The prefix length of a mask.
		/// </summary>
		public static byte c(IPAddress mask) => (byte)mask.GetAddressBytes().Sum(part => System.Numerics.BitOperations.PopCount(part));
	}

	public static class LogSettings
	{
		/// <summary>
		/// Set by run-service -f: the log goes to the console instead of syslog.
		/// </summary>
		public static bool WriteToConsole;
	}
}

namespace Monitoring
{
	public class HostInfo : Platform.Services.HostUtilities
	{
		public static System.Net.IPAddress ParseAddress(string address) => A(address);

		/// <summary>
		/// The index of the network interface that holds the address (0: none, or Any).
		/// </summary>
		public static int GetAddressId(System.Net.IPAddress address)
		{
			foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
			{
				System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
				foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicast in properties.UnicastAddresses)
				{
					if (!unicast.Address.Equals(address)) continue;
					return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? properties.GetIPv6Properties().Index : properties.GetIPv4Properties().Index;
				}
			}
			return 0;
		}

		/// <summary>
		/// Whether both ends of a connection are on this host (the same address).
		/// </summary>
		public static bool A(System.Net.IPEndPoint local, System.Net.IPEndPoint remote)
		{
			return ProtocolHost.NormalizeAddress(local.Address).Equals(ProtocolHost.NormalizeAddress(remote.Address));
		}

		/// <summary>
		/// Splits an object name "PREFIX:NAME" (such as "SQL:DB1") at its first colon; false when it
		/// has no prefix or no name.
		/// </summary>
		public static bool TryParseObjectName(string text, out string prefix, out string name)
		{
			int colon = text.IndexOf(':');
			prefix = colon > 0 ? text.Substring(0, colon) : null;
			name = colon > 0 && colon < text.Length - 1 ? text.Substring(colon + 1) : null;
			return name != null;
		}
	}
}

namespace App.Clustering
{
	public partial class i : Platform.Services.HostUtilities
	{
	}
}
