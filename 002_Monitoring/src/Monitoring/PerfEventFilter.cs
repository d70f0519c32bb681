using System.Collections.Generic;
using App.Networking;

namespace Monitoring
{
   public class PerfEventFilter
   {
      private Dictionary<string, int> lastLevels;

      private static string BuildKey(Alert alert)
      {
         // Parts are HTML-encoded so a '<' inside a field cannot merge two different keys.
         return System.Net.WebUtility.HtmlEncode(alert.Host) + '<' + System.Net.WebUtility.HtmlEncode(alert.Category) + '<' + System.Net.WebUtility.HtmlEncode(alert.CounterName);
      }

      // suppresses PERF and ALLOC alerts that repeat the last reported level
      // returns 'true' when the alert is to be reported
      public bool ShouldReport(Alert alert, bool added)
      {
         if (alert.Category != "PERF" && alert.Category != "ALLOC")
            return true; // other categories are not limited
         string key = BuildKey(alert);
         int lastLevel = 0;
         if (alert.Level < 2) // back to normal
         {
            if (lastLevels.TryGetValue(key, out lastLevel))
               lastLevels.Remove(key);
            // A normal level with nothing stored gives lastLevel 0, so it is not reported.
            return lastLevel > 1;
         }
         else if (!lastLevels.TryGetValue(key, out lastLevel))
         {
            lastLevels.Add(key, alert.Level); // the first occurrence is passed through
            return true;
         }
         else if (lastLevel == alert.Level)
            return false;
         else
         {
            lastLevels[key] = alert.Level;
            return true;
         }
      }

      // the only constructor
      public PerfEventFilter()
      {
         lastLevels = new Dictionary<string, int>();
      }
   }
}
