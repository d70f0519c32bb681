/*
 * Applies a textual Linux capability set to the current process through libcap and turns each
 * failure into an errno-based exception.
 */
namespace Platform.Services
{
	using System;
	using System.Runtime.InteropServices;

	public static class Capabilities
	{
		private const string LIBCAP = "libcap.so.2";

		[DllImport(LIBCAP, EntryPoint = "cap_free", SetLastError = true)]
		public static extern int cap_free(IntPtr caps);

		[DllImport(LIBCAP, EntryPoint = "cap_get_proc", SetLastError = true)]
		public static extern IntPtr cap_get_proc();

		[DllImport(LIBCAP, EntryPoint = "cap_set_proc", SetLastError = true)]
		public static extern int cap_set_proc(IntPtr caps);

		[DllImport(LIBCAP, EntryPoint = "cap_from_text", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern IntPtr cap_from_text(string text);

		public static void SetCapabilities(string text)
		{
			IntPtr caps = cap_from_text(text);
			if (caps == IntPtr.Zero)
				throw new ErrnoException();
			// The exception is built before cap_free so it records errno from cap_set_proc rather
			// than from the cleanup call; the parsed set is freed on both paths.
			if (cap_set_proc(caps) != 0)
			{
				ErrnoException error = new ErrnoException();
				cap_free(caps);
				throw error;
			}
			cap_free(caps);
		}
	}
}
