namespace App.Net
{
    /// <summary>
    /// Options for a new UdevMonitor; it takes none yet and ignores this.
    /// </summary>
    public class UdevOptions
    {
    }
}
