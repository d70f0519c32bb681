/*
 * Provides the shared behaviour for cluster components that virtualize one application type: it
 * turns add, remove, start, stop and rehost commands into jobs on a DependentCommandIssuer. When
 * the type is first used, the static constructor scans the assembly for concrete subclasses. It
 * builds a throwaway instance of each and registers the methods tagged with the nested attributes
 * as command handlers. Command names are built as "<verb>-<operationName>", and the first two
 * arguments are the vhost name and the application name. Status alerts come from messageTemplates,
 * which FindLocalCommand fills and BuildStartupSpec reads. A per-node set of suspended application
 * names, guarded by syncLock, is filled by Route, emptied by ResumeApplication and checked by
 * GetPolicies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

using AuthServices;
using Cluster;
using ClusterManagement;
using Commands;
using Policy;

using HostEntry = ClusterManagement.ClusterManager.HostEntry;
using ObjectKind = ClusterManagement.ClusterManager.ObjectKind;
using Resource = ClusterManagement.ClusterManager.Resource;
using ResourceFilter = ClusterManagement.ClusterManager.ResourceFilter;
using VirtualHost = ClusterManagement.ClusterManager.VirtualHost;

namespace DockerPlugin
{
	/// <summary>
	/// Subclasses supply the type-specific parts, such as BuildPolicies, GetNodes and extra
	/// handlers, and can set operationName, version2, canIncludePersonal and supportsRehost after
	/// calling the protected constructor.
	/// </summary>
	internal abstract class VirtualHostAppBase : ClusterCommandProcessor.ComponentBase, IRuleQuery, IRuleEngine
	{
		/// <summary>
		/// The application type this component handles; the constructor derives the mnemonic and
		/// display name from it.
		/// </summary>
		private UnitState appType;
		private string appTypeMnemonic;
		private string appTypeName;
		/// <summary>
		/// Suffix for every command name this class builds or registers, for example "start-" +
		/// operationName; it defaults to the type name.
		/// </summary>
		protected string operationName;
		/// <summary>
		/// When null, GetIncompatibleNodes returns null, so jobs get no node list from it.
		/// </summary>
		protected Version version2;		// minimum version for application virtualization
		/// <summary>
		/// Read by ValidateSupergroup, which rejects supergroup vhosts while this is false, and
		/// reported by SupportsSupergroup.
		/// </summary>
		protected bool canIncludePersonal;
		protected bool isEnabled;
		/// <summary>
		/// The constructor never sets this, so it stays false unless a subclass sets it, and Report
		/// then rejects every rehost.
		/// </summary>
		protected bool supportsRehost;			// whether application supports rehost operation
		/// <summary>
		/// Keys are (command name, true for the local "in progress" text or false for the
		/// "complete" text); values are format strings whose {0} becomes the application title.
		/// </summary>
		protected Dictionary<Tuple<string, bool>, string> messageTemplates;
		protected object syncLock; // protects local node white list
		/// <summary>
		/// Kept null while empty: Route creates it on first use and ResumeApplication sets it back
		/// to null when the last name is removed.
		/// </summary>
		protected HashSet<string> suspendedApplications;	// local node white list for temporarily disabling certain applications

		public UnitState AppType()
		{
			return appType;
		}

		public string Kind()
		{
			return appTypeMnemonic;
		}

		public string Name()
		{
			return appTypeName;
		}

		#region Constructors

		/// <summary>
		/// Only sets defaults; subclasses adjust the protected fields afterwards, and the suspended
		/// set is created lazily by Route.
		/// </summary>
		protected VirtualHostAppBase(ClusterCommandProcessor processor, UnitState appType)
			: base(processor)
		{
			this.appType = appType;
			this.appTypeMnemonic = ClusterManager.GetMnemonic(appType);
			this.appTypeName = ClusterManager.GetTypeName(appType);
			this.operationName = appTypeName;

			this.canIncludePersonal = false;
			this.isEnabled = true;
			this.messageTemplates = new Dictionary<Tuple<string, bool>, string>();
			this.syncLock = new object();
			this.suspendedApplications = null;
		}

		/// <summary>
		/// Runs once, before the first use of the type; it initializes the registry and then hands
		/// ProcessQueueClasses to CommandModule.RunOrQueue.
		/// </summary>
		static VirtualHostAppBase()
		{
			InitializeRegistry();
			CommandModule.RunOrQueue(ProcessQueueClasses);
		}

		/// <summary>
		/// For each concrete subclass, builds an instance with a null processor only to read its
		/// instance fields, such as operationName and supportedCommands. It registers the
		/// subclass's attributed methods and then disposes the instance. A failure in one subclass
		/// is logged to the console, and the loop moves on to the next subclass.
		/// </summary>
		private static void ProcessQueueClasses()
		{
			foreach (Type t in Assembly.GetExecutingAssembly().GetTypes()) {
				if (!t.IsSubclassOf(typeof(VirtualHostAppBase))) { continue; }
				VirtualHostAppBase cs = null;
				try {
					if (t.IsAbstract) { continue; }

					// Type.GetConstructor with a type array finds only public instance
					// constructors, so a subclass without a public (ClusterCommandProcessor)
					// constructor is skipped.
					ConstructorInfo ci = t.GetConstructor(new Type[] { typeof(ClusterCommandProcessor) });
					if (ci == null) { continue; }

					cs = (VirtualHostAppBase)ci.Invoke(new object[] { null });

					#region look for handlers

					// Maps completion keys to their methods; it is filled during the walk and read
					// only after it, so a completion method pairs with its handler wherever in the
					// hierarchy either is declared.
					Dictionary<string, MethodInfo> privateMethodsForPassThrough = new Dictionary<string, MethodInfo>();
					List<Tuple<MethodInfo, HandlerAttribute>> methodsWithHandlerAttribute = new List<Tuple<MethodInfo, HandlerAttribute>>();

					// walk the type hierarchy from the derived class up to VirtualHostAppBase, building a list of all the handlers defined by/inherited from each type
					Type curType = t;
					// Public and protected inherited methods are returned again at each level, so
					// the same attribute can be met more than once during the walk; private base
					// methods are seen only at their own level.
					for (;;)
					{
						foreach (MethodInfo m in curType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
						{
							// An exception for one method is logged, and the scan continues with
							// the next method.
							try
							{
								foreach (Attribute a in m.GetCustomAttributes())
								{
									CommandAttribute localA;
									HandlerAttribute globalA;
									CompletionAttribute completeA;

									localA = a as CommandAttribute;
									if (localA != null)
									{
										// For example, CommandAttribute("start") on a subclass
										// whose operationName is "foo" gives the action
										// "start-foo"; Report's two attributes give "rehost-foo"
										// and "cluster-rehost-foo".
										string action = string.Format("{0}-{1}", localA.Name, cs.operationName);
										CommandModule.CommandInfo secondaryLocalSignature = new CommandModule.CommandInfo(t, m);
										if (TryRegister(action, secondaryLocalSignature))
										{
											cs.RegisterHandler(secondaryLocalSignature, action, new Type[] { typeof(ClusterCommandProcessor.ComponentBase.CommandHandler) });
											// LocalPassThrough is true unless an attribute clears
											// it; the local command routes through
											// cs.ProcessCommand, which takes locks, suspends the
											// application and dispatches.
											if (localA.LocalPassThrough) CommandModule.TryAddLocalCommand(cs, action, new CommandModule.CommandInfo(t, new CommandModule.NamedHandler(cs.ProcessCommand)));
										}
									}

									// Handler methods are only collected here; they are registered
									// after the walk so that every completion key is known by
									// then.
									globalA = a as HandlerAttribute;
									if (globalA != null)
										methodsWithHandlerAttribute.Add(new Tuple<MethodInfo, HandlerAttribute>(m, globalA));

									completeA = a as CompletionAttribute;
									if (completeA != null) {
										CommandModule.CommandInfo cds = new CommandModule.CommandInfo(t, m);
										cs.RegisterHandler(cds, completeA.Key, new Type[] { typeof(Action<ClusterCommand, Exception>) });
										// Dictionary.Add throws on a repeated key; the per-method
										// catch then logs it, and the rest of that method's
										// attributes are skipped.
										privateMethodsForPassThrough.Add(completeA.Key, m);
									}
								}
							}
							catch (Exception eM)
							{
								Console.WriteLine("Caught exception: {0}", eM.ToString());
							}
						}

						// The walk stops once VirtualHostAppBase's own methods have been scanned.
						if (curType == typeof(VirtualHostAppBase)) { break; }
						curType = curType.BaseType;
					}
					RegisterSupportedCommands(t, cs.supportedCommands);

					foreach (var methodHandlerPair in methodsWithHandlerAttribute)
					{
						MethodInfo completion;

						MethodInfo m = methodHandlerPair.Item1;
						HandlerAttribute a = methodHandlerPair.Item2;

						CommandModule.CommandInfo globalDS = new CommandModule.CommandInfo(t, m);
						// completion stays null when no CompletionAttribute uses the same key, and
						// the handler then has no error callback.
						privateMethodsForPassThrough.TryGetValue(a.Key, out completion);
						cs.RegisterHandler(globalDS, a.Key, new Type[] { typeof(CommandHandler) });
						// The factory runs per owning module. It binds the method to that module
						// and wraps the result in InvokeHandler, which resolves the vhost and
						// resource, checks access, forwards to the owning node and routes
						// exceptions.
						globalDS.Factory = (module, info) =>
						{
							VirtualHostAppBase owner = (VirtualHostAppBase)module;
							CommandHandler handler = CreateHandlerDelegate(owner, info);
							// completion is declared inside the loop body, so each factory closure
							// captures its own value rather than the last one.
							Action<ClusterCommand, Exception> onError = completion == null ? null : CreateCompletionDelegate(owner, completion);
							return (command, context, flag) => owner.InvokeHandler(command, context, flag, handler, onError);
						};
						CommandModule.TryAddClientCommand(cs, a.Key, globalDS);
					}

					#endregion
				}
				catch (Exception eI)
				{
					Console.WriteLine("Caught exception: {0}", eI.ToString());
				}
				finally
				{
					// The instance was only a template for registration, so it is disposed whether
					// registration succeeded or failed.
					if (cs != null) cs.Dispose();
				}
			}
		}

		#endregion

		#region Exported methods

		/// <summary>
		/// Tries three signatures in order: the full CommandHandler, then ContextHandler (command,
		/// context), then SimpleHandler (command). The shorter forms are wrapped in lambdas that
		/// drop the extra arguments. CreateDelegate throws on a signature mismatch, and the catch
		/// moves on to the next form.
		/// </summary>
		protected static CommandHandler CreateHandlerDelegate(VirtualHostAppBase obj, CommandModule.CommandInfo info)
		{
			// try a couple different signatures
			try
			{
				CommandHandler fn = (CommandHandler)info.Method.CreateDelegate(typeof(CommandHandler), obj);
				if (fn != null)
					return fn;
			}
			catch {}
			try
			{
				CommandModule.ContextHandler fn = (CommandModule.ContextHandler)info.Method.CreateDelegate(typeof(CommandModule.ContextHandler), obj);
				if (fn != null)
					return (command, context, manager, vhost, resource) => fn(command, context);
			}
			catch {}
			try
			{
				CommandModule.SimpleHandler fn = (CommandModule.SimpleHandler)info.Method.CreateDelegate(typeof(CommandModule.SimpleHandler), obj);
				if (fn != null)
					return (command, context, manager, vhost, resource) => fn(command);
			}
			catch {}
			// Reached only when none of the three delegate types matches the method.
			throw new Exception(string.Format("Unexpected method signature for {0}", info.Method.Name));
		}

		/// <summary>
		/// A completion method must match Action&lt;ClusterCommand, Exception&gt; exactly; any
		/// other signature ends in the exception below.
		/// </summary>
		protected static Action<ClusterCommand, Exception> CreateCompletionDelegate(VirtualHostAppBase obj, MethodInfo mi)
		{
			try
			{
				Action<ClusterCommand, Exception> fn = (Action<ClusterCommand, Exception>)mi.CreateDelegate(typeof(Action<ClusterCommand, Exception>), obj);
				if (fn != null) return fn;
			}
			catch {}
			throw new Exception(string.Format("Unexpected method signature for {0}", mi.Name));
		}

		public UnitState CurrentApplication()
		{
			return appType;
		}

		public bool SupportsSupergroup()
		{
			return canIncludePersonal;
		}

		public bool IsEnabled()
		{
			return isEnabled;
		}

		public virtual ItemWrapper GetPermission(ClusterManager manager, VirtualHost vhost, Resource resource, HostEntry host)
		{
			// Default permission lets the operation proceed; subclasses override this to restrict
			// it.
			return new ItemWrapper(SourceKind.Proceed, "");
		}

		public virtual void ValidateSupergroup(ClusterManager manager, string name, VirtualHost vhost)
		{
			// Checks version2 against every node from EventHandlerEntries, not only the vhost's
			// members; supergroup vhosts are then refused unless canIncludePersonal is set.
			base.SetVersion(EventHandlerEntries(), version2, string.Format("Application '{0}' not supported on member(s), please upgrade", ClusterManager.GetTypeName(appType)));
			if (vhost.IsSupergroup() && !canIncludePersonal)
				throw new CommandException("Application is unsuitable for vhost supergroup, please use a simple vhost");
		}

		public virtual void OnApplicationMoved(ClusterManager manager, VirtualHost oldVhost, Resource oldResource, VirtualHost newVhost, Resource newResource)
		{
		}

		public virtual void UpdateMembers(ClusterManager manager, VirtualHost vhost, Resource resource, VirtualHost targetVhost, IEnumerable<HostEntry> entries)
		{
			// Checks only the nodes named by entries, using version2 and the default failure text.
			this.SyncMembers(manager, version2, entries, null);
		}

		/// <summary>
		/// Resolves entries to node manifests: a Node entry maps directly, and a Group entry is
		/// expanded one level through the vhost of the same name, keeping only its Node members.
		/// Each manifest is removed from remainingNodes once found, so it is checked at most once.
		/// For example, entries {node A, group G = {A, B}} check A and B once each, and names not
		/// in EventHandlerEntries are ignored.
		/// </summary>
		protected void SyncMembers(ClusterManager manager, Version version, IEnumerable<HostEntry> entries, string failMessage = null)
		{
			Dictionary<string, PluginManifest> remainingNodes = new Dictionary<string, PluginManifest>();
			HashSet<PluginManifest> membersToCheck;
			PluginManifest curMember;
			foreach (PluginManifest node in EventHandlerEntries())
				remainingNodes.Add(node.Name, node);

			membersToCheck = new HashSet<PluginManifest>();

			foreach (HostEntry entry in entries)
			{
				switch (entry.GetKind())
				{
				case ObjectKind.Node:
					if (remainingNodes.TryGetValue(entry.GetName(), out curMember))
					{
						remainingNodes.Remove(entry.GetName());
						membersToCheck.Add(curMember);
					}
					break;
				case ObjectKind.Group:
					VirtualHost group;
					if (manager.TryGetVirtualHost(entry.GetName(), out group))
					{
						foreach (HostEntry member in group.GetEntries())
						{
							if (member.GetKind() == ObjectKind.Node && remainingNodes.TryGetValue(member.GetName(), out curMember))
							{
								remainingNodes.Remove(member.GetName());
								membersToCheck.Add(curMember);
							}
						}
					}
					break;
				}
			}
			// A null failMessage falls back to the same upgrade text that ValidateSupergroup uses.
			if (failMessage == null)
				failMessage = string.Format("Application '{0}' not supported on member(s), please upgrade", ClusterManager.GetTypeName(this.appType));
			base.SetVersion(membersToCheck, version, failMessage);
		}

		public virtual void OnMembersChanged(ClusterManager manager, VirtualHost vhost, Resource resource, VirtualHost targetVhost, IEnumerable<HostEntry> entries)
		{
		}

		public virtual IEnumerable<Job> CreateTasks(ClusterManager manager, VirtualHost vhost, Resource resource, DependentCommandIssuer issuer, HostEntry host, IEnumerable<Job> dependencies, bool isLocal, bool canRun, bool isHandled)
		{
			return null;
		}

		/// <summary>
		/// The node list comes from GetIncompatibleNodes, which holds the names of nodes that meet
		/// version2, or null. ProcessResult is set as the processor so the job posts its status
		/// alerts.
		/// </summary>
		public virtual IEnumerable<Job> CreateStartTask(DependentCommandIssuer issuer, ClusterManager manager, VirtualHost vhost, Resource resource, bool force, IEnumerable<Job> dependencies, bool isLocal, bool canRun, bool isHandled)
		{
			Job job = CreateNode(CreateStartCommand(manager, vhost, resource, force), isLocal, GetIncompatibleNodes(issuer));
			job.CanRun = canRun;
			job.IsHandled = isHandled;
			job.Processor = new Job.ProcessHandler(ProcessResult);
			issuer.AddCommand(job, dependencies);
			return new Job[] { job };
		}

		public virtual IEnumerable<Job> CreateStopTask(DependentCommandIssuer issuer, ClusterManager manager, VirtualHost vhost, Resource resource, IEnumerable<Job> dependencies, bool isLocal, bool canRun)
		{
			// Unlike start, stop jobs always have IsHandled set to true.
			Job job = CreateNode(CreateStopCommand(manager, vhost, resource), isLocal, GetIncompatibleNodes(issuer));
			job.CanRun = canRun;
			job.IsHandled = true;
			job.Processor = new Job.ProcessHandler(ProcessResult);
			issuer.AddCommand(job, dependencies);
			return new Job[] { job };
		}

		public virtual IEnumerable<Job> CreateRemoveTask(DependentCommandIssuer issuer, ClusterManager manager, VirtualHost vhost, Resource resource, IEnumerable<Job> dependencies, bool isLocal, bool isHandled)
		{
			// CanRun is left at its default for remove jobs.
			Job job = CreateNode(CreateRemoveCommand(manager, vhost, resource), isLocal, GetIncompatibleNodes(issuer));
			job.IsHandled = isHandled;
			job.Processor = new Job.ProcessHandler(ProcessResult);
			issuer.AddCommand(job, dependencies);
			return new Job[] { job };
		}

		public virtual IEnumerable<VhostConfig> FilterRecords(ClusterManager manager, VirtualHost vhost, Resource resource, IEnumerable<VhostConfig> records)
		{
			return records;
		}

		/// <summary>
		/// Compares the "status" attribute, case-insensitively against "active", with
		/// resource.IsActive(), where a null resource counts as inactive. It writes only when the
		/// two differ and returns true only then. For example, status "ACTIVE" with an inactive
		/// resource becomes "" and the method returns true.
		/// </summary>
		public virtual bool UpdateStatusAttribute(XmlElement element, ClusterManager manager, VirtualHost vhost, Resource resource)
		{
			bool changed = false;
			string status = element.GetAttribute("status");
			bool wasActive = !string.IsNullOrEmpty(status) && status.Equals("active", StringComparison.OrdinalIgnoreCase);
			bool isActive = resource != null && resource.IsActive();
			if (wasActive != isActive)
			{
				element.SetAttribute("status", isActive ? "Active" : "");
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// At least one resource must exist. Added resources go to Update, removed ones to
		/// PlanRemoveWithoutQuorum, and a resource whose vhost name changed goes to
		/// PlanMoveWithoutQuorum. The same resource in the same vhost yields null, meaning no
		/// commands.
		/// </summary>
		public virtual IEnumerable<ClusterCommand> PlanVhostChange(ClusterManager oldManager, VirtualHost oldVhost, Resource oldResource, ClusterManager newManager, VirtualHost newVhost, Resource newResource)
		{
			Trace.Assert(oldResource != null || newResource != null);
			if (oldResource == null && newResource != null)
				return Update(newManager, newVhost, newResource);
			else if (oldResource != null && newResource == null)
				return PlanRemoveWithoutQuorum(oldManager, oldVhost, oldResource);
			else
			{
				Trace.Assert(oldResource.GetName() == newResource.GetName());
				if (oldVhost.GetName() != newVhost.GetName())
					return PlanMoveWithoutQuorum(oldManager, oldVhost, oldResource, newManager, newVhost, newResource);
				return null;
			}
		}

		protected virtual IEnumerable<ClusterCommand> Update(ClusterManager manager, VirtualHost vhost, Resource resource)
		{
			// Only logs a warning; no commands are planned for an addition.
			LogWarningWithSource(3156, "Application {0} in vhost {1} was added while the local node was out of quorum.  This may result in configuration errors.", resource.GetDisplayName(), new object[] { vhost.GetName() });
			return null;
		}

		protected virtual IEnumerable<ClusterCommand> PlanRemoveWithoutQuorum(ClusterManager manager, VirtualHost vhost, Resource resource)
		{
			LogDebugWithSource(3157, "Application {0} in vhost {1} was removed while the local node was out of quorum.  Cleaning up.", resource.GetDisplayName(), new object[] { vhost.GetName() });
			// Cleanup is one remove command built from the old vhost and resource.
			return new ClusterCommand[] { new ClusterCommand(CreateRemoveCommand(manager, vhost, resource)) };
		}

		protected virtual IEnumerable<ClusterCommand> PlanMoveWithoutQuorum(ClusterManager oldManager, VirtualHost oldVhost, Resource oldResource,
			ClusterManager newManager, VirtualHost newVhost, Resource newResource)
		{
			LogDebugWithSource(3158, "Application {0} in vhost {1} was moved to vhost {2} while the local node was out of quorum.  Cleaning up.", oldResource.GetDisplayName(), new object[] { oldVhost.GetName(), newVhost.GetName() });
			CommandMessage stopOldCmd = new CommandMessage();
			// The move is expressed as a rehost command; its two "VHOST\APP" arguments follow the
			// form Report and Send parse.
			stopOldCmd.SetName(string.Format("rehost-{0}", operationName));
			stopOldCmd.GetArguments().Add(string.Format("{0}\\{1}", oldVhost.GetName(), oldResource.GetName()));
			stopOldCmd.GetArguments().Add(string.Format("{0}\\{1}", newVhost.GetName(), newResource.GetName()));
			return new ClusterCommand[] { new ClusterCommand(stopOldCmd) };
		}

		#endregion

		/// <summary>
		/// CreateResult is tried first; if it gives no spec or no vhost name, a spec parsed from
		/// the raw arguments is used with fixed flags.
		/// </summary>
		[CommandAttribute("add")]
		protected virtual void HandleAdd(CommandGroup group)
		{
			PluginInfo spec = CreateResult(group.Connection.Message, true);
			if (spec == null || string.IsNullOrEmpty(spec.Name))
			{
				spec = ParseCommandInfo(group.Connection.Message);
				spec.IsTrusted = true;
				spec.IsBuiltIn = true;
				spec.IsHidden = true;
				spec.InputFormat = AccessFlags.Configure;
			}
			// A callback already supplied by CreateResult is kept; the default applies the
			// application to the vhost under its title and then queues a job built from the
			// command itself.
			if (spec.OnFinished == null)
				spec.OnFinished = (addGroup, manager, vhost, resource, issuer) =>
				{
					Trace.Assert(vhost != null);
					Apply(manager, vhost, CurrentApplication(), spec.Title);
					Job job = CreateNodeFromMessage(addGroup);
					job.Processor = new Job.ProcessHandler(ProcessResult);
					issuer.AddCommand(job, null);
				};

			SendResult(group, spec, false);
		}

		/// <summary>
		/// Handles "remove-&lt;operationName&gt;": it falls back to parsing when the spec lacks a
		/// vhost name or a title, and runs RunRemoveTask when the command finishes.
		/// </summary>
		[CommandAttribute("remove")]
		protected virtual void Enqueue(CommandGroup group)
		{
			PluginInfo spec = CreateResult(group.Connection.Message, true);
			if (!(spec != null && !string.IsNullOrEmpty(spec.Name)) || string.IsNullOrEmpty(spec.Title))
			{
				spec = ParseCommandInfo(group.Connection.Message);
				spec.IsBuiltIn = true;
				spec.IsHidden = true;
				spec.InputFormat = AccessFlags.Configure;
				spec.OutputFormat = AccessFlags.Administer;
			}

			if (spec.OnFinished == null)
				spec.OnFinished = RunRemoveTask;

			SendResult(group, spec, false);
		}

		/// <summary>
		/// Used as the finishing callback for start and stop; once the job completes without error,
		/// the owning scope is marked to notify.
		/// </summary>
		protected virtual void RunAddTask(CommandGroup group, ClusterManager manager, VirtualHost vhost, Resource resource, DependentCommandIssuer issuer)
		{
			Job job = CreateNodeFromMessage(group);
			job.AddCompleted(completed =>
			{
				if (!completed.HasError())
					completed.Owner.Scope.ShouldNotify = true;
			});
			issuer.AddCommand(job, null);
		}

		/// <summary>
		/// Handles "start-&lt;operationName&gt;" through RunAddTask; the fallback spec differs from
		/// stop's only in that IsVisible is not cleared.
		/// </summary>
		[CommandAttribute("start")]
		protected virtual void Notify(CommandGroup group)
		{
			PluginInfo spec = CreateResult(group.Connection.Message, true);
			if (!(spec != null && !string.IsNullOrEmpty(spec.Name)) || string.IsNullOrEmpty(spec.Title))
			{
				spec = ParseCommandInfo(group.Connection.Message);
				spec.IsBuiltIn = true;
				spec.IsHidden = true;
				spec.OutputFormat = AccessFlags.Start;
			}

			if (spec.OnFinished == null)
				spec.OnFinished = RunAddTask;

			SendResult(group, spec, false);
		}

		[CommandAttribute("stop")]
		protected virtual void SendDefault(CommandGroup group)
		{
			PluginInfo spec = CreateResult(group.Connection.Message, true);
			if (!(spec != null && !string.IsNullOrEmpty(spec.Name)) || string.IsNullOrEmpty(spec.Title))
			{
				spec = ParseCommandInfo(group.Connection.Message);
				spec.IsBuiltIn = true;
				spec.IsHidden = true;
				spec.IsVisible = false;
				spec.OutputFormat = AccessFlags.Start;
			}

			if (spec.OnFinished == null)
				spec.OnFinished = RunAddTask;

			SendResult(group, spec, false);
		}

		/// <summary>
		/// Null or empty nodes are skipped. For example, ("x-rehost", "M:APP", "V1", "V2", "n1",
		/// null) gives "action=x-rehost,app=M:APP,vhost=V1,vhost=V2,node=n1".
		/// </summary>
		protected static string BuildActionString(string operation, string appName, string csA, string csB, params string[] nodes)
		{
			StringBuilder sb = new StringBuilder(string.Format("action={0},app={1},vhost={2},vhost={3}", operation, appName, csA, csB));
			foreach (string n in nodes)
			{
				if (!string.IsNullOrEmpty(n))
				{
					sb.Append(",node=");
					sb.Append(n);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Moves an application between vhosts. It validates the arguments, takes locks, updates
		/// the store, builds config and policy edits, and queues rehost jobs: first on the owner of
		/// the old vhost, then on the other members. It waits for the issuer and replies only after
		/// all of that.
		/// </summary>
		[CommandAttribute("rehost")]
		[CommandAttribute("cluster-rehost")]
		protected void Report(CommandGroup group)
		{
			ClusterCommand cmd = group.Connection;
			if (!this.supportsRehost)
				throw new CommandException("Rehost operation is not supported for this application type");

			// USAGE: rehost <Source VHOST>\<APP> <Dest VHOST>\<APP>
			if (cmd.Message.GetArguments().Count < 2)
				throw new CommandException("Usage: {0} <Source VHOST>\\<Appname> <Dest VHOST>\\<Appname>", cmd.Message.GetName());

			string oldVhostName, oldAppName;
			if (!ArgumentParser.TrySplitIdentifier(cmd.Message.GetArguments()[0], out oldVhostName, out oldAppName))
				throw new CommandException("Invalid source application identifier \"{0}\", must be of the form <VHOST>\\<Appname>", cmd.Message.GetArguments()[0]);
			string newVhostName, newAppName;
			if (!ArgumentParser.TrySplitIdentifier(cmd.Message.GetArguments()[1], out newVhostName, out newAppName))
				throw new CommandException("Invalid destination application identifier \"{0}\", must be of the form <VHOST>\\<Appname>", cmd.Message.GetArguments()[1]);

			// require same application name for source and destination
			if (newAppName != oldAppName)
				throw new CommandException("Source application identifier \"{0}\" must specify the same application name as destination application identifier \"{1}\" ({2} != {3})", cmd.Message.GetArguments()[0], cmd.Message.GetArguments()[1], oldAppName, newAppName);

			base.SendMessage(group, oldVhostName, null);

			// When Invoke returns false, the handler returns without running the rehost or
			// replying.
			if (!this.Invoke(group, new object[] { this.GetValue(oldVhostName, true, true), this.GetValue(newVhostName, true, true), LockKeys.Instance }))
				return;

			ReleaseLocks();
			base.Notify(group);

			List<PluginManifest> members = GetNodeManifests(group.Context);
			ClusterManager store = GetAccessChecker();

			VirtualHost oldHost;
			if (!store.TryGetVirtualHost(oldVhostName, out oldHost))
				throw new CommandException("Unknown vhost {0}", oldVhostName);

			VirtualHost newHost;
			if (!store.TryGetVirtualHost(newVhostName, out newHost))
				throw new CommandException("Unknown vhost {0}", newVhostName);

			Resource oldBind;
			if (!oldHost.TryGetResource(CurrentApplication(), oldAppName, out oldBind))
				throw new CommandException("Unknown {0} {1} in vhost {2}", appTypeName, oldAppName, oldHost.GetName());

			// This description also appears in the coordinator log line written below.
			group.Context.Description = "user-initiated rehost application";
			group.Context.InitiatedBy = "user";

			// Checks access and vhost compatibility and records the move in the store before the
			// config document is read.
			RelocateApplication(store, group, oldHost, oldBind, newHost);

			// calculate the updated configuration documents
			XmlDocument transientConfigDoc = GetDocument();

			XmlNode oldVHostNode = transientConfigDoc.DocumentElement.SelectSingleNode(String.Format("vhosts/vhost[@name=\"{0}\"]", oldHost.GetName()));
			string oldVHostValue = oldVHostNode.InnerXml;

			XmlNode newVHostNode = transientConfigDoc.DocumentElement.SelectSingleNode(String.Format("vhosts/vhost[@name=\"{0}\"]", newHost.GetName()));
			string newVHostValue = newVHostNode.InnerXml;

			List<string> configCommands = new List<string>();
			configCommands.Add(String.Format("<replace-contents select=\"vhosts/vhost[@name = &quot;{0}&quot;]\">{1}</replace-contents>", oldHost.GetName(), oldVHostValue));
			configCommands.Add(String.Format("<replace-contents select=\"vhosts/vhost[@name = &quot;{0}&quot;]\">{1}</replace-contents>", newHost.GetName(), newVHostValue));
			CommandMessage configCommand = base.TryAcquireLockSet(configCommands);

			DependentCommandIssuer issuer = new DependentCommandIssuer(group, true);
			PluginManifest localMember = null;
			string myNodeName = null;
			List<string> exceptMyNodeList = new List<string>();
			// The owner of the old vhost becomes the local member, and every other member goes
			// into exceptMyNodeList; when the old vhost has no owner, both stay empty and no
			// lifecycle job is queued.
			if (oldHost.GetOwner() != null)
			{
				myNodeName = oldHost.GetOwner().GetName();
				foreach (PluginManifest member in members)
				{
					if (member.Name == myNodeName) { localMember = member; }
					else exceptMyNodeList.Add(member.Name);
				}
			}

			CommandMessage lifecycleActionCmd = new CommandMessage();
			// "cluster-" is 8 characters, so "cluster-rehost-foo" becomes "rehost-foo" and both
			// entry points send the same command to the nodes.
			lifecycleActionCmd.SetName(cmd.Message.GetName().StartsWith("cluster-") ? cmd.Message.GetName().Substring(8) : cmd.Message.GetName());
			lifecycleActionCmd.GetArguments().Add(cmd.Message.GetArguments()[0]);
			lifecycleActionCmd.GetArguments().Add(cmd.Message.GetArguments()[1]);

			// After a lifecycle job runs, queues the config edit and then a start command for the
			// application, chained in that order; it is set to null after its first use, so only
			// the first lifecycle job gets it.
			Job.ChildSelectorFunc childSelector = (parent, predecessors) =>
			{
				Job configJob = CreateNodeWith(configCommand, null);
				parent.Owner.AddCommand(configJob, predecessors);
				CommandMessage startCommand = CreateStartCommand(store, oldHost, oldBind, false);
				Job startJob = CreateNodeWith(startCommand, null);
				parent.Owner.AddCommand(startJob, new Job[] { configJob });
				return new Job[] { startJob };
			};
			List<Job> dependencies = new List<Job>();
			List<Job> stageJobs = new List<Job>();
			Job lifecycleJob;

			// The owner's job runs first; the other members' job depends on the owner's stage, so
			// they run strictly after it.
			if (localMember != null)
			{
				lifecycleJob = CreateNode(lifecycleActionCmd, false, new string[] { localMember.Name });
				lifecycleJob.ChildSelector = childSelector;
				childSelector = null;
				issuer.AddCommand(lifecycleJob, dependencies);
				stageJobs.Add(lifecycleJob);
			}

			if (exceptMyNodeList.Count > 0)
			{
				if (stageJobs.Count > 0)
				{
					dependencies = stageJobs;
					stageJobs = new List<Job>();
				}
				lifecycleJob = CreateNode(lifecycleActionCmd, false, exceptMyNodeList);
				lifecycleJob.ChildSelector = childSelector;
				childSelector = null;
				issuer.AddCommand(lifecycleJob, dependencies);
				stageJobs.Add(lifecycleJob);
			}

			// Policy edits depend on the last stage of lifecycle jobs and are created with the
			// local flag set.
			string[] policyUpdates = BuildPolicyUpdates(store, CurrentApplication(), oldAppName, oldVhostName, newVhostName);
			if (policyUpdates != null && policyUpdates.Length > 0)
			{
				CommandMessage policyCommand = base.TryAcquireLockSet(policyUpdates);
				Job policyJob = base.CreateNode(policyCommand, true, null);
				issuer.AddCommand(policyJob, stageJobs);
			}

			string newNodeName = newHost.GetOwner() == null ? null : newHost.GetOwner().GetName();

			string addWhoCommandString = BuildActionString(string.Format("{0}-rehost", operationName),
				string.Format("{0}:{1}", appTypeMnemonic, oldAppName), oldVhostName, newVhostName, myNodeName, newNodeName);

			LogDebugWithSource(3122, addWhoCommandString, "Coordinator: Rehosting {0} {1} to vhost {2} ({3})",
				new object[] { appTypeName, oldAppName, newVhostName, group.Context.Description });

			// The local "in progress" alert is posted before the jobs start, and the "complete"
			// alert only after Wait returns.
			AlertMessage action = BuildStartupSpec(lifecycleActionCmd, true);
			if (action != null)
				Bind(group, action);

			group.ShouldNotify = true;
			issuer.Start();
			issuer.Wait(-1, false);

			action = BuildStartupSpec(lifecycleActionCmd, false);
			if (action != null)
				Bind(group, action);

			Publish(issuer, "Rehost failed");

			cmd.Reply(0, new string[] { "Rehost complete" });
		}

		/// <summary>
		/// A suspended application contributes no volume references. The set uses the default
		/// string comparer, so names must match exactly, and the lock is held only for the
		/// membership check.
		/// </summary>
		public virtual IEnumerable<VolumeRef> GetPolicies(ClusterManager manager, VirtualHost vhost, Resource resource)
		{
			lock (syncLock)
			{
				if (suspendedApplications != null &&
					suspendedApplications.Contains(resource.GetName())) return null;
			}

			return BuildPolicies(manager, vhost, resource);
		}

		protected virtual IEnumerable<VolumeRef> BuildPolicies(ClusterManager manager, VirtualHost vhost, Resource resource)
		{
			return null;
		}

		public virtual IEnumerable<IPEndPoint> GetEndpoints(ClusterManager manager, VirtualHost vhost, Resource resource, HostEntry host)
		{
			return null;
		}

		public virtual IEnumerable<string> GetNodes(ClusterManager manager, VirtualHost vhost, Resource resource, HostEntry host)
		{
			return null;
		}

		/// <summary>
		/// Maps each vhost entry name to the lower-cased names returned by each resource's
		/// provider. A Group entry is keyed by the group's own name, and results from its Node
		/// members are merged into that key. Resources whose type has no provider are skipped.
		/// </summary>
		protected static IReadOnlyDictionary<string, ISet<string>> BuildNodeMap(ClusterManager manager, ServiceContainer appLookup)
		{
			Dictionary<string, HashSet<string>> tmp = new Dictionary<string, HashSet<string>>();
			foreach (VirtualHost vh in manager.GetVirtualHosts())
			{
				foreach (Resource app in vh.GetResources().Values)
				{
					IRuleQuery csa = appLookup.GetProviderByKey(app.GetUnitState());
					if (csa == null)
						continue;
					HashSet<string> tmpCsSet;
					IEnumerable<string> tmpCsEnum = null;
					foreach (HostEntry pk in vh.GetEntries())
					{
						switch (pk.GetKind())
						{
						case ObjectKind.Group:
							VirtualHost vh2;
							if (manager.TryGetVirtualHost(pk.GetName(), out vh2))
							{
								foreach (HostEntry pk2 in vh2.GetEntries())
								{
									if (pk2.GetKind() != ObjectKind.Node)
										continue;
									tmpCsEnum = csa.GetNodes(manager, vh, app, pk2);
									// A null result for one group member stops the scan of that
									// group's remaining members.
									if (tmpCsEnum == null)
										break;
									if (!tmp.TryGetValue(pk.GetName(), out tmpCsSet))
									{
										tmpCsSet = new HashSet<string>();
										tmp.Add(pk.GetName(), tmpCsSet);
									}
									foreach (string tmpCs in tmpCsEnum)
										tmpCsSet.Add(tmpCs.ToLower());
								}
							}
							break;
						case ObjectKind.Node:
							tmpCsEnum = csa.GetNodes(manager, vh, app, pk);
							// Here break only leaves the switch, so the next entry is still
							// processed.
							if (tmpCsEnum == null)
								break;
							if (!tmp.TryGetValue(pk.GetName(), out tmpCsSet))
							{
								tmpCsSet = new HashSet<string>();
								tmp.Add(pk.GetName(), tmpCsSet);
							}
							foreach (string tmpCs in tmpCsEnum)
								tmpCsSet.Add(tmpCs.ToLower());
							break;
						}
					}
				}
			}
			// Copied into a new dictionary because Dictionary<string, HashSet<string>> cannot be
			// returned as IReadOnlyDictionary<string, ISet<string>>.
			Dictionary<string, ISet<string>> res = new Dictionary<string, ISet<string>>();
			foreach (KeyValuePair<string, HashSet<string>> kvp in tmp)
				res.Add(kvp.Key, kvp.Value);
			return res;
		}

		/// <summary>
		/// For a trusted request, records the title as suspended and refreshes the mount tracker
		/// for the vhost name; with the default parsing, IsTrusted is set only for commands whose
		/// name starts with "add-".
		/// </summary>
		protected virtual void Route(ClusterCommand command, CommandContext context)
		{
			PluginInfo rqInfo = CreateResult(command.Message, false);
			if (rqInfo == null)
				throw new CommandException("Unrecognized local operation {0}", command.Message.GetText());
			if (string.IsNullOrEmpty(rqInfo.Title))
				throw new CommandException("Missing parameters for {0}", command.Message.GetName());
			if (rqInfo.IsTrusted)
			{
				lock (syncLock)
				{
					if (suspendedApplications == null)
						suspendedApplications = new HashSet<string>();
					suspendedApplications.Add(rqInfo.Title);
				}
				MountTrackerExtensions.RefreshMountTracker(this, rqInfo.Name, null);
			}
		}

		/// <summary>
		/// Passed to Dispatch as the monitor callback. It removes the title and refreshes the mount
		/// tracker only when something was actually removed, and the refresh runs outside the lock.
		/// </summary>
		protected virtual void ResumeApplication(ClusterCommand command, CommandMessage message)
		{
			PluginInfo rqInfo = CreateResult(command.Message, false);
			if (rqInfo == null || string.IsNullOrEmpty(rqInfo.Title)) return;
			if (rqInfo.IsTrusted)
			{
				bool reconfigureMe = false;
				lock (syncLock)
				{
					if (suspendedApplications != null && suspendedApplications.Remove(rqInfo.Title))
					{
						if (suspendedApplications.Count == 0)
							suspendedApplications = null;
						reconfigureMe = true;
					}
				}
				if (reconfigureMe)
					MountTrackerExtensions.RefreshMountTracker(this, rqInfo.Name, null);
			}
		}

		/// <summary>
		/// Send takes the locks and returns false when it cannot, which ends processing. Route runs
		/// before Dispatch, so the application is already suspended when the command is dispatched.
		/// </summary>
		protected override void ProcessCommand(ClusterCommand command, string node, CommandContext context)
		{
			if (!Send(command)) return;

			((CommandModule)this).ReleaseLocks();

			this.Route(command, context);

			this.Dispatch(command, context, new ClusterCommand.MonitorCallback(this.ResumeApplication));
		}

		/// <summary>
		/// Builds rollbacks from the first two arguments: an add is undone by remove, and a start
		/// by stop with stopFirst set. Other commands are left unchanged.
		/// </summary>
		protected override void ConfigureNode(Job job, ref CommandMessage rollback, ref bool stopFirst)
		{
			if (job.Message.GetName() == string.Format("add-{0}", operationName))
			{
				rollback = new CommandMessage();
				rollback.SetName(string.Format("remove-{0}", operationName));
				for (int i = 0; i < 2; i++)
					rollback.GetArguments().Add(job.Message.GetArguments()[i]);
			}
			else if (job.Message.GetName() == string.Format("start-{0}", operationName))
			{
				stopFirst = true;
				rollback = new CommandMessage();
				rollback.SetName(string.Format("stop-{0}", operationName));
				for (int i = 0; i < 2; i++)
					rollback.GetArguments().Add(job.Message.GetArguments()[i]);
			}
		}

		/// <summary>
		/// When a local template exists, posts the "in progress" alert and registers OnJobCompleted
		/// for the "complete" alert; the job is then issued in either case.
		/// </summary>
		protected virtual void ProcessResult(Job job)
		{
			AlertMessage action = BuildStartupSpec(job.Message, true);
			if (action != null)
			{
				Bind(job.Owner.Scope, action);
				job.AddCompleted(new Job.CompletedHandler(OnJobCompleted));
			}
			DependentCommandIssuer.Issue(job);
		}

		/// <summary>
		/// Arguments are the resource's vhost name and its own name, the order ParseCommandInfo and
		/// Send read them in.
		/// </summary>
		public virtual CommandMessage CreateStartCommand(ClusterManager manager, VirtualHost vhost, Resource resource, bool force)
		{
			CommandMessage message = new CommandMessage();
			message.SetName(string.Format("start-{0}", operationName));
			message.GetArguments().Add(resource.GetVhostName());
			message.GetArguments().Add(resource.GetName());
			return message;
		}

		public virtual CommandMessage CreateStopCommand(ClusterManager manager, VirtualHost vhost, Resource resource)
		{
			CommandMessage message = new CommandMessage();
			message.SetName(string.Format("stop-{0}", operationName));
			message.GetArguments().Add(resource.GetVhostName());
			message.GetArguments().Add(resource.GetName());
			return message;
		}

		public virtual CommandMessage CreateRemoveCommand(ClusterManager manager, VirtualHost vhost, Resource resource)
		{
			CommandMessage message = new CommandMessage();
			message.SetName(string.Format("remove-{0}", operationName));
			message.GetArguments().Add(resource.GetVhostName());
			message.GetArguments().Add(resource.GetName());
			return message;
		}

		public virtual void OnStatusChanged(string node, string status, List<string> details)
		{
		}

		public virtual void OnCommandSent(string node, string status, CommandMessage message, List<string> details)
		{
		}

		/// <summary>
		/// Dictionary.Add throws if the same action is registered twice.
		/// </summary>
		protected void RegisterMessages(string action, string localMessage, string remoteMessage)
		{
			messageTemplates.Add(new Tuple<string, bool>(action, true), localMessage);
			messageTemplates.Add(new Tuple<string, bool>(action, false), remoteMessage);
		}

		/// <summary>
		/// {{0}} is escaped, so a template keeps a literal {0} for BuildStartupSpec to fill; for
		/// example, mnemonic "M" stores "M {0} is starting" for "start-" + operationName.
		/// </summary>
		protected void FindLocalCommand(string mnemonic)
		{
			RegisterMessages(string.Format("add-{0}", operationName),
				string.Format("{0} {{0}} is being virtualized", mnemonic),
				string.Format("{0} {{0}} virtualization complete", mnemonic));
			RegisterMessages(string.Format("remove-{0}", operationName),
				string.Format("{0} {{0}} is being devirtualized", mnemonic),
				string.Format("{0} {{0}} devirtualization complete", mnemonic));
			RegisterMessages(string.Format("start-{0}", operationName),
				string.Format("{0} {{0}} is starting", mnemonic),
				string.Format("{0} {{0}} start complete", mnemonic));
			RegisterMessages(string.Format("stop-{0}", operationName),
				string.Format("{0} {{0}} is stopping", mnemonic),
				string.Format("{0} {{0}} stop complete", mnemonic));
			RegisterMessages(string.Format("rehost-{0}", operationName),
				string.Format("{0} {{0}} is being rehosted", mnemonic),
				string.Format("{0} {{0}} rehost complete", mnemonic));
		}

		/// <summary>
		/// For example, mnemonic "M" with appName "app" gives "M:APP".
		/// </summary>
		protected string FindClientCommand(string appName)
		{
			return string.Format("{0}:{1}", appTypeMnemonic, appName.ToUpper());
		}

		protected void RefreshVolumeMonitor(Job job)
		{
			CommandMessage message = new CommandMessage();
			message.SetName("refresh-volmonitor-applications");
			Job refresh = base.CreateNode(message, true, null);
			refresh.IsHandled = true;
			job.Owner.AddCommand(refresh, new Job[] { job });
		}

		/// <summary>
		/// Needs at least two arguments: vhost name first, application title second, both
		/// upper-cased.
		/// </summary>
		private PluginInfo ParseCommandInfo(CommandMessage arg)
		{
			if (arg.GetArguments().Count < 2)
				throw new CommandException("Incomplete parameters");
			PluginInfo rqInfo = new PluginInfo();
			rqInfo.Name = arg.GetArguments()[0].ToUpper();
			rqInfo.Title = arg.GetArguments()[1].ToUpper();
			rqInfo.Identifier = FindClientCommand(rqInfo.Title);
			rqInfo.Source = CurrentApplication();
			rqInfo.IsTrusted = arg.GetName().StartsWith("add-");
			return rqInfo;
		}

		/// <summary>
		/// allowEmptyAppName is ignored; every call parses the arguments the same way.
		/// </summary>
		protected override PluginInfo CreateResult(CommandMessage arg, bool allowEmptyAppName = false)
		{
			return ParseCommandInfo(arg);
		}

		/// <summary>
		/// Takes the locks for the command: the target vhost and the application, plus Shared.
		/// Commands with fewer than two arguments or unsplittable rehost identifiers take Exclusive
		/// plus Shared instead. Rehost locks both the source and the destination vhost.
		/// </summary>
		protected bool Send(ClusterCommand command)
		{
			string vhostName, appName;
			bool lifecycleFlag;
			PluginInfo rqInfo = CreateResult(command.Message, false);
			string verb = command.Message.GetName().ToLower();
			if (rqInfo != null && !string.IsNullOrEmpty(rqInfo.Identifier))
			{
				vhostName = rqInfo.Name;
				appName = rqInfo.Title;
				lifecycleFlag = TryAcquireLocks(new Condition[] { LockKeys.ForVhost(vhostName, false), LockKeys.ForApplication(CurrentApplication(), appName, true), LockKeys.Shared });
			}
			else
			{
				if (command.Message.GetArguments().Count < 2) return TryAcquireLocks(new Condition[] { LockKeys.Exclusive, LockKeys.Shared });
				if (verb == string.Format("rehost-{0}", operationName))
				{
					string newVhost, newApp;
					// rehost has special handling because identifiers are specified differently
					if (!ArgumentParser.TrySplitIdentifier(command.Message.GetArguments()[0], out vhostName, out appName) ||
						!ArgumentParser.TrySplitIdentifier(command.Message.GetArguments()[1], out newVhost, out newApp))
						return TryAcquireLocks(new Condition[] { LockKeys.Exclusive, LockKeys.Shared });
					lifecycleFlag = TryAcquireLocks(new Condition[] { LockKeys.ForVhost(vhostName, false), LockKeys.ForVhost(newVhost, false), LockKeys.ForApplication(CurrentApplication(), appName, true), LockKeys.Shared });
				}
				else
				{
					vhostName = command.Message.GetArguments()[0].ToUpper();
					appName = command.Message.GetArguments()[1].ToUpper();
					lifecycleFlag = TryAcquireLocks(new Condition[] { LockKeys.ForVhost(vhostName, false), LockKeys.ForApplication(CurrentApplication(), appName, true), LockKeys.Shared });
				}
			}

			// After a successful lock for any command except stop, triggers ActionBinding.Refresh
			// for the application.
			if (lifecycleFlag && verb != string.Format("stop-{0}", operationName) && !string.IsNullOrEmpty(appName))
				ExtensionLoader.GetDefault().Trigger<ActionBinding>(ActionBinding.Refresh, new object[] { CurrentApplication(), appName });
			return lifecycleFlag;
		}

		/// <summary>
		/// Returns the names of nodes that meet version2, but only when at least one node needs an
		/// update. For example, nodes A (current) and B (old) give ["A"], while all current nodes
		/// or a null version2 give null.
		/// </summary>
		protected string[] GetIncompatibleNodes(DependentCommandIssuer issuer)
		{
			if (version2 != null)
			{
				List<string> selectStrings = new List<string>();
				bool newcluster = false;
				foreach (PluginManifest c in GetNodeManifests(issuer.Context))
				{
					if (!c.NeedsUpdate(version2))
						selectStrings.Add(c.Name);
					else
						newcluster = true;
				}
				if (!newcluster)
					selectStrings = null;

				if (selectStrings != null)
					return selectStrings.ToArray();
			}
			return null;
		}

		/// <summary>
		/// Hides the base method, so only calls made through this type set ProcessResult as the
		/// job's processor.
		/// </summary>
		protected Job CreateNodeFromMessage(CommandGroup group)
		{
			Job job = base.CreateNodeFromMessage(group);
			job.Processor = new Job.ProcessHandler(ProcessResult);
			return job;
		}

		/// <summary>
		/// Checks Administer access on both vhosts and the resource. It refuses a move into the
		/// same vhost or across the supergroup boundary, applies the request to the new vhost and
		/// then calls OnApplicationMoved.
		/// </summary>
		protected void RelocateApplication(ClusterManager manager, CommandGroup group, VirtualHost oldHost, Resource resource, VirtualHost newHost)
		{
			ScheduleMessage(oldHost, group, AccessFlags.Administer, manager, false);
			ScheduleMessage(newHost, group, AccessFlags.Administer, manager, false);
			ScheduleMessage(resource, group, AccessFlags.Administer, manager, false);
			if (oldHost.GetName() == newHost.GetName())
				throw new CommandException("Application {0} is already part of vhost {1}", resource.GetDisplayName(), newHost.GetName());
			if (oldHost.IsSupergroup() != newHost.IsSupergroup())
				throw new CommandException("Refusing to relocate application {0} to vhost {1} because that vhost is{2} an exvhost", resource.GetDisplayName(), newHost.GetName(), newHost.IsSupergroup() ? "" : " not");
			ApplyRequest(manager, newHost, resource.GetUnitState(), resource.GetName(), oldHost.GetName());
			// The same resource is passed for both the old and the new resource arguments.
			OnApplicationMoved(manager, oldHost, resource, newHost, resource);
		}

		/// <summary>
		/// Retargets matching policies, compared case-insensitively by type and application name. A
		/// policy bound to the old vhost always moves. A default policy (null vhost) moves only if
		/// no other vhost hosts the application; this is checked once, on the first default policy.
		/// The new vhost name is written upper-cased.
		/// </summary>
		protected string[] BuildPolicyUpdates(ClusterManager manager, UnitState unitState, string appName, string oldVhostName, string newVhostName)
		{
			List<string> commands = new List<string>();

			bool checkedDefault = false;
			bool isOnlyHost = false;
			foreach (ResourceFilter pol in manager.GetFilters())
			{
				if (pol.GetUnitState() != unitState ||
					!pol.GetAppName().Equals(appName, StringComparison.OrdinalIgnoreCase))
					continue;
				if (pol.GetVhostName() == null)
				{
					if (!checkedDefault)
					{
						checkedDefault = true;
						isOnlyHost = true;
						Resource existing;
						foreach (VirtualHost vh in manager.GetVirtualHosts())
						{
							if (!vh.GetName().Equals(oldVhostName, StringComparison.OrdinalIgnoreCase) && vh.TryGetResource(unitState, appName, out existing))
							{
								isOnlyHost = false;
								break;
							}
						}
					}
					if (!isOnlyHost)
						continue;
				}
				else if (!pol.GetVhostName().Equals(oldVhostName, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				commands.Add("<set-attribute select=\"policies/policy[@id = &quot;" + pol.GetId() + "&quot;]\" name=\"vhost\" value=\"" + newVhostName.ToUpper() + "\" />");
			}

			return commands.ToArray();
		}

		/// <summary>
		/// Builds a status alert from the template for (command name, local flag). For example,
		/// mnemonic "M", vhost "V1" and title "APP" give the key "V1\M:APP"; with mnemonic "SQL",
		/// the key has no prefix.
		/// </summary>
		protected AlertMessage BuildStartupSpec(CommandMessage cmd, bool local_or_cluster)
		{
			string id;
			if (!messageTemplates.TryGetValue(new Tuple<string, bool>(cmd.GetName(), local_or_cluster), out id))
				return null;
			PluginInfo rqInfo = CreateResult(cmd, false);
			if (rqInfo == null || string.IsNullOrEmpty(rqInfo.Title)) return null;

			string appkey = rqInfo.Title;
			if (appTypeMnemonic != "SQL")
				appkey = string.Format("{0}:{1}", appTypeMnemonic, appkey);
			if (!string.IsNullOrEmpty(rqInfo.Name))
				appkey = string.Format("{0}\\{1}", rqInfo.Name, appkey);

			// The fourth argument is -1 for the local "in progress" alert and 0 for the "complete"
			// alert.
			return new AlertMessage(((CommandModule)this).NodeName(), "APPSTARTUP", appkey, (local_or_cluster ? -1 : 0), string.Format(id, rqInfo.Title));
		}

		/// <summary>
		/// Resolves the vhost and the application from the arguments and checks Operate access. If
		/// another node owns the vhost, it relays a copy of the command and returns; otherwise it
		/// runs the handler. An exception goes to onError when one is given and is rethrown
		/// otherwise.
		/// </summary>
		private void InvokeHandler(ClusterCommand command, CommandContext context, bool flag, CommandHandler handler, Action<ClusterCommand, Exception> onError)
		{
			try
			{
				ClusterManager manager = GetAccessChecker();
				VirtualHost configHost;
				Resource resource;
				PluginInfo rqInfo = CreateResult(command.Message, false);
				if (string.IsNullOrEmpty(rqInfo.Name) ||
					string.IsNullOrEmpty(rqInfo.Identifier))
					throw new CommandException("Incomplete parameters");

				if (!manager.TryGetVirtualHost(rqInfo.Name, out configHost))
					throw new CommandException("Unknown virtual host");

				if (!configHost.TryGetResource(CurrentApplication(), rqInfo.Title, out resource))
					throw new CommandException("Unknown application");

				ScheduleOperation(resource, command, context, AccessFlags.Operate, manager, false);

				HostEntry owner = manager.GetHostEntry(configHost, null);
				if (owner != null && owner.GetKind() == ObjectKind.Node &&
					!owner.GetName().Equals(((CommandModule)this).NodeName(), StringComparison.OrdinalIgnoreCase))
				{
					// A non-empty id is replaced by one derived from it, so the relayed copy does
					// not reuse the original id.
					CommandMessage forwarded = command.Message.Clone();
					if (!forwarded.GetId().Equals(Guid.Empty))
						forwarded.SetId(GuidFormatter.Derive(forwarded.GetId()));
					((CommandModule)this).Relay(owner.GetName(), forwarded, command, context, flag);
					return;
				}

				handler(command, context, manager, configHost, resource);
			}
			catch (Exception e)
			{
				if (onError != null) onError(command, e);
				else throw;
			}

			// Also runs after onError has handled an exception, so the handler or the completion
			// method must complete the command.
			if (command.IsPending())
				throw new Exception(string.Format("Command {0} not completed by handler", command.Message.GetName()));
		}

		/// <summary>
		/// The finishing callback for remove: it updates the store first and then queues a remove
		/// job with no dependencies.
		/// </summary>
		private void RunRemoveTask(CommandGroup group, ClusterManager manager, VirtualHost vhost, Resource resource, DependentCommandIssuer issuer)
		{
			Trace.Assert(vhost != null);
			Trace.Assert(resource != null);
			Trace.Assert(resource.GetUnitState() == appType);

			base.Update(manager, vhost, resource);

			CreateRemoveTask(issuer, manager, vhost, resource, null, false, false);
		}

		/// <summary>
		/// Registered by ProcessResult only when a local template existed; it posts the matching
		/// "complete" alert.
		/// </summary>
		private void OnJobCompleted(Job job)
		{
			AlertMessage action = BuildStartupSpec(job.Message, false);
			if (action != null)
				Bind(job.Owner.Scope, action);
		}

		/// <summary>
		/// AllowMultiple lets one method serve several verbs, as Report does for "rehost" and
		/// "cluster-rehost".
		/// </summary>
		[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
		protected class CommandAttribute : Attribute
		{
			public string Name;
			public bool LocalPassThrough;

			public CommandAttribute(string name)
			{
				Name = name;
				LocalPassThrough = true;
			}
		}

		/// <summary>
		/// Key is the client command name; the method must match one of the three signatures
		/// CreateHandlerDelegate accepts.
		/// </summary>
		[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
		protected class HandlerAttribute : Attribute
		{
			public string Key;

			public HandlerAttribute(string key)
			{
				Key = key;
			}
		}

		/// <summary>
		/// Pairs with the HandlerAttribute that has the same key; the method must match
		/// Action&lt;ClusterCommand, Exception&gt;.
		/// </summary>
		[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
		protected class CompletionAttribute : Attribute
		{
			public string Key;

			public CompletionAttribute(string key)
			{
				Key = key;
			}
		}

		/// <summary>
		/// Full handler signature; InvokeHandler resolves the manager, vhost and resource before
		/// calling it.
		/// </summary>
		public delegate void CommandHandler(ClusterCommand command, CommandContext context, ClusterManager manager, VirtualHost vhost, Resource resource);
	}
}
