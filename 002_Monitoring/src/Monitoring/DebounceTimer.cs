using System;
using System.Threading;

namespace Monitoring
{
   /// <summary>
   /// Runs OnExpired on a pool thread once the due time is reached; repeated Schedule calls move
   /// the due time, so bursts collapse into one run.
   /// </summary>
   public class DebounceTimer : IDisposable
   {
      private DateTime dueTime;
      private bool disposed;
      private object syncRoot; // synchronization object
      private bool pending;
      private bool busy;
      private Timer timer;
      public delegate void ExpiredHandler(DebounceTimer sender); // callback
      public ExpiredHandler OnExpired; // method executed once the due time is reached

      public DebounceTimer()
      {
         dueTime = DateTime.MinValue;
         disposed = false;
         syncRoot = new object();
         pending = false;
         busy = false;
         timer = new Timer(OnTimer); // created without a due time, so the callback does not run yet
      }

      public DateTime GetDueTime()
      {
         return dueTime;
      }

      public void SetDueTime(DateTime value)
      {
         dueTime = value;
      }

      // timer callback
      private void OnTimer(object state)
      {
         lock (syncRoot)
         {
            // The busy flag keeps a second timer tick from running OnExpired concurrently with one
            // already in progress.
            if (disposed || busy)
               return;
            busy = true; // timer is busy now
         }
         while (true)
         {
            lock (syncRoot)
            {
               if (!pending || disposed)
               {
                  busy = false; // timer is free now
                  return;
               }
               // A Schedule call made while OnExpired was running may have moved the due time
               // later, so it is checked again here.
               DateTime now = DateTime.Now;
               if (now < GetDueTime()) // run only once the due time is reached
               {
                  busy = false; // timer is free now
                  // Re-arms for the remaining time instead of firing early, e.g. due in 1200 ms
                  // re-arms with 1200 and period -1, a one-shot.
                  timer.Change((int)(GetDueTime() - now).TotalMilliseconds, -1);
                  return;
               }
               // Cleared before the callback, so a Schedule during the callback sets it again and
               // the loop runs once more.
               pending = false;
            }
            // Runs outside the lock so the callback can call Schedule without deadlocking.
            OnExpired(this);
         }
      }

      // schedules the callback after the given delay in milliseconds
      public void Schedule(int delayMs)
      {
         lock (syncRoot)
         {
            if (disposed)
               return;
            pending = true;
            SetDueTime(DateTime.Now.AddMilliseconds(delayMs));
            // While busy, the running loop picks up the new due time itself; changing the timer
            // here could start a second tick.
            if (!busy) // a running callback checks the due time itself
               timer.Change(delayMs, -1);
         }
      }

      // destructor
      ~DebounceTimer()
      {
         DisposeManaged(false);
      }

      public void Dispose()
      {
         DisposeManaged(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void DisposeManaged(bool disposing)
      {
         lock (syncRoot)
         {
            // After this, Schedule and later ticks return without doing anything.
            disposed = true;
            if (timer != null)
            {
               timer.Dispose();
               timer = null;
            }
         }
      }
   }
}
