/*
 * Numbers 27 events and hooks, from 0 to 26. Every member from 1 up carries a Value attribute
 * naming the delegate type its handlers take, such as RuleAddedHandler for the adding, start and
 * stop members. The second block gives more names for the same numbers: MonitorStarted is Started,
 * Refresh is TaskReceived and VhostStateChanged is RuleRemoved.
 */
using System;
using AuthServices;

namespace Hashing
{
    public enum ActionKind
    {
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
        [Value(typeof(RuleFactory))]
        CreateRule = 12,
        /// <summary>
        /// RuleAdding and RuleAdded share one handler type, so only the number tells before from
        /// after; the other pairs below work the same way.
        /// </summary>
        [Value(typeof(RuleAddedHandler))]
        RuleAdding = 13,
        [Value(typeof(RuleAddedHandler))]
        RuleAdded = 14,
        [Value(typeof(ZoneEventHandler))]
        MembersChanged = 15,
        /// <summary>
        /// StartPending through StopCompleted also use RuleAddedHandler, so their handlers get a
        /// hosts sequence and the pending and completed Job lists.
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
        // The names the hooks and dispatchers use, each at the member whose handler type its
        // handlers and arguments have.
        A = 0,
        a = 1, MonitorStarted = 1,
        B = 2,
        b = 3,
        C = 4,
        c = 5,
        D = 6,
        d = 7, Refresh = 7,
        E = 8,
        /// <summary>
        /// CheckStart is CreateRule (12), whose RuleFactory handler returns an ItemWrapper instead
        /// of void.
        /// </summary>
        CheckStart = 12,
        BeforeVhostUpdate = 13,
        AfterVhostUpdate = 14, VhostUpdated = 14,
        UpdateVHost = 15,
        BeforeNodeAdd = 16,
        AfterNodeAdd = 17, HostsAdded = 17,
        /// <summary>
        /// HostsRemoved is StopCompleted (19); value 18, StopPending, gets no alias.
        /// </summary>
        HostsRemoved = 19,
        Rename = 20,
        VhostRenamed = 21,
        /// <summary>
        /// The before and after names follow the numbered pairs: BeforeStart is RuleChanging (22),
        /// AfterStart is RuleChanged (23) and AfterStop is RuleRemoved (25).
        /// </summary>
        BeforeStart = 22, BeforeNodeStart = 22,
        AfterStart = 23, AfterNodeStart = 23, VhostActivated = 23,
        BeforeStop = 24, BeforeNodeStop = 24,
        AfterStop = 25, AfterNodeStop = 25, VhostStateChanged = 25,
        /// <summary>
        /// ValidateApplication is ZoneStateChanged (26), so its handlers take a UnitState and a
        /// reason string.
        /// </summary>
        ValidateApplication = 26,
    }
}
