namespace Handlers
{
	/// <summary>
	/// The availability group an AGS or WLV health monitor checks: the node expected to hold its
	/// primary replica (Host), the SQL Server instance it is on, and its lease timeout (seconds).
	/// </summary>
	internal class AvailabilityGroupConfig
	{
		public string Host;
		public string SqlInstance;
		public int LeaseTimeout;
	}

	/// <summary>
	/// A replica of an availability group as configured: its id, server (node) name and
	/// availability mode (SYNCHRONOUS_COMMIT or ASYNCHRONOUS_COMMIT).
	/// </summary>
	internal class ReplicaInfo
	{
		public string Id;
		public string Name;
		public string AvailabilityMode;
	}
}
