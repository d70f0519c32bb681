/*
 * Turns cluster configuration into resource policies for this node and keeps the policies attached
 * to a monitor engine in step with the configuration and with the running applications.
 * LoadConfiguration, EnableApplication, DisableApplication and GetSample lock the engine's sync
 * root. Each engine update calls OnUpdated, which sends state events for alerting or recovering
 * policies and sample averages for groups to registered handlers. Instance policies and groups
 * attach only while their application is active, and node-wide policies attach on every load.
 * Dispose stops the engine and detaches every active policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Networking;
using ClusterConfig = ClusterManagement.ClusterManager;
using Handlers;
using Platform.Linux;
using PolicyGroups;

namespace Monitoring {
  public class PolicyManager : IDisposable {
    public delegate void ErrorCallback(Exception ex);
    public delegate void SampleCallback(string prefix, string target, EndpointHelper sample);
    public delegate void EventCallback(string instance, string name, string target, int level, string message);

    /// <summary>
    /// Created in the constructor, then stopped and disposed in Release.
    /// </summary>
    internal MonitorService engine;
    private string nodeName;
    /// <summary>
    /// Every policy built by the last load, keyed by name, including disabled ones. The next load
    /// reads it to carry states over and to find alerts that ended.
    /// </summary>
    private Dictionary<string, ResourcePolicy> policies;
    /// <summary>
    /// Per-instance policy lists keyed by application. EnableApplication and DisableApplication
    /// attach and detach from these lists.
    /// </summary>
    private Dictionary<string, List<ResourcePolicy>> policiesByInstance;
    private HashSet<ResourcePolicy> nodePolicies;
    /// <summary>
    /// The only policies OnUpdated evaluates. Attach and Detach are the only places that change
    /// this set.
    /// </summary>
    private HashSet<ResourcePolicy> activePolicies;
    /// <summary>
    /// Maps an interval label to a window size. Attach passes it to Refresh, and GetSample looks
    /// labels up in it.
    /// </summary>
    private Dictionary<string, int> intervals;
    /// <summary>
    /// Applications enabled so far. The set is kept across reloads so that a new configuration
    /// still attaches their policies.
    /// </summary>
    private HashSet<string> activeApplications;
    /// <summary>
    /// Sample groups keyed by a three-letter type, one separator character and the target. The
    /// allocation group is kept apart from these.
    /// </summary>
    private Dictionary<string, GroupPolicy> groups;
    private GroupPolicy allocationGroup;
    private static Dictionary<string, Type> perfTypes;
    private static Dictionary<string, Type> allocTypes;

    // Events
    private event ErrorCallback errorCallback;
    private event EventCallback eventCallback;
    private event SampleCallback sampleCallback;

    #region Constructors
    /// <summary>
    /// Keys are the counter names used in configuration. Every class listed must have a constructor
    /// taking ClusterConfig.ResourceFilter, since CreatePolicy finds it by reflection.
    /// </summary>
    static PolicyManager() {
      perfTypes = new Dictionary<string, Type>();
      perfTypes.Add("processor-consumption", typeof(SystemProcessorPolicy));
      perfTypes.Add("system-free-memory", typeof(FreeMemoryPolicy));
      perfTypes.Add("system-networking", typeof(SystemNetworkPolicy));
      perfTypes.Add("system-disk-io", typeof(SystemDiskPolicy));
      perfTypes.Add("instance-processor", typeof(SqlInstanceCpuPolicy));
      perfTypes.Add("instance-working-set", typeof(SqlInstanceMemoryPolicy));
      perfTypes.Add("instance-networking", typeof(InstanceNetworkPolicy));
      perfTypes.Add("instance-disk-io", typeof(InstanceDiskPolicy));
      perfTypes.Add("service-processor", typeof(ServiceCpuPolicy));
      perfTypes.Add("service-working-set", typeof(ServiceMemoryPolicy));
      perfTypes.Add("service-networking", typeof(ServiceNetworkPolicy));
      perfTypes.Add("service-disk-io", typeof(ServiceDiskPolicy));

      // ALLOC counters reuse the PERF classes, and those classes pick their Describe wording by
      // checking GetInstance() against "ALLOC".
      allocTypes = new Dictionary<string, Type>();
      allocTypes.Add("alloc-instance-processor", typeof(SqlInstanceCpuPolicy));
      allocTypes.Add("alloc-instance-memory", typeof(SqlInstanceMemoryPolicy));
      allocTypes.Add("alloc-instance-network", typeof(InstanceNetworkPolicy));
      allocTypes.Add("alloc-instance-disk", typeof(InstanceDiskPolicy));
      allocTypes.Add("alloc-service-processor", typeof(ServiceCpuPolicy));
      allocTypes.Add("alloc-service-memory", typeof(ServiceMemoryPolicy));
      allocTypes.Add("alloc-service-network", typeof(ServiceNetworkPolicy));
      allocTypes.Add("alloc-service-disk", typeof(ServiceDiskPolicy));
    }
    public static ResourcePolicy CreatePolicy(ClusterConfig.ResourceFilter policy) {
      ResourcePolicy created = null;

      // Category and counter are checked before the lookup. An unknown name therefore raises a
      // plain Exception carrying the name, which ApplyConfiguration catches to skip the policy.
      switch (policy.Category()) {
        case "PERF":
          if (!perfTypes.ContainsKey(policy.Counter())) {
            throw new Exception("Unknown policy type " + policy.Counter());
          }
          break;
        case "ALLOC":
          if (!allocTypes.ContainsKey(policy.Counter())) {
            throw new Exception("Unknown policy type " + policy.Counter());
          }
          break;
        default:
          throw new Exception("Unknown policy category " + policy.Category());
      }

      var type = (policy.Category() == "PERF") ? perfTypes[policy.Counter()] : allocTypes[policy.Counter()];
      // Only a constructor taking exactly one ResourceFilter matches. An exception thrown inside
      // it reaches the caller wrapped in TargetInvocationException.
      var ctor = type.GetConstructor(new Type[1] { typeof(ClusterConfig.ResourceFilter) });
      if (ctor == null) throw new Exception("Invalid policy class");
      created = (ResourcePolicy)ctor.Invoke(new object[1] { policy });
      return created;
    }
    #endregion

    #region Pass-through members
    public DateTime GetTimestamp() {
      return this.engine.GetTime();
    }
    /// <summary>
    /// Returns the engine's sync root, not a policy state; the public mutators lock on this object.
    /// </summary>
    public object GetState() {
      return this.engine.GetSyncRoot();
    }
    public int GetCount() {
      return this.engine.GetSampleInterval();
    }
    public void SetRefreshInterval(int interval) {
      this.engine.SetSampleInterval(interval);
    }
    public UInt32 GetCapacity() {
      return PerformanceSampler.TotalMemoryMb();
    }
    public void AddFilter(PerformanceSampler.LogHandler handler) {
      this.engine.Sampler.AddLogHandler(handler);
    }
    public void RemoveFilter(PerformanceSampler.LogHandler handler) {
      this.engine.Sampler.RemoveLogHandler(handler);
    }
    #endregion

    #region Events
    public void AddErrorHandler(ErrorCallback handler) {
      this.errorCallback += handler;
    }
    public void RemoveErrorHandler(ErrorCallback handler) {
      this.errorCallback -= handler;
    }
    public void AddEventHandler(EventCallback handler) {
      this.eventCallback += handler;
    }
    public void RemoveEventHandler(EventCallback handler) {
      this.eventCallback -= handler;
    }
    public void AddSampleHandler(SampleCallback handler) {
      this.sampleCallback += handler;
    }
    public void RemoveSampleHandler(SampleCallback handler) {
      this.sampleCallback -= handler;
    }
    #endregion

    #region Local members
    public PolicyManager(string node = null) {
      // A null or empty name falls back to this host's name. Virtual host nodes and Host policy
      // targets are matched against it.
      if (String.IsNullOrEmpty(node)) node = HostInfo.GetHostName();
      this.nodeName = node;
      this.engine = new MonitorService();
      this.policies = new Dictionary<string, ResourcePolicy>();
      this.policiesByInstance = new Dictionary<string, List<ResourcePolicy>>();
      this.activePolicies = new HashSet<ResourcePolicy>();
      this.intervals = new Dictionary<string, int>();
      this.activeApplications = new HashSet<string>();
      this.groups = new Dictionary<string, GroupPolicy>();
      // The handler is wired before Start, so OnUpdated runs for every update the engine raises
      // after it starts.
      this.engine.Updated = this.OnUpdated;

      // The allocation group is attached before any configuration loads. It never enters groups,
      // so OnUpdated publishes it separately.
      this.allocationGroup = new AllocationGroup();
      Attach(this.allocationGroup);

      this.engine.Start();
    }
    ~PolicyManager() { Release(false); }
    public void Dispose() {
      Release(true);
      GC.SuppressFinalize(this);
    }
    protected virtual void Release(bool disposing) {
      if (this.engine != null) {
        this.engine.Stop();

        // Make sure cleanup is done
        while (this.activePolicies.Any()) {
          ResourcePolicy policy = this.activePolicies.First();
          Detach(policy);
          policy.Dispose();
        }

        this.engine.Dispose();
        this.engine = null;
      }

      if (this.allocationGroup != null) {
        this.allocationGroup.Dispose();
        this.allocationGroup = null;
      }

      this.activePolicies = null;
    }
    #endregion

    #region Private members
    private void OnUpdated() {
      List<ResourcePolicy> changed = new List<ResourcePolicy>();

      foreach (ResourcePolicy policy in this.activePolicies) {
        // Policies with an empty name are never published and never have their state stored.
        if (policy.GetName() == "") {
          continue;
        }
        // A non-Normal state is republished on every update, while a Normal one is sent only when
        // it changes. For example, stored Critical and computed Normal sends one level-0 event,
        // then the stored state becomes Normal and later updates skip it.
        if (policy.ComputeState() != PolicyState.Normal || (policy.StoredState() != policy.ComputeState())) {  // skip running once if status hasn't changed
          changed.Add(policy);
        }
      }

      this.PublishStates(changed);

      // Groups with an empty target are skipped here; the allocation group has an empty target, so
      // it is sent on its own below.
      foreach (var group in this.groups.Values) {
        if (!String.IsNullOrEmpty(group.GetTarget())) {
          this.PublishSample(group);
        }
      }

      this.PublishSample(this.allocationGroup);

      // States are stored only after publishing, so the check above compares against the previous
      // update.
      foreach (var policy in changed) policy.State = policy.ComputeState();
    }
    private void PublishSample(GroupPolicy group) {
      // The prefix depends on the group's kind, and a kind with no prefix sends nothing. The
      // average from the size-1 window, which GroupPolicy.GetName returns, is sent, and handler
      // exceptions go to the error handlers.
      string s = ClusterConfig.GetTargetPrefix(group.GetKind());
      if (String.IsNullOrEmpty(s)) return;

      try {
        this.sampleCallback?.Invoke(s, group.GetTarget(), group.GetName());
      } catch (Exception ex) {
        this.errorCallback?.Invoke(ex);
      }
    }
    private void PublishStates(List<ResourcePolicy> changed) {
      foreach (var policy in changed) {
        int val;

        // Warning maps to level 1 and Critical to 2. Any other state is level 0.
        switch (policy.ComputeState()) {
          case PolicyState.Warning:
            val = 1;
            break;
          case PolicyState.Critical:
            val = 2;
            break;
          default:
            val = 0;
            break;
        }

        this.RaiseEvent(policy, val, policy.Summary());
      }
    }
    private void RaiseEvent(ResourcePolicy policy, int level, string message) {
      try {
        // Exceptions from event handlers are passed on to the error handlers.
        this.eventCallback(policy.GetInstance(), policy.GetName(), policy.GetTarget(), level, message);
      } catch (Exception ex) {
        this.errorCallback(ex);
      }
    }
    private void Attach(ResourcePolicy policy) {
      // Attaching an active policy does nothing. The policy joins the set before Refresh and is
      // removed again if Refresh throws, so it does not stay active and the exception reaches the
      // caller.
      if (!this.activePolicies.Contains(policy)) {
        this.activePolicies.Add(policy);
        try {
          policy.Refresh(this.engine, this.intervals);
        } catch {
          this.activePolicies.Remove(policy);
          throw;
        }
      }
    }
    private void Detach(ResourcePolicy policy) {
      // Detaching an inactive policy does nothing.
      if (this.activePolicies.Contains(policy)) {
        this.activePolicies.Remove(policy);
        policy.Detach(this.engine);
      }
    }

    private void AddGroup(string key) {
      if (this.groups.ContainsKey(key)) return;
      // For example, "SVC-web" gives type SVC and target web. Keys shorter than four characters
      // make Substring throw, and unknown types create no group.
      string ty = key.Substring(0, 3);
      string t = key.Substring(4);
      GroupPolicy c = null;

      switch (ty) {
        case "SQL":
          c = new SqlPolicy(t);
          break;
        case "SVC":
          c = new ServicePolicy(t);
          break;
        case "DCK":
          c = new DockerPolicy(t);
          break;
      }

      if (c != null) {
        // Attach runs before the insert, so a group whose Refresh throws is not recorded and can
        // be retried.
        Attach(c);
        this.groups.Add(key, c);
      }
    }
    private void RemoveGroup(string key) {
      GroupPolicy c = null;
      // Keys not in groups are ignored.
      if (!this.groups.TryGetValue(key, out c)) return;
      this.groups.Remove(key);
      Detach(c);
    }

    /// <summary>
    /// Builds a new policy set from config, reconciles the attached policies and groups with it,
    /// then stores it. LoadConfiguration calls this under the sync root and always with a non-null
    /// config.
    /// </summary>
    private void ApplyConfiguration(ClusterConfig config = null) {
      Dictionary<string, ResourcePolicy> previous = this.policies;
      // ALLOC policies load by default. A value that bool.TryParse rejects sets this to false and
      // drops them.
      bool allocatorAlerts = true;
      if (config.globalSettingValues.ContainsKey("allocator.alerts")) {
        bool.TryParse(config.globalSettingValues["allocator.alerts"], out allocatorAlerts);
      }

      Dictionary<string, ResourcePolicy> created = new Dictionary<string, ResourcePolicy>();
      var byInstance = new Dictionary<string, List<ResourcePolicy>>();
      HashSet<ResourcePolicy> nodeSet = new HashSet<ResourcePolicy>();

      foreach (var vhost in config.Vhosts()) {
        ClusterConfig.HostEntry node;

        // Each application on a virtual host that includes this node gets an entry, even with no
        // policies, so its group passes the stale-group check below.
        if (!vhost.TryGetNode(this.nodeName, out node)) continue; // skip unrelated groups
        foreach (var app in vhost.PostStartScript.Values) {
          if (!byInstance.ContainsKey(app.Status())) {
            byInstance.Add(app.Status(), new List<ResourcePolicy>());
          }
        }
      }

      foreach (var policy in config.Policies()) {
        // Only PERF passes, plus ALLOC when allocator alerts are on; every other category is
        // skipped.
        if (policy.Category() != "PERF" && (!allocatorAlerts || policy.Category()!="ALLOC")) {
          continue; //skip alerting and allocator policies if the allocator is disabled
        }

        if (policy.Kind() == PolicyCategory.Monitor) {
          continue; // ignore monitors
        }

        ClusterConfig.VirtualHost vhost;
        ClusterConfig.HostEntry node;

        // A policy with no virtual host applies on every node. With one, that host must exist and
        // include this node.
        if (policy.Vhost() != null && (!config.TryGetVhost(policy.Vhost(), out vhost) || !vhost.TryGetNode(this.nodeName, out node))) {
          continue; // skip policies not applied to our group
        }

        ResourcePolicy instance;

        try {
          instance = CreatePolicy(policy);
        } catch (Exception) {
          continue; // skip invalid policies
        }

        // Two policies with the same name make Add throw, which leaves ApplyConfiguration before
        // anything is stored.
        created.Add(instance.GetName(), instance);
      }

      foreach (var policy in created.Values) {
        // Disabled policies stay in created so the next load can compare against them, but they
        // are never attached.
        if (!policy.IsEnabled()) continue;
        if (previous.ContainsKey(policy.GetName())) {
          // Carrying the stored state over lets a reloaded alerting policy still send its level-0
          // event when it recovers.
          policy.State = previous[policy.GetName()].StoredState();
        }

        // Host policies for another node are dropped. Instance policies are grouped by GetKey(),
        // which adds new entries when no listed application matched.
        if (policy.GetKind() == PolicyCategory.Host) {
          // Node-wide policy
          if (policy.GetTarget() == this.nodeName) nodeSet.Add(policy);
        } else {
          // Instance policy
          List<ResourcePolicy> list;

          if (!byInstance.TryGetValue(policy.GetKey(), out list)) {
            list = new List<ResourcePolicy>();
            byInstance.Add(policy.GetKey(), list);
          }

          list.Add(policy);
        }
      }

      var disabled = new List<ResourcePolicy>(); // disabled policies
      var removed = new List<ResourcePolicy>(); // removed policies
      foreach (var entry in previous) {
        string name = entry.Key;
        ResourcePolicy old = entry.Value;

        // Only old policies that had windows and were alerting get a closing event. A name still
        // present and enabled keeps reporting through its new policy.
        if (!old.HasWindows()) {
          continue;
        }
        if (old.ComputeState() == PolicyState.Normal) {
          continue; // policy is not alerting
        }

        if (created.ContainsKey(name)) {
          if (created[name].IsEnabled()) {
            continue; // policy is still enabled
          } else {
            disabled.Add(old); // policy stopped
          }
        } else {
          removed.Add(old); // policy no longer exists
        }
      }

      // Compare instance lists
      var staleGroups = new List<string>();

      foreach (string key in this.groups.Keys) {
        if (!byInstance.ContainsKey(key)) staleGroups.Add(key);
      }

      try {
        // Changes to Instance lists
        foreach (string key in staleGroups) this.RemoveGroup(key);

        // The new intervals are stored before anything is attached, because Attach passes them to
        // Refresh.
        this.intervals = config.intervalSeconds;
        foreach (var entry in byInstance) {
          string key = entry.Key;

          if (!this.activeApplications.Contains(key)) {
            continue; // only create policies for instances of active apps
          }

          // Only policies of enabled applications attach; the others wait in byInstance for
          // EnableApplication.
          foreach (ResourcePolicy policy in entry.Value) this.Attach(policy);
        }

        // Changes to policies
        foreach (ResourcePolicy policy in this.policies.Values) this.Detach(policy);
        foreach (ResourcePolicy policy in nodeSet) this.Attach(policy);

        // AddGroup returns early for groups that already exist.
        foreach (string key in byInstance.Keys) if (this.activeApplications.Contains(key)) this.AddGroup(key);
      } catch (Exception ex) {
        // An exception skips the remaining steps of the block and goes to the error handlers, and
        // the new maps below are still stored.
        this.errorCallback(ex);
      }

      this.policies = created;
      this.policiesByInstance = byInstance;
      this.nodePolicies = nodeSet;

      // Closing events are level 0 and are sent after the new maps are in place.
      foreach (var policy in removed) this.RaiseEvent(policy, 0, "Policy removed from configuration");
      foreach (var policy in disabled) this.RaiseEvent(policy, 0, "Policy disabled in configuration");
    }

    public void LoadConfiguration(ClusterConfig config = null) {
      // A missing or unloadable configuration file leaves the current policies untouched.
      lock (this.GetState()) {
        try {
          if (config == null) config = ClusterConfig.LoadDefault();
          this.ApplyConfiguration(config);
        } catch (System.IO.FileNotFoundException) {
        } catch (System.IO.FileLoadException) {
        }
      }
    }

    public void EnableApplication(string application) {
      lock (this.GetState()) {
        if (application == "" || this.activeApplications.Contains(application)) return; // Skip if this app is already running

        // The application is recorded even when it has no list yet, so a later load attaches its
        // policies.
        this.activeApplications.Add(application);
        List<ResourcePolicy> list;

        if (!this.policiesByInstance.TryGetValue(application, out list)) return; // skip app with no applicable policies or if the whole thing is not configured

        foreach (var policy in list) {
          Attach(policy);
        }
        AddGroup(application);
      }
    }
    public void DisableApplication(string application) {
      lock (this.GetState()) {
        if (application == "" || !this.activeApplications.Contains(application)) return; // Skip if this app is not running
        this.activeApplications.Remove(application);
        List<ResourcePolicy> list;

        if (!this.policiesByInstance.TryGetValue(application, out list)) return; // skip app with no applicable policies or if the whole thing is not configured

        foreach (var policy in list) {
          // An alerting policy sends a level-0 event before it is detached, so receivers see the
          // alert end.
          if (policy.HasWindows() && policy.StoredState() != 0) {
            RaiseEvent(policy, 0, "Application stopped");
          }

          Detach(policy);
        }

        RemoveGroup(application);
      }
    }
    #endregion

    #region API
    public EndpointHelper GetSample(string group, string interval) {
      lock (this.GetState()) {
        GroupPolicy policy;
        int size;
        // The label is converted to a window size. An unknown group or label returns
        // default(EndpointHelper).
        if (!this.groups.TryGetValue(group, out policy) || !this.intervals.TryGetValue(interval, out size)) return default(EndpointHelper);
        return policy.FindSample(size);
      }
    }
    #endregion
  }
}
