/*
 * Builds a registry, by reflection, of command, client-command, event and hook methods found on
 * each concrete CommandModule subclass in the executing assembly. The static constructor runs
 * Initialize once and then drains any actions queued through RunOrQueue. Initialize builds a
 * throwaway instance of each module type to scan it, and fills local tables that are published to
 * the static fields only at the end. Lookups, handler factories and FireHook/CollectHook then read
 * those tables and bind methods to live module instances that the caller resolves. The
 * AuthServices types add a plugin manifest with compatibility checks and a job object whose
 * Processor, ReadyCheck and events drive one dependent command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Xml;
using Policy;
using Cluster;
using AuthServices;
using ClusterManagement;

namespace Commands {
 abstract partial class CommandModule:IDisposable,ILogger {
  public delegate void SimpleHandler(ClusterCommand message);
  public delegate void ContextHandler(ClusterCommand message, CommandContext context);
  public delegate void FullHandler(ClusterCommand message, CommandContext context, bool flag);
  public delegate void MessageHandler(CommandMessage message);
  public delegate void NamedHandler(ClusterCommand message, string name, CommandContext context);
  /// <summary>
  /// Builds a FullHandler bound to a given module instance; Initialize sets one only on client
  /// commands whose TargetNameParameter is zero or more.
  /// </summary>
  public delegate FullHandler HandlerFactory(CommandModule module, CommandInfo info);
  /// <summary>
  /// One hook method found during the scan; Initialize groups these by enum type and id, and
  /// FireHook/CollectHook run them in ascending Priority2 order.
  /// </summary>
  private class HookInfo {
   public object Hook;
   public int HookId;
   public Type HookEnumType;
   public Type OwnerType;
   public MethodInfo Method;
   public int Priority2;
   public HookInfo(object hook, Type ownerType, MethodInfo method, int priority) {
    this.Hook = hook;
    // Unboxing to int throws InvalidCastException unless the hook enum's underlying type is int,
    // so a hook on a byte- or long-based enum fails the scan.
    this.HookId = (int)hook;
    this.HookEnumType = hook.GetType();
    this.OwnerType = ownerType;
    this.Method = method;
    this.Priority2 = priority;
   }
  };
  /// <summary>
  /// Filled once by Initialize and then only changed by TryAddLocalCommand and TryAddClientCommand;
  /// keys are the attribute names.
  /// </summary>
  static Dictionary<string, CommandInfo> clientCommands;
  static Dictionary<string, CommandInfo> localCommands;
  static Dictionary<string, CommandInfo> syncCommands;
  static Dictionary<string, CommandInfo> eventHandlers;
  static Dictionary<UnitState, Type> hookTypes;
  static Dictionary<string, Type> aliasTypes;
  static Type[] allTypes;
  /// <summary>
  /// Per hook enum type, an array indexed by the enum's int value, each slot holding that id's
  /// hooks sorted by priority (empty when none). Initialize also treats a non-null value as
  /// "already initialized", which is why it is assigned last.
  /// </summary>
  static Dictionary<Type, HookInfo[][]> hooks;
  static object pendingLock;
  /// <summary>
  /// Non-null only while the static constructor is running; the constructor sets it to null once
  /// the queue is drained.
  /// </summary>
  static List<Action> pendingActions;
  /// <summary>
  /// While the static constructor is still running, queues the action to run after Initialize;
  /// afterwards runs it at once on the caller's thread. The lock makes the null check and the Add
  /// atomic with respect to the drain loop.
  /// </summary>
  protected static void RunOrQueue(Action action) {
   lock(pendingLock) {
    if (pendingActions != null) {
     pendingActions.Add(action);
     return;
    }
   }
   action();
  }
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class CommandAttribute: Attribute {
   public string Name;
   public bool IsSyncCommand;
   public CommandAttribute(string name) {
    this.Name = name;
   }
  };
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class ClientCommandAttribute: Attribute {
   public string Name;
   /// <summary>
   /// Index into the command's argument list that names the target node; -1, the default, turns
   /// routing off.
   /// </summary>
   public int TargetNameParameter;
   public bool DisallowRemote;
   public ClientCommandAttribute(string name) {
    this.Name = name;
    TargetNameParameter = -1;
   }
  };
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class EventAttribute: Attribute {
   public string Name;
   public EventAttribute(string name) {
    this.Name = name;
   }
  };
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
  public class HookAttribute: Attribute {
   public object HookType;
   /// <summary>
   /// Lower values run earlier; ties keep no order the code guarantees.
   /// </summary>
   public int Priority;
   public HookAttribute(object hookType) {
    if (!hookType.GetType().IsEnum) throw new ArgumentException("Hook type must be an enum");
    this.HookType = hookType;
    Priority = 0;
   }
  };
  /// <summary>
  /// Each lookup returns null, not an exception, for an unknown name.
  /// </summary>
  internal static CommandInfo FindLocalCommand(string name) {
   CommandInfo info;
   if (localCommands.TryGetValue(name, out info)) return info;
   return null;
  }
  internal static CommandInfo FindClientCommand(string name) {
   CommandInfo info;
   if (clientCommands.TryGetValue(name, out info)) return info;
   return null;
  }
  internal static CommandInfo FindSyncCommand(string name) {
   CommandInfo info;
   if (syncCommands.TryGetValue(name, out info)) return info;
   return null;
  }
  internal static CommandInfo FindEventHandler(string name) {
   CommandInfo info;
   if (eventHandlers.TryGetValue(name, out info)) return info;
   return null;
  }
  internal static IEnumerable<KeyValuePair<string, CommandInfo>> LocalCommandEntries => localCommands;
  internal static IEnumerable<KeyValuePair<string, CommandInfo>> ClientCommandEntries => clientCommands;
  internal static IEnumerable<KeyValuePair< string, CommandInfo>> SyncCommandEntries => syncCommands;
  internal static IEnumerable<KeyValuePair<string, CommandInfo>> EventHandlerEntries => eventHandlers;
  internal static IReadOnlyDictionary<UnitState, Type> HookTypes => hookTypes;
  internal static IReadOnlyDictionary<string, Type> AliasTypes => aliasTypes;
  internal static IEnumerable< Type> AllTypes => allTypes;
  internal class CommandInfo {
   public Type OwnerType;
   public MethodInfo Method;
   public HandlerFactory Factory;
   public CommandInfo(Type ownerType, MethodInfo method) {
    this.OwnerType = ownerType;
    Method = method;
   }
   public CommandInfo(Type ownerType, SimpleHandler handler):this(ownerType, handler.GetMethodInfo()) {
   }
   public CommandInfo(Type ownerType, ContextHandler handler):this(ownerType, handler.GetMethodInfo()) {
   }
   public CommandInfo(Type ownerType, NamedHandler handler):this(ownerType, handler.GetMethodInfo()) {
   }
  };
  /// <summary>
  /// Tries each public constructor with zero or one parameter, passing null for the single
  /// argument, so a module built here has a null Host. A later matching constructor replaces an
  /// earlier result; an instance that is not a TModule is disposed. Returns null when no
  /// constructor fits.
  /// </summary>
  protected static TModule CreateModule<TModule>(Type type) where TModule: class {
   TModule result = default(TModule);
   foreach(var constructor in type.GetConstructors()) {
    CommandModule module = null;
    switch (constructor.GetParameters().Length) {
    case 0:
     module = (CommandModule)constructor.Invoke(new object[0]);
     break;
    case 1:
     module = (CommandModule)constructor.Invoke(new object[1]);
     break;
    }
    if (module != null) {
     result = module as TModule;
     if (result == null) module.Dispose();
    }
   }
   return result;
  }
  /// <summary>
  /// Safe to call again: a second call returns at once because hooks is only set at the very end.
  /// Throws if a command name repeats, which the static constructor catches.
  /// </summary>
  public static void Initialize() {
   if (hooks != null) return;
   Dictionary<string, CommandInfo> local = new Dictionary<string, CommandInfo>();
   Dictionary<string, CommandInfo> client = new Dictionary<string, CommandInfo>();
   Dictionary<string, CommandInfo> sync = new Dictionary<string, CommandInfo>();
   Dictionary<string, CommandInfo> events = new Dictionary<string, CommandInfo>();
   Dictionary<UnitState, Type> states = new Dictionary<UnitState, Type>();
   Dictionary<string, Type> aliases = new Dictionary<string, Type>();
   List<Type> types = new List<Type>();
   Dictionary<Type, Dictionary<int, List<HookInfo>>> hookMap = new Dictionary<Type, Dictionary<int, List<HookInfo>>>();
   Dictionary<Type, Dictionary<int, Type>> hookValueTypes = new Dictionary<Type, Dictionary<int, Type>>();
   foreach(var type in Assembly.GetExecutingAssembly().GetTypes()) {
    // Only concrete subclasses are scanned; a type with no usable constructor is skipped and not
    // added to allTypes.
    if (type.IsAbstract || !type.IsSubclassOf(typeof(CommandModule))) continue;
    CommandModule module = null;
    try {
     module = CreateModule<CommandModule>(type);
     if (module == null) continue;
     types.Add(type);
     var current = type;
     // Walks from the module type up through its base types to CommandModule itself, so
     // attribute-marked methods on base classes are registered under the derived type.
     while (true) {
      foreach(var method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
       foreach(var attribute in method.GetCustomAttributes()) {
        CommandAttribute command = attribute as CommandAttribute;
        if (command != null) {
         // Duplicates are only an error at the most-derived level; at base levels a name already
         // taken is silently skipped, so a derived declaration wins over an inherited one. The
         // tables are shared across all module types, so the same name on two module types also
         // throws.
         if (current == type) {
          if (!command.IsSyncCommand && local.ContainsKey(command.Name)) throw new Exception(string.Format("Local command {0} defined multiple times in type {1}", command.Name, type.Name));
          if (command.IsSyncCommand && sync.ContainsKey(command.Name)) throw new Exception(string.Format("Sync command {0} defined multiple times in type {1}", command.Name, type.Name));
         }
         CommandInfo commandInfo = new CommandInfo(type, method);
         // A CommandAttribute goes to either the local or the sync table according to
         // IsSyncCommand, never both.
         if (!command.IsSyncCommand && !local.ContainsKey(command.Name)) {
          module.RegisterHandler(commandInfo, command.Name, typeof(SimpleHandler), typeof(ContextHandler), typeof(NamedHandler));
          local.Add(command.Name, commandInfo);
         }
         if (command.IsSyncCommand && !sync.ContainsKey(command.Name)) {
          module.RegisterHandler(commandInfo, command.Name, typeof(SimpleHandler), typeof(ContextHandler), typeof(NamedHandler));
          sync.Add(command.Name, commandInfo);
         }
        }
        var clientCommand = attribute as ClientCommandAttribute;
        if (clientCommand != null) {
         if (current == type && client.ContainsKey(clientCommand.Name)) throw new Exception(string.Format("Client command {0} defined multiple times in type {1}", clientCommand.Name, type.Name));
         CommandInfo clientInfo = new CommandInfo(type, method);
         if (!client.ContainsKey(clientCommand.Name)) {
          module.RegisterHandler(clientInfo, clientCommand.Name, typeof(SimpleHandler), typeof(ContextHandler), typeof(FullHandler));
          // With routing on, the factory binds the method via CreateHandler and wraps it so
          // RouteToTarget decides at call time whether to run locally or relay.
          if (clientCommand.TargetNameParameter >= 0) clientInfo.Factory = (owner, target) => {
           FullHandler handler = CreateHandler(owner, target, clientCommand.Name);
           return (message, context, flag) => {
            owner.RouteToTarget(message, context, flag, clientCommand.TargetNameParameter, handler);
           };
          };
          client.Add(clientCommand.Name, clientInfo);
         }
        }
        var eventAttribute = attribute as EventAttribute;
        // An event name is skipped when a local command already uses it.
        if (eventAttribute != null && !local.ContainsKey(eventAttribute.Name)) {
         CommandInfo eventInfo = new CommandInfo(type, method);
         module.RegisterHandler(eventInfo, eventAttribute.Name, typeof(MessageHandler));
         events.Add(eventAttribute.Name, eventInfo);
        }
        var hookAttribute = attribute as HookAttribute;
        if (hookAttribute != null) {
         var hook = new HookInfo(hookAttribute.HookType, type, method, hookAttribute.Priority);
         // Hooks are grouped two levels deep: first by enum type, then by the enum value as int.
         module.RegisterHook(hook, hookValueTypes);
         Dictionary<int, List<HookInfo>> byId;
         if (!hookMap.TryGetValue(hook.HookEnumType, out byId)) {
          byId = new Dictionary<int, List<HookInfo>>();
          hookMap.Add(hook.HookEnumType, byId);
         }
         List<HookInfo> hookList;
         if (!byId.TryGetValue(hook.HookId, out hookList)) {
          hookList = new List<HookInfo>();
          byId.Add(hook.HookId, hookList);
         }
         hookList.Add(hook);
        }
       }
      }
      // Stops after scanning CommandModule itself so System.Object's methods are never examined.
      if (current == typeof(CommandModule)) break;
      else current = current.BaseType;
     }
     var ruleQuery = module as IRuleQuery;
     // A zero value from CurrentApplication means no state is claimed; a second module claiming
     // the same non-zero state makes Add throw.
     if (ruleQuery != null && ruleQuery.CurrentApplication() != 0) states.Add(ruleQuery.CurrentApplication(), type);
     var ruleSet = module as IRuleSet;
     if (ruleSet != null && ruleSet.A() != null) {
      foreach(var alias in ruleSet.A()) aliases.Add(alias, type);
     }
    }
    finally {
     // The scan instance exists only for reflection and registration and is disposed even when the
     // scan throws.
     if (module != null) module.Dispose();
    }
   }
   // Turns each id map into a dense array: ids {1, 3} give a table of length 4 where slots 0 and 2
   // hold empty arrays.
   var sortedHooks = new Dictionary<Type, HookInfo[][]>();
   foreach(var entry in hookMap) {
    var byId = entry.Value;
    int maxId = 0;
    foreach(int id in entry.Value.Keys) {
     Trace.Assert(maxId >= 0);
     if (maxId < id) maxId = id;
    }
    var table = new HookInfo[maxId + 1][];
    for (int index = 0; index < table.Length; index++) {
     List<HookInfo> hookList;
     if (!byId.TryGetValue(index, out hookList))
      table[index] = new HookInfo[0];
     else {
      hookList.Sort((left, right) => left.Priority2.CompareTo(right.Priority2));
      table[index] = hookList.ToArray();
     }
    }
    sortedHooks.Add(entry.Key, table);
   }
   // Everything is published only after the whole scan succeeded, so a failed scan leaves the
   // fields null rather than partly filled.
   localCommands = local;
   clientCommands = client;
   syncCommands = sync;
   eventHandlers = events;
   hookTypes = states;
   aliasTypes = aliases;
   allTypes = types.ToArray();
   hooks = sortedHooks;
  }
  /// <summary>
  /// Tries the widest signature first: FullHandler, then ContextHandler, then SimpleHandler.
  /// CreateDelegate throws on a mismatch, which is swallowed so the next shape can be tried;
  /// narrower handlers are wrapped and ignore the extra arguments. Throws with the method and
  /// action names when no shape fits.
  /// </summary>
  public static FullHandler CreateHandler(CommandModule module, CommandInfo info, string action) {
   try {
    FullHandler full = (FullHandler)info.Method.CreateDelegate(typeof(FullHandler), module);
    if (full != null) return full;
   }
   catch {}
   try {
    ContextHandler withContext = (ContextHandler)info.Method.CreateDelegate(typeof(ContextHandler), module);
    if (withContext != null) return (ClusterCommand message, CommandContext context, bool flag) => {
     withContext(message, context);
    };
   }
   catch {}
   try {
    SimpleHandler simple = (SimpleHandler)info.Method.CreateDelegate(typeof(SimpleHandler), module);
    if (simple != null) return (ClusterCommand message, CommandContext context, bool flag) => {
     simple(message);
    };
   }
   catch {}
   throw new Exception(string.Format("Unexpected method signature for {0} (action: {1})", info.Method.Name, action));
  }
  /// <summary>
  /// Same fallback as CreateHandler but for the NamedHandler shape; wrapped handlers drop the name
  /// argument.
  /// </summary>
  public static NamedHandler CreateNamedHandler(CommandModule module, CommandInfo info, string action) {
   try {
    NamedHandler named = (NamedHandler)info.Method.CreateDelegate(typeof(NamedHandler), module);
    if (named != null) return named;
   }
   catch {}
   try {
    ContextHandler withContext = (ContextHandler)info.Method.CreateDelegate(typeof(ContextHandler), module);
    if (withContext != null) return (ClusterCommand message, string name, CommandContext context) => {
     withContext(message, context);
    };
   }
   catch {}
   try {
    SimpleHandler simple = (SimpleHandler)info.Method.CreateDelegate(typeof(SimpleHandler), module);
    if (simple != null) return (message, name, context) => {
     simple(message);
    };
   }
   catch {}
   throw new Exception(string.Format("Unexpected method signature for {0} (action: {1})", info.Method.Name, action));
  }
  protected void RegisterHandler(CommandInfo info, string name, params Type[] delegates_allowed) {}
  void RegisterHook(HookInfo hook, Dictionary<Type, Dictionary<int, Type>> valueTypes) {}
  /// <summary>
  /// Requires the static tables to exist; returns false and leaves the table unchanged when the
  /// name is already taken, though RegisterHandler still runs first.
  /// </summary>
  internal static bool TryAddLocalCommand(CommandModule module, string name, CommandInfo info) {
   module.RegisterHandler(info, name, typeof(SimpleHandler), typeof(ContextHandler), typeof(NamedHandler));
   if (localCommands.ContainsKey(name)) return false;
   localCommands.Add(name, info);
   return true;
  }
  internal static bool TryAddClientCommand(CommandModule module, string name, CommandInfo info) {
   module.RegisterHandler(info, name, typeof(SimpleHandler), typeof(ContextHandler), typeof(FullHandler));
   if (clientCommands.ContainsKey(name)) return false;
   clientCommands.Add(name, info);
   return true;
  }
  /// <summary>
  /// Runs every hook registered for this enum value, in priority order, on the module instance that
  /// resolve returns for each owner type; owners that resolve to null are skipped.
  /// </summary>
  public static void FireHook<THook>(THook hook, Func<Type, CommandModule> resolve, params object[] args) {
   HookInfo[][] table;
   // Same int-underlying-type requirement as HookInfo; the box then unbox is what lets a generic
   // enum be cast to int.
   int id = (int)(object)hook;
   // An enum type with no hooks, or a value beyond the highest registered id, is a no-op.
   if (!hooks.TryGetValue(typeof(THook),out table) || !(table.Length > id)) return;
   HookInfo[] entries = table[id];
   if (entries == null || entries.Length == 0) return;
   foreach(var entry in entries) {
    CommandModule module = resolve(entry.OwnerType);
    if (module != null) {
     try {
      entry.Method.Invoke(module, args);
     }
     catch(TargetInvocationException ex) {
      // Rethrows the hook's own exception with its original stack trace; any remaining hooks for
      // this id do not run.
      ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
     }
    }
   }
  }
  /// <summary>
  /// Returns a filled list rather than a lazy sequence, so every hook runs during this call, not
  /// when the result is enumerated. Each return value is cast to TResult.
  /// </summary>
  public static IEnumerable<TResult> CollectHook<TResult, THook>(THook hook, Func<Type, CommandModule> resolve, params object[] args) {
   List<TResult> results = new List<TResult>();
   HookInfo[][] table;
   int id = (int)(object)hook;
   // As with FireHook, an unknown enum type, or an id past the table's end, yields nothing.
   if (!hooks.TryGetValue(typeof(THook),out table) || !(table.Length > id)) return results;
   HookInfo[] entries = table[id];
   if (entries != null && entries.Length != 0) {
    foreach(var entry in entries) {
     CommandModule module = resolve(entry.OwnerType);
     if (module != null) {
      try {
       results.Add((TResult)entry.Method.Invoke(module, args));
      }
      catch(TargetInvocationException ex) {
       ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
      }
     }
    }
   }
   return results;
  }
  /// <summary>
  /// Any first use of the class's statics runs this, so Initialize has finished before lookups or
  /// hooks are used. A failure is reported through Trace.Assert rather than thrown, which leaves
  /// the tables null.
  /// </summary>
  static CommandModule() {
   pendingLock = new object();
   pendingActions = new List<Action>();
   try {
    Initialize();
    while(true) {
     Action next;
     lock(pendingLock) {
      if (pendingActions.Count == 0) {
       // Set inside the lock so any later RunOrQueue call sees null and runs its action directly
       // instead of queuing it where nothing would drain it.
       pendingActions = null;
       break;
      }
      next = pendingActions[0];
      pendingActions.RemoveAt(0);
     }
     // Invoked outside the lock so an action may itself call RunOrQueue without deadlocking.
     next.Invoke();
    }
   }
   catch(Exception ex) {
    Trace.Assert(false, ex.ToString());
   }
  }
  protected IConfigWriter Host;
  public CommandModule(IConfigWriter host) {
   Host = host;
  }
  /// <summary>
  /// Standard dispose pattern: the finalizer passes false, Dispose passes true and suppresses
  /// finalization so OnDispose runs once per path.
  /// </summary>
  ~CommandModule() {
   OnDispose(false);
  }
  public void Dispose() {
   OnDispose(true);
   GC.SuppressFinalize(this);
  }
  protected virtual void OnDispose(bool disposing) {}
  /// <summary>
  /// These members forward to Host, which is null on instances built by CreateModule during the
  /// scan.
  /// </summary>
  protected string NodeName => Host.c();
  protected string NodeId => Host.D();
  protected bool TryAcquireLocks(params Condition[] locks) => Host.A(locks);
  protected bool TryAcquireLockSet(IEnumerable<Condition> locks) => Host.A(locks);
  protected internal bool TryAcquireDefault() => TryAcquireLocks(LockKeys.B);
  protected internal void ReleaseLocks() => Host.a(new Condition[] { LockKeys.diw });
  protected void Refresh() => Host.h();
  protected IXmlSink GetContext() => Host.e();
  protected ClusterManager GetAccessChecker() => Host.F();
  protected XmlDocument GetDocument() => Host.f();
  protected void Dispatch(ClusterCommand command, CommandContext context=null, ClusterCommand.MonitorCallback callback=null) => Host.A(command, context, callback);
  public const bool TraceEnabled = false;
  /// <summary>
  /// Throws UnauthorizedAccessException when the manager denies access; on success it returns
  /// nothing.
  /// </summary>
  protected void CheckAccess(string name, CommandContext context, AccessFlags access, ClusterManager manager) {
   if (!manager.a(name, context, access)) throw new UnauthorizedAccessException();
  }
  protected void CheckPrivilege(AuthenticatorEntry entry, CommandContext context, AccessFlags access, ClusterManager manager) {
   if (!manager.A(entry, context, access)) throw new UnauthorizedAccessException();
  }
  /// <summary>
  /// Passes only when there is no caller context; any non-null context is rejected.
  /// </summary>
  protected void RequireAnonymous(CommandContext context) {
   if (context != null) throw new UnauthorizedAccessException();
  }
  protected bool CanUse(string name) => Host.a(name);
  protected string GetSetting(string name) => Host.B(name);
  protected void SendTo(ClusterCommand command, string target=null, CommandContext context=null) => Host.A(command, target, context);
  protected void Send(ClusterCommand command) => Host.A(command);
  protected void Relay(string target, CommandMessage message, ClusterCommand command, CommandContext context, bool flag) => Host.A(target, message, command, context, flag);
  protected void Store(IXmlSink sink, XmlDocument document, string path, bool flag=true, object state=null) => Host.A(sink, document, path, flag, state);
  protected void SendMessage(CommandMessage message, MessageOptions options=null) => Host.A(message, options);
  protected void Notify(string text) => Host.b(text);
  protected void Report(string text) => Host.C(text);
  /// <summary>
  /// Plain messages always use code 10000; the other helpers take the code from the caller.
  /// </summary>
  protected void LogMessage(string format, params object[] args) => Host.A(10000, Severity.A, null, false, format, args);
  protected void LogDebug(int code, string format, params object[] args) => Host.A(code, Severity.a, null, false, format, args);
  protected void LogWarning(int code, string format, params object[] args) => Host.A(code, Severity.B, null, false, format, args);
  protected void LogCritical(int code, string format, params object[] args) => Host.A(code, Severity.b, null, false, format, args);
  /// <summary>
  /// Logged under code 1001 with the exception's full ToString text.
  /// </summary>
  protected void LogException(Exception ex) => LogCritical(1001, "Caught exception: {0}", ex.ToString());
  protected void LogEvent(int code, Tier tier, string format, params object[] args) => Host.A(code, LogCategoryMapper.A(tier), null, false, format, args);
  protected void LogDebugWithSource(int code, string source, string format, params object[] args) => Host.A(code, Severity.a, source, true, format, args);
  protected void LogWarningWithSource(int code, string source, string format, params object[] args) => Host.A(code, Severity.b, source, true, format, args);
  /// <summary>
  /// The explicit ILogger members forward to the protected helpers, so both paths share the same
  /// codes and severities.
  /// </summary>
  void ILogger.A(int code, Tier tier, string format, params object[] args) => LogEvent(code, tier, format, args);
  void ILogger.A(string format, params object[] args) => LogMessage(format, args);
  void ILogger.A(int code, string format, params object[] args) => LogDebug(code, format, args);
  void ILogger.a(int code, string format, params object[] args) => LogWarning(code, format, args);
  void ILogger.B(int code, string format, params object[] args) => LogCritical(code, format, args);
  void ILogger.A(Exception ex) => LogException(ex);
  /// <summary>
  /// Reads the target node name from the argument at targetIndex; a missing argument yields "". An
  /// empty target, or one equal to NodeName ignoring case, runs the handler here; anything else is
  /// relayed. With index 1, arguments ["x", "nodeB"] and NodeName "nodeA", the command is relayed
  /// to nodeB.
  /// </summary>
  void RouteToTarget(ClusterCommand command, CommandContext context, bool flag, int targetIndex, FullHandler handler) {
   string target = command.ann.d().Count > targetIndex ? command.ann.d()[targetIndex] : "";
   if (!string.IsNullOrEmpty(target) && !target.Equals(NodeName, StringComparison.OrdinalIgnoreCase)) Relay(target, command.ann.g(), command, context, flag);
   else handler(command, context, flag);
  }
 };
};
namespace AuthServices {
 /// <summary>
 /// Describes a plugin and compares two descriptions by their strict flag and item lists.
 /// </summary>
 public class PluginManifest {
  public string Name;
  public bool IsLocked;
  public bool IsEnabled;
  public bool IsDebug;
  public bool IsStrict;
  public string Group;
  public string Version;
  public string Description;
  public int Order;
  public int Rank;
  public ServiceFlags Source;
  public string[] RequiredItems;
  public string[] OptionalItems;
  /// <summary>
  /// New manifests start enabled, with an empty version and empty item arrays rather than null.
  /// </summary>
  public PluginManifest(string name) {
   this.Name = name;
   IsEnabled = true;
   IsDebug = false;
   Version = string.Empty;
   RequiredItems = new string[0];
   OptionalItems = new string[0];
  }
  /// <summary>
  /// Copies everything except Name and the locked, enabled and debug flags; the item arrays are
  /// shared by reference, not cloned.
  /// </summary>
  public void CopyFrom(PluginManifest other) {
   Version = other.Version;
   Description = other.Description;
   Source = other.Source;
   Order = other.Order;
   CopyExtras(other);
   Rank = other.Rank;
  }
  public void CopyExtras(PluginManifest other) {
   Group = other.Group;
   IsStrict = other.IsStrict;
   RequiredItems = other.RequiredItems;
   OptionalItems = other.OptionalItems;
  }
  /// <summary>
  /// Both null counts as equal, one null as unequal, otherwise the items must match in the same
  /// order: ["a","b"] and ["b","a"] differ.
  /// </summary>
  static bool ItemsEqual(string[] left, string[] right) {
   if ((left == null) != (right == null) || (left != null && (left.Length != right.Length || !left.SequenceEqual(right)))) return false;
   return true;
  }
  /// <summary>
  /// Requires the strict flag, required items and optional items all to match.
  /// </summary>
  public bool IsCompatibleWith(PluginManifest other) {
   if (!(IsStrict == other.IsStrict && ItemsEqual(RequiredItems, other.RequiredItems)) || !ItemsEqual(OptionalItems, other.OptionalItems)) return false;
   return true;
  }
  /// <summary>
  /// Like IsCompatibleWith but ignores optional items.
  /// </summary>
  public bool IsMatchingBase(PluginManifest other) {
   if (IsStrict != other.IsStrict || !ItemsEqual(RequiredItems, other.RequiredItems)) return false;
   return true;
  }
  /// <summary>
  /// Returns false only when Version parses and is at least minimum; an empty or unparseable
  /// version always needs an update. System.Version treats a missing build number as lower than 0,
  /// so "1.2" needs an update against a minimum of 1.2.0.
  /// </summary>
  public bool NeedsUpdate(System.Version minimum) {
   System.Version version;
   if (!string.IsNullOrEmpty(Version) && System.Version.TryParse(Version, out version) && version >= minimum) return false;
   return true;
  }
 };
 public class Job {
  public DependentCommandIssuer Owner;
  public CommandMessage Message;
  public string Command;
  public string[] Arguments;
  public int Sequence;
  public bool IsSent;
  public bool IsRemote;
  public bool CanRetry;
  public bool CanRun;
  public bool IsHandled;
  public bool IsRunning;
  public bool IsReady;
  public bool IsCancelled;
  public CommandJob Endpoint;
  public Job[] Children;
  public int Depth;
  public HashSet<Job> Dependents;
  public Dictionary<int, int> IdMap;
  public CommandException Error;
  public delegate void ProcessHandler(Job job);
  public delegate void ReceiveHandler(Job job, string name, CommandMessage message);
  public delegate IEnumerable< Job> ChildSelectorFunc(Job job, IEnumerable< Job> candidates);
  public delegate bool ReadyPredicate(Job job);
  public delegate void CompletedHandler(Job job);
  public ProcessHandler Processor;
  public ReadyPredicate ReadyCheck;
  public event ReceiveHandler Received;
  public event CompletedHandler Completed;
  public ChildSelectorFunc ChildSelector;
  public bool HasError() => Error != null;
  public void AddCompleted(CompletedHandler handler) => Completed += handler;
  public void AddReceived(ReceiveHandler handler) => Received += handler;
  /// <summary>
  /// A message-driven job is processed and started by DependentCommandIssuer; Owner must be set
  /// before either runs.
  /// </summary>
  public Job(CommandMessage message) {
   Message = message;
   Command = null;
   CanRetry = true;
   CanRun = true;
   Processor = DependentCommandIssuer.Issue;
   ReadyCheck = DependentCommandIssuer.TryStart;
  }
  /// <summary>
  /// Wraps an asynchronous work function; when the task ends, success or failure, the continuation
  /// calls FinishOperation.
  /// </summary>
  public Job(Func<Job, Task> work) {
   CanRetry = true;
   CanRun = true;
   Processor = (job) => {
    work(job).ContinueWith((task) => {
     Exception error = task.Exception;
     if (error != null) {
      var aggregate = error as AggregateException;
      // Only the first inner exception is kept; a CommandException is stored as is, while any
      // other error is logged through the owner and wrapped in a new CommandException.
      if (aggregate != null) error = aggregate.InnerException;
      var commandError = error as CommandException;
      if (commandError != null) job.Error = commandError;
      else {
       Owner.Context.dmj.A(error);
       job.Error = new CommandException("Task failed: {0}", ErrorFormatter.A(error));
      }
     }
     ClusterCommandProcessor.FinishOperation(job);
    });
   };
   ReadyCheck = DependentCommandIssuer.TryStart;
  }
  /// <summary>
  /// The handler is copied first so an unsubscribe between the check and the call cannot make it
  /// null. A throwing subscriber is logged, not rethrown, and later subscribers in the chain do not
  /// run.
  /// </summary>
  public void RaiseReceived(string name, CommandMessage message) {
   ReceiveHandler handler = Received;
   if (handler != null) {
    try {
     handler(this, name, message);
    }
    catch(Exception ex) {
     Owner.Context.dmj.A(ex);
    }
   }
  }
  /// <summary>
  /// Unlike RaiseReceived, exceptions from Completed subscribers reach the caller.
  /// </summary>
  public void RaiseCompleted() {
   CompletedHandler handler = Completed;
   if (handler != null) handler(this);
  }
  /// <summary>
  /// Prefixes the marker ".CM" and the job's sequence number: with Sequence 7 and arguments ["x"],
  /// the message goes out as [".CM", "7", "x"].
  /// </summary>
  public void SendCommandMessage(CommandMessage message) {
   Trace.Assert(message.B());
   Trace.Assert(!message.F());
   message.d().Insert(0, ".CM");
   message.d().Insert(1, Sequence.ToString());
   Owner.Context.dmi.a(message);
  }
  public void SendResponse(int code, params string[] data) {
   var response = Owner.Context.dmi.ann.B(false);
   response.A(code);
   foreach(var item in data) response.d().Add(item);
   // The response is built and filled either way, but only sent when dmi.A() returns false.
   if (!Owner.Context.dmi.A()) SendCommandMessage(response);
  }
 };
};
