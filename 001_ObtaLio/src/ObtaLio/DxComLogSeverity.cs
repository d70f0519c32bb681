namespace ObtaLio
{
	/// <summary>
	/// Severities start at 1, so a zero value matches no named member.
	/// </summary>
	public enum DxComLogSeverity
	{
		Debug = 1,
		Information,
		Warning,
		Error,
		Critical
	}
}
