/*
 * Lazily opens one shared system-bus connection for subclasses and blocks until it is connected;
 * the lock stops concurrent first callers from creating two.
 */
namespace Platform.Services
{
	using Tmds.DBus;

	public class DBusClient
	{
		private static Connection connection;

		protected static object connectionLock = new object();

		protected static Connection GetConnection()
		{
			lock (connectionLock)
			{
				if (connection == null)
				{
					connection = new Connection(Address.System);
					System.Threading.Tasks.Task connect = connection.ConnectAsync();
					connect.Wait();
				}
				return connection;
			}
		}
	}
}
