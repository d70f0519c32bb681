global using LogCategoryMapper = App.Networking.LogCategoryNames;
using System;

namespace App.Networking
{
  // One log entry, as the alert actions take it.
  public class LogCategoryNames
  {
    public Severity Level;
    public DateTime Time;
    public string Source;
    public string Text;
    public string Tags;

    // The severity an entry of the given source is logged with; the source numbers are syslog's
    // levels (3 error, 4 warning, 6 information, above that debug).
    internal static Severity GetLevel(LogSource source) {
      switch ((int)source) {
        case 3: return Severity.Error;
        case 4: return Severity.Warning;
        case 6: return Severity.Information;
        default: return Severity.Debug;
      }
    }

    internal static Severity A(LogSource source) => GetLevel(source);
  }
}
