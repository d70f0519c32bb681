namespace ObtaLio
{
	/// <summary>
	/// What a DxComSocketBase reports its socket's events to (EventHandler). 004
	/// Policy.ISessionHandler is the same contract under other names and calls this type
	/// SessionState (State). Nothing in the program sets or implements one, so it has no members.
	/// </summary>
	public interface DxComEventHandler
	{
	}
}
