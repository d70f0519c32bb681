/*
 * Runs a callback at most once per pending period for each policy. The first alert for a policy
 * key records a due time intervalMs ahead, and further alerts for that key are ignored until it
 * has run or been removed. One DebounceTimer is aimed at the earliest due time, and OnTimerExpired
 * runs every due key using the alert the monitor holds now, not the one that triggered it.
 * dueTimes is shared with the timer thread, which reads it under monitor.syncLock.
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
   // Runs the callback for each policy once its interval has elapsed
   public class ThrottledHandler : HandlerBase
   {
      private AlertMonitor monitor; // parent class
      private string actionKey; // action to look up in the policy
      private DebounceTimer timer;
      private int intervalMs; // interval in milliseconds
      private Dictionary<ClusterConfig.PolicyKey, DateTime> dueTimes; // policy key, due time
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private ThrottledCallback callback; // function to be executed

      public delegate void ThrottledCallback(Alert alert, ClusterConfig config, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action);

      public void AddCallback(ThrottledCallback value)
      {
         ThrottledCallback current = callback;
         ThrottledCallback previous;

         // Retries Delegate.Combine until no other thread has replaced callback between the read
         // and the exchange.
         do
         {
            previous = current;
            ThrottledCallback combined = (ThrottledCallback)Delegate.Combine(previous, value);
            current = Interlocked.CompareExchange(ref callback, combined, previous);
         } while (current != previous);
      }

      public void RemoveCallback(ThrottledCallback value)
      {
         ThrottledCallback current = callback;
         ThrottledCallback previous;

         // Same retry loop, removing value.
         do
         {
            previous = current;
            ThrottledCallback removed = (ThrottledCallback)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref callback, removed, previous);
         } while (current != previous);
      }

      // initializer
      public ThrottledHandler(AlertMonitor monitor, string actionKey)
      {
         this.monitor = monitor;
         this.actionKey = actionKey;
         timer = new DebounceTimer();
         timer.OnExpired = new DebounceTimer.ExpiredHandler(OnTimerExpired); // callback
         intervalMs = 0;
         dueTimes = new Dictionary<ClusterConfig.PolicyKey, DateTime>();
      }

      // initializer
      public ThrottledHandler(AlertMonitor monitor, string actionKey, ThrottledCallback callback, int intervalMs = 0)
      {
         this.monitor = monitor;
         this.actionKey = actionKey;
         timer = new DebounceTimer();
         timer.OnExpired = new DebounceTimer.ExpiredHandler(OnTimerExpired); // callback
         this.intervalMs = intervalMs;
         dueTimes = new Dictionary<ClusterConfig.PolicyKey, DateTime>();
         AddCallback(callback);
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

      // returns the policy key with the earliest due time
      private KeyValuePair<ClusterConfig.PolicyKey, DateTime> GetEarliest()
      {
         KeyValuePair<ClusterConfig.PolicyKey, DateTime> earliest = new KeyValuePair<ClusterConfig.PolicyKey, DateTime>();
         // Linear scan. The default pair's key has a null Id, which marks that nothing is chosen
         // yet, so the first entry is taken; an empty dictionary returns that default pair.
         foreach (KeyValuePair<ClusterConfig.PolicyKey, DateTime> entry in dueTimes)
            if (earliest.Key.Id == null || entry.Value < earliest.Value)
               earliest = entry;
         return earliest;
      }

      // delay for the timer
      private int GetDelay()
      {
         if (!dueTimes.Any())
            return -1; // no timer needed
         if (intervalMs == 0)
            return 0; // run immediately
         DateTime due = GetEarliest().Value;
         DateTime now = DateTime.Now;
         if (now >= due)
            return 0; // run immediately
         // A zero interval makes every key due when added. With intervalMs 5000 and a key added
         // 2000 ms ago, this gives about 3000.
         return (int)(due - now).TotalMilliseconds;
      }

      // timer callback
      private void OnTimerExpired(DebounceTimer expired)
      {
         ClusterConfig config = monitor.GetConfig();
         while (true)
         {
            Alert alert;
            ClusterConfig.PolicyKey key;
            ClusterConfig.ResourceFilter policy;
            lock (monitor.syncLock)
            {
               if (!dueTimes.Any())
                  return; // nothing left to run
               KeyValuePair<ClusterConfig.PolicyKey, DateTime> earliest = GetEarliest();
               DateTime now = DateTime.Now;
               // A key not yet due rearms the timer for its remaining time and ends the pass, so
               // keys run one at a time in due order.
               if (earliest.Value > now)
               {
                  timer.Schedule((int)(earliest.Value - now).TotalMilliseconds);
                  return;
               }
               key = earliest.Key;
               // Removing the key before the run lets a new OnAdded for the same policy start a
               // fresh period.
               dueTimes.Remove(key);
               alert = monitor.GetAlert(key);
            }
            // The alert is fetched again by key; if it is gone, or the policy or its actionKey
            // action is missing, the key is dropped without a callback.
            if (alert == null || !config.TryGetPolicy(key, out policy) || !policy.Actions().ContainsKey(actionKey))
               continue;
            // Runs outside the lock; unlike QueuedHandler, exceptions are not caught here.
            callback(alert, config, policy, policy.Actions()[actionKey]);
         }
      }

      public override void OnAdded(Alert alert, ClusterConfig.ResourceFilter policy)
      {
         // A pending key keeps its original due time, so repeated alerts within the interval
         // collapse into one callback.
         if (dueTimes.ContainsKey(policy.Key()))
            return;
         dueTimes.Add(policy.Key(), DateTime.Now.AddMilliseconds(intervalMs));
         timer.Schedule(GetDelay());
      }

      public override void OnRemoved(Alert alert, ClusterConfig.ResourceFilter policy)
      {
         // Dropping the due time cancels that policy's pending callback; the timer is left as it
         // is.
         if (dueTimes.ContainsKey(policy.Key()))
            dueTimes.Remove(policy.Key());
      }

      // not used by this handler
      public override void OnStatEvent(LogCategoryNames entry, ClusterConfig.ResourceFilter policy) { }

      // nothing to flush
      public override void Flush() { }
   }
}
