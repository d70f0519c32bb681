/*
 * Structs that carry the fields of systemd and firewalld D-Bus replies for Tmds.DBus. Tmds.DBus
 * maps struct fields to D-Bus struct members by declaration order, so reordering or inserting a
 * field breaks decoding.
 */
using Tmds.DBus;

namespace Hashing
{
    /// <summary>
    /// Holds ten fields: six strings for names and states, the unit's object path, then the queued
    /// job's id, type and path.
    /// </summary>
    public struct UnitInfo
    {
        public string Name;
        public string Description;
        public string LoadState;
        public string ActiveState;
        public string SubState;
        public string Following;
        public ObjectPath UnitPath;
        public uint JobId;
        public string JobType;
        public ObjectPath JobPath;
    }

    public struct JobInfo
    {
        public uint Id;
        public string Unit;
        public string JobType;
        public string State;
        public ObjectPath JobPath;
        public ObjectPath UnitPath;
    }

    public struct UnitFileInfo
    {
        public string Type;
        public string FileName;
        public string Destination;
    }

    /// <summary>
    /// Value is typed object, which Tmds.DBus sends as a variant, so its runtime type decides the
    /// wire type.
    /// </summary>
    public struct PropertyValue
    {
        public string Name;
        public object Value;
    }

    public struct PortInfo
    {
        public string Port;
        public string Protocol;
    }

    public struct UnitFileEntry
    {
        public string Path;
        public string State;
    }

    /// <summary>
    /// The bool comes before the change array, matching the order of the enable replies.
    /// </summary>
    public struct EnableResult
    {
        public bool CarriesInstallInfo;
        public UnitFileInfo[] Changes;
    }

    public struct JobRef
    {
        public uint Id;
        public ObjectPath Path;
    }
}
