namespace App.Net
{
    /// <summary>
    /// Severity of the udev monitor's log lines; it logs only failures, as Fatal.
    /// </summary>
    internal enum LogLevel
    {
        Fatal
    }
}
