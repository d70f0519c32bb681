namespace ObtaLio
{
	/// <summary>
	/// The one log-severity enum: 003 LogSeverity, 004 and 006 Severity, 002 LogLevel.
	/// Severities start at 1, so a zero value matches no named member.
	/// </summary>
	public enum DxComLogSeverity
	{
		Debug = 1,
		Information,
		Warning,
		Error,
		Critical,
		Info = Information, Informational = Information, Notice = Information, Verbose = Debug,
		A = Information, a = Debug, B = Warning, b = Error
	}
}
