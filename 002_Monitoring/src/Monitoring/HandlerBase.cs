using System;
using App.Networking;
using ClusterConfig = ClusterManagement.ClusterManager;

namespace Monitoring
{
   /// <summary>
   /// Receives alert and stat events for policies; subclasses decide when their actions run.
   /// </summary>
   public abstract class HandlerBase : IDisposable
   {
      // called when an alert is added for a policy
      public abstract void OnAdded(Alert alert, ClusterConfig.ResourceFilter policy);

      // called when an alert is removed for a policy
      public abstract void OnRemoved(Alert alert, ClusterConfig.ResourceFilter policy);

      public abstract void OnStatEvent(LogCategoryNames entry, ClusterConfig.ResourceFilter policy);

      /// <summary>
      /// Runs any work still waiting, ahead of its schedule.
      /// </summary>
      public abstract void Flush();

      // destructor
      ~HandlerBase()
      {
         DisposeManaged(false);
      }

      public void Dispose()
      {
         DisposeManaged(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Called with false from the finalizer and true from Dispose, the same pattern as
      /// DebounceTimer.
      /// </summary>
      protected abstract void DisposeManaged(bool disposing);
   }
}
