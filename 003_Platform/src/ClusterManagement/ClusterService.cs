/*
 * Drives one named service as a resource of a virtual host through the VhostWorkerBase lifecycle
 * hooks for install, start, stop and remove. Each hook opens a fresh ServiceManagerConnection,
 * stops or starts the service, switches the health and registry monitors, and reports progress,
 * events and results. Settings come from ApplyArguments or from an XML element in LoadSettings,
 * and SaveSettings writes them back. Registry steps run only when both the registry key and path
 * are non-empty. The add and remove registry commands edit the stored configuration through a
 * small callback context that swaps the old key and path for new ones, then restore the old
 * registry state and, on a non-passive node, prepare and monitor the new one.
 */
namespace ClusterManagement
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Xml;
    using Kerberos.Interop;
    using Platform.Services;
    using c;
    using D;

    public class ClusterService : VhostWorkerBase
    {
        /// <summary>
        /// Free text persisted as the "description" attribute. ApplyArguments resets it to an empty
        /// string before reading its first argument.
        /// </summary>
        private string description;
        /// <summary>
        /// Variable names used by BuildEnvironment. Every one except the FQDN entry is set to the
        /// bare virtual host name.
        /// </summary>
        private const string ComputerNameVariable = "COMPUTERNAME";
        private const string ClusterNetworkFqdnVariable = "_CLUSTER_NETWORK_FQDN_";
        private const string ClusterNetworkHostNameVariable = "_CLUSTER_NETWORK_HOSTNAME_";
        private const string ClusterNetworkNameVariable = "_CLUSTER_NETWORK_NAME_";
        /// <summary>
        /// The registry key and path form a pair. Every registry step checks that both are
        /// non-empty, and they are persisted as "regkey" and "regpath".
        /// </summary>
        private string registryKey;
        private string registryPath;
        /// <summary>
        /// Null until CreateServiceConnection runs. That method replaces it before each use, and
        /// ReleaseProcess disposes it.
        /// </summary>
        private ServiceManagerConnection serviceConnection = null;
        /// <summary>
        /// When true, install calls ApplyServiceEnvironment, and start does so after deleting the
        /// old environment.
        /// </summary>
        private bool assumeVirtualHostName = false;

        /// <summary>
        /// The "SVC" code here is the same one passed to CheckComponent and IsComponentReady in the
        /// install, start and new-node paths.
        /// </summary>
        public ClusterService() : base("SVC", "service", ComponentType.vService, true, false)
        {
        }

        /// <summary>
        /// Base cleanup runs first. The connection is then nulled after disposal, so a second call
        /// skips it.
        /// </summary>
        protected override void ReleaseProcess(bool disposing)
        {
            base.ReleaseProcess(disposing);
            if (serviceConnection != null)
            {
                serviceConnection.Dispose();
                serviceConnection = null;
            }
        }

        /// <summary>
        /// GetServiceName and the private ServiceName both read the base resource name.
        /// SetDisplayName writes that same value.
        /// </summary>
        public string GetServiceName() => base.GetResourceName();

        public void SetDisplayName(string value) => base.SetResourceName(value);

        private string ServiceName => base.GetResourceName();

        public void SetDescription(string value)
        {
            description = value;
        }

        public void SetAssumeVirtualHostName(bool value)
        {
            assumeVirtualHostName = value;
        }

        public string GetRegistryKey()
        {
            return registryKey;
        }

        public void SetRegistryKey(string value)
        {
            registryKey = value;
        }

        public string GetRegistryPath()
        {
            return registryPath;
        }

        public void SetRegistryPath(string value)
        {
            registryPath = value;
        }

        /// <summary>
        /// Arguments are positional: description, flag, registry key, registry path. Only the
        /// description and flag are reset first. With two arguments such as ["Print", "x"], the key
        /// and path keep whatever values they held before.
        /// </summary>
        protected override void ApplyArguments(IList<string> arguments, IList<byte[]> data)
        {
            this.SetDescription("");
            this.SetAssumeVirtualHostName(false);
            if (arguments.Count > 0) this.SetDescription(arguments[0]);
            if (arguments.Count > 1) this.SetAssumeVirtualHostName(HostUtilities.ParseBoolean(arguments[1]));
            if (arguments.Count > 2) this.SetRegistryKey(arguments[2]);
            if (arguments.Count > 3) this.SetRegistryPath(arguments[3]);
        }

        public void RunAddService() => this.AddService();

        protected override void OnInstall()
        {
            // Records whether ApplyServiceEnvironment ran, so the catch block removes the
            // environment only when this install created it.
            bool environmentCreated = false;
            try
            {
                try
                {
                    ResetLog(true);
                    ResetStatus(true);
                    // A failed component check returns early, but the finally block still
                    // completes progress and logs the install as completed.
                    if (!this.CheckComponent("SVC", 0)) return;
                    CreateServiceConnection();
                    this.LogEvent(4554, "[{0}] Setting service to manual...", new object[] { ServiceName });
                    // Every node, passive or not, sets the service to manual start and stops it.
                    // Only the non-passive branch below starts it again.
                    serviceConnection.SetManualStart();
                    StopServiceProcess();
                    // The first registry preparation (apply false) runs on every node. The second
                    // preparation (apply true) and the monitor run only on a non-passive node
                    // after the service has started.
                    if (!string.IsNullOrEmpty(registryPath) && !string.IsNullOrEmpty(registryKey)) this.PrepareServiceRegistry(false);
                    if (!isPassive)
                    {
                        // A node that fails VerifyNode leaves the service stopped and returns
                        // through the finally block.
                        if (!VerifyNode()) return;
                        if (assumeVirtualHostName)
                        {
                            this.ApplyServiceEnvironment(ServiceName);
                            environmentCreated = true;
                        }
                        this.ReportProgress("Starting service", 60, 300);
                        serviceConnection.Start();
                        this.ReportProgress("Starting health monitor", 15, 300);
                        StartHealthMonitor((string)null);
                        if (!string.IsNullOrEmpty(registryPath) && !string.IsNullOrEmpty(registryKey))
                        {
                            this.PrepareServiceRegistry(true);
                            ApplyServiceRegistry();
                            this.ReportProgress("Starting registry monitor", 15, 300);
                            StartRegistryMonitor();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Install failures set exit code 99 and undo the environment before reporting.
                    // The finally block still runs afterwards.
                    base.LogException(ex);
                    exitCode = 99;
                    if (environmentCreated) DeleteServiceEnvironment();
                    this.ReportResult(99, new string[] { ex.Message });
                }
            }
            finally
            {
                this.CompleteProgress();
                this.LogEvent(4503, "[{0}] AddService {1} - {2} completed.", new object[] { ServiceName, virtualHostName, ServiceName });
                if (!isPassive)
                {
                    string message = string.Format("AddService {0} - {1} completed.", virtualHostName, ServiceName);
                    this.WriteOutput(message);
                }
            }
        }

        public void ExecuteBaseInstall() => base.Install();

        /// <summary>
        /// No exception handling here, so a failure in any step propagates to the caller. The
        /// health monitor is stopped only on a non-passive node, but the registry restore and the
        /// service stop run on every node.
        /// </summary>
        protected override void OnRemove()
        {
            if (!isPassive)
            {
                this.WriteOutput("*****Removing service [" + ServiceName + "]*****");
                StopHealthMonitor((string)null);
            }
            if (!string.IsNullOrEmpty(registryPath) && !string.IsNullOrEmpty(registryKey))
            {
                this.ReportProgress("Starting registry monitor", 15, 300);
                StopRegistryMonitor();
                this.RestoreServiceRegistry(false, false);
            }
            CreateServiceConnection();
            StopServiceProcess();
        }

        public override void OnReset()
        {
        }

        public void ExecuteBaseStart() => base.Start();

        protected override void OnStart()
        {
            // Gates the health monitor below, so it starts only when serviceConnection.Start
            // returned without throwing.
            bool serviceStarted = false;
            try
            {
                this.LogEvent(4557, "[{0}] activeNode: {1}", new object[] { ServiceName, activeNode });
                this.ReportProgress("Stopping health monitor", 15, 300);
                // Both monitors are stopped on every node before anything else, so a passive node
                // ends this method with no health monitor running.
                StopHealthMonitor((string)null);
                this.ReportProgress("Starting registry monitor", 15, 300);
                StopRegistryMonitor();
                if (!isPassive)
                {
                    // The jump skips the health monitor and registry steps but still reaches the
                    // completion log and FinishOperation.
                    if (!VerifyNode() || !this.IsComponentReady("SVC")) goto OperationComplete;
                    this.WriteOutput("*****StartService for [" + HostUtilities.GetComputerName() + "]*****");
                    CreateServiceConnection();
                    // The service is stopped and its environment deleted before an optional
                    // rebuild, so the start always uses an environment that matches the current
                    // flag.
                    StopServiceProcess();
                    DeleteServiceEnvironment();
                    if (assumeVirtualHostName) this.ApplyServiceEnvironment(ServiceName);
                    this.PrepareServiceStart();
                    this.ReportProgress("Starting service", 60, 300);
                    serviceConnection.Start();
                    serviceStarted = true;
                    NotifyServiceStarted();
                }
            }
            catch (Exception ex)
            {
                exitCode = 98;
                base.LogException(ex);
                this.ReportResult(98, new string[] { ex.Message });
            }
            if (serviceStarted)
            {
                try
                {
                    this.ReportProgress("Starting health monitor", 15, 300);
                    StartHealthMonitor((string)null);
                }
                catch (Exception ex)
                {
                    base.LogException(ex);
                }
            }
            // This block runs on passive nodes too, and even after a failed start. Its errors are
            // only logged, so the completion messages always follow.
            if (!string.IsNullOrEmpty(registryPath) && !string.IsNullOrEmpty(registryKey))
            {
                try
                {
                    this.ReportProgress("Backing up local service registry", 15, 300);
                    this.PrepareServiceRegistry(false);
                    this.RestoreServiceRegistry(true, true);
                    this.ReportProgress("Starting registry monitor", 15, 300);
                    StartRegistryMonitor();
                }
                catch (Exception ex)
                {
                    base.LogException(ex);
                }
            }
            OperationComplete:
            this.CompleteProgress();
            this.LogEvent(4508, "[{0}] StartService {1} - {2} completed.", new object[] { ServiceName, virtualHostName, ServiceName });
            if (!isPassive)
            {
                string message = string.Format("StartService {0} - {1} completed.", virtualHostName, ServiceName);
                this.WriteOutput(message);
            }
            // Reached on every path, including the early jump, because every step above that can
            // throw is inside a try block.
            FinishOperation();
        }

        public void ExecuteBaseStop() => base.Stop();

        protected override void OnStop()
        {
            try
            {
                try
                {
                    this.LogEvent(4557, "[{0}] activeNode: {1}", new object[] { ServiceName, activeNode });
                    if (!isPassive)
                    {
                        this.WriteOutput("*****StopService for [" + ServiceName + "]*****");
                        this.ReportProgress("Stopping health monitor", 15, 300);
                        StopHealthMonitor((string)null);
                        CreateServiceConnection();
                        // A registry failure is logged and swallowed, so the dependencies and the
                        // service are still stopped.
                        if (!string.IsNullOrEmpty(registryPath) && !string.IsNullOrEmpty(registryKey))
                        {
                            try
                            {
                                this.ReportProgress("Starting registry monitor", 15, 300);
                                StopRegistryMonitor();
                                this.RestoreServiceRegistry(false, false);
                            }
                            catch (Exception ex)
                            {
                                base.LogException(ex);
                            }
                        }
                        StopDependencies();
                        // The service process is stopped only when
                        // ServiceManagerConnection.CanStopService allows it. The environment
                        // deletion and the stop notification run regardless.
                        if (ServiceManagerConnection.CanStopService()) StopServiceProcess();
                        DeleteServiceEnvironment();
                        this.NotifyServiceStopped();
                    }
                }
                catch (Exception ex)
                {
                    // Unlike install and start, stop failures set no exit code and report no
                    // result. They are only logged.
                    base.LogException(ex);
                }
            }
            finally
            {
                this.CompleteProgress();
                this.LogEvent(4510, "[{0}] StopService {1} - {2} completed.", new object[] { ServiceName, virtualHostName, ServiceName });
                if (!isPassive)
                {
                    string message = string.Format("StopService {0} - {1} completed.", virtualHostName, ServiceName);
                    this.WriteOutput(message);
                }
                FinishOperation();
            }
        }

        public void ExecuteBaseRemove() => base.Remove();

        [Command("add-service-registry")]
        internal void AddServiceRegistryCommand(IList<string> arguments)
        {
            // Expects four arguments in this order: virtual host, resource name, registry key,
            // registry path.
            this.ValidateArguments(arguments, 4);
            base.SetVirtualHost(arguments[0]);
            base.SetResourceName(arguments[1]);
            this.SetRegistryKey(arguments[2]);
            this.SetRegistryPath(arguments[3]);
            this.AddServiceRegistry();
            // The reported status is read from the base after AddServiceRegistry, which logs its
            // own exceptions rather than throwing them.
            this.ReportResult(base.GetStatus(), new string[] { string.Format("AddServiceRegistry completed with status {0}", base.GetStatus()) });
        }

        public void AddServiceRegistry()
        {
            try
            {
                try
                {
                    // The context carries the new pair into the edit callback and brings back the
                    // pair the configuration held before.
                    RegistryAddContext context = new RegistryAddContext();
                    context.owner = this;
                    context.newRegistryKey = registryKey;
                    context.newRegistryPath = registryPath;
                    context.savedRegistryKey = null;
                    context.savedRegistryPath = null;
                    // The fields are emptied before the edit. The callback then takes the key and
                    // path that the owner holds after ReadSettings as the saved pair, then stores
                    // the new pair.
                    registryKey = registryPath = string.Empty;
                    this.EditConfiguration(ConfigOperations.Edit, new VhostWorkerBase.EditCallback(context.ApplyRegistryAdd), true);
                    if (!isPassive) this.WriteOutput("*****Add service registry [" + ServiceName + "]*****");
                    // The configuration edit has already happened at this point, so a
                    // non-participating node keeps the new pair but skips every registry step.
                    if (!participatesInVirtualHost)
                    {
                        this.LogEvent(4502, "[{0}] This node does not participate in the virtual host. No AddService needed.", new object[] { ServiceName });
                        return;
                    }
                    // The old pair is loaded into the fields just long enough to restore the
                    // previous registry state, then the new pair is put back.
                    if (!string.IsNullOrEmpty(context.savedRegistryKey) && !string.IsNullOrEmpty(context.savedRegistryPath))
                    {
                        StopRegistryMonitor();
                        registryKey = context.savedRegistryKey;
                        registryPath = context.savedRegistryPath;
                        this.RestoreServiceRegistry(false, false);
                        registryKey = context.newRegistryKey;
                        registryPath = context.newRegistryPath;
                    }
                    // The first preparation runs on any node. Applying the registry and starting
                    // the monitor happen only on a non-passive node.
                    if (!string.IsNullOrEmpty(registryPath) && !string.IsNullOrEmpty(registryKey)) this.PrepareServiceRegistry(false);
                    if (!isPassive)
                    {
                        if (!string.IsNullOrEmpty(registryPath) && !string.IsNullOrEmpty(registryKey))
                        {
                            this.PrepareServiceRegistry(true);
                            ApplyServiceRegistry();
                            this.ReportProgress("Starting registry monitor", 15, 300);
                            StartRegistryMonitor();
                        }
                    }
                }
                catch (Exception ex)
                {
                    base.LogException(ex);
                }
            }
            finally
            {
                this.CompleteProgress();
                this.LogEvent(4577, "[{0}] AddServiceRegistry {1} - {2} completed.", new object[] { ServiceName, virtualHostName, ServiceName });
                if (!isPassive)
                {
                    string message = string.Format("AddServiceRegistry {0} - {1} completed.", virtualHostName, ServiceName);
                    this.WriteOutput(message);
                }
            }
        }

        [Command("remove-service-registry")]
        internal void RemoveServiceRegistryCommand(IList<string> arguments)
        {
            // Expects two arguments: virtual host, then resource name.
            this.ValidateArguments(arguments, 2);
            base.SetVirtualHost(arguments[0]);
            base.SetResourceName(arguments[1]);
            RemoveServiceRegistry();
            this.ReportResult(base.GetStatus(), new string[] { string.Format("RemoveServiceRegistry completed with status {0}", base.GetStatus()) });
        }

        public void RemoveServiceRegistry()
        {
            try
            {
                try
                {
                    // The saved values start empty. ApplyRegistryRemove replaces them with the
                    // pair that was stored before it clears the configuration.
                    RegistryRemoveContext context = new RegistryRemoveContext();
                    context.owner = this;
                    context.savedRegistryKey = string.Empty;
                    context.savedRegistryPath = string.Empty;
                    this.EditConfiguration(ConfigOperations.Edit, new VhostWorkerBase.EditCallback(context.ApplyRegistryRemove), true);
                    if (!participatesInVirtualHost)
                    {
                        this.LogEvent(4502, "[{0}] This node does not participate in the virtual host. No AddService needed.", new object[] { ServiceName });
                        return;
                    }
                    // A passive node only clears the stored pair. A non-passive node also stops
                    // the monitor and restores the old registry state, loading the saved pair into
                    // the fields first.
                    if (!isPassive)
                    {
                        this.WriteOutput("*****Removing service registry [" + ServiceName + "]*****");
                        this.ReportProgress("Starting registry monitor", 15, 300);
                        StopRegistryMonitor();
                        registryKey = context.savedRegistryKey;
                        registryPath = context.savedRegistryPath;
                        this.RestoreServiceRegistry(false, false);
                    }
                }
                catch (Exception ex)
                {
                    base.LogException(ex);
                }
            }
            finally
            {
                this.CompleteProgress();
                this.LogEvent(4578, "[{0}] RemoveServiceRegistry {1} - {2} completed.", new object[] { ServiceName, virtualHostName, ServiceName });
                if (!isPassive)
                {
                    string message = string.Format("RemoveServiceRegistry {0} - {1} completed.", virtualHostName, ServiceName);
                    this.WriteOutput(message);
                }
            }
        }

        private void ApplyServiceEnvironment(string name)
        {
        }

        /// <summary>
        /// Deletes the environment stored under the service name. OnStart, OnStop and the install
        /// failure path all call this.
        /// </summary>
        private void DeleteServiceEnvironment()
        {
            this.LogEvent(4556, "[{0}] Deleting service environment", new object[] { ServiceName });
            DeleteEnvironment(ServiceName);
        }

        /// <summary>
        /// Builds "NAME=value" entries in a fixed order. For a virtual host "VH1", three entries
        /// read "...=VH1" and the FQDN entry carries the local domain suffix.
        /// </summary>
        private string[] BuildEnvironment()
        {
            string[] environment = new string[4];
            environment[0] = ComputerNameVariable + "=" + virtualHostName;
            environment[1] = ClusterNetworkFqdnVariable + "=" + GetFullyQualifiedName();
            environment[2] = ClusterNetworkHostNameVariable + "=" + virtualHostName;
            environment[3] = ClusterNetworkNameVariable + "=" + virtualHostName;
            return environment;
        }

        /// <summary>
        /// The virtual host name takes the DNS suffix of the local host. For local host "n1.lab"
        /// and virtual host "VH1", the text from the first dot gives "VH1.lab". A name with no dot,
        /// or one starting with a dot, yields plain "VH1".
        /// </summary>
        private string GetFullyQualifiedName()
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            string hostName = hostEntry.HostName;
            if (hostName.IndexOf(".") > 0)
            {
                return string.Format("{0}{1}", virtualHostName, hostName.Substring(hostName.IndexOf(".")));
            }
            else
            {
                return virtualHostName;
            }
        }

        protected override void SaveSettings(XmlElement element)
        {
            // The name is upper-cased and a null status becomes empty. The flag is written as
            // "True" or "False", which LoadSettings reads case-insensitively.
            element.SetAttribute("name", ServiceName.ToUpper());
            element.SetAttribute("status", status ?? "");
            element.SetAttribute("description", description);
            element.SetAttribute("assumevhostname", assumeVirtualHostName.ToString());
            element.SetAttribute("regkey", registryKey);
            element.SetAttribute("regpath", registryPath);
        }

        /// <summary>
        /// Missing attributes leave the current field values untouched, and attributes not listed
        /// below are skipped here.
        /// </summary>
        protected override void LoadSettings(XmlElement element)
        {
            base.LoadSettings(element);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                switch (attribute.Name)
                {
                    case "description":
                        description = attribute.Value;
                        break;
                    case "assumevhostname":
                        // Only the text "true", in any case, sets the flag. Any other value clears
                        // it.
                        assumeVirtualHostName = attribute.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "regkey":
                        registryKey = attribute.Value;
                        break;
                    case "regpath":
                        registryPath = attribute.Value;
                        break;
                }
            }
            this.LogEvent(4551, "[{0}] Service info extracted - service: {0}, description: {1}, assumevhostname: {2}", new object[] { ServiceName, description, assumeVirtualHostName });
        }

        /// <summary>
        /// Each call replaces the field with a new connection for the current service name. Every
        /// caller of StopServiceProcess or serviceConnection calls this first.
        /// </summary>
        private void CreateServiceConnection()
        {
            serviceConnection = new ServiceManagerConnection(ServiceName, false);
        }

        /// <summary>
        /// Relies on serviceConnection having been created by the caller.
        /// </summary>
        private void StopServiceProcess()
        {
            this.LogEvent(4558, "[{0}] Stopping service process", new object[] { ServiceName });
            this.ReportProgress("Stopping service", 15, 300);
            serviceConnection.Stop();
            this.CompleteProgress();
        }

        /// <summary>
        /// The health monitor is touched only when failed is true. HandleFailureStart below mirrors
        /// this to start it.
        /// </summary>
        public override void HandleFailureStop(bool failed)
        {
            if (failed) StopHealthMonitor((string)null);
        }

        public override void HandleFailureStart(bool failed)
        {
            if (failed) StartHealthMonitor((string)null);
        }

        /// <summary>
        /// The early return sits outside the try block, so a skipped preparation logs nothing.
        /// Otherwise the service is set to manual start and stopped, and failures give exit code 1.
        /// </summary>
        public override void PrepareOnNewNode(bool prepare)
        {
            if (!prepare || !this.CheckComponent("SVC", 0)) return;
            try
            {
                try
                {
                    this.LogEvent(4579, "[{0}] *****Starting Service Preparation for [{1}]*****", new object[] { ServiceName, HostUtilities.GetComputerName() });
                    CreateServiceConnection();
                    this.LogEvent(4554, "[{0}] Setting service to manual...", new object[] { ServiceName });
                    serviceConnection.SetManualStart();
                    StopServiceProcess();
                }
                catch (Exception ex)
                {
                    base.LogException(ex);
                    exitCode = 1;
                    this.ReportResult(1, new string[] { ex.Message });
                }
            }
            finally
            {
                this.CompleteProgress();
                this.LogEvent(4580, "[{0}] PrepareOnNewNode {1} - {2} completed.", new object[] { ServiceName, virtualHostName, HostUtilities.GetComputerName() });
            }
        }

        private void ApplyServiceRegistry()
        {
        }

        private void PrepareServiceRegistry(bool apply)
        {
        }

        private bool RestoreServiceRegistry(bool apply, bool backup = false)
        {
            return true;
        }

        /// <summary>
        /// Holds values across the configuration edit callback, because the callback receives only
        /// the XML element.
        /// </summary>
        private sealed class RegistryAddContext
        {
            public string savedRegistryKey;
            public string savedRegistryPath;
            public string newRegistryKey;
            public string newRegistryPath;
            public ClusterService owner;

            public RegistryAddContext()
            {
            }

            /// <summary>
            /// The element is read first so the owner's fields show the stored pair, which is saved
            /// into this context. The new pair is then written and read back, so the owner's state
            /// matches the edited element.
            /// </summary>
            internal void ApplyRegistryAdd(XmlElement element)
            {
                owner.ReadSettings(element);
                savedRegistryKey = owner.registryKey;
                this.savedRegistryPath = owner.registryPath;
                owner.registryKey = this.newRegistryKey;
                owner.registryPath = newRegistryPath;
                owner.SaveSettings(element);
                owner.ReadSettings(element);
            }
        }

        private sealed class RegistryRemoveContext
        {
            public string savedRegistryKey;
            public string savedRegistryPath;
            public ClusterService owner;

            public RegistryRemoveContext()
            {
            }

            /// <summary>
            /// Same read-save-write sequence as ApplyRegistryAdd, but the stored pair is cleared to
            /// empty strings and the element is not read again afterwards.
            /// </summary>
            internal void ApplyRegistryRemove(XmlElement element)
            {
                owner.ReadSettings(element);
                savedRegistryKey = owner.registryKey;
                this.savedRegistryPath = owner.registryPath;
                owner.registryKey = owner.registryPath = string.Empty;
                owner.SaveSettings(element);
            }
        }
    }
}
