/*
 * Groups policies by a shared key and gives each group its own repeating timer, which picks a
 * locally active virtual host and raises a notification for it. OnAdded puts a policy into its
 * group's GroupEntry, creating the group on first use, and fires that timer at once. OnRemoved
 * takes the policy out and disposes the group once it is empty. Each expiry ranks candidates with
 * SelectCandidates, notifies the monitor of the top one, then reschedules the group for its
 * configured interval plus slowdownSeconds. The timer thread reads entries under monitor.syncLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Networking;
using ClusterConfig = ClusterManagement.ClusterManager;
using Monitoring;

namespace Handlers
{
   public class GroupedHandler : HandlerBase
   {
      private class GroupEntry : DebounceTimer // timer per group
      {
         private string key; // key
         private HashSet<string> members; // policy ids in the group
         /// <summary>
         /// Hides the base GetDueTime: on a GroupEntry reference it returns the group key, which is
         /// used both for the entries dictionary and for the interval lookup.
         /// </summary>
         public new string GetDueTime() { return key; }
         public HashSet<string> GetMembers() { return members; }
         public GroupEntry(string key)
         {
            this.key = key;
            members = new HashSet<string>();
         }
      }

      private class ReverseValueComparer : IComparer<ClusterConfig.VirtualHost> // sorts by descending value
      {
         private string key;

         // constructor
         public ReverseValueComparer(string key)
         {
            this.key = key;
         }

         /// <summary>
         /// Negating CompareTo puts larger values first, so 3, 9, 5 sort as 9, 5, 3; the values
         /// come from each host's Status2() under the group key.
         /// </summary>
         public int Compare(ClusterConfig.VirtualHost x, ClusterConfig.VirtualHost y)
         {
            IComparable left = x.Status2().GetValue(key);
            IComparable right = y.Status2().GetValue(key);
            return -left.CompareTo(right);
         }
      }

      private AlertMonitor monitor; // parent class
      private Dictionary<string, GroupEntry> entries; // timers by group key
      private int slowdownSeconds; // added to the configured interval

      public GroupedHandler(AlertMonitor monitor)
      {
         this.monitor = monitor;
         entries = new Dictionary<string, GroupEntry>();
         slowdownSeconds = 15;
      }

      // destructor and method 'using'
      protected override void DisposeManaged(bool disposing)
      {
         foreach (GroupEntry entry in entries.Values)
            entry.Dispose();
      }

      // returns the vhosts active on the local node that have other active nodes, sorted for processing
      private List<ClusterConfig.VirtualHost> SelectCandidates(IEnumerable<ClusterConfig.VirtualHost> vhosts, HashSet<string> activeNodes, string localNode, string groupKey)
      {
         List<ClusterConfig.VirtualHost> candidates = new List<ClusterConfig.VirtualHost>();
         foreach (ClusterConfig.VirtualHost vhost in vhosts)
         {
            if (vhost.ActiveNode() == null || vhost.ActiveNode().Name() != localNode)
               continue; // not active on the local node
            // A node counts only if it is a PostStopScript entry of kind Partial, is not the local
            // node and is in activeNodes; a host with no such node is skipped.
            int otherNodes = 0;
            foreach (ClusterConfig.HostEntry node in vhost.PostStopScript)
               if (node.Kind() == ClusterConfig.ObjectKind.Partial && node.Name() != localNode && activeNodes.Contains(node.Name()))
                  otherNodes++;
            if (otherNodes == 0)
               continue; // no other active node to move to
            // Inactive applications are removed from the host after the loop, and each active one
            // adds an endpoint from lookupProvider for the group key.
            List<ClusterConfig.Resource> inactive = new List<ClusterConfig.Resource>();
            List<EndpointHelper> endpoints = new List<EndpointHelper>();
            foreach (ClusterConfig.Resource app in vhost.PostStartScript.Values)
            {
               if (!((ClusterConfig.Item)app).IsActive)
                  inactive.Add(app);
               else
                  endpoints.Add(monitor.lookupProvider(app.Status(), groupKey));
            }
            foreach (ClusterConfig.Resource app in inactive)
               vhost.RemoveApplication(app);
            // Hosts left with no active application are not candidates; the endpoints are added
            // into Status2() before the sort reads it.
            if (endpoints.Any())
            {
               foreach (EndpointHelper endpoint in endpoints)
                  vhost.SetStatus(vhost.Status2() + endpoint);
               candidates.Add(vhost);
            }
         }
         candidates.Sort(new ReverseValueComparer(groupKey));
         return candidates;
      }

      // sets the next due time of the group timer
      private void ScheduleEntry(GroupEntry entry, bool immediate)
      {
         // With immediate the delay is 0. Otherwise a missing interval leaves delay at 0, so
         // interval 60 gives (60 + 15) * 1000 = 75000 ms and no interval gives 15000 ms.
         int delay = 0;
         if (!immediate)
         {
            monitor.settings.intervalSeconds.TryGetValue(entry.GetDueTime(), out delay);
            delay = (delay + slowdownSeconds) * 1000;
         }
         entry.Schedule(delay);
      }

      private void ProcessEntry(GroupEntry entry)
      {
         string localNode = monitor.localNode;
         ClusterConfig config = monitor.GetConfig();
         HashSet<string> activeNodes = monitor.GetActiveNodes();
         List<ClusterConfig.VirtualHost> candidates = SelectCandidates(config.Vhosts(), activeNodes, localNode, entry.GetDueTime());
         if (candidates.Count > 0)
            monitor.RaiseNotify(((ClusterConfig.Item)candidates.First()).Name);
      }

      // timer callback
      private void OnEntryExpired(DebounceTimer timer)
      {
         // The cast matters: through the DebounceTimer reference, GetDueTime would return the base
         // due time, not the group key.
         string key = ((GroupEntry)timer).GetDueTime();
         GroupEntry entry;
         lock (monitor.syncLock)
         {
            if (!entries.ContainsKey(key))
               return;
            entry = entries[key];
         }
         // Runs outside the lock, so syncLock is not held while candidates are built.
         ProcessEntry(entry);
         lock (monitor.syncLock)
         {
            // Reschedules only if this same entry is still registered, so a group removed or
            // replaced during processing is not restarted.
            if (entries.ContainsKey(key) && entries[key] == entry)
               ScheduleEntry(entry, false);
         }
      }

      private void AddEntry(ClusterConfig.ResourceFilter policy)
      {
         GroupEntry entry;
         if (!entries.ContainsKey(policy.Threshold()))
         {
            entry = new GroupEntry(policy.Threshold());
            entry.OnExpired = new DebounceTimer.ExpiredHandler(OnEntryExpired);
            entries.Add(entry.GetDueTime(), entry);
         }
         else
            entry = entries[policy.Threshold()];
         entry.GetMembers().Add(policy.Id());
         // Every addition fires the group at once instead of waiting a full interval.
         ScheduleEntry(entry, true);
      }

      public override void OnAdded(Alert alert, ClusterConfig.ResourceFilter policy)
      {
         // When Disabled() is true the policy joins a timer group. Otherwise the app of the
         // policy's type on the alert host is looked up and its state is reported directly.
         if (policy.Disabled())
         {
            AddEntry(policy);
         }
         else
         {
            ClusterConfig.Resource app = monitor.settings.FindAppOfType(policy.Description(), alert.Host);
            if (app != null)
               monitor.Report(app.IsActive, app.Status());
         }
      }

      public override void OnRemoved(Alert alert, ClusterConfig.ResourceFilter policy)
      {
         if (policy.Disabled())
         {
            if (entries.ContainsKey(policy.Threshold()))
            {
               GroupEntry entry = entries[policy.Threshold()];
               if (entry.GetMembers().Contains(policy.Id()))
               {
                  entry.GetMembers().Remove(policy.Id());
                  // The group and its timer are dropped only when the last member leaves.
                  if (!entry.GetMembers().Any())
                  {
                     entries.Remove(entry.GetDueTime());
                     entry.Dispose();
                  }
               }
            }
         }
      }

      // not used by this handler
      public override void OnStatEvent(LogCategoryNames entry, ClusterConfig.ResourceFilter policy) { }

      // nothing to flush
      public override void Flush() { }
   }
}
