/*
 * Loads libdevmapper at run time through dlopen and dlsym, binds its exported functions to static
 * delegate fields, and uses them to list device-mapper devices, read a device's table and refresh
 * multipath state from its status. The static constructor attaches and initializes the library
 * before any member is used, and the public methods rely on the bound delegates. GetTable walks a
 * table one target at a time and hands each target's parameter text to a parser chosen by its
 * type. Each parser builds a typed details object with its own GetDevices view. SetTable runs a
 * status task and writes path group and path state back into the multipath objects GetTable
 * produced, so it needs that array in the same order. A separate class reads and edits the
 * reservation_key entry in the defaults section of the multipath configuration file.
 */
using System.Runtime.InteropServices;

#nullable enable
namespace App.Net
{
    class LibDevMapper
    {
        private const CallingConvention CallConv = CallingConvention.StdCall;
        /// <summary>
        /// glibc values of RTLD_LAZY and RTLD_GLOBAL: symbols resolve on first call, and the
        /// library's symbols become visible to libraries loaded afterwards.
        /// </summary>
        private const int RtldLazy = 1;
        private const int RtldGlobal = 256;

        private const string LibDl = "libdl.so.2";
        /// <summary>
        /// Tried in this order by Attach; the first that opens and binds every required function is
        /// kept.
        /// </summary>
        private static string[] LibraryNames = new string[]
        {
            "libdevmapper.so.1.02",
            "libdevmapper.so.1.02.1"
        };

        /// <summary>
        /// Handle from dlopen for the library currently attached, or 0 when none is. BindDelegates
        /// resolves symbols against it, so TryLoad sets it before binding and clears it again if
        /// binding fails.
        /// </summary>
        private static nint LibraryHandle = 0;

        /// <summary>
        /// DM_LIB_INIT
        /// </summary>
        [NativeFunction(1, "dm_lib_init", false)]
        public static NoArgAction? LibraryInit = null;
        /// <summary>
        /// DM_LIB_RELEASE
        /// </summary>
        [NativeFunction(1, "dm_lib_release", false)]
        public static NoArgAction? LibraryRelease = null;
        /// <summary>
        /// DM_LIB_EXIT
        /// </summary>
        [NativeFunction(1, "dm_lib_exit", false)]
        public static NoArgAction? LibraryExit = null;
        [NativeFunction(1, "dm_log_with_errno_init", false)]
        public static SetLogCallback? LogWithErrnoInit = null;
        [NativeFunction(1, "dm_log_init_verbose", false)]
        public static SetVerboseLevel? LogInitVerbose = null;
        [NativeFunction(1, "dm_hold_control_dev", false)]
        public static NoArgAction? HoldControlDevice = null;


        /// <summary>
        /// Task functions: a task is created for one request type, configured, run once, read, then
        /// destroyed. The nint task handle is opaque and stays the caller's to release through
        /// TaskDestroy.
        /// </summary>
        [NativeFunction(1, "dm_task_create", false)]
        public static CreateTask? TaskCreate = null;
        [NativeFunction(1, "dm_task_destroy", false)]
        public static DestroyTask? TaskDestroy = null;
        [NativeFunction(1, "dm_task_run", false)]
        public static RunTask? TaskRun = null;
        [NativeFunction(1, "dm_task_no_open_count", false)]
        public static SetNoOpenCount? TaskNoOpenCount = null;
        [NativeFunction(1, "dm_task_set_name", false)]
        public static TaskSetString? TaskSetName = null;
        [NativeFunction(1, "dm_task_set_uuid", false)]
        public static TaskSetString? TaskSetUuid = null;
        [NativeFunction(1, "dm_task_get_name", false)]
        public static TaskGetString? TaskGetName = null;
        [NativeFunction(1, "dm_task_get_names", false)]
        public static GetPointer? TaskGetNames = null;
        [NativeFunction(1, "dm_task_get_uuid", false)]
        public static TaskGetString? TaskGetUuid = null;

        /// <summary>
        /// Walks a run task's targets: pass 0 as the cursor first and then each returned value. A
        /// return of 0 means the target just filled in was the last one.
        /// </summary>
        [NativeFunction(1, "dm_get_next_target", false)]
        public static NextTargetFunction? GetNextTarget = null;

        /// <summary>
        /// Request types passed to dm_task_create; the numbers must match the order of
        /// libdevmapper's task type enumeration.
        /// </summary>
        private const int DmDeviceCreate = 0;
        private const int DmDeviceReload = 1;
        private const int DmDeviceRemove = 2;
        private const int DmDeviceRemoveAll = 3;
        private const int DmDeviceSuspend = 4;
        private const int DmDeviceResume = 5;
        private const int DmDeviceInfo = 6;
        private const int DmDeviceDeps = 7;
        private const int DmDeviceRename = 8;
        private const int DmDeviceVersion = 9;
        private const int DmDeviceStatus = 10;
        private const int DmDeviceTable = 11;
        private const int DmDeviceWaitEvent = 12;
        private const int DmDeviceList = 13;
        private const int DmDeviceClear = 14;
        private const int DmDeviceMkNodes = 15;
        private const int DmDeviceListVersions = 16;
        private const int DmDeviceTargetMsg = 17;
        private const int DmDeviceSetGeometry = 18;
        private const int DmDeviceArmPoll = 19;
        private const int DmDeviceGetTargetVersion = 20;
        [DllImport(LibDl, EntryPoint = "dlopen", CharSet = CharSet.Ansi)]
        private static extern nint Dlopen(string fileName, int flags);

        [DllImport(LibDl, EntryPoint = "dlsym", CharSet = CharSet.Ansi)]
        private static extern nint Dlsym(nint handle, string symbol);

        [DllImport(LibDl, EntryPoint = "dlclose")]
        private static extern void Dlclose(nint handle);

        /// <summary>
        /// Opens a library by file name or soname and returns its handle, or 0 when dlopen fails.
        /// </summary>
        private static nint OpenLibrary(string fileName)
        {
            return Dlopen(fileName, RtldLazy | RtldGlobal);
        }

        [UnmanagedFunctionPointer(CallConv)]
        public delegate void NoArgAction();

        [UnmanagedFunctionPointer(CallConv)]
        public delegate int LogCallback(int level, string file, int line, int errorNumber, string message);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate int IntFunction();

        [UnmanagedFunctionPointer(CallConv)]
        public delegate nint NativeIntFunction();

        [UnmanagedFunctionPointer(CallConv)]
        public delegate void DestroyTask(nint task);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate nint GetPointer(nint task);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate int RunTask(nint task);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate int SetNoOpenCount(nint task, int value);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate int TaskSetString(nint task, string value);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate string TaskGetString(nint task);

        /// <summary>
        /// The type and parameter pointers point into the task's memory, so callers copy them into
        /// managed strings before destroying the task.
        /// </summary>
        [UnmanagedFunctionPointer(CallConv)]
        public delegate nint NextTargetFunction(nint task, nint next, out ulong start, out ulong length, out nint targetType, out nint parameters);


        [UnmanagedFunctionPointer(CallConv)]
        public delegate void SetVerboseLevel(int level);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate void SetLogCallback(LogCallback callback);

        [UnmanagedFunctionPointer(CallConv)]
        public delegate nint CreateTask(int type);

        /// <summary>
        /// Looks at every static field of the given type, public or not. For each NativeFunction
        /// attribute it resolves the export with dlsym against LibraryHandle and stores a delegate
        /// of the field's own type. A missing optional export stores null. A missing required one
        /// returns false at once, leaving fields handled earlier already bound. Fields without the
        /// attribute are left alone.
        /// </summary>
        internal static bool BindDelegates(global::System.Type type)
        {
            foreach (var field in type.GetFields(global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic))
            {
                foreach (object attribute in field.GetCustomAttributes(false))
                {
                    if (attribute is NativeFunctionAttribute)
                    {
                        NativeFunctionAttribute function = (NativeFunctionAttribute)attribute;
                        nint address = Dlsym(LibraryHandle, function.EntryName);

                        object? value = null;
                        if (address != 0)
                            value = global::System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(address, field.FieldType);
                        else
                        {
                            if (function.Optional == false)
                                return false;
                        }
                        field.SetValue(null, value);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Marks a delegate field for BindDelegates: EntryName is the exported symbol looked up,
        /// and Optional decides whether its absence fails the whole load.
        /// </summary>
        class NativeFunctionAttribute : global::System.Attribute
        {
            public int Version;

            public string EntryName;

            public bool Optional;

            public NativeFunctionAttribute(int version, string entryName, bool optional = false)
            {
                Version = version;
                EntryName = entryName;
                Optional = optional;
            }
        }

        /// <summary>
        /// Opens one candidate and binds all delegates against it, returning true only when both
        /// succeed. The finally block runs on failure and on exceptions alike, closing the handle
        /// and resetting LibraryHandle to 0, so a failed candidate leaves nothing attached for the
        /// next one.
        /// </summary>
        private static bool TryLoad(string fileName)
        {
            bool bound = false;
            try
            {
                nint handle;
                handle = OpenLibrary(fileName);
                if (handle == 0)
                    return false;

                LibraryHandle = handle;

                if (BindDelegates(typeof(LibDevMapper)))
                    bound = true;
            }
            finally
            {

                if (!bound)
                {
                    if (LibraryHandle != 0)
                    {
                        if (LibraryHandle != 0)
                            Dlclose(LibraryHandle);
                        LibraryHandle = 0;
                    }
                }
            }
            return bound;
        }

        /// <summary>
        /// Tries each name in LibraryNames in order and stops at the first that loads. If none
        /// does, it throws, which fails the static constructor and with it every later use of the
        /// class.
        /// </summary>
        private static void Attach()
        {
            foreach (var name in LibraryNames)
            {
                if (TryLoad(name) == true)
                {
                    return;
                }
            }

            throw new global::System.Exception("Failed to attach to devmapper library");
        }

        /// <summary>
        /// Fields follow the order and sizes of libdevmapper's struct dm_info, with sequential
        /// layout keeping that order in memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class DmInfo
        {
            public int Exists;

            public int Suspended;

            public int LiveTable;

            public int InactiveTable;

            public int OpenCount;

            public uint EventNr;

            public uint Major;

            public uint Minor;

            public int ReadOnly;

            public int TargetCount;

            public int DeferredRemove;

            public int InternalSuspend;
        }

        /// <summary>
        /// One line of a device's table. Start and Length are in 512-byte sectors as device-mapper
        /// reports them, and Parameters is the raw parameter text. Details holds the parsed form,
        /// or null when the type has no parser here or its parser rejected the text.
        /// </summary>
        public class DmTarget
        {
            public string TargetType;

            public string Parameters;

            public ulong Start;

            public ulong Length;

            public ITargetDevices Details;
        }

        /// <summary>
        /// Lists the devices a target refers to; each details class decides what to return.
        /// </summary>
        public interface ITargetDevices
        {
            global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices();
        }

        /// <summary>
        /// Parsed multipath table line, later updated in place by ParseMultipathStatus. GetDevices
        /// returns nothing; the paths are reachable through Groups instead.
        /// </summary>
        public class MultipathTarget : ITargetDevices
        {
            public string Features;

            public string HardwareHandler;

            public string GroupHeader;

            /// <summary>
            /// Holds the integer that follows the group count in the table text.
            /// </summary>
            public int GroupCount;

            public int PathCount;

            /// <summary>
            /// Set from the status text, not from the table.
            /// </summary>
            public int NextGroup;

            public PathGroup[] Groups;

            public global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices()
            {
                return new TargetDevice[0];
            }
        }

        public enum PathState
        {
            Failed,

            Active
        }

        public enum GroupPolicy
        {
            Default,

            RoundRobin,

            Queue,

            Random
        }

        /// <summary>
        /// A struct, so the status parser updates it through a ref into the Groups array; working
        /// on a copy would discard the changes.
        /// </summary>
        public struct PathGroup
        {
            public GroupPolicy Policy;

            public MultipathPath[] Paths;
        }

        public struct MultipathPath
        {
            public PathState State;

            public int Weight;

            public Devices.DeviceId Device;
        }

        /// <summary>
        /// A device referenced by a target and the sector offset into it. Offset is 0 where the
        /// target format has no offset.
        /// </summary>
        public class TargetDevice
        {
            public Devices.DeviceId Device;

            public ulong Offset;

            public TargetDevice()
            {

            }

            public TargetDevice(Devices.DeviceId device, ulong offset = 0)
            {
                Device = device;
                Offset = offset;
            }
        }
        /// <summary>
        /// Base for targets that reference a single device: the instance is its own TargetDevice,
        /// so GetDevices yields just itself, with Device and Offset as the parser set them.
        /// LinearTarget, SnapshotOriginTarget and CryptTarget inherit this.
        /// </summary>
        public class DmFailure : TargetDevice, ITargetDevices
        {
            public global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices()
            {
                return new TargetDevice[] { this };
            }
        }
        public class LinearTarget : DmFailure
        {

        }

        /// <summary>
        /// Splits off the first space-separated word and leaves the remainder, with its leading
        /// spaces removed, in text. Runs of spaces count as one separator. For "  8:0   2048" it
        /// returns "8:0" and leaves "2048". The next call returns "2048" and leaves empty text.
        /// After that each call returns an empty string, which callers treat as the end of input.
        /// </summary>
        private static string NextToken(ref string text)
        {
            string trimmed = text.TrimStart(' ');
            int space = trimmed.IndexOf(' ');
            if (space <= 0)
            {
                text = string.Empty;
                return trimmed.TrimEnd(' ');
            }
            text = trimmed.Substring(space).TrimStart(' ');
            return trimmed.Substring(0, space);
        }

        /// <summary>
        /// Takes count words and joins them with single spaces, or returns null as soon as one is
        /// missing. With count 2 and text "8:0 0 8:16 0" it returns "8:0 0" and leaves "8:16 0"; a
        /// count of 0 returns an empty string.
        /// </summary>
        private static string? NextTokens(int count, ref string text)
        {
            var tokens = new global::System.Collections.Generic.List<string>();
            for (int i = 0; i < count; i++)
            {
                var token = NextToken(ref text);
                if (string.IsNullOrEmpty(token))
                    return null;
                tokens.Add(token);
            }
            return string.Join(" ", tokens);
        }

        /// <summary>
        /// Parses a multipath table line in this order: feature count and features, then handler
        /// count and handler words. Next come a count that sizes Groups and a second integer kept
        /// in GroupCount. Each group then gives its selector, selector argument count and
        /// arguments, path count, per-path argument count and paths. For "0 0 1 1 round-robin 0 2 1
        /// A 1 B 1", with A and B device ids, Groups gets one group with two paths, GroupHeader
        /// becomes "round-robin 0" and PathCount ends as 1. A non-integer count or an unparseable
        /// device returns null.
        /// </summary>
        private static MultipathTarget? ParseMultipath(string text)
        {
            MultipathTarget target = new MultipathTarget();
            string token = NextToken(ref text);
            int count;
            if (!int.TryParse(token, out count))
                return null;
            // A feature count of 0 or less leaves Features null; too few words also yields null
            // through NextTokens.
            if (count > 0)
                target.Features = NextTokens(count, ref text);
            token = NextToken(ref text);
            if (!int.TryParse(token, out count))
                return null;
            if (count > 0)
                target.HardwareHandler = NextTokens(count, ref text);
            token = NextToken(ref text);
            if (!int.TryParse(token, out count))
                return null;
            target.Groups = new PathGroup[count];
            token = NextToken(ref text);
            if (!int.TryParse(token, out count))
                return null;
            target.GroupCount = count;
            int selectorArgs = 0;
            for (int i = 0; i < target.Groups.Length; i++)
            {
                string selector = NextToken(ref text);
                string argCount = NextToken(ref text);
                // The selector and its argument count are recorded from the first group only;
                // later groups skip as many selector arguments as the first group declared.
                if (target.GroupHeader == null)
                {
                    target.GroupHeader = selector + " " + argCount;
                    if (!int.TryParse(argCount, out selectorArgs))
                        return null;
                }
                for (int j = 0; j < selectorArgs; j++)
                {
                    token = NextToken(ref text);
                }
                token = NextToken(ref text);
                if (!int.TryParse(token, out int pathCount))
                    return null;
                token = NextToken(ref text);
                if (!int.TryParse(token, out int pathArgs))
                    return null;
                target.Groups[i].Paths = new MultipathPath[pathCount];
                for (int j = 0; j < target.Groups[i].Paths.Length; j++)
                {
                    token = NextToken(ref text);
                    Devices.DeviceId device;
                    if (!Devices.DeviceId.TryParse(token, out device))
                        return null;
                    target.Groups[i].Paths[j].Device = device;
                    // Only the first per-path argument is parsed, into PathCount, and it must be
                    // an integer; the rest are skipped. PathCount ends up holding that argument
                    // from the last path parsed.
                    for (int n = 0; n < pathArgs; n++)
                    {
                        token = NextToken(ref text);
                        if (n == 0)
                        {
                            if (!int.TryParse(token, out target.PathCount))
                                return null;
                        }
                    }
                }
            }
            return target;
        }


        /// <summary>
        /// Overwrites group policy, NextGroup, path state and path weight in a MultipathTarget
        /// already sized by ParseMultipath from the same device's table. Returns true and changes
        /// nothing when the status reports zero groups. Returns false when the status lists more
        /// groups or paths than the table did, or when a count or weight is not an integer.
        /// </summary>
        private static bool ParseMultipathStatus(MultipathTarget target, string status)
        {
            string token = NextToken(ref status);
            if (!int.TryParse(token, out int featureCount))
                return false;
            for (int i = 0; i < featureCount; i++)
            {
                // The feature words (queue_io, pg_init_count) are read and dropped.
                NextToken(ref status);
            }
            token = NextToken(ref status);
            if (!int.TryParse(token, out int handlerCount))
                return false;
            for (int i = 0; i < handlerCount; i++)
            {
                NextToken(ref status);
            }

            token = NextToken(ref status);
            if (!int.TryParse(token, out int groupCount))
                return false;
            if (groupCount == 0)
                return true;
            if (groupCount > target.Groups.Length)
                return false;

            // The number of the next path group follows the group count.
            if (!int.TryParse(NextToken(ref status), out target.NextGroup))
                return false;

            for (int i = 0; i < groupCount; i++)
            {
                // A ref into the array element, so assignments land in target.Groups rather than
                // on a copy of the struct.
                ref PathGroup group = ref target.Groups[i];

                token = NextToken(ref status);
                switch (token)
                {
                    case "D":
                        group.Policy = GroupPolicy.RoundRobin;
                        break;
                    case "A":
                        group.Policy = GroupPolicy.Queue;
                        break;
                    case "E":
                        group.Policy = GroupPolicy.Random;
                        break;
                    default:
                        group.Policy = GroupPolicy.Default;
                        break;
                }
                // The token after the group's letter is skipped without checking it.
                NextToken(ref status);
                token = NextToken(ref status);

                if (!int.TryParse(token, out int pathCount))
                    return false;

                // Only the first pathCount paths are updated. A status with more paths than the
                // table fails here instead of indexing past Paths.
                if (pathCount > group.Paths.Length)
                    return false;

                token = NextToken(ref status);
                if (!int.TryParse(token, out int pathArgs))
                    return false;

                for (int j = 0; j < pathCount; j++)
                {
                    ref MultipathPath path = ref group.Paths[j];
                    // The path's device token is skipped; paths are matched by position, not by
                    // device.
                    NextToken(ref status);
                    token = NextToken(ref status);
                    // A state token other than F or A leaves the path's previous State.
                    switch (token)
                    {
                        case "F":
                            path.State = PathState.Failed;
                            break;
                        case "A":
                            path.State = PathState.Active;
                            break;
                    }
                    token = NextToken(ref status);
                    if (!int.TryParse(token, out path.Weight))
                        return false;

                    for (int n = 0; n < pathArgs; n++)
                    {
                        NextToken(ref status);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Expects a device id and a start offset separated by one space; extra words are ignored.
        /// With X a device id, "X 2048" gives Offset 2048. Splitting is on single spaces, which is
        /// why ParseStriped hands it text rebuilt by NextTokens.
        /// </summary>
        private static LinearTarget? ParseLinear(string text)
        {
            var target = new LinearTarget();
            var parts = text.Split(' ');
            if (parts.Length < 2 || !Devices.DeviceId.TryParse(parts[0], out target.Device))
                return null;
            if (!ulong.TryParse(parts[1], out target.Offset))
                return null;
            return target;
        }

        /// <summary>
        /// GetDevices returns the stripe array itself, each entry a device with its offset.
        /// </summary>
        public class StripedTarget : ITargetDevices
        {
            public uint ChunkSize;

            public TargetDevice[] Stripes;

            public global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices()
            {
                return Stripes;
            }
        }

        /// <summary>
        /// Reads the stripe count and chunk size, then one device and offset pair per stripe. For
        /// "2 128 A 0 B 0" it produces ChunkSize 128 and two stripes at offset 0. A missing pair or
        /// a bad number returns null.
        /// </summary>
        private static StripedTarget? ParseStriped(string text)
        {
            string countText = NextToken(ref text);
            string chunkText = NextToken(ref text);
            if (!int.TryParse(countText, out int count) || !uint.TryParse(chunkText, out uint chunkSize))
                return null;
            var target = new StripedTarget();
            target.ChunkSize = chunkSize;
            target.Stripes = new TargetDevice[count];
            for (int i = 0; i < count; i++)
            {
                string? stripe = NextTokens(2, ref text);
                if (string.IsNullOrEmpty(stripe))
                    return null;
                target.Stripes[i] = ParseLinear(stripe);
                if (target.Stripes[i] == null)
                    return null;
            }
            return target;
        }


        /// <summary>
        /// DataDevices and MetadataDevices are parallel arrays with one slot per raid member.
        /// GetDevices lists the data devices first, then the metadata devices, skipping entries
        /// equal to DeviceId.Empty.
        /// </summary>
        public class RaidTarget : ITargetDevices
        {
            public string RaidType;

            public uint StripeSize;

            public global::System.Collections.Generic.Dictionary<string, string> Options;

            public Devices.DeviceId[] DataDevices;

            public Devices.DeviceId[] MetadataDevices;

            public global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices()
            {
                var devices = new global::System.Collections.Generic.List<TargetDevice>();
                foreach (var id in DataDevices)
                    if (!id.Equals(Devices.DeviceId.Empty))
                        devices.Add(new TargetDevice(id, 0));

                foreach (var id in MetadataDevices)
                    if (!id.Equals(Devices.DeviceId.Empty))
                        devices.Add(new TargetDevice(id, 0));
                return devices;
            }
        }

        /// <summary>
        /// Reads the raid type and a parameter count. The first parameter is the stripe size, and
        /// the remaining ones are flags or key and value pairs. Then comes a member count, followed
        /// by a metadata and a data device token for each member. For "raid1 4 128 sync region_size
        /// 1024 2 m0 d0 m1 d1": StripeSize is 128, sync is skipped, Options holds region_size 1024,
        /// and two members follow. A device token that TryParse rejects does not fail the parse,
        /// since its result is ignored; only a missing token does.
        /// </summary>
        private static RaidTarget? ParseRaid(string text)
        {
            RaidTarget target = new RaidTarget();
            target.RaidType = NextToken(ref text);
            string token = NextToken(ref text);
            int count;
            if (!int.TryParse(token, out count) || string.IsNullOrWhiteSpace(target.RaidType))
                return null;
            if (count > 0)
            {
                token = NextToken(ref text);
                if (!uint.TryParse(token, out target.StripeSize))
                    return null;
                count--;
            }
            while (count > 0)
            {
                token = NextToken(ref text);
                if (string.IsNullOrEmpty(token))
                    return null;
                count--;
                // sync and nosync are flags with no value. Every other parameter takes the next
                // token as its value, so running out of count halfway through a pair returns null.
                // A repeated key keeps all its values, joined with single spaces.
                switch (token)
                {
                    case "sync":
                    case "nosync":
                        continue;
                }
                if (count == 0)
                    return null;
                string value = NextToken(ref text);
                count--;
                if (string.IsNullOrEmpty(value))
                    return null;
                // Options stays null until the first key and value pair.
                if (target.Options == null)
                    target.Options = new global::System.Collections.Generic.Dictionary<string, string>();
                if (target.Options.TryGetValue(token, out string? existing))
                    value = existing + " " + value;
                target.Options[token] = value;
            }
            token = NextToken(ref text);
            if (!int.TryParse(token, out count))
                return null;
            target.DataDevices = new Devices.DeviceId[count];
            target.MetadataDevices = new Devices.DeviceId[count];
            for (int i = 0; i < count; i++)
            {
                token = NextToken(ref text);
                if (string.IsNullOrEmpty(token))
                    return null;
                Devices.DeviceId.TryParse(token, out target.MetadataDevices[i]);
                token = NextToken(ref text);
                if (string.IsNullOrEmpty(token))
                    return null;
                Devices.DeviceId.TryParse(token, out target.DataDevices[i]);
            }
            return target;
        }

        /// <summary>
        /// GetDevices returns the origin and then the copy-on-write device, each at offset 0.
        /// </summary>
        public class SnapshotTarget : ITargetDevices
        {
            public Devices.DeviceId Origin;

            public Devices.DeviceId CowDevice;

            public string Persist;

            public ulong ChunkSize;

            public string[] Options;

            public global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices()
            {
                return new TargetDevice[] { new TargetDevice(Origin, 0), new TargetDevice(CowDevice, 0) };
            }
        }

        public class SnapshotOriginTarget : DmFailure
        {

        }

        /// <summary>
        /// Origin, copy-on-write device, persistence word and chunk size are required. A trailing
        /// integer, if present, gives the number of option words that follow; without it Options
        /// stays null. For "A B P 16" ChunkSize is 16 and Options is null. It serves snapshot-merge
        /// lines as well.
        /// </summary>
        private static SnapshotTarget? ParseSnapshot(string text)
        {
            SnapshotTarget target = new SnapshotTarget();
            string origin = NextToken(ref text);
            string cow = NextToken(ref text);
            target.Persist = NextToken(ref text);
            string chunkSize = NextToken(ref text);
            if (!Devices.DeviceId.TryParse(origin, out target.Origin) || !Devices.DeviceId.TryParse(cow, out target.CowDevice) || !ulong.TryParse(chunkSize, out target.ChunkSize))
                return null;
            string token = NextToken(ref text);
            if (!string.IsNullOrEmpty(token))
            {
                int count;
                if (!int.TryParse(token, out count))
                    return null;
                target.Options = new string[count];
                for (int i = 0; i < count; i++)
                    target.Options[i] = NextToken(ref text);
            }
            return target;
        }

        /// <summary>
        /// Only the origin device is read; anything after it is ignored.
        /// </summary>
        private static SnapshotOriginTarget? ParseSnapshotOrigin(string text)
        {
            SnapshotOriginTarget target = new SnapshotOriginTarget();
            string token = NextToken(ref text);
            if (!Devices.DeviceId.TryParse(token, out target.Device))
                return null;
            target.Offset = 0;
            return target;
        }

        public class ThinTarget : ITargetDevices
        {
            public Devices.DeviceId Pool;

            /// <summary>
            /// The thin device's number inside its pool, not a block device.
            /// </summary>
            public ulong DevId;

            public Devices.DeviceId ExternalOrigin;

            /// <summary>
            /// Returns the pool and the external origin. When the table line had no external
            /// origin, the second entry holds ExternalOrigin's default value.
            /// </summary>
            public global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices()
            {
                return new TargetDevice[] { new TargetDevice(Pool, 0), new TargetDevice(ExternalOrigin, 0) };
            }
        }

        /// <summary>
        /// Requires a pool device and a numeric device number. A third token, if present, must
        /// parse as the external origin, or the whole parse returns null.
        /// </summary>
        private static ThinTarget? ParseThin(string text)
        {
            ThinTarget target = new ThinTarget();
            string pool = NextToken(ref text);
            string device = NextToken(ref text);
            if (!Devices.DeviceId.TryParse(pool, out target.Pool) || !ulong.TryParse(device, out target.DevId))
                return null;
            string token = NextToken(ref text);
            if (!string.IsNullOrEmpty(token))
            {
                if (!Devices.DeviceId.TryParse(token, out target.ExternalOrigin))
                    return null;
            }
            return target;
        }

        public class ThinPoolTarget : ITargetDevices
        {
            public Devices.DeviceId MetadataDevice;

            public Devices.DeviceId DataDevice;

            public ulong BlockSize;

            public ulong LowWaterMark;

            public string[] Features;

            public global::System.Collections.Generic.IEnumerable<TargetDevice> GetDevices()
            {
                return new TargetDevice[] { new TargetDevice(MetadataDevice, 0), new TargetDevice(DataDevice, 0) };
            }
        }

        /// <summary>
        /// Device and Offset inherited from DmFailure describe the backing device, so GetDevices
        /// yields that one device.
        /// </summary>
        public class CryptTarget : DmFailure
        {
            public string Cipher;

            public string Key;

            public ulong IvOffset;

            public string[] Options;
        }

        /// <summary>
        /// Metadata device, data device, block size and low water mark are required. The feature
        /// count is optional, and when it is missing Features stays null.
        /// </summary>
        private static ThinPoolTarget? ParseThinPool(string text)
        {
            ThinPoolTarget target = new ThinPoolTarget();
            string metadata = NextToken(ref text);
            string data = NextToken(ref text);
            string blockSize = NextToken(ref text);
            string lowWaterMark = NextToken(ref text);
            if (!Devices.DeviceId.TryParse(metadata, out target.MetadataDevice) || !Devices.DeviceId.TryParse(data, out target.DataDevice) || !ulong.TryParse(blockSize, out target.BlockSize) || !ulong.TryParse(lowWaterMark, out target.LowWaterMark))
                return null;
            string token = NextToken(ref text);
            if (!string.IsNullOrEmpty(token))
            {
                int count;
                if (!int.TryParse(token, out count))
                    return null;
                target.Features = new string[count];
                for (int i = 0; i < count; i++)
                    target.Features[i] = NextToken(ref text);
            }
            return target;
        }

        /// <summary>
        /// Reads the cipher, key, IV offset, backing device and its offset, then an optional option
        /// count and that many option words. The cipher and key are taken as whole words without
        /// checks. A non-numeric IV offset, device offset or option count returns null.
        /// </summary>
        private static CryptTarget? ParseCrypt(string text)
        {
            CryptTarget target = new CryptTarget();
            target.Cipher = NextToken(ref text);
            target.Key = NextToken(ref text);
            string token = NextToken(ref text);
            if (!ulong.TryParse(token, out target.IvOffset))
                return null;
            token = NextToken(ref text);
            string offset = NextToken(ref text);
            if (!Devices.DeviceId.TryParse(token, out target.Device) || !ulong.TryParse(offset, out target.Offset))
                return null;
            token = NextToken(ref text);
            if (!string.IsNullOrEmpty(token))
            {
                int count;
                if (!int.TryParse(token, out count))
                    return null;
                target.Options = new string[count];
                for (int i = 0; i < count; i++)
                    target.Options[i] = NextToken(ref text);
            }
            return target;
        }

        /// <summary>
        /// Runs before the first use of the class: attaches the library, then calls dm_lib_init.
        /// The null-forgiving call relies on Attach having bound every required delegate, since a
        /// failed attach throws first.
        /// </summary>
        static LibDevMapper()
        {
            Attach();
            LibraryInit!.Invoke();
        }

        /// <summary>
        /// Walks the linked name records returned by dm_task_get_names, returning null when that
        /// pointer is 0. Each record is read as an 8-byte device number at offset 0, a 4-byte
        /// offset to the next record at 8, and the name text at 12. A device number of 0 in the
        /// first record means no devices and gives an empty array. With next values 24 and then 0,
        /// names are read at the base and at base plus 24, and the walk stops there.
        /// </summary>
        private static string[]? ReadNames(nint task)
        {
            nint names;
            names = TaskGetNames!(task);
            if (names == 0)
                return null;
            var result = new global::System.Collections.Generic.List<string>();
            ulong device = (ulong)global::System.Runtime.InteropServices.Marshal.ReadInt64(names, 0);
            if (device != 0)
            {
                nint current = names;
                while (true)
                {
                    string name = global::System.Runtime.InteropServices.Marshal.PtrToStringAnsi(global::System.IntPtr.Add(current, 12));
                    result.Add(name);

                    int next = global::System.Runtime.InteropServices.Marshal.ReadInt32(current, 8);
                    if (next == 0)
                    {
                        break;
                    }
                    // next is relative to the current record, not to the start of the buffer.
                    current = global::System.IntPtr.Add(current, next);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Creates and runs a list task and copies the names out before the finally block destroys
        /// the task, since the record buffer belongs to the task. A failed create or run throws
        /// PartitionException, and once created the task is destroyed either way.
        /// </summary>
        public static string[] GetDeviceNames()
        {
            nint task;
            task = TaskCreate!(DmDeviceList);
            if (task == 0)
                throw new PartitionException();
            try
            {
                if (TaskRun!(task) == 0)
                    throw new PartitionException();
                return ReadNames(task)!;
            }
            finally
            {
                TaskDestroy!(task);
            }
        }

        /// <summary>
        /// Loads a device's table by name and returns one DmTarget per table line in order, each
        /// with Details from the parser for its type.
        /// </summary>
        public static DmTarget[] GetTable(string name)
        {
            nint task;
            task = TaskCreate!(DmDeviceTable);
            if (task.Equals(0))
                throw new PartitionException();
            try
            {
                TaskSetName!(task, name);
                TaskNoOpenCount!(task, 1);
                if (TaskRun!(task) == 0)
                    throw new PartitionException();

                var targets = new global::System.Collections.Generic.List<DmTarget>();
                nint next = 0;
                // The body runs before next is checked, because the call that returns 0 still
                // fills in the last target; checking first would drop it.
                while (true)
                {
                    ulong start, length;
                    nint typePtr, paramsPtr;
                    next = GetNextTarget!(task, next, out start, out length, out typePtr, out paramsPtr);
                    string targetType = global::System.Runtime.InteropServices.Marshal.PtrToStringAnsi(typePtr);
                    string parameters = global::System.Runtime.InteropServices.Marshal.PtrToStringAnsi(paramsPtr);
                    var target = new DmTarget();
                    target.TargetType = targetType;
                    target.Parameters = parameters;
                    target.Start = start;
                    target.Length = length;

                    // Types without a case here, and lines a parser rejects, keep Details null but
                    // are still added with their raw Parameters.
                    switch (targetType)
                    {
                        case "multipath":
                            target.Details = ParseMultipath(parameters);
                            break;
                        case "linear":
                            target.Details = ParseLinear(parameters);
                            break;
                        case "crypt":
                            target.Details = ParseCrypt(parameters);
                            break;
                        case "striped":
                            target.Details = ParseStriped(parameters);
                            break;
                        case "raid":
                            target.Details = ParseRaid(parameters);
                            break;
                        case "snapshot":
                        case "snapshot-merge":
                            target.Details = ParseSnapshot(parameters);
                            break;
                        case "snapshot-origin":
                            target.Details = ParseSnapshotOrigin(parameters);
                            break;
                        case "thin":
                            target.Details = ParseThin(parameters);
                            break;
                        case "thin-pool":
                            target.Details = ParseThinPool(parameters);
                            break;
                    }

                    targets.Add(target);
                    if (next == 0)
                    {
                        break;
                    }
                }
                return targets.ToArray();
            }
            finally
            {
                TaskDestroy!(task);
            }
        }

        /// <summary>
        /// Writes nothing to the device. It runs a status task for the named device and walks the
        /// status lines in step with targets, which must be the array GetTable returned for that
        /// device. Each line's type must match the entry at the same index. Multipath entries take
        /// group and path state from their status line; other types are only type-checked. A
        /// mismatch, a missing multipath details object or a rejected status line throws
        /// InvalidDataException, possibly after earlier entries were already updated.
        /// </summary>
        public static void SetTable(string name, DmTarget[] targets)
        {
            nint task = TaskCreate!(DmDeviceStatus);
            if (task == 0)
                throw new PartitionException();
            try
            {
                TaskSetName!(task, name);
                TaskNoOpenCount!(task, 1);
                if (TaskRun!(task) == 0)
                    throw new PartitionException();

                nint next = 0;
                int index = 0;
                while (true)
                {
                    ulong start, length;
                    nint typePtr, paramsPtr;
                    next = GetNextTarget!(task, next, out start, out length, out typePtr, out paramsPtr);
                    string targetType = global::System.Runtime.InteropServices.Marshal.PtrToStringAnsi(typePtr);
                    string status = global::System.Runtime.InteropServices.Marshal.PtrToStringAnsi(paramsPtr);

                    if (index >= targets.Length || targets[index].TargetType != targetType)
                        throw new global::System.IO.InvalidDataException();

                    switch (targetType)
                    {
                        case "multipath":
                            if (targets[index].Details is not MultipathTarget multipath)
                                throw new global::System.IO.InvalidDataException();
                            if (ParseMultipathStatus(multipath, status) == false)
                                throw new global::System.IO.InvalidDataException();
                            break;
                    }
                    index++;
                    if (next == 0)
                    {
                        break;
                    }
                }
            }
            finally
            {
                TaskDestroy!(task);
            }
        }
    }

    /// <summary>
    /// Reads and updates the multipath configuration file
    /// </summary>
    class MultipathConfig
    {
        private const string ConfigPath = "/etc/multipath.conf";

        /// <summary>
        /// The whole file is held in memory, and the query and update methods work on this array;
        /// nothing reaches disk until Save writes it back.
        /// </summary>
        private string[] lines;

        /// <summary>
        /// A missing file starts from an empty configuration; other read errors propagate.
        /// </summary>
        public MultipathConfig()
        {
            try
            {
                lines = global::System.IO.File.ReadAllLines(ConfigPath);
            }
            catch (global::System.IO.FileNotFoundException)
            {
                lines = new string[0];
            }
        }

        /// <summary>
        /// Spaces and tabs separate words in the file; the set copy serves per-character lookups in
        /// LeadingWhitespace.
        /// </summary>
        private static readonly char[] Separators = new char[] { ' ', '\t' };
        private static global::System.Collections.Generic.HashSet<char> SeparatorSet = new global::System.Collections.Generic.HashSet<char>(Separators);

        /// <summary>
        /// Overwrites the file with the current lines, so changes made by SetReservationKey persist
        /// only after this call.
        /// </summary>
        public void Save()
        {
            global::System.IO.File.WriteAllLines(ConfigPath, lines);
        }

        /// <summary>
        /// Returns the word after reservation_key on the first such line inside a defaults block. A
        /// block starts only on a line whose first two words are defaults and {, and it ends on a
        /// line whose first word is }. For the lines "defaults {", "  reservation_key K", "}" it
        /// returns "K". A key outside any defaults block is ignored, and null means none was found.
        /// </summary>
        public string? GetReservationKey()
        {
            bool inDefaults = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var rest = line;
                string first = NextToken(ref rest);
                string second = NextToken(ref rest);
                if (first == "defaults" && second == "{")
                    inDefaults = true;
                else if (inDefaults && first == "}")
                    inDefaults = false;
                else if (inDefaults && first == "reservation_key")
                    return second;
            }
            return null;
        }

        /// <summary>
        /// Returns false and changes nothing when some reservation_key inside a defaults block
        /// already equals key, ignoring case. Otherwise it returns true after doing one of three
        /// things: rewriting the first such line, adding a line inside the first defaults block, or
        /// appending a new defaults block. Save is still needed to write the file.
        /// </summary>
        public bool SetReservationKey(string key)
        {
            bool inDefaults = false;
            int keyLine = -1;
            int openLine = -1;
            int closeLine = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var rest = line;
                string first = NextToken(ref rest);
                string second = NextToken(ref rest);
                if (first == "defaults" && second == "{")
                {
                    // Only the first defaults opening line and the first closing brace inside a
                    // defaults block are remembered; later blocks are scanned but not edited.
                    if (openLine < 0)
                        openLine = i;
                    inDefaults = true;
                }
                else if (inDefaults && first == "}")
                {
                    if (closeLine < 0)
                        closeLine = i;
                    inDefaults = false;
                }
                else if (inDefaults && first == "reservation_key")
                {
                    if (keyLine < 0)
                        keyLine = i;
                    // Every reservation_key line in a defaults block is compared, not only the
                    // first, so a match on a later line also returns false.
                    if (second.Equals(key, global::System.StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
            if (keyLine >= 0)
            {
                // Keeps the text before reservation_key as indentation and replaces everything
                // after it, so anything else on that line is dropped. If the word is not found,
                // the whole line is replaced with no indentation.
                string existing = lines[keyLine];
                int position;
                position = existing.IndexOf("reservation_key");
                if (position < 0)
                    position = 0;
                string indent = existing.Substring(0, position);
                lines[keyLine] = indent + "reservation_key " + key;
            }
            else if (openLine >= 0)
            {
                string indent;
                var list = new global::System.Collections.Generic.List<string>(lines);
                // A block with inner lines copies the indentation of its last inner line. An empty
                // block doubles the opening line's indentation: "  defaults {" followed by "  }"
                // gets a four-space key line inserted before the brace.
                if (openLine + 1 < closeLine)
                    indent = LeadingWhitespace(list[closeLine - 1]);
                else
                {
                    indent = LeadingWhitespace(list[openLine]);
                    indent = indent + indent;
                    // With no closing brace found, the new line goes before the file's last line.
                    if (closeLine < 0)
                        closeLine = lines.Length - 1;
                }
                list.Insert(closeLine, indent + "reservation_key " + key);
                lines = list.ToArray();
            }
            else
            {
                // No defaults block: one is appended at the end with fixed three- and six-space
                // indentation.
                var list = new global::System.Collections.Generic.List<string>(lines);
                list.Add("   defaults {");
                list.Add("      reservation_key " + key);
                list.Add("   }");
                lines = list.ToArray();
            }
            return true;
        }

        /// <summary>
        /// Same contract as the table tokenizer, but it splits on spaces and tabs and cuts at
        /// whichever separator comes first. For "\treservation_key\tK" it returns "reservation_key"
        /// and leaves "K"; an empty or blank line returns an empty string.
        /// </summary>
        private static string NextToken(ref string text)
        {
            string trimmed = text.TrimStart(Separators);
            int end = -1;
            foreach (var ch in Separators)
            {
                int position = trimmed.IndexOf(ch);
                if (position >= 0 && (end < 0 || position < end))
                    end = position;
            }
            if (end < 0)
            {
                text = string.Empty;
                return trimmed.TrimEnd(Separators);
            }

            text = trimmed.Substring(end).TrimStart(Separators);
            return trimmed.Substring(0, end);
        }
        /// <summary>
        /// Returns the run of spaces and tabs at the start of text; a line made only of them is
        /// returned whole.
        /// </summary>
        private static string LeadingWhitespace(string text)
        {
            for (int i = 0; i < text.Length; i++)
                if (!SeparatorSet.Contains(text[i]))
                    return text.Substring(0, i);
            return text;
        }
    }
}
