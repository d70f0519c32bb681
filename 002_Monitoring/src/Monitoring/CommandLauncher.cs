/*
 * Entry point: passes the arguments to a new Handlers.q and returns its result as exit code.
 */
namespace Monitoring
{
	static class CommandLauncher
	{
		#region Program Main
		static private int Main(string[] args)
		{
			Handlers.q handler = new Handlers.q();
			return ((App.Networking.o)handler).a(args);
		}
		#endregion
	}
}
