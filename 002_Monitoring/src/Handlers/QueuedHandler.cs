/*
 * Batches events per policy and hands each batch to a callback once that policy's delay has
 * passed. Enqueue creates one QueueItem per policy key on the first event and fixes its due time
 * then; later events are only appended to it. The items dictionary mirrors queue, which is kept
 * sorted by due time so its head is always the next to run. A single DebounceTimer is aimed at the
 * head, and OnTimerExpired drains every due item. Flush drains the whole queue, using processing
 * and monitor.syncLock to wait out a callback already running on the timer thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using App.Networking;
using ClusterConfig = ClusterManagement.ClusterManager;
using Monitoring;

namespace Handlers
{
   // Collects events per policy and runs the callback after a delay
   public class QueuedHandler : HandlerBase
   {
      // queued work for one policy
      private class QueueItem
      {
         public ClusterConfig.PolicyKey Key; // policy key
         public List<QueuedEntry> Entries; // collected events
         /// <summary>
         /// Set once when the item is created, so later events for the same policy do not push it
         /// back.
         /// </summary>
         public MonotonicTime DueAt; // due time
      }

      public struct QueuedEntry
      {
         public object Payload; // alert or log entry
         public DateTime Added; // event time

         // initializer
         public QueuedEntry(object payload, DateTime added)
         {
            Payload = payload;
            Added = added;
         }
      }

      // execution delegate
      public delegate void QueuedCallback(List<QueuedEntry> entries, ClusterConfig config, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action);
      // execution condition delegate
      public delegate bool QueueFilter(Alert alert, bool added);

      private List<QueueItem> queue; // items ordered by due time
      private Dictionary<ClusterConfig.PolicyKey, QueueItem> items; // items by policy key
      private AlertMonitor monitor; // parent class
      private string actionKey; // action to look up in the policy
      private DebounceTimer timer; // execution timer
      internal int DelayMs; // default delay in milliseconds
      /// <summary>
      /// Set under the lock once the timer thread has taken an item whose policy exists, and
      /// cleared at the start of its next pass, where PulseAll wakes Flush.
      /// </summary>
      private bool processing; // set while the timer thread runs the callback
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private QueuedCallback callback; // function to be executed

      public void AddCallback(QueuedCallback value)
      {
         QueuedCallback current = callback;
         QueuedCallback previous;

         do
         {
            previous = current;
            QueuedCallback combined = (QueuedCallback)Delegate.Combine(previous, value);
            // If another thread replaced callback after it was read, the exchange fails, current
            // holds the newer value, and the combine is retried on it.
            current = Interlocked.CompareExchange(ref callback, combined, previous);
         } while (current != previous);
      }

      public void RemoveCallback(QueuedCallback value)
      {
         QueuedCallback current = callback;
         QueuedCallback previous;

         // Same retry loop as AddCallback, removing value instead of adding it.
         do
         {
            previous = current;
            QueuedCallback removed = (QueuedCallback)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref callback, removed, previous);
         } while (current != previous);
      }

      // initializer
      public QueuedHandler(AlertMonitor monitor, string actionKey, ClusterConfig.PolicyKey key)
      {
         this.monitor = monitor;
         this.actionKey = actionKey;
         timer = new DebounceTimer();
         timer.OnExpired = new DebounceTimer.ExpiredHandler(OnTimerExpired); // callback
         DelayMs = 0;
         queue = new List<QueueItem>();
         items = new Dictionary<ClusterConfig.PolicyKey, QueueItem>();
      }

      // initializer
      public QueuedHandler(AlertMonitor monitor, string actionKey, QueuedCallback callback, int delayMs = 0, QueueFilter filter = null)
      {
         this.monitor = monitor;
         this.actionKey = actionKey;
         timer = new DebounceTimer();
         timer.OnExpired = new DebounceTimer.ExpiredHandler(OnTimerExpired); // callback
         DelayMs = delayMs;
         queue = new List<QueueItem>();
         items = new Dictionary<ClusterConfig.PolicyKey, QueueItem>();
         AddCallback(callback);
         Filter = filter;
      }

      // destructor and method 'using'
      protected override void DisposeManaged(bool disposing)
      {
         if (timer != null)
         {
            timer.Dispose();
            timer = null;
         }
      }

      // returns the first queued item and its due time
      private KeyValuePair<ClusterConfig.PolicyKey, MonotonicTime> GetFirst()
      {
         QueueItem first = queue[0];
         return new KeyValuePair<ClusterConfig.PolicyKey, MonotonicTime>(first.Key, first.DueAt);
      }

      // delay for the timer
      private int GetDelay()
      {
         // Returns -1 when nothing is queued, 0 when the head is already due, and otherwise the
         // milliseconds until the head's DueAt.
         if (!items.Any())
            return -1; // no timer needed
         MonotonicTime due = GetFirst().Value;
         MonotonicTime now = MonotonicTime.Now();
         if (now >= due)
            return 0; // run immediately
         return (due - now).ToMilliseconds();
      }

      // timer callback
      private void OnTimerExpired(DebounceTimer expired)
      {
         ClusterConfig config = monitor.GetConfig();
         while(true)
         {
            QueueItem item = null;
            ClusterConfig.ResourceFilter policy = null;
            lock (monitor.syncLock)
            {
               // Reaching here means any earlier callback has returned, so waiting Flush calls can
               // go on.
               processing = false;
               Monitor.PulseAll(monitor.syncLock); // wakes a waiting Flush
               int delay = GetDelay();
               if (delay != 0) // nothing due now
               {
                  // A positive delay rearms the timer for the head; -1 for an empty queue just
                  // stops.
                  if (delay > 0)
                     timer.Schedule(delay);
                  return;
               }
               item = queue[0];
               queue.Remove(item);
               items.Remove(item.Key);
               // An item whose policy is no longer found is dropped without a callback, and
               // processing stays false for it.
               if (monitor.settings.TryGetPolicy(item.Key, out policy))
                  processing = true; // Flush waits until the callback is done
            }
            if (policy != null)
            {
               try
               {
                  // Runs outside the lock, and exceptions are logged so one failing batch does not
                  // stop the rest from draining.
                  callback(item.Entries, config, policy, policy.Actions()[actionKey]);
               }
               catch (Exception e)
               {
                  monitor.LogException(e);
               }
            }
         }
      }

      // runs all queued items now
      public override void Flush()
      {
         ClusterConfig config = monitor.GetConfig();
         while (true)
         {
            QueueItem item = null;
            ClusterConfig.ResourceFilter policy = null;
            lock (monitor.syncLock)
            {
               if (processing) // wait until the timer thread has finished its callback
               {
                  // Wait releases syncLock until OnTimerExpired pulses, then the check is
                  // repeated.
                  Monitor.Wait(monitor.syncLock);
                  continue;
               }
               if (queue.Any())
               {
                  item = queue[0];
                  queue.Remove(item);
                  items.Remove(item.Key);
                  monitor.settings.TryGetPolicy(item.Key, out policy);
               }
            }
            // Ends on an empty queue, and also when the head's policy is not found; that item has
            // already been removed.
            if (policy == null)
               return;
            // Takes items whether or not they are due; unlike the timer path, callback exceptions
            // reach the caller of Flush.
            callback(item.Entries, config, policy, policy.Actions()[actionKey]);
         }
      }

      // adds an event to the queue item of the policy
      private void Enqueue(object payload, DateTime added, ClusterConfig.ResourceFilter policy)
      {
         QueueItem item = null;
         if (items.ContainsKey(policy.Key()))
            item = items[policy.Key()];
         else
         {
            item = new QueueItem();
            item.Key = policy.Key();
            item.Entries = new List<QueuedEntry>();
            MonotonicTime now = MonotonicTime.Now();
            int delay = DelayMs;
            int threshold;
            // A numeric threshold attribute, in seconds, replaces DelayMs, so "30" gives 30000 ms;
            // a missing, empty or non-numeric value keeps DelayMs.
            if (policy.Attributes().ContainsKey("threshold") && !string.IsNullOrEmpty(policy.Attributes()["threshold"]) && int.TryParse(policy.Attributes()["threshold"], out threshold))
               delay = threshold * 1000;
            item.DueAt = now + MonotonicTime.FromMilliseconds(delay);
            items.Add(item.Key, item);
            // Scans back to the first item due strictly earlier and inserts after it, so a new
            // item goes ahead of equal due times: 10, 20, 20 plus a new 20 gives 10, new, 20, 20.
            int index = queue.Count - 1;
            while (!(index < 0)) // search from the end for the insert position
            {
               if (queue[index].DueAt < item.DueAt)
                  break;
               index--;
            }
            queue.Insert(index + 1, item);
         }
         item.Entries.Add(new QueuedEntry(payload, added));
         // The queue is not empty here, so GetDelay is 0 or more and the timer aims at the current
         // head, which may be an older item.
         timer.Schedule(GetDelay());
      }

      public override void OnAdded(Alert alert, ClusterConfig.ResourceFilter policy)
      {
         // A set Filter returning false keeps the alert out of the queue; its second argument
         // tells whether the alert was added or removed.
         if (Filter != null && !Filter(alert, true))
            return;
         Enqueue(alert, alert.Time, policy);
      }

      public override void OnRemoved(Alert alert, ClusterConfig.ResourceFilter policy)
      {
         if (Filter != null && !Filter(alert, false))
            return;
         Enqueue(alert, alert.Time, policy);
      }

      public override void OnStatEvent(LogCategoryNames entry, ClusterConfig.ResourceFilter policy)
      {
         // Stat events carry no time of their own, so the current local time is stored.
         Enqueue(entry, DateTime.Now, policy);
      }

      // optional condition; an alert is skipped when it returns false
      public QueueFilter Filter;
   }
}
