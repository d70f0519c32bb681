using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AuthServices;
using Commands;
using Authenticators;
using ClusterManagement;
using Policy;

namespace Cluster
{
    public sealed partial class ClusterCommandProcessor
    {
        /// <summary>
        /// The base of the coordinator's components. A component's [Command("name")] methods,
        /// void Name(CommandGroup group), run on the coordinator when a request of that name comes
        /// in; the helpers below reach the coordinator's own members under the names the
        /// components use.
        /// </summary>
        internal abstract partial class ComponentBase : CommandModule
        {
            [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
            public new class CommandAttribute : Attribute
            {
                public string Name;

                public CommandAttribute(string name)
                {
                    Name = name;
                }
            }

            public delegate void CommandHandler(CommandGroup group);

            private static readonly Dictionary<string, CommandInfo> commands = new Dictionary<string, CommandInfo>();

            static ComponentBase()
            {
                RunOrQueue(RegisterCommands);
            }

            /// <summary>
            /// Finds the [Command] methods of every component, as CommandModule finds its own
            /// attributes: from the component's type up, the most derived method first.
            /// </summary>
            private static void RegisterCommands()
            {
                foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
                {
                    if (type.IsAbstract || !type.IsSubclassOf(typeof(ComponentBase))) continue;
                    for (Type current = type; current != typeof(CommandModule); current = current.BaseType)
                    {
                        foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            foreach (CommandAttribute command in method.GetCustomAttributes<CommandAttribute>())
                            {
                                if (!TryRegister(command.Name, new CommandInfo(type, method)) && current == type) throw new Exception(string.Format("Command {0} defined multiple times in type {1}", command.Name, type.Name));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Adds a coordinator command; false when the name is taken.
            /// </summary>
            protected static bool TryRegister(string name, CommandInfo info)
            {
                lock (commands)
                {
                    if (commands.ContainsKey(name)) return false;
                    commands.Add(name, info);
                    return true;
                }
            }

            internal static CommandInfo FindCommand(string name)
            {
                lock (commands) return commands.TryGetValue(name, out CommandInfo info) ? info : null;
            }

            internal static CommandHandler CreateCommandHandler(CommandModule module, CommandInfo info)
            {
                return (CommandHandler)info.Method.CreateDelegate(typeof(CommandHandler), module);
            }

            public ClusterCommandProcessor Coordinator;

            protected ComponentBase(ClusterCommandProcessor processor) : base(processor == null ? null : processor.clusterSettings)
            {
                Coordinator = processor;
            }

            /// <summary>
            /// The command that undoes a job of this component that ran in a chain that failed.
            /// </summary>
            protected virtual void ConfigureNode(Job job, ref CommandMessage compensation, ref bool flush) { }

            internal void Compensate(Job job, ref CommandMessage compensation, ref bool flush) => ConfigureNode(job, ref compensation, ref flush);

            /// <summary>
            /// A node-side command of this component (registered with TryAddLocalCommand).
            /// </summary>
            protected virtual void ProcessCommand(ClusterCommand command, string node, CommandContext context) { }

            /// <summary>
            /// The plan of a request, as a component reads it from its message; null when it has none.
            /// </summary>
            protected virtual PluginInfo CreateResult(CommandMessage message, bool strict = false) => null;

            /// <summary>A node job of this component has ended (its replies in job.Endpoint).</summary>
            protected virtual void OnNodeCreated(Job job) { }

            /// <summary>
            /// Takes the locks for the group's command (each argument a Condition or a list of
            /// them). False when another command holds one: the command then runs again from the
            /// start once they are free, and the caller returns.
            /// </summary>
            protected bool Invoke(CommandGroup group, params object[] locks)
            {
                List<Condition> conditions = new List<Condition>();
                foreach (object item in locks)
                {
                    if (item is Condition condition) conditions.Add(condition);
                    else if (item is IEnumerable<Condition> list) conditions.AddRange(list);
                }
                return Coordinator.TryAcquireLocks(conditions.ToArray());
            }

            /// <summary>
            /// A request delivered to this node, or any on the coordinator, is the coordinator's:
            /// queued, or refused while it is not ready; a member's own work (its monitor's tunnel
            /// sync) is no such request.
            /// </summary>
            protected void Notify(CommandGroup group)
            {
                if (Coordinator.isLeader || group.Connection is ClusterConnection.Delivery) Coordinator.StartRequest(group);
            }

            protected void StartRequest(CommandGroup group) => Coordinator.StartRequest(group);

            protected Job CreateNode(CommandMessage message, bool sent, IEnumerable<string> targets)
            {
                Job job = Coordinator.CreateCommand(message, sent, targets);
                job.AddCompleted(OnNodeCreated);
                return job;
            }

            protected Job CreateNodeWith(CommandMessage message, IEnumerable<string> targets) => Coordinator.CreateInternalCommand(message, targets);

            protected Job CreateNodeAsync(Func<Job, Task> action) => Coordinator.CreateAsyncCommand(action);

            protected Job CreateNodeFromMessage(CommandGroup group) => Coordinator.CreateCommandFromRequest(group);

            protected static IEnumerable<Job> ExpandNodesWith(Job job, IEnumerable<Job> children, CommandHook hook) => RunCommandHookChain(job, children, hook);

            protected void Publish(DependentCommandIssuer issuer, string message) => Coordinator.ThrowIfBatchFailed(issuer, message);

            // The helpers under the names ConfigCommandHandler (and ClusterClientHandler) call them.
            protected IConfigWriter ClusterXml => Host;

            protected void SendResult(CommandGroup group, PluginInfo info, bool force) => Coordinator.ExecuteAction(group, info, force);

            protected void ScheduleVhostCommand(string path, CommandGroup group, AccessFlags flags, ClusterManager manager) => Coordinator.CheckAccess(path, group, flags, manager);

            protected void ScheduleMessage(AuthenticatorEntry item, CommandGroup group, AccessFlags flags, ClusterManager manager, bool parent) => Coordinator.CheckPrivilege(item, group, flags, manager, parent);

            protected void ScheduleCommandFor(C.CredentialRecord credential, CommandGroup group, AccessFlags flags, ClusterManager manager)
            {
                if (credential != null) Coordinator.CheckPrivilege(credential, group, flags, manager, false);
            }

            protected void ScheduleCommand(string path, ClusterCommand command, CommandContext context, AccessFlags flags, ClusterManager manager) => Coordinator.CheckAccess(path, command, context, flags, manager);

            protected List<PluginManifest> QueryVhosts(RequestContext context) => Coordinator.GetReachableNodes(context);

            protected void SetVersion(IEnumerable<PluginManifest> nodes, Version version, string message) => Coordinator.CheckVersionCompatibility(nodes, version, message);

            protected CommandJob CreateTask(CommandMessage message, int sequence, IEnumerable<PluginManifest> nodes, ClusterCommand requester) => Coordinator.CreateRequest(message, sequence, nodes.Select(node => node.Name));

            protected CommandJob CreateTaskFromRequest(CommandMessage message, int sequence, RequestContext context) => Coordinator.CreateRequest(message, sequence, context);

            /// <summary>
            /// Sends a node request (to the nodes it names).
            /// </summary>
            protected void Delete(CommandJob job)
            {
                if (job.Start(null)) Coordinator.SendRequest(job);
            }

            protected void Schedule(CommandJob job, string message) => Coordinator.ThrowIfCommandError(job, message);


            /// <summary>
            /// Hands the command to the local service of that name (the coordinator of its group at
            /// the monitor); its replies go to the command.
            /// </summary>
            protected void Run(ClusterCommand command, string service, ClusterCommand.MonitorCallback callback)
            {
                CommandMessage relay = new CommandMessage();
                relay.SetName("relay");
                relay.SetId(command.Message.GetId());
                relay.GetArguments().AddRange(new[] { service, "", ".COORD", "", "0", "", command.Message.GetName() });
                relay.GetArguments().AddRange(command.Message.GetArguments());
                if (callback != null) command.TryRegisterCallback(callback);
                ClusterCommand request = Coordinator.connection.Send(new ClusterCommand(relay));
                if (!request.TryRegisterCallback((r, reply) => command.a(reply))) command.a(request.Response);
            }

            /// <summary>
            /// A client command that ran here goes on to the coordinator's command of its name.
            /// </summary>
            protected void Route(ClusterCommand command, CommandContext context) => Coordinator.RunComponentCommand(command);

            protected new ClusterMembers TryAcquireDefault() => Coordinator.GetCurrentResult();

            /// <summary>
            /// The cluster's witnesses (a set of none where none are configured).
            /// </summary>
            protected new WitnessSet Initialize()
            {
                WitnessSet witnesses = Coordinator.storage;
                if (witnesses != null) return witnesses;
                witnesses = new WitnessSet();
                witnesses.SetId(Coordinator.clusterId);
                return witnesses;
            }

            /// <summary>
            /// The update-dxvhost request of an XML edit.
            /// </summary>
            protected new CommandMessage FindClientCommand(string update) => BuildUpdateMessageFromArray(update);

            // The application plugins' (DockerPlugin) names for the coordinator's members.
            protected static void InitializeRegistry() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ComponentBase).TypeHandle);
            protected string[] Aliases;
            protected List<PluginManifest> GetNodeManifests(RequestContext context) => Coordinator.GetNodeManifests(context);
            protected List<PluginManifest> QueryVhostsFor(CommandGroup group, ClusterManagement.ClusterManager manager, ClusterManagement.ClusterManager.VirtualHost vhost) => Coordinator.ResolveTargetNodes(group, manager, vhost);
            protected void ScheduleOperation(AuthenticatorEntry item, ClusterCommand command, CommandContext context, AccessFlags flags, ClusterManagement.ClusterManager manager, bool parent) => Coordinator.CheckPrivilege(item, new CommandGroup(command, new RequestContext(Coordinator, command, Coordinator, null) { User = context }), flags, manager, parent);
            protected void SendMessage(CommandGroup group, string vhostName, string key) { group.Name = vhostName; group.Key = key; }
            protected Condition GetValue(string vhostName, bool exclusive, bool children) => Coordinator.GetVhostLockKey(vhostName, exclusive, children);
            protected CommandMessage TryAcquireLockSet(IEnumerable<string> updates) => BuildUpdateMessage(updates);
            protected void Apply(ClusterManagement.ClusterManager manager, ClusterManagement.ClusterManager.VirtualHost vhost, UnitState kind, string name) => Coordinator.AddApplicationToVhost(manager, vhost, kind, name);
            protected void ApplyRequest(ClusterManagement.ClusterManager manager, ClusterManagement.ClusterManager.VirtualHost vhost, UnitState kind, string name, string excluded) => Coordinator.CheckApplicationConflicts(manager, vhost, kind, name, excluded);
            protected void Update(ClusterManagement.ClusterManager manager, ClusterManagement.ClusterManager.VirtualHost vhost, ClusterManagement.ClusterManager.Resource resource) => Coordinator.NotifyVhostApplications(manager, vhost, resource);
            protected void Assign(ClusterCommand requester, CommandMessage message, List<PluginManifest> targets, int sequence) => Coordinator.SendSubcommand(requester, message, targets.Select(node => node.Name).ToArray(), sequence);
            protected void Queue(CommandJob job, string message) => Coordinator.ThrowIfCommandError(job, message);

            // TunnelManager's names: node lists, version and access checks, the alert sink, and
            // requests to this node's cluster monitor (Accept sends, Submit waits for the reply).
            protected List<PluginManifest> RequireAnonymous(RequestContext context) => Coordinator.GetReachableNodes(context);

            protected new List<PluginManifest> EventHandlerEntries() => Coordinator.GetReachableNodes(null);

            protected new string HookTypes() => Coordinator.GetSessionId();

            protected new ClusterConfig AllTypes() => Coordinator.GetConfig();

            protected new bool AliasTypes() => !string.IsNullOrEmpty(Coordinator.sessionName);

            protected void Accept(ClusterCommand command) => Coordinator.connection.Send(command);

            protected void Submit(ClusterCommand command, int timeout)
            {
                command.Wait(timeout);
                // A closing coordinator's request has lost its monitor: it ends as cancelled.
                if (Coordinator.isClosing) throw new CancelledException();
            }

            protected void SubmitAll(List<ClusterCommand> commands, int timeout) => commands.ForEach(command => command.Wait(timeout));

            protected void Execute(ClusterCommand command, CommandMessage message, bool wait)
            {
                if (message == null) Accept(command);
                else Coordinator.connection.Send(new ClusterCommand(message)).TryRegisterCallback((request, reply) => command.a(reply));
                if (wait) command.Wait(-1);
            }

            protected void EnqueueWithLocks(ClusterCommand command, Dispatcher.DispatchCallback callback, Condition[] locks) => Coordinator.commandDispatcher.Enqueue(command, new CommandGroup(command, new RequestContext(Coordinator, command, Coordinator, Coordinator.nodeName)), callback, locks);

            protected void Bind(CommandGroup group, AlertMessage alert) => Coordinator.EnqueueAlert(group, alert);

            // ClusterClientHandler's names: the coordinator's pump (its timers), the connection to
            // the monitor, the members' vhosts, replies, the queue, and requests to the monitor.
            protected new ProcessDispatcher NodeName() => Coordinator.activeSession;
            protected new ClusterConnection NodeId() => Coordinator.connection;
            protected bool TryGetVhost(string name, out PluginManifest node)
            {
                lock (Coordinator.syncLock) return Coordinator.nodesByName.TryGetValue(name, out node);
            }
            protected void Push(ClusterCommand command, string message)
            {
                if (command.Response != null && command.Response.GetStatus() != 0) throw new CommandException(command.Response);
            }
            protected void Enqueue(CommandGroup group) => Coordinator.StartRequest(group);
            protected void Report(CommandGroup group) => Coordinator.ReportNodeStatus(group);
            protected void Reject(ClusterCommand command, string node) => Coordinator.SendTo(command, node);
            protected ClusterCommand Find(string name, params string[] args)
            {
                CommandMessage request = new CommandMessage();
                request.SetName(name);
                request.GetArguments().AddRange(args);
                return Coordinator.connection.Send(new ClusterCommand(request));
            }
        }
    
        /// <summary>
        /// Runs a request as the component command of its name (Route).
        /// </summary>
        internal void RunComponentCommand(ClusterCommand command)
        {
            string name = command.Message.GetName() ?? "";
            CommandModule.CommandInfo info = ComponentBase.FindCommand(name);
            if (info == null) throw new CommandException("Unknown command: {0}", name);
            ComponentBase.CommandHandler handler = ComponentBase.CreateCommandHandler(agents.Resolve(info.OwnerType), info);
            commandDispatcher.Enqueue(command, new CommandGroup(command, new RequestContext(this, command, this, nodeName)), (c, state, d) => handler((CommandGroup)state));

        }
    }
}
