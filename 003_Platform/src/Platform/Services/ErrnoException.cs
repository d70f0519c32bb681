/*
 * Exception carrying a C errno value, with the C library's strerror text as its message.
 */
namespace Platform.Services
{
	using System;
	using System.Runtime.InteropServices;

	internal class ErrnoException : Exception
	{
		public int ErrorCode;

		[DllImport("libc.so.6", EntryPoint = "strerror", CharSet = CharSet.Ansi)]
		private static extern IntPtr strerror(int errnum);

		private static string Describe(int code)
		{
			IntPtr msg = strerror(code);
			if (msg != IntPtr.Zero)
				return Marshal.PtrToStringAnsi(msg);
			else
				return string.Format("Unknown error code {0}", code);
		}

		public ErrnoException(int code) : base(Describe(code))
		{
			ErrorCode = code;
		}

		/// <summary>
		/// Reads the last error saved by a SetLastError P/Invoke, so it must be built right after
		/// the failing call.
		/// </summary>
		public ErrnoException() : this(Marshal.GetLastWin32Error())
		{
		}
	}
}
