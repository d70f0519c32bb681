/*
 * Names ten actions, numbered 0 to 9, and tags each with a Value attribute holding a delegate
 * type. The types range from a plain Action for Reset and Refresh to a four-argument Action for
 * WriteStatus.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Cluster;
using ClusterManagement;
using Policy;

namespace AuthServices
{
    internal enum ActionBinding
    {
        [Value(typeof(Action))]
        Reset = 0,
        [Value(typeof(Action<ClusterManager, CommandContext, bool, XmlWriter>))]
        WriteStatus = 1,
        [Value(typeof(Action<ClusterManager, ClusterManager>))]
        Move = 2,
        [Value(typeof(Action<ClusterManager, ClusterManager>))]
        Copy = 3,
        [Value(typeof(Action))]
        Refresh = 4,
        [Value(typeof(Action<ClusterManager, bool>))]
        Toggle = 5,
        [Value(typeof(Action<List<IEnumerable<ConfigSetting>>>))]
        ApplySettings = 6,
        [Value(typeof(Action<List<Tuple<string, Dictionary<string, string>>>>))]
        ApplyTags = 7,
        [Value(typeof(Action<UnitState, string>))]
        StateChanged = 8,
        [Value(typeof(Action<string>))]
        Message = 9,
        /// <summary>
        /// These names add no new values: A, Startup and Register all equal Reset (0), D equals
        /// ApplySettings (6) and d equals ApplyTags (7). A switch therefore cannot list an alias
        /// and its original as separate cases.
        /// </summary>
        A = 0, Startup = 0, Register = 0,
        D = 6,
        d = 7,
    }
}
