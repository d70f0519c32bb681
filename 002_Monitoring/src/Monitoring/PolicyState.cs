namespace Monitoring
{
	/// <summary>
	/// A policy's level; PolicyManager reports them as event levels 0, 1 and 2.
	/// </summary>
	public enum PolicyState
	{
		Normal,
		Warning,
		Critical,
	}
}
