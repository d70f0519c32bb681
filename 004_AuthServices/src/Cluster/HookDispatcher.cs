global using ServiceContainer = Cluster.HookDispatcher;
using System;
using System.Collections.Generic;
using System.Linq;
using AuthServices;
using Commands;
using Policy;

namespace Cluster
{
    /// <summary>
    /// The coordinator's live command modules: one instance of each module type CommandModule
    /// found, built with the coordinator when first asked for. Hooks fire through it
    /// (CommandModule.FireHook/CollectHook), the application kinds resolve to the module that
    /// handles them, and events go to their handlers.
    /// </summary>
    public class HookDispatcher : IDisposable
    {
        private readonly ClusterCommandProcessor processor;
        private readonly object state;
        private Dictionary<Type, CommandModule> modules;

        public HookDispatcher(ClusterCommandProcessor processor, object state)
        {
            this.processor = processor;
            this.state = state;
            ExtensionLoader.Hooks = this;
        }

        internal IEnumerable<CommandModule> Modules
        {
            get
            {
                lock (this)
                {
                    if (modules == null)
                    {
                        modules = new Dictionary<Type, CommandModule>();
                        foreach (Type type in CommandModule.AllTypes)
                        {
                            var constructor = type.GetConstructor(new[] { typeof(ClusterCommandProcessor) });
                            if (constructor != null) modules.Add(type, (CommandModule)constructor.Invoke(new object[] { processor }));
                        }
                    }
                    return modules.Values.ToArray();
                }
            }
        }

        internal CommandModule Resolve(Type type)
        {
            return Modules.FirstOrDefault(module => module.GetType() == type);
        }

        public void Dispatch<TEnum>(TEnum kind, params object[] args)
        {
            CommandModule.FireHook(kind, Resolve, args);
        }

        public void A<TEnum>(TEnum kind, object[] args) => Dispatch(kind, args);

        public void Trigger<TEnum>(TEnum kind, object[] args) => Dispatch(kind, args);

        public IEnumerable<TResult> DispatchAndCollect<TResult, TEnum>(TEnum kind, params object[] args)
        {
            return CommandModule.CollectHook<TResult, TEnum>(kind, Resolve, args);
        }

        public T GetService<T>() where T : class
        {
            return Modules.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// The rule engine of an application kind, if a module handles it.
        /// </summary>
        internal IRuleEngine ResolveByKey(UnitState kind)
        {
            return CommandModule.HookTypes.TryGetValue(kind, out Type type) ? Resolve(type) as IRuleEngine : null;
        }

        internal IRuleEngine A(UnitState kind) => ResolveByKey(kind);

        internal IRuleQuery GetProviderByKey(UnitState kind)
        {
            return CommandModule.HookTypes.TryGetValue(kind, out Type type) ? Resolve(type) as IRuleQuery : null;
        }

        /// <summary>
        /// Hands a message to the module that has an [Event] of its name; false when none has.
        /// </summary>
        public bool TryExecuteRaw(CommandMessage message)
        {
            CommandModule.CommandInfo info = CommandModule.FindEventHandler(message.GetName() ?? "");
            if (info == null) return false;
            CommandModule module = Resolve(info.OwnerType);
            if (module == null) return false;
            ((CommandModule.MessageHandler)info.Method.CreateDelegate(typeof(CommandModule.MessageHandler), module))(message);
            return true;
        }

        public void Dispose()
        {
            CommandModule[] live;
            lock (this)
            {
                live = modules == null ? new CommandModule[0] : modules.Values.ToArray();
                modules = new Dictionary<Type, CommandModule>();
            }
            foreach (CommandModule module in live) module.Dispose();
        }
    }
}
