using System;
using AuthServices;

namespace Hashing
{
    /// <summary>
    /// Each Value attribute names the delegate type a handler for that event must have; registering
    /// a handler of a different type breaks the binding.
    /// </summary>
    public enum ActionKind
    {
        /// <summary>
        /// None has no Value attribute, so no handler type is tied to it.
        /// </summary>
        None = 0,
        [Value(typeof(Action))]
        Started = 1,
        [Value(typeof(Action))]
        Stopped = 2,
        [Value(typeof(ConfigLoadedHandler))]
        ConfigLoaded = 3,
        [Value(typeof(ErrorCallback))]
        Error = 4,
        [Value(typeof(ErrorHandler))]
        CommandsFailed = 5,
        [Value(typeof(Action))]
        Shutdown = 6,
        [Value(typeof(TaskHandler))]
        TaskReceived = 7,
        [Value(typeof(ZoneAction))]
        ClusterChanged = 8,
        [Value(typeof(Action))]
        Reloaded = 9,
        [Value(typeof(Action))]
        Refreshed = 10,
        [Value(typeof(RuleSyncHandler))]
        ResourceSynced = 11,
        /// <summary>
        /// CreateRule returns a value, unlike the other event kinds, whose handlers return void.
        /// </summary>
        [Value(typeof(RuleFactory))]
        CreateRule = 12,
        [Value(typeof(RuleAddedHandler))]
        RuleAdding = 13,
        [Value(typeof(RuleAddedHandler))]
        RuleAdded = 14,
        [Value(typeof(ZoneEventHandler))]
        MembersChanged = 15,
        /// <summary>
        /// Start and stop, pending and completed, all share RuleAddedHandler's signature.
        /// </summary>
        [Value(typeof(RuleAddedHandler))]
        StartPending = 16,
        [Value(typeof(RuleAddedHandler))]
        StartCompleted = 17,
        [Value(typeof(RuleAddedHandler))]
        StopPending = 18,
        [Value(typeof(RuleAddedHandler))]
        StopCompleted = 19,
        [Value(typeof(RuleEventHandler))]
        RuleMoving = 20,
        [Value(typeof(RuleEventHandler))]
        RuleMoved = 21,
        [Value(typeof(RuleChangedHandler))]
        RuleChanging = 22,
        [Value(typeof(RuleChangedHandler))]
        RuleChanged = 23,
        [Value(typeof(RuleRemovedHandler))]
        RuleRemoving = 24,
        [Value(typeof(RuleRemovedHandler))]
        RuleRemoved = 25,
        [Value(typeof(ZoneChangedHandler))]
        ZoneStateChanged = 26,
    }
}
