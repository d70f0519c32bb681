namespace Platform.Services
{
	using System;
	using System.Configuration;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Host facts and process settings shared by every part (002 calls it HostInfo, 006 i).
	/// </summary>
	public static class HostUtilities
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

		public static string GetHostName()
		{
			return System.Net.Dns.GetHostName();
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
	}

	public static class LogSettings
	{
		/// <summary>
		/// Set by run-service -f: the log goes to the console instead of syslog.
		/// </summary>
		public static bool WriteToConsole;
	}
}
