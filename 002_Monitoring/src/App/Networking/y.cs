namespace App.Networking
{
	using System.Runtime.InteropServices;

	/// <summary>
	/// This machine's processor figures: a is the number of processors online, the ones whose
	/// ticks the "cpu" line of /proc/stat sums.
	/// </summary>
	internal class y
	{
		public int a;

		[DllImport("libc.so.6", EntryPoint = "sysconf")]
		private static extern long Sysconf(int name);

		public static y c()
		{
			return new y { a = (int)Sysconf(84) }; // _SC_NPROCESSORS_ONLN
		}
	}
}
