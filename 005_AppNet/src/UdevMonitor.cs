/*
 * Tracks block devices and the physical disks behind them through udev, and reports arrivals (kind
 * 1), changes (kind 2) and removals (kind 5) to DeviceChanged subscribers. A background thread
 * starts on the first subscription and polls three descriptors: the udev monitor socket, a control
 * pipe that other threads write to when they want a new filter, and an optional DmHolders handle.
 * Each received event becomes a DeviceEvent and is applied to a DeviceTable, which merges it into
 * a queue of DeviceChange records. The queue is then dispatched with the mutex released.
 * SetClassEnabled starts the thread, scans existing devices while live events are parked in
 * evtCache, then replays the cache and sends one batch. All shared fields are guarded by one
 * mutex, and thrIniting marks the thread currently dispatching so that other threads wait for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using DeviceId = App.Net.Devices.DeviceId;

namespace App.Net
{
    /// <summary>
    /// The constructor stores the newest monitor in the static instance, which GetDependentNames
    /// and GetFirstDependentName read without needing a reference.
    /// </summary>
    public class UdevMonitor : IDisposable
    {
        public const int StateIdle = 1;
        public const int StateStarting = 2;
        public const int StateRunning = 3;
        public const int StateStopping = 4;
        public const int StateFailed = 5;

        /// <summary>
        /// fireChange discards the int returned by a handler; a handler that throws is logged and
        /// the remaining changes are still delivered.
        /// </summary>
        public delegate int DeviceChangedHandler(DeviceChange change);
        internal delegate void LogCallback(string message, LogLevel level);
        /// <summary>
        /// linkObj is owned by enumerateDevices and released right after the callback returns, so a
        /// callback must not keep it.
        /// </summary>
        private delegate void DeviceCallback(string path, nint linkObj);

        /// <summary>
        /// Kind is 1 for arrival, 2 for change and 5 for removal. For ScsiDisk, Path is the
        /// physical DevNode key; for Block, it is the sysfs path. Code carries a reason string such
        /// as VOLUME_MOUNT, or null.
        /// </summary>
        public class DeviceChange
        {
            public int Kind;
            public DeviceClass Class;
            public string Path;
            public object Payload;
            public string Code;
        }
        /// <summary>
        /// A raw event before the table applies it. Info is filled for block add and change; Node
        /// holds the path for a removal, or the SCSI parent path for a scsi_disk change that has no
        /// Info.
        /// </summary>
        private class DeviceEvent
        {
            public int Kind;
            public DeviceInfo Info;
            public string Node;
            public string Code;
        }
        /// <summary>
        /// Built by ReadDeviceInfo. DevNode is the key of the physical disk behind SysPath, or
        /// empty when none was found. IsValid means this device is itself that top-level disk.
        /// MemberIds lists the DeviceIds a multipath device is built from.
        /// </summary>
        internal class DeviceInfo
        {
            public string SysPath;
            public bool HasDevId;
            public DeviceId Identity;
            public string DevNode;
            public bool IsValid;
            public bool IsVirtual;
            public bool IsDeviceMapper;
            public string CustomCode;
            public DeviceId[] MemberIds;
            public string ChangeCode;
        }
        /// <summary>
        /// Models block devices and the physical disks behind them, and turns each state change
        /// into queued DeviceChange records. dvMap is keyed by sysfs path, dmMap by DeviceId,
        /// physDvMap holds top-level entries by DevNode, and physMap groups the non-top-level
        /// entries that sit on a DevNode. The table has no locking of its own; UdevMonitor only
        /// touches its evtState under the mutex, while ListDevices uses a private table.
        /// </summary>
        private class DeviceTable
        {
            private Dictionary<string, DeviceEntry> dvMap;
            private Dictionary<DeviceId, DiskMapping> dmMap;
            private Dictionary<string, DeviceEntry> physDvMap;
            private Dictionary<string, HashSet<DeviceEntry>> physMap;
            private List<DeviceChange> eventList;
            /// <summary>
            /// eventMap holds the latest queued change for each path in the current batch. A null
            /// value means a removal is queued, or an arrival was cancelled, for that path.
            /// </summary>
            private Dictionary<string, DeviceChange> eventMap;
            /// <summary>
            /// These flags gate addChange, so changes for a disabled class are dropped rather than
            /// queued. They do not stop the table from tracking devices.
            /// </summary>
            public bool ScsiDiskEnabled;
            public bool BlockEnabled;
            public bool AnyClassEnabled => ScsiDiskEnabled || BlockEnabled;
            public bool HasPendingChanges => eventList.Count > 0;
            public DeviceTable()
            {
                dvMap = [];
                dmMap = [];
                physDvMap = [];
                physMap = [];
                eventList = [];
                eventMap = [];
            }
            /// <summary>
            /// Hands the caller the current ordered list and starts a fresh one, so the caller can
            /// enumerate it after the mutex is released.
            /// </summary>
            public IEnumerable<DeviceChange> DrainPendingChanges()
            {
                // On an empty queue, eventMap is left as it is.
                if (eventList.Count == 0) return new DeviceChange[] { };
                eventMap.Clear();
                var retval = eventList;
                eventList = [];
                return retval;
            }
            /// <summary>
            /// Builds arrival records from the current table state instead of the queue, for a
            /// listener joining after devices are already known. The queue and the enabled flags
            /// are left untouched, and other classes yield an empty list.
            /// </summary>
            public IEnumerable<DeviceChange> EnumerateInitialChanges(DeviceClass dbType)
            {
                List<DeviceChange> retval = [];

                switch (dbType)
                {
                    case DeviceClass.ScsiDisk:
                        foreach (var entry in physDvMap.Values)
                        {
                            // A disk whose own DeviceId is listed as a member of some multipath
                            // device is hidden; it is reported through the multipath device
                            // instead.
                            if (entry.HasActiveMapping) continue;
                            DeviceChange evt = new()
                            {
                                Path = entry.DevNode,
                                Class = DeviceClass.ScsiDisk,
                                Kind = 1
                            };
                            retval.Add(evt);
                        }
                        break;
                    case DeviceClass.Block:
                        foreach (var entry in dvMap.Values)
                        {
                            // Suspended entries sit on a hidden disk and are not reported as Block
                            // devices.
                            if (entry.Suspended) continue;
                            DeviceChange evt = new()
                            {
                                Path = entry.SysName,
                                Class = DeviceClass.Block,
                                Kind = 1,
                            };
                            retval.Add(evt);
                        }
                        break;
                }
                return retval;
            }
            public void ApplyEvent(DeviceEvent evt)
            {
                switch (evt.Kind)
                {
                    case 1:
                        if (evt.Info != null)
                            AddDevice(evt.Info);
                        break;
                    // A change without Info comes from a scsi_disk event and only needs a ScsiDisk
                    // change for the parent disk.
                    case 2:
                        if (evt.Info != null)
                            UpdateDevice(evt.Info);
                        else if (!string.IsNullOrEmpty(evt.Node))
                            NotifyDiskChanged(evt.Node, evt.Code);
                        break;
                    // Removal is keyed only by sysfs path; an unknown path is ignored by
                    // RemoveDevice.
                    case 5:
                        RemoveDevice(evt.Node);
                        break;
                }
            }
            /// <summary>
            /// A sysfs path that is already known is ignored; changes to it arrive through
            /// UpdateDevice. For a new path, the mapping is attached with init true, then the
            /// physical state, and only after that are arrivals queued. The queueing must come last
            /// because IsTopLevel, HasActiveMapping and Suspended are only settled by AddScsiState.
            /// </summary>
            public void AddDevice(DeviceInfo dev)
            {
                if (dev == null) return;
                DeviceEntry entry;
                if (dvMap.TryGetValue(dev.SysPath, out entry)) { }
                else
                {
                    entry = new DeviceEntry
                    {
                        SysName = dev.SysPath
                    };
                    dvMap.Add(entry.SysName, entry);
                    // Devices whose dev attribute could not be parsed get no DiskMapping, so no
                    // multipath device can hide them.
                    if (dev.HasDevId && dev.Identity != DeviceId.Empty)
                        AddDmState(entry, dev.Identity, true);
                    if (!String.IsNullOrEmpty(dev.DevNode))
                        AddScsiState(entry, dev);
                    if (entry.DevNode != null && entry.IsTopLevel && !entry.HasActiveMapping)
                        addChange(entry.DevNode, DeviceClass.ScsiDisk, 1);
                    if (!entry.Suspended)
                        addChange(entry.SysName, DeviceClass.Block, 1);
                }
            }
            /// <summary>
            /// The Block removal is queued with the passed path because SysName has just been
            /// cleared. Physical state is removed before the mapping; for a top-level disk this
            /// releases its member references and can bring the hidden member disks back with
            /// arrivals.
            /// </summary>
            public void RemoveDevice(string logDev)
            {
                if (dvMap.TryGetValue(logDev, out DeviceEntry entry))
                {
                    dvMap.Remove(entry.SysName);
                    entry.SysName = null;
                    if (!entry.Suspended)
                        addChange(logDev, DeviceClass.Block, 5);
                    if (entry.DevNode is not null)
                        RemoveScsiState(entry, true);
                    if (entry.Mapping != null)
                        RemoveDmState(entry, true);
                }
            }
            /// <summary>
            /// Compares a fresh DeviceInfo with the stored entry and queues whatever differs; an
            /// unknown sysfs path is ignored. A DeviceInfo without HasDevId and without DevNode, as
            /// built by OnHolderChanged, skips the identity and physical steps and only queues
            /// change records.
            /// </summary>
            public void UpdateDevice(DeviceInfo dev)
            {
                string reason = dev.CustomCode;

                if (dvMap.TryGetValue(dev.SysPath, out var entry))
                {
                    var id = dev.Identity;
                    // Example: an entry mapped to id A that now reports B leaves A and joins B.
                    // Reporting Empty while mapped only leaves A. Reporting A again changes
                    // nothing, and HasDevId false leaves the identity alone.
                    if (dev.HasDevId
                        && (id == DeviceId.Empty && entry.Mapping != null || id != DeviceId.Empty &&
                            (entry.Mapping == null || entry.Mapping.Id != id)))
                    {
                        // init is false on both calls, so AddDmState and RemoveDmState recompute
                        // suspension of the dependents of this disk.
                        if (entry.Mapping != null)
                            RemoveDmState(entry, false);

                        if (id != DeviceId.Empty)
                            AddDmState(entry, id, false);
                    }
                    // A null DevNode keeps the current physical state. A different DevNode, or a
                    // flip between top-level and dependent, drops that state so the next branch
                    // can attach it afresh; an empty DevNode just detaches it.
                    if (!string.IsNullOrEmpty(entry.DevNode) && dev.DevNode != null &&
                        (!entry.DevNode.Equals(dev.DevNode)
                         || !(dev.IsValid == entry.IsTopLevel)))
                        RemoveScsiState(entry, false);
                    if (entry.DevNode is not null)
                    {
                        if (entry.IsTopLevel)
                        {
                            // Update the set of member devices.
                            if (dev.MemberIds is not null)
                                updateDmMapping(entry, dev.MemberIds);

                            if (!entry.HasActiveMapping)
                            {
                                // With no reason given, a change to a virtual disk that has member
                                // ids is tagged with a mapping-change code.
                                if (reason == null && entry.MappedIds != null && entry.IsVirtual)
                                    reason = "DISK_MAPPING_CHANGE";
                                addChange(entry.DevNode, DeviceClass.ScsiDisk, 2, reason);
                            }
                        }
                    }
                    else if (!String.IsNullOrEmpty(dev.DevNode))
                    {
                        // Reached when the entry had no DevNode before or just lost it above, so
                        // AddScsiState's precondition holds.
                        AddScsiState(entry, dev);
                        if (entry.DevNode != null && entry.IsTopLevel && !entry.HasActiveMapping)
                            addChange(entry.DevNode, DeviceClass.ScsiDisk, 1);
                    }
                    // Uses SysName, which remains valid here because the entry is still in dvMap.
                    if (!entry.Suspended)
                        addChange(entry.SysName, DeviceClass.Block, 2, dev.ChangeCode);
                }
            }
            /// <summary>
            /// phyPath must match a top-level DevNode. createUdevEvent passes the syspath of the
            /// scsi_disk parent.
            /// </summary>
            public void NotifyDiskChanged(string phyPath, string reason)
            {
                if (physDvMap.TryGetValue(phyPath, out DeviceEntry entry) && !entry.HasActiveMapping)
                    addChange(entry.DevNode, DeviceClass.ScsiDisk, 2, reason);
            }
            /// <summary>
            /// The primary is the first entry registered for the id, or the promoted secondary
            /// after it was removed.
            /// </summary>
            public string GetNodeForId(DeviceId devId)
            {
                if (!dmMap.TryGetValue(devId, out DiskMapping mapping)) return null;
                if (mapping.Primary != null) return mapping.Primary.SysName;
                return null;
            }
            /// <summary>
            /// Returns DeviceId.Empty when the path is unknown or has no usable id; callers treat
            /// Empty as "no mapping".
            /// </summary>
            public DeviceId GetIdForNode(string path)
            {
                if (!dvMap.TryGetValue(path, out DeviceEntry entry)) return DeviceId.Empty;
                var mapping = entry.Mapping;
                if (mapping is null) return DeviceId.Empty;

                return mapping.Id;
            }
            /// <summary>
            /// Merges a change into the batch so each path ends with at most the net effect. For
            /// example, arrival then change leaves the arrival, arrival then removal leaves
            /// nothing, change then removal leaves the removal, and removal then arrival leaves
            /// both in that order.
            /// </summary>
            private void addChange(string evtPath, DeviceClass typ, int action, string id = null)
            {
                switch (typ)
                {
                    case DeviceClass.ScsiDisk:
                        if (!ScsiDiskEnabled) return;
                        break;
                    case DeviceClass.Block:
                        if (!BlockEnabled) return;
                        break;
                }

                DeviceChange evt = new()
                {
                    Path = evtPath,
                    Class = typ,
                    Kind = action,
                    Code = id
                };
                DeviceChange prev;
                switch (action)
                {
                    case 5:
                        // A removal replaces a pending change and cancels a pending arrival.
                        if (eventMap.TryGetValue(evtPath, out prev))
                        {
                            // A null prev means a removal is already queued or an arrival was
                            // cancelled, so a second removal adds nothing.
                            if (prev is not null)
                            {
                                switch (prev.Kind)
                                {
                                    case 2:
                                        eventList.Remove(prev);
                                        eventMap[evtPath] = null;
                                        eventList.Add(evt);
                                        break;
                                    // An arrival and removal in the same batch cancel out, so
                                    // listeners never hear of a device that came and went.
                                    case 1:
                                        eventList.Remove(prev);
                                        eventMap[evtPath] = null;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            eventMap.Add(evtPath, null);
                            eventList.Add(evt);
                        }
                        break;
                    case 1:
                        // Add this arrive event, discarding any previous event.
                        if (eventMap.TryGetValue(evtPath, out prev))
                        {
                            if (prev is not null)
                                eventList.Remove(prev);
                            // After a queued removal, the arrival is kept as well, so listeners
                            // see the device leave and return.
                            eventMap[evtPath] = evt;
                        }
                        else
                            eventMap.Add(evtPath, evt);

                        eventList.Add(evt);
                        break;
                    case 2:
                        // Ignore this change event if there is already an arrive or change event
                        if (eventMap.TryGetValue(evtPath, out prev))
                        {
                            // A change that follows a queued removal is still recorded, because it
                            // describes the device after it came back.
                            if (prev is not null)
                                return;
                            eventMap[evtPath] = evt;
                        }
                        else
                            eventMap.Add(evtPath, evt);

                        eventList.Add(evt);
                        break;
                }
            }
            /// <summary>
            /// The first entry with an id becomes the primary and later ones become secondaries.
            /// Each entry points to its DiskMapping so HasActiveMapping can read the shared
            /// RefCount. AddDevice passes init true because no physical state is attached yet.
            /// </summary>
            private void AddDmState(DeviceEntry entry, DeviceId devId, bool init)
            {
                if (!dmMap.TryGetValue(devId, out var mapping))
                {
                    mapping = new DiskMapping();
                    mapping.Id = devId;
                    dmMap.Add(devId, mapping);
                }
                if (mapping.Primary == null)
                    mapping.Primary = entry;
                else
                {
                    if (mapping.Secondaries == null)
                        mapping.Secondaries = [];
                    mapping.Secondaries.Add(entry);
                }
                entry.Mapping = mapping;

                // If some multipath device already references this id, the disk is hidden, so its
                // partitions and linear maps are suspended.
                if (!init && mapping.RefCount > 0 && entry.IsTopLevel)
                    updateMounted(entry.DevNode, true);
            }
            /// <summary>
            /// Detaches an entry from its DiskMapping; the entry must be the primary or one of the
            /// secondaries.
            /// </summary>
            private void RemoveDmState(DeviceEntry entry, bool deleting)
            {
                var mapping = entry.Mapping;
                if (mapping.Primary != entry)
                {
                    // An entry that is not in its own mapping trips an assert and is left
                    // unchanged.
                    if (mapping.Secondaries == null || !mapping.Secondaries.Contains(entry))
                    {
                        Trace.Assert(false);
                        return;
                    }
                    mapping.Secondaries.Remove(entry);
                    if (mapping.Secondaries.Count == 0)
                        mapping.Secondaries = null;
                }
                else
                {
                    if (mapping.Secondaries != null)
                    {
                        // The promoted secondary is whichever one HashSet enumeration returns
                        // first, since the set has no defined order.
                        var next = mapping.Secondaries.First();
                        mapping.Secondaries.Remove(next);
                        if (mapping.Secondaries.Count == 0)
                            mapping.Secondaries = null;
                        mapping.Primary = next;
                    }
                    else
                    {
                        mapping.Primary = null;
                        // A mapping still referenced by a multipath device is kept without
                        // entries, so the RefCount survives until a device with that id reappears.
                        if (mapping.RefCount == 0)
                            dmMap.Remove(mapping.Id);
                    }
                }
                entry.Mapping = null;

                // When deleting, the dependents are handled by RemoveScsiState instead.
                if (!deleting && mapping.RefCount > 0 && entry.IsTopLevel)
                    updateMounted(entry.DevNode, false);
            }
            /// <summary>
            /// Flips the Suspended state of every dependent entry on phyPath. Hiding queues a Block
            /// removal and revealing queues a Block arrival. Entries already in the target state
            /// are skipped, so repeated calls queue nothing.
            /// </summary>
            private void updateMounted(string phyPath, bool mounted)
            {
                if (physMap.TryGetValue(phyPath, out var entries))
                    foreach (var entry in entries)
                    {
                        if (mounted && !entry.Suspended)
                        {
                            entry.Suspended = true;
                            addChange(entry.SysName, DeviceClass.Block, 5);
                        }
                        else if (!mounted && entry.Suspended)
                        {
                            entry.Suspended = false;
                            addChange(entry.SysName, DeviceClass.Block, 1);
                        }
                    }
            }
            /// <summary>
            /// Requires an entry with no DevNode and a DeviceInfo with one. A top-level disk goes
            /// into physDvMap, where Dictionary.Add throws if another entry already holds that
            /// DevNode. A dependent joins the physMap group for its DevNode.
            /// </summary>
            private void AddScsiState(DeviceEntry entry, DeviceInfo dev)
            {
                Trace.Assert(string.IsNullOrEmpty(entry.DevNode));
                Trace.Assert(!string.IsNullOrEmpty(dev.DevNode));
                entry.DevNode = dev.DevNode;
                if (dev.IsValid)
                {
                    Trace.Assert(!string.IsNullOrEmpty(dev.DevNode));
                    entry.IsTopLevel = true;
                    entry.IsVirtual = dev.IsVirtual;
                    // A top-level disk that is itself hidden suspends every dependent already
                    // grouped under it.
                    physDvMap.Add(entry.DevNode, entry);
                    if (dev.MemberIds is not null)
                        updateDmMapping(entry, dev.MemberIds);
                    if (entry.HasActiveMapping)
                        updateMounted(entry.DevNode, true);
                }
                else
                {
                    if (!physMap.TryGetValue(dev.DevNode, out var entries))
                    {
                        entries = [];
                        physMap.Add(dev.DevNode, entries);
                    }
                    entries.Add(entry);

                    // A dependent that arrives after its disk was hidden starts suspended, so
                    // AddDevice queues no Block arrival for it.
                    if (physDvMap.TryGetValue(entry.DevNode, out var phy) && phy.HasActiveMapping)
                        entry.Suspended = true;
                }
            }
            /// <summary>
            /// Reverses AddScsiState. A top-level disk queues a ScsiDisk removal only if it was
            /// visible, releases its references to member ids, and un-suspends its dependents
            /// before leaving physDvMap.
            /// </summary>
            private void RemoveScsiState(DeviceEntry entry, bool deleting)
            {
                Trace.Assert(!string.IsNullOrEmpty(entry.DevNode));
                if (entry.IsTopLevel)
                {
                    if (!entry.HasActiveMapping)
                        addChange(entry.DevNode, DeviceClass.ScsiDisk, 5);
                    // Passing null drops all member references, so hidden member disks are
                    // revealed with arrivals.
                    updateDmMapping(entry, null);
                    updateMounted(entry.DevNode, false);
                    entry.IsTopLevel = false;
                    physDvMap.Remove(entry.DevNode);
                }
                else
                {
                    if (physMap.TryGetValue(entry.DevNode, out var entries))
                    {
                        entries.Remove(entry);
                        if (entries.Count == 0)
                            physMap.Remove(entry.DevNode);
                    }
                    // A dependent that loses its disk becomes visible again unless the entry
                    // itself is being deleted.
                    if (!deleting && entry.Suspended)
                    {
                        entry.Suspended = false;
                        addChange(entry.SysName, DeviceClass.Block, 1);
                    }
                }
                entry.DevNode = null;
            }
            /// <summary>
            /// Diffs the old MappedIds against the new list and adjusts each DiskMapping RefCount.
            /// For example, old {A,B} and new {B,C} give removed {A} and added {C}, so A drops one
            /// reference and C gains one. Returns false when the sets are equal, and stores null
            /// instead of an empty array.
            /// </summary>
            private bool updateDmMapping(DeviceEntry entry, IEnumerable<DeviceId> dmNodes)
            {
                HashSet<DeviceId> removed;
                List<DeviceId> added = [];
                if (entry.MappedIds != null)
                    removed = new HashSet<DeviceId>(entry.MappedIds);
                else
                    removed = [];
                if (dmNodes != null)
                    foreach (var node in dmNodes)
                        if (!removed.Remove(node))
                            added.Add(node);

                // With nothing changed, no RefCount moves and no change is queued.
                if (removed.Count == 0 && added.Count == 0)
                    return false;

                foreach (var node in removed)
                {
                    if (!dmMap.TryGetValue(node, out var mapping))
                    {
                        Trace.Assert(false);
                    }
                    else
                    {
                        Trace.Assert(mapping.RefCount > 0);
                        mapping.RefCount--;
                        if (mapping.RefCount > 0)
                            continue;
                        // An id without entries whose last reference is gone no longer needs a
                        // mapping.
                        if (mapping.Primary == null)
                        {
                            Trace.Assert(mapping.Secondaries == null);
                            dmMap.Remove(mapping.Id);
                        }
                        else
                        {
                            // The last reference is gone, so the disks with this id become
                            // visible: each gets a ScsiDisk arrival and its dependents are
                            // revealed.
                            foreach (var ds in mapping.EnumerateEntries)
                                if (ds.DevNode is not null && ds.IsTopLevel)
                                {
                                    addChange(ds.DevNode, DeviceClass.ScsiDisk, 1);
                                    updateMounted(ds.DevNode, false);
                                }
                        }
                    }
                }

                foreach (var node in added)
                {
                    if (!dmMap.TryGetValue(node, out var mapping))
                    {
                        mapping = new DiskMapping();
                        mapping.Id = node;
                        dmMap.Add(mapping.Id, mapping);
                    }

                    mapping.RefCount++;
                    // On the first reference, the disks with this id are hidden: each gets a
                    // ScsiDisk removal and its dependents are suspended.
                    if (mapping.RefCount <= 1)
                    {
                        foreach (var ds in mapping.EnumerateEntries)
                            if (ds.DevNode is not null && ds.IsTopLevel)
                            {
                                addChange(ds.DevNode, DeviceClass.ScsiDisk, 5);
                                updateMounted(ds.DevNode, true);
                            }
                    }
                }

                entry.MappedIds = dmNodes != null && dmNodes.Any() ? dmNodes.ToArray() : null;
                return true;
            }

            /// <summary>
            /// One entry per known sysfs path. IsTopLevel marks the disk that is reported as
            /// ScsiDisk. Suspended hides the entry from Block reporting. MappedIds are the member
            /// ids of a multipath device, and Mapping is the group of entries that share this
            /// entry's own DeviceId.
            /// </summary>
            private class DeviceEntry
            {
                public string SysName;
                public string DevNode;
                public bool IsTopLevel;
                public bool IsVirtual;
                public bool Suspended;
                public DeviceId[] MappedIds;
                public DiskMapping Mapping;
                /// <summary>
                /// True when some top-level device lists this entry's DeviceId among its members.
                /// </summary>
                public bool HasActiveMapping => Mapping != null && Mapping.RefCount != 0;
            }
            /// <summary>
            /// Groups every entry that shares one DeviceId. RefCount counts the top-level entries
            /// whose MappedIds include Id.
            /// </summary>
            private class DiskMapping
            {
                public DeviceId Id;
                public int RefCount;
                public DeviceEntry Primary;
                public HashSet<DeviceEntry> Secondaries;

                /// <summary>
                /// Returns a new list, so callers may change the mapping while looping. When there
                /// is no Primary the result is empty.
                /// </summary>
                public IEnumerable<DeviceEntry> EnumerateEntries
                {
                    get
                    {
                        List<DeviceEntry> retval = [];
                        if (Primary != null)
                        {
                            retval.Add(Primary);
                            if (Secondaries != null)
                                retval.AddRange(Secondaries);
                        }
                        return retval;
                    }
                }
            }
        }
        /// <summary>
        /// The field order and sizes match struct pollfd from poll(2), so the array can be passed
        /// to libc as it is.
        /// </summary>
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short ReturnedEvents;
        }

        // --------------------------------
        // --- All variables in this region must only be accessed under cover of the mutex
        // --------------------------------
        private object mutex;
        /// <summary>
        /// The thread currently inside fireChange with the mutex released, or null. Other threads
        /// wait on the mutex until it is cleared.
        /// </summary>
        private Thread thrIniting;
        private Thread thrEvents;
        /// <summary>
        /// True while a wake byte sits unread in the control pipe, so repeated requests write only
        /// once.
        /// </summary>
        private bool changeSubscription;
        /// <summary>
        /// Write end of the control pipe while the event thread runs, set to -1 when the thread
        /// ends.
        /// </summary>
        private int epSubscriberPoll;
        /// <summary>
        /// Context published by the event thread once setup is done, and zero while it starts or
        /// after it leaves its loop. Callers wait on this value.
        /// </summary>
        private nint udev;
        private HashSet<DeviceClass> subscriptions;
        /// <summary>
        /// Tells the event thread to rebuild its udev filter from subscriptions on its next pass.
        /// </summary>
        private bool wantChangeSubscription;
        private DeviceClass enumEvent;
        /// <summary>
        /// Non-null only while SetClassEnabled is scanning; udev events collected during the scan
        /// are parked here instead of applied.
        /// </summary>
        private List<DeviceEvent> evtCache;
        private DeviceTable evtState;
        private DmHolders holders;

        /// <summary>
        /// Set by the constructor and cleared by Dispose only if it still refers to the monitor
        /// being disposed.
        /// </summary>
        private static UdevMonitor instance;

        private const string LibC = "libc.so.6";

        /// <summary>
        /// Standard poll(2) event bits: POLLIN is used for the socket and the pipe, POLLPRI for the
        /// holders handle.
        /// </summary>
        private const int POLLIN = 0x01;
        private const int POLLPRI = 0x02;
        private const int BUFFER_LENGTH = 256;

        [DllImport(LibC)]
        private static extern int poll([In, Out] PollFd[] fds, int nfds, int timeout);
        [DllImport(LibC)]
        private static extern int pipe(int[] fds);
        /// <summary>
        /// Used only to drain the control pipe; the bytes read are not inspected.
        /// </summary>
        [DllImport(LibC)]
        private static extern int read(int fd, StringBuilder buff, int count);
        [DllImport(LibC)]
        private static extern int write(int fd, string buff, int count);
        [DllImport(LibC)]
        private static extern int close(int fd);

        /// <summary>
        /// Raised without the mutex held, either on the event thread or on the thread calling
        /// SetClassEnabled, so a handler may call back into the monitor.
        /// </summary>
        public event DeviceChangedHandler DeviceChanged;
        internal event LogCallback LogHandler;

        public UdevMonitor(UdevOptions options = null)
        {
            mutex = new object();
            subscriptions = new();
            instance = this;
            evtState = new DeviceTable();
        }
        /// <summary>
        /// With disposing false, ReleaseResources does nothing.
        /// </summary>
        ~UdevMonitor()
        {
            ReleaseResources(false);
        }
        public void Dispose()
        {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Clears subscriptions and wakes the event thread, which then leaves its loop because
        /// nothing is subscribed. The thread is signalled, not joined.
        /// </summary>
        protected void ReleaseResources(bool disposing)
        {
            if (disposing)
                lock (mutex)
                {
                    if (subscriptions.Count > 0)
                    {
                        subscriptions.Clear();
                        wantChangeSubscription = true;
                        subscribeEventsNoLock();
                    }
                    // Waits for any dispatch running on another thread to end before returning,
                    // so no handler runs after Dispose has returned.
                    while (thrIniting is not null && thrIniting != Thread.CurrentThread)
                        Monitor.Wait(mutex);
                    // Called from a handler on the dispatching thread, this skips the wait, which
                    // would otherwise never end.
                    if (instance == this)
                        instance = null;
                }
        }

        /// <summary>
        /// Convert a device class to the name of its udev subsystem
        /// </summary>
        private static string EventTypeToString(DeviceClass e)
        {
            // Returns null for any other class, which makes SetClassEnabled return false.
            switch (e)
            {
                case DeviceClass.ScsiDisk:
                    return "scsi_disk";
                case DeviceClass.Block:
                    return "block";
            }
            return null;
        }
        /// <summary>
        /// Enumerate the devices already present at the time of the call
        /// </summary>
        /// <param name="clsId">Class of devices to enumerate</param>
        /// <returns>List of arrival events</returns>
        public static List<DeviceChange> ListDevices(DeviceClass clsId)
        {
            // Builds a throwaway table from a fresh scan, independent of any running monitor and
            // its mutex. The block subsystem is scanned for both classes because disks are derived
            // from block devices. Results come from EnumerateInitialChanges, so hidden disks and
            // suspended block devices are left out.
            var table = new DeviceTable();

            switch (clsId)
            {
                case DeviceClass.ScsiDisk:
                    table.ScsiDiskEnabled = true;
                    break;
                case DeviceClass.Block:
                    table.BlockEnabled = true;
                    break;
            }
            enumerateDevices("block", (path, linkObj) => table.AddDevice(ReadDeviceInfo(path, linkObj)));
            var retval = new List<DeviceChange>();
            foreach (var result in table.EnumerateInitialChanges(clsId))
                retval.Add(result);
            return retval;
        }

        /// <summary>
        /// Enumerate device nodes of a subsystem.
        /// </summary>
        /// <param name="subsystem">Name of the subsystem to enumerate.</param>
        /// <param name="callback">Callback for each device that is enumerated.</param>
        private static void enumerateDevices(string subsystem, DeviceCallback callback)
        {
            // Opens its own udev context, so it does not depend on the event thread. A
            // PartitionException is thrown if the context or the enumerator cannot be created.
            // Every native handle created here is released in finally blocks, even when a callback
            // throws.
            nint enumObj = nint.Zero;

            nint udevCtx = NativeUdev.udevInit();
            if (udevCtx == nint.Zero) throw new PartitionException();
            try
            {
                enumObj = NativeUdev.udevEnumNew(udevCtx);
                if (enumObj == nint.Zero) throw new PartitionException();

                NativeUdev.udevEnumSubsys(enumObj, subsystem);
                NativeUdev.udevEnumScan(enumObj);

                for (var dev = NativeUdev.udevEnumList(enumObj);
                     !dev.Equals(nint.Zero);
                     dev = NativeUdev.udevEntryNext(dev))
                {
                    string path = NativeUdev.udevEntryName(dev);
                    nint linkObj = nint.Zero;
                    try
                    {
                        linkObj = NativeUdev.udevDevNew(udevCtx, path);
                        callback(path, linkObj);
                    }
                    finally
                    {
                        if (!linkObj.Equals(nint.Zero))
                            NativeUdev.udevDevUnref(linkObj);
                    }
                }
            }
            finally
            {
                if (!enumObj.Equals(nint.Zero))
                    NativeUdev.udevEnumUnref(enumObj);
                NativeUdev.udevUnref(udevCtx);
            }
        }
        /// <summary>
        /// The caller must hold the mutex, because Monitor.Wait releases and retakes it. A running
        /// thread is only woken. Otherwise the thread is started and the caller waits until it
        /// publishes its context or exits; the first loop pass reads wantChangeSubscription, so no
        /// pipe write is needed.
        /// </summary>
        private void subscribeEvents()
        {
            if (udev != nint.Zero)
                subscribeEventsNoLock();
            else
            {
                if (thrEvents is null)
                {
                    thrEvents = new(udevThreadProc);
                    thrEvents.Start();
                }
                while (thrEvents is not null && udev == nint.Zero)
                    Monitor.Wait(mutex);
            }
        }
        /// <summary>
        /// Writes a single byte to wake poll, and only when no byte is already pending and a pipe
        /// exists.
        /// </summary>
        private void subscribeEventsNoLock()
        {
            if (epSubscriberPoll >= 0 && !changeSubscription)
            {
                changeSubscription = true;
                write(epSubscriberPoll, "a", 1);
            }
        }
        /// <summary>
        /// Body of the event thread. It creates the pipe and the udev monitor, publishes the
        /// context, and then loops. Each pass rebuilds the filter if asked, blocks in poll, handles
        /// holder, pipe and udev activity, and dispatches the queued changes unless a scan is
        /// running. On exit it resets the shared state under the lock and releases its native
        /// handles outside it.
        /// </summary>
        private void udevThreadProc()
        {
            // pipe fills only the first two slots: read end, then write end.
            int[] u12ctl = new int[] { -1, -1, -1 };
            PollFd[] u12Poll = new PollFd[3];
            nint phUdev = nint.Zero;
            nint phMon = nint.Zero;
            var u12message = new StringBuilder(BUFFER_LENGTH);

            try
            {
                // Set up the control pipe
                pipe(u12ctl);

                lock (mutex)
                {
                    Trace.Assert(thrEvents == Thread.CurrentThread);

                    // The write end of the control pipe wakes this thread
                    epSubscriberPoll = u12ctl[1];
                    // The thread starts with no pending wake, so the first request after this
                    // point writes to the pipe.
                    changeSubscription = false;
                }

                // Initialize the udev connection context
                phUdev = NativeUdev.udevInit();
                phMon = NativeUdev.udevMonNew(phUdev, "udev");
                NativeUdev.udevMonFilterUpdate(phMon);

                lock (mutex)
                {
                    // Init complete! - Transfer data to shared storage
                    udev = phUdev;
                    // Wakes subscribeEvents and SetClassEnabled, which wait for udev to become
                    // non-zero.
                    Monitor.PulseAll(mutex);
                }

                u12Poll[0].Fd = NativeUdev.udevMonSocket(phMon);
                u12Poll[0].Events = POLLIN;

                u12Poll[1].Fd = u12ctl[0];
                u12Poll[1].Events = POLLIN;

                // poll ignores a negative descriptor, so this slot stays inactive until holders
                // exist.
                u12Poll[2].Fd = -1;
                u12Poll[2].Events = POLLPRI;

                while (true)
                {
                    // See if there was a change of subscriptions
                    lock (mutex)
                    {
                        if (wantChangeSubscription)
                        {
                            // Clearing udev here, under the same lock, stops a caller from
                            // treating the ending thread as ready.
                            if (subscriptions.Count == 0)
                            {
                                // Nothing is subscribed any more; leave the event loop. The
                                // context is cleared under the lock so callers see the thread ending.
                                udev = nint.Zero;
                                break;
                            }

                            // Update the subscription list
                            NativeUdev.udevMonFilterRemove(phMon);

                            foreach (var cls in subscriptions)
                            {
                                var name = EventTypeToString(cls);
                                if (!string.IsNullOrEmpty(name))
                                    NativeUdev.udevMonFilterAdd(phMon, name, null);
                            }
                            // The filter is rebuilt from scratch each time, so removed classes
                            // stop being delivered.
                            NativeUdev.udevMonEnableReceiving(phMon);

                            wantChangeSubscription = false;
                        }

                        // Read again on every pass because holders can be created or cleared by
                        // other threads while this thread is blocked in poll.
                        u12Poll[2].Fd = holders != null ? holders.GetHandle().ToInt32() : -1;
                    }
                    // Wait for activity on one of the file descriptors
                    u12Poll[0].ReturnedEvents = 0;
                    u12Poll[1].ReturnedEvents = 0;
                    u12Poll[2].ReturnedEvents = 0;
                    // A timeout of -1 blocks until at least one descriptor is ready or poll fails.
                    int cnt = poll(u12Poll, u12Poll.Length, -1);
                    // On failure nothing is processed this pass because the ReturnedEvents were
                    // zeroed. Errno 22 is not logged, and the loop continues.
                    if (cnt < 0)
                    {
                        var e = new PartitionException();
                        if (e.Errno != 22)
                            LogHandler?.Invoke($"UdevThread poll error: {e}", LogLevel.Fatal);
                    }
                    if (u12Poll[2].ReturnedEvents != 0)
                    {
                        lock (mutex)
                        {
                            if (holders != null)
                                holders.ProcessEvents();
                        }
                    }
                    // See if there is a change of subscriptions
                    if (u12Poll[1].ReturnedEvents != 0)
                    {
                        // One read drains up to 256 bytes of wake-ups. Clearing the flag
                        // afterwards lets the next request write again.
                        read(u12ctl[0], u12message, u12message.Capacity);
                        lock (mutex)
                            changeSubscription = false;
                    }
                    if (u12Poll[0].ReturnedEvents != 0)
                    {
                        // Got a udev notification; grab it and record it
                        nint linkObj = nint.Zero;
                        try
                        {
                            // Receives repeatedly until no event is left, so one readiness signal
                            // can carry several events.
                            while (true)
                            {
                                linkObj = NativeUdev.udevMonReceive(phMon);
                                if (linkObj == nint.Zero) break;

                                var evt = createUdevEvent(linkObj);
                                if (evt is not null)
                                {
                                    lock (mutex)
                                    {
                                        // During a scan the event is parked, so SetClassEnabled
                                        // can replay it on top of the scanned state in arrival
                                        // order.
                                        if (evtCache is not null)
                                            evtCache.Add(evt);
                                        else
                                            evtState.ApplyEvent(evt);
                                    }
                                }
                                // Zeroing after unref keeps the finally block from releasing the
                                // same handle twice.
                                NativeUdev.udevDevUnref(linkObj);
                                linkObj = nint.Zero;
                            }
                        }
                        finally
                        {
                            if (linkObj != nint.Zero)
                                NativeUdev.udevDevUnref(linkObj);
                        }
                    }
                    lock (mutex)
                    {
                        if (evtCache is null)
                        {
                            // Waits if another thread is dispatching, so batches are delivered one
                            // at a time and in order.
                            WaitForDispatch();
                            fireChange(evtState.DrainPendingChanges());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler?.Invoke($"UdevThread caught exception: {ex}", LogLevel.Fatal);
            }
            finally
            {
                // Runs whether the loop ended normally or threw. The holders watcher is taken
                // under the lock but disposed outside it.
                DmHolders watcher = null;
                lock (mutex)
                {
                    Trace.Assert(thrEvents == Thread.CurrentThread);
                    thrEvents = null;
                    epSubscriberPoll = -1;
                    udev = nint.Zero;
                    watcher = holders;
                    holders = null;
                    // A fresh table drops every tracked device and both enabled flags, so a later
                    // SetClassEnabled starts from a new scan.
                    evtState = new DeviceTable();
                    // Wakes threads waiting for udev or thrEvents to change, including
                    // SetClassEnabled and subscribeEvents.
                    Monitor.PulseAll(mutex);
                }

                // Release udev context
                if (phMon != nint.Zero) NativeUdev.udevMonUnref(phMon);
                if (phUdev != nint.Zero) NativeUdev.udevUnref(phUdev);
                if (watcher is not null)
                    watcher.Dispose();
                // Close the control pipe
                if (u12ctl[0] >= 0) close(u12ctl[0]);
                // Both pipe ends are closed only if pipe succeeded, because the slots start at -1.
                if (u12ctl[1] >= 0) close(u12ctl[1]);
            }
        }
        /// <summary>
        /// Turns one udev event into a DeviceEvent, or returns null to ignore it. scsi_disk events
        /// other than change, and other subsystems, return null. For block, add and change read
        /// full device info while remove only carries the path.
        /// </summary>
        private DeviceEvent createUdevEvent(nint linkObj)
        {
            string path = NativeUdev.udevDevSyspath(linkObj);
            string action = NativeUdev.udevDevAction(linkObj);
            string subsys = NativeUdev.udevDevSubsys(linkObj);
            DeviceEvent retval = new();

            switch (subsys)
            {
                case "scsi_disk":
                    if (action == "change")
                    {
                        // The parent syspath is used because ReadDeviceInfo records a SCSI disk
                        // under the syspath of the block device's parent.
                        nint scsiDev = NativeUdev.udevDevParent(linkObj);
                        path = NativeUdev.udevDevSyspath(scsiDev);
                        retval.Kind = 2;
                        retval.Node = path;
                        retval.Code = "DISK_LAYOUT_CHANGE";
                        return retval;
                    }
                    break;
                case "block":
                    switch (action)
                    {
                        case "add":
                            retval.Kind = 1;
                            retval.Info = ReadDeviceInfo(path, linkObj);
                            return retval;
                        case "remove":
                            retval.Kind = 5;
                            retval.Node = path;
                            return retval;
                        case "change":
                            retval.Kind = 2;
                            retval.Node = path;
                            retval.Info = ReadDeviceInfo(path, linkObj);
                            // Device-mapper devices get their own change code so listeners can
                            // tell those changes apart from ordinary volume changes.
                            retval.Info.ChangeCode = retval.Info.IsDeviceMapper ? "VOLUME_UNIQUE_ID_CHANGE" : "VOLUME_CHANGE";
                            return retval;
                        default:
                            // Unknown block actions are logged and dropped.
                            LogHandler?.Invoke($"Unrecognized udev action {action}", LogLevel.Fatal);
                            return null;
                    }
            }
            return null;
        }

        /// <summary>
        /// Resolve a block device and the physical device which backs it.
        /// </summary>
        internal static DeviceInfo ReadDeviceInfo(string path, nint linkObj)
        {
            // Resolves which physical disk backs a block device, checking in order: a SCSI parent
            // reporting ID_TYPE disk, a name starting with scini, a single multipath or linear
            // device-mapper target, and a partition of a parent. The first match returns. With no
            // match DevNode stays empty and IsValid false. Linear targets and partitions recurse
            // and inherit the DevNode of the device beneath, but are not top-level themselves.
            string tmpStr;
            DeviceInfo retval = new()
            {
                SysPath = path,
                DevNode = string.Empty
            };
            nint parent;
            int slash;

            // The kernel may not be finished building its state yet, so retry a few times
            for (var i = 0; i < 5; i++)
            {
                // Up to five attempts 50 ms apart, so an unparsable dev attribute costs about 250
                // ms before HasDevId stays false.
                tmpStr = NativeUdev.udevDevSysattr(linkObj, "dev");
                if (DeviceId.TryParse(tmpStr, out retval.Identity))
                {
                    retval.HasDevId = true;
                    break;
                }
                Thread.Sleep(50);
            }

            parent = NativeUdev.udevDevParent(linkObj);
            if (!parent.Equals(nint.Zero))
            {
                string parentType = NativeUdev.udevDevDevtype(parent);
                if (parentType == "scsi_device")
                {
                    string idType = NativeUdev.udevDevPropval(linkObj, "ID_TYPE");
                    if (!string.IsNullOrEmpty(idType) && idType == "disk")
                    {
                        retval.DevNode = NativeUdev.udevDevSyspath(parent);
                        retval.IsValid = true;
                        retval.IsVirtual = false;
                        return retval;
                    }
                }
            }

            slash = path.LastIndexOf('/');
            if (slash >= 0)
            {
                string name = path.Substring(slash + 1);
                // For example, "scinia" is treated as a top-level virtual disk, while "scinia1"
                // ends in a digit and falls through to the later checks.
                if (name.Length > 5 && name.StartsWith("scini") && !char.IsDigit(name[name.Length - 1]))
                {
                    // The prefix keeps this key apart from SCSI parent syspaths in physDvMap.
                    retval.DevNode = "block:" + path;
                    retval.IsValid = true;
                    retval.IsVirtual = true;
                    return retval;
                }
            }

            tmpStr = NativeUdev.udevDevSysattr(linkObj, "dm/name");
            if (!string.IsNullOrEmpty(tmpStr))
            {
                LibDevMapper.DmTarget[] targets = null;
                try
                {
                    // If the table cannot be read, targets stays null and the device-mapper checks
                    // are skipped.
                    targets = LibDevMapper.GetTable(tmpStr);
                }
                catch { }

                // Only single-target tables are classified; anything else falls through to the
                // partition check.
                if (targets is not null && targets.Length == 1)
                    switch (targets[0].TargetType)
                    {
                        case "multipath":
                            retval.DevNode = "dmmp:" + path;
                            retval.IsValid = true;
                            retval.IsVirtual = true;
                            var multipath = targets[0].Details as LibDevMapper.MultipathTarget;
                            var members = new HashSet<DeviceId>();
                            if (multipath != null)
                            {
                                foreach (var group in multipath.Groups)
                                    foreach (var member in group.Paths)
                                        members.Add(member.Device);
                                // MemberIds is set only when the details are a MultipathTarget.
                                // The HashSet removes a member that appears in several path
                                // groups.
                                retval.MemberIds = members.ToArray();
                            }
                            return retval;
                        case "linear":
                            var linear = targets[0].Details as LibDevMapper.LinearTarget;
                            if (linear == null)
                                break;
                            nint udevCtx = NativeUdev.udevDevGetUdev(linkObj);
                            nint mapped = nint.Zero;
                            try
                            {
                                // The linear target's backing device number is looked up as a
                                // block device ('b').
                                mapped = NativeUdev.udevDevFromDevnum(udevCtx, 'b', ((LibDevMapper.TargetDevice)linear).Device);
                                if (mapped != nint.Zero)
                                {
                                    var newPath = NativeUdev.udevDevSyspath(mapped);
                                    var info = ReadDeviceInfo(newPath, mapped);
                                    if (info.DevNode is not null)
                                    {
                                        retval.DevNode = info.DevNode;
                                        // A linear map sits on the disk it maps, so it becomes a
                                        // dependent of that disk rather than a top-level one.
                                        retval.IsValid = false;
                                    }
                                }
                            }
                            finally
                            {
                                if (mapped != nint.Zero)
                                    NativeUdev.udevDevUnref(mapped);
                            }
                            // Marked as device-mapper even when the lookup of the backing device
                            // found nothing.
                            retval.IsDeviceMapper = true;
                            return retval;
                        default:
                            break;
                    }
            }

            if (!parent.Equals(nint.Zero))
            {
                // A partition attribute marks a partition; the parent disk is resolved recursively
                // and its DevNode is inherited.
                tmpStr = NativeUdev.udevDevSysattr(linkObj, "partition");
                if (tmpStr is not null)
                {
                    var parentPath = NativeUdev.udevDevSyspath(parent);
                    var info = ReadDeviceInfo(parentPath, parent);
                    if (info.DevNode is not null)
                    {
                        retval.DevNode = info.DevNode;
                        retval.IsValid = false;
                        return retval;
                    }
                }
            }
            return retval;
        }
        /// <summary>
        /// Turns DmHolders notifications into change records for a block device. Kind 1 maps to
        /// VOLUME_MOUNT and 5 to VOLUME_DISMOUNT; other kinds are ignored. The DeviceId is resolved
        /// to the primary entry's sysfs path. A DeviceInfo carrying only that path and the code
        /// makes UpdateDevice leave identity and physical state alone and queue the changes.
        /// Monitor locks are reentrant, so this also works when reached while the mutex is already
        /// held.
        /// </summary>
        private void OnHolderChanged(DmHolders.DmHolderEntry evt, int kind)
        {
            lock (mutex)
            {
                string node = evtState.GetNodeForId(evt.Id);
                // An id with no registered primary has no block device to report.
                if (string.IsNullOrEmpty(node)) return;
                string code;
                switch (kind)
                {
                    case 1:
                        code = "VOLUME_MOUNT";
                        break;
                    case 5:
                        code = "VOLUME_DISMOUNT";
                        break;
                    default:
                        return;
                }
                DeviceInfo info = new()
                {
                    SysPath = node,
                    ChangeCode = code
                };
                evtState.UpdateDevice(info);
            }
        }
        public static string[] GetDependentNames(string path)
        {
            // Works only through the static instance. Without a running holders watcher or a known
            // id, it falls back to BlockDevice.GetSlaveNames.
            UdevMonitor monitor = instance;
            if (monitor != null)
            {
                DmHolders watcher = null;
                DeviceId id = DeviceId.Empty;
                lock (monitor.mutex)
                {
                    watcher = monitor.holders;
                    if (watcher != null)
                        id = monitor.evtState.GetIdForNode(path);
                }
                // The watcher is used after the lock is released, so the names reflect its state
                // at the time of the call.
                if (id != DeviceId.Empty)
                {
                    var names = new List<string>();
                    foreach (var entry in watcher.GetEntries(id))
                        names.Add(entry.Name);
                    return names.ToArray();
                }
            }
            return BlockDevice.GetSlaveNames(path);
        }
        public static string GetFirstDependentName(string path)
        {
            UdevMonitor monitor = instance;
            if (monitor != null)
            {
                DmHolders watcher = null;
                DeviceId id = DeviceId.Empty;
                lock (monitor.mutex)
                {
                    watcher = monitor.holders;
                    if (watcher != null)
                        id = monitor.evtState.GetIdForNode(path);
                }
                if (id != DeviceId.Empty)
                {
                    // Returns the DeviceName of the first holder entry, and falls back to
                    // BlockDevice when there are none.
                    var entries = watcher.GetEntries(id);
                    if (entries.Length > 0)
                        return entries[0].DeviceName;
                }
            }
            return BlockDevice.GetFirstSlaveName(path);
        }
        /// <summary>
        /// The mutex must be held. The same thread may pass through, which allows a handler to
        /// trigger a nested dispatch.
        /// </summary>
        private void WaitForDispatch()
        {
            while (thrIniting != null && thrIniting != Thread.CurrentThread)
                Monitor.Wait(mutex);
        }
        /// <summary>
        /// The caller holds the mutex. It is released while handlers run, so they can call back
        /// into the monitor, and retaken before returning. The previous marker is restored, so a
        /// nested dispatch on the same thread leaves the outer one intact. With no subscribers the
        /// events are discarded; they were already drained from the queue.
        /// </summary>
        private void fireChange(IEnumerable<DeviceChange> events)
        {
            if (DeviceChanged is not null)
            {
                Trace.Assert(thrIniting is null || thrIniting == Thread.CurrentThread);

                // Marks this thread as the one dispatching; ReleaseResources and WaitForDispatch
                // on other threads block until it is cleared and PulseAll is sent.
                var outer = thrIniting;
                thrIniting = Thread.CurrentThread;
                Monitor.Exit(mutex);
                try
                {
                    foreach (var evt in events)
                    {
                        try
                        {
                            // Each change is delivered separately, so one failing handler call
                            // does not stop the rest of the batch.
                            DeviceChanged(evt);
                        }
                        catch (Exception ex)
                        {
                            LogHandler?.Invoke($"DxHwEnum caught unhandled exception: {ex}", LogLevel.Fatal);
                        }
                    }
                }
                finally
                {
                    // Done; Notify any concurrent thread that the chain is sent
                    Monitor.Enter(mutex);
                    Trace.Assert(thrIniting == Thread.CurrentThread);
                    thrIniting = outer;
                    // Wakes threads blocked in WaitForDispatch or ReleaseResources.
                    Monitor.PulseAll(mutex);
                }
            }
        }

        /// <summary>
        /// ScsiDisk and Block share one pair of udev subscriptions. If one of them is already
        /// subscribed, the table already holds every device; arrivals come from
        /// EnumerateInitialChanges when InitNow is set, and no scan is made. Otherwise evtCache is
        /// set up before subscribing, the block subsystem is scanned into the table, cached events
        /// are replayed and one batch is sent. Returns false only for classes without a subsystem
        /// name, and returns true early when the class is already enabled.
        /// </summary>
        public bool SetClassEnabled(DeviceClass enumType, bool InitNow)
        {
            string subsys = EventTypeToString(enumType);
            if (string.IsNullOrEmpty(subsys))
                return false;

            bool polled, polling, subsumed;

            lock (mutex)
            {
                // A thread that is starting or leaving its loop has no context yet; wait for it.
                while (thrEvents is not null && udev == nint.Zero)
                    Monitor.Wait(mutex);
                polled = enumType == DeviceClass.ScsiDisk || enumType == DeviceClass.Block;
                polling = subscriptions.Contains(DeviceClass.ScsiDisk) || subscriptions.Contains(DeviceClass.Block);
                // For example, enabling Block first gives polling false and a full scan; enabling
                // ScsiDisk later gives subsumed true and reuses the table.
                subsumed = polling & polled;

                if (polled)
                {
                    if (!polling)
                    {
                        // Both subsystems are subscribed together because both classes are built
                        // from block devices, with disks read as their parents.
                        subscriptions.Add(DeviceClass.ScsiDisk);
                        subscriptions.Add(DeviceClass.Block);
                        wantChangeSubscription = true;
                    }
                    switch (enumType)
                    {
                        case DeviceClass.ScsiDisk:
                            if (evtState.ScsiDiskEnabled) return true;
                            evtState.ScsiDiskEnabled = true;
                            break;
                        case DeviceClass.Block:
                            if (evtState.BlockEnabled) return true;
                            evtState.BlockEnabled = true;
                            break;
                    }
                }
                else if (subscriptions.Contains(enumType))
                    return true;

                // The cache is set before subscribeEvents, so no event that arrives after the
                // subscription is applied ahead of the scan.
                if (!subsumed && (InitNow || polled))
                {
                    enumEvent = enumType;
                    evtCache = new List<DeviceEvent>();
                }
                // Called with the mutex held; the wait inside releases it while the thread starts.
                subscribeEvents();
                // The holders watcher is created once, on the first Block enablement, and the
                // event thread polls its handle.
                if (enumType == DeviceClass.Block && holders == null)
                {
                    holders = new DmHolders();
                    holders.Subscribe(OnHolderChanged);
                }
                if (InitNow & subsumed)
                {
                    WaitForDispatch();
                    fireChange(evtState.EnumerateInitialChanges(enumType));
                }
            }
            // Enumerate the devices already present
            if (!subsumed && (InitNow || polled))
            {
                DeviceCallback callback = null;
                string subsystem = subsys;
                if (polled)
                {
                    subsystem = "block";
                    callback = fillDeviceCatalogFromEnum;
                }
                // The scan runs outside the lock. The event thread keeps parking events meanwhile,
                // and each device takes the mutex only while it is added.
                enumerateDevices(subsystem, callback);
                lock (mutex)
                {
                    // Only one scan may be in progress at a time.
                    Trace.Assert(enumEvent == enumType);
                    Trace.Assert(evtCache != null);
                    // Events gathered during the scan are replayed on top of it, and then
                    // everything is sent as one batch.
                    // Without an initial listing, the arrivals from the scan are not reported.
                    if (!InitNow)
                        evtState.DrainPendingChanges();
                    // Replayed in arrival order, so an event seen during the scan overrides the
                    // scanned state, for example by removing a device that was scanned just before
                    // it left.
                    foreach (var evt in evtCache)
                        evtState.ApplyEvent(evt);
                    evtCache = null;
                    // Waits for any dispatch on another thread so this batch is not interleaved
                    // with it.
                    WaitForDispatch();
                    fireChange(evtState.DrainPendingChanges());
                }
            }
            return true;
        }
        /// <summary>
        /// Same as SetClassEnabled with InitNow set, so existing devices are reported as arrivals.
        /// </summary>
        public bool EnableClass(DeviceClass enumType)
        {
            return SetClassEnabled(enumType, true);
        }
        /// <summary>
        /// For ScsiDisk and Block this only clears the gate, so the table keeps tracking devices.
        /// The udev subscription is dropped once both are disabled. Changes already queued are
        /// still dispatched.
        /// </summary>
        public void DisableClass(DeviceClass enumType)
        {
            lock (mutex)
            {
                switch (enumType)
                {
                    case DeviceClass.ScsiDisk:
                        evtState.ScsiDiskEnabled = false;
                        break;
                    case DeviceClass.Block:
                        evtState.BlockEnabled = false;
                        break;
                    default:
                        // Any other class is removed directly and the event thread is told to
                        // rebuild its filter.
                        if (subscriptions.Remove(enumType))
                        {
                            wantChangeSubscription = true;
                            subscribeEventsNoLock();
                        }
                        return;
                }
                // When the subscription set becomes empty, the event thread leaves its loop and
                // resets its table.
                if (!evtState.AnyClassEnabled)
                    if (subscriptions.Contains(DeviceClass.ScsiDisk) || subscriptions.Contains(DeviceClass.Block))
                    {
                        subscriptions.Remove(DeviceClass.ScsiDisk);
                        subscriptions.Remove(DeviceClass.Block);
                        wantChangeSubscription = true;
                        subscribeEventsNoLock();
                    }
            }
        }
        public void OnFileReady(SafeFileHandle hSwChange, object evt)
        {

        }
        public void OnIdle(object hSwChange)
        {

        }
        /// <summary>
        /// Callback for enumeration of the udev block devices into the device table.
        /// </summary>
        private void fillDeviceCatalogFromEnum(string path, nint linkObj)
        {
            // Used as the scan callback for ScsiDisk and Block. ReadDeviceInfo can sleep while
            // retrying, so it runs before the lock is taken, which keeps the event thread from
            // being blocked.
            try
            {
                var info = ReadDeviceInfo(path, linkObj);
                lock (mutex)
                {
                    evtState.AddDevice(info);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and the scan continues with the next device.
                LogHandler?.Invoke($"DxHwEnum caught unhandled exception: {ex}", LogLevel.Fatal);
            }
        }
    }
}
