using System;
using System.Runtime.InteropServices;

namespace App.Net
{
    /// <summary>
    /// libudev. BlockDevice and UdevMonitor call the same functions by two sets of names; the
    /// second set forwards to the first. Strings belong to libudev and are copied out.
    /// </summary>
    internal static class NativeUdev
    {
        private const string LibUdev = "libudev.so.1";

        [DllImport(LibUdev, EntryPoint = "udev_new")]
        public static extern IntPtr New();
        [DllImport(LibUdev, EntryPoint = "udev_unref")]
        public static extern IntPtr Unref(IntPtr udev);
        [DllImport(LibUdev, EntryPoint = "udev_device_new_from_syspath", SetLastError = true)]
        public static extern IntPtr DeviceFromSyspath(IntPtr udev, string syspath);
        [DllImport(LibUdev, EntryPoint = "udev_device_new_from_devnum", SetLastError = true)]
        private static extern IntPtr udev_device_new_from_devnum(IntPtr udev, byte type, ulong devnum);
        [DllImport(LibUdev, EntryPoint = "udev_device_unref")]
        public static extern IntPtr DeviceUnref(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_devnode")]
        private static extern IntPtr udev_device_get_devnode(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_syspath")]
        private static extern IntPtr udev_device_get_syspath(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_sysattr_value")]
        private static extern IntPtr udev_device_get_sysattr_value(IntPtr device, string name);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_property_value")]
        private static extern IntPtr udev_device_get_property_value(IntPtr device, string name);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_parent")]
        public static extern IntPtr GetParent(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_devtype")]
        private static extern IntPtr udev_device_get_devtype(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_action")]
        private static extern IntPtr udev_device_get_action(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_subsystem")]
        private static extern IntPtr udev_device_get_subsystem(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_device_get_udev")]
        private static extern IntPtr udev_device_get_udev(IntPtr device);
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_new")]
        public static extern IntPtr EnumerateNew(IntPtr udev);
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_add_match_subsystem")]
        public static extern int EnumerateAddMatchSubsystem(IntPtr enumerate, string subsystem);
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_add_match_parent")]
        public static extern int EnumerateAddMatchParent(IntPtr enumerate, IntPtr parent);
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_scan_devices")]
        public static extern int EnumerateScanDevices(IntPtr enumerate);
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_get_list_entry")]
        public static extern IntPtr EnumerateGetListEntry(IntPtr enumerate);
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_unref")]
        public static extern IntPtr EnumerateUnref(IntPtr enumerate);
        [DllImport(LibUdev, EntryPoint = "udev_list_entry_get_next")]
        public static extern IntPtr ListEntryGetNext(IntPtr entry);
        [DllImport(LibUdev, EntryPoint = "udev_list_entry_get_name")]
        private static extern IntPtr udev_list_entry_get_name(IntPtr entry);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_new_from_netlink")]
        private static extern IntPtr udev_monitor_new_from_netlink(IntPtr udev, string name);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_filter_update")]
        private static extern int udev_monitor_filter_update(IntPtr monitor);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_filter_remove")]
        private static extern int udev_monitor_filter_remove(IntPtr monitor);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_filter_add_match_subsystem_devtype")]
        private static extern int udev_monitor_filter_add_match_subsystem_devtype(IntPtr monitor, string subsystem, string devtype);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_enable_receiving")]
        private static extern int udev_monitor_enable_receiving(IntPtr monitor);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_get_fd")]
        private static extern int udev_monitor_get_fd(IntPtr monitor);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_receive_device")]
        private static extern IntPtr udev_monitor_receive_device(IntPtr monitor);
        [DllImport(LibUdev, EntryPoint = "udev_monitor_unref")]
        private static extern IntPtr udev_monitor_unref(IntPtr monitor);

        public static IntPtr DeviceFromDevnum(IntPtr udev, char type, Devices.DeviceId id) => udev_device_new_from_devnum(udev, (byte)type, id.MakeDev());
        public static string GetDevnode(IntPtr device) => Marshal.PtrToStringAnsi(udev_device_get_devnode(device));
        public static string GetSyspath(IntPtr device) => Marshal.PtrToStringAnsi(udev_device_get_syspath(device));
        public static string GetSysattrValue(IntPtr device, string name) => Marshal.PtrToStringAnsi(udev_device_get_sysattr_value(device, name));
        public static string GetPropertyValue(IntPtr device, string name) => Marshal.PtrToStringAnsi(udev_device_get_property_value(device, name));
        public static string GetDevtype(IntPtr device) => Marshal.PtrToStringAnsi(udev_device_get_devtype(device));
        public static string ListEntryGetName(IntPtr entry) => Marshal.PtrToStringAnsi(udev_list_entry_get_name(entry));

        // The names UdevMonitor uses.
        public static IntPtr udevInit() => New();
        public static IntPtr udevUnref(IntPtr udev) => Unref(udev);
        public static IntPtr udevEnumNew(IntPtr udev) => EnumerateNew(udev);
        public static int udevEnumSubsys(IntPtr enumerate, string subsystem) => EnumerateAddMatchSubsystem(enumerate, subsystem);
        public static int udevEnumScan(IntPtr enumerate) => EnumerateScanDevices(enumerate);
        public static IntPtr udevEnumList(IntPtr enumerate) => EnumerateGetListEntry(enumerate);
        public static IntPtr udevEnumUnref(IntPtr enumerate) => EnumerateUnref(enumerate);
        public static IntPtr udevEntryNext(IntPtr entry) => ListEntryGetNext(entry);
        public static string udevEntryName(IntPtr entry) => ListEntryGetName(entry);
        public static IntPtr udevDevNew(IntPtr udev, string syspath) => DeviceFromSyspath(udev, syspath);
        public static IntPtr udevDevUnref(IntPtr device) => DeviceUnref(device);
        public static string udevDevSyspath(IntPtr device) => GetSyspath(device);
        public static string udevDevAction(IntPtr device) => Marshal.PtrToStringAnsi(udev_device_get_action(device));
        public static string udevDevSubsys(IntPtr device) => Marshal.PtrToStringAnsi(udev_device_get_subsystem(device));
        public static IntPtr udevDevParent(IntPtr device) => GetParent(device);
        public static string udevDevDevtype(IntPtr device) => GetDevtype(device);
        public static string udevDevSysattr(IntPtr device, string name) => GetSysattrValue(device, name);
        public static string udevDevPropval(IntPtr device, string name) => GetPropertyValue(device, name);
        public static IntPtr udevDevGetUdev(IntPtr device) => udev_device_get_udev(device);
        public static IntPtr udevDevFromDevnum(IntPtr udev, char type, Devices.DeviceId id) => DeviceFromDevnum(udev, type, id);
        public static IntPtr udevMonNew(IntPtr udev, string name) => udev_monitor_new_from_netlink(udev, name);
        public static int udevMonFilterUpdate(IntPtr monitor) => udev_monitor_filter_update(monitor);
        public static int udevMonFilterRemove(IntPtr monitor) => udev_monitor_filter_remove(monitor);
        public static int udevMonFilterAdd(IntPtr monitor, string subsystem, string devtype) => udev_monitor_filter_add_match_subsystem_devtype(monitor, subsystem, devtype);
        public static int udevMonEnableReceiving(IntPtr monitor) => udev_monitor_enable_receiving(monitor);
        public static int udevMonSocket(IntPtr monitor) => udev_monitor_get_fd(monitor);
        public static IntPtr udevMonReceive(IntPtr monitor) => udev_monitor_receive_device(monitor);
        public static IntPtr udevMonUnref(IntPtr monitor) => udev_monitor_unref(monitor);
    }
}
