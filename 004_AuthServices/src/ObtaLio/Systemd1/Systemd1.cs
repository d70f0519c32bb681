/*
 * Tmds.DBus proxy interfaces for systemd's job, manager, service and unit objects; each D-Bus
 * method name is the C# name without Async. Manager methods address units by name and return the
 * ObjectPath of a loaded unit or a queued job, and a unit path can back an ISystemdUnit proxy.
 * GetAsync, SetAsync and GetAllAsync read and write D-Bus properties of the named interface rather
 * than calling methods of it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Hashing;
using Tmds.DBus;

namespace ObtaLio.Systemd1
{
    [DBusInterface("org.freedesktop.systemd1.Job")]
    public interface ISystemdJob : IDBusObject
    {
        /// <summary>
        /// mode is a systemd job mode string such as "replace" or "fail".
        /// </summary>
        Task<ObjectPath> StartAsync(string mode);
        Task<ObjectPath> StopAsync(string mode);
        Task<ObjectPath> ReloadAsync(string mode);
        Task<ObjectPath> RestartAsync(string mode);
        Task<ObjectPath> TryRestartAsync(string mode);
        Task<ObjectPath> ReloadOrRestartAsync(string mode);
        Task<ObjectPath> ReloadOrTryRestartAsync(string mode);
        /// <summary>
        /// who selects which processes of the unit receive the signal, such as "main" or "all", and
        /// signal is a Unix signal number.
        /// </summary>
        Task KillAsync(string who, int signal);
        Task RestartFailedAsync();
        Task SetPropertiesAsync(bool runtime, PropertyValue[] properties);
    }

    [DBusInterface("org.freedesktop.systemd1.Manager")]
    public interface ISystemdManager : IDBusObject
    {
        /// <summary>
        /// GetUnitAsync fails for a unit systemd has not loaded, while LoadUnitAsync loads it
        /// first; both return the unit's object path.
        /// </summary>
        Task<ObjectPath> GetUnitAsync(string name);
        Task<ObjectPath> GetUnitByPIDAsync(uint pid);
        Task<ObjectPath> LoadUnitAsync(string name);
        /// <summary>
        /// Returns the path of the queued job, not of the unit. The start has not finished when the
        /// Task completes, and the job's end is reported separately by a JobRemoved signal.
        /// </summary>
        Task<ObjectPath> StartUnitAsync(string name, string mode);
        Task<ObjectPath> StartUnitReplaceAsync(string old_unit, string new_unit, string mode);
        Task<ObjectPath> StopUnitAsync(string name, string mode);
        Task<ObjectPath> ReloadUnitAsync(string name, string mode);
        Task<ObjectPath> RestartUnitAsync(string name, string mode);
        Task<ObjectPath> TryRestartUnitAsync(string name, string mode);
        Task<ObjectPath> ReloadOrRestartUnitAsync(string name, string mode);
        Task<ObjectPath> ReloadOrTryRestartUnitAsync(string name, string mode);
        Task KillUnitAsync(string name, string who, int signal);
        Task ResetFailedUnitAsync(string name);
        Task<ObjectPath> GetJobAsync(uint id);
        Task CancelJobAsync(uint id);
        Task ClearJobsAsync();
        Task ResetFailedAsync();
        Task<UnitInfo[]> ListUnitsAsync();
        Task<JobInfo[]> ListJobsAsync();
        /// <summary>
        /// systemd sends its signals, such as JobNew and JobRemoved, to a client only after it has
        /// subscribed.
        /// </summary>
        Task SubscribeAsync();
        Task UnsubscribeAsync();
        Task<ObjectPath> CreateSnapshotAsync(string name, bool cleanup);
        Task RemoveSnapshotAsync(string name);
        Task ReloadAsync();
        Task ReexecuteAsync();
        Task ExitAsync();
        /// <summary>
        /// These methods act on the whole machine, not on one unit.
        /// </summary>
        Task RebootAsync();
        Task PowerOffAsync();
        Task HaltAsync();
        Task KExecAsync();
        Task SwitchRootAsync(string new_root, string init);
        Task SetEnvironmentAsync(string[] names);
        Task UnsetEnvironmentAsync(string[] names);
        Task UnsetAndSetEnvironmentAsync(string[] unset, string[] @set);
        Task<UnitFileEntry[]> ListUnitFilesAsync();
        Task<string> GetUnitFileStateAsync(string unitfile);
        /// <summary>
        /// runtime true makes the change last only until reboot, and force replaces conflicting
        /// links. The reply gives the install-info flag and the list of file changes.
        /// </summary>
        Task<EnableResult> EnableUnitFilesAsync(string[] files, bool runtime, bool force);
        /// <summary>
        /// Disable and Unmask take no force flag and return the change list directly rather than an
        /// EnableResult.
        /// </summary>
        Task<UnitFileInfo[]> DisableUnitFilesAsync(string[] files, bool runtime);
        Task<EnableResult> ReenableUnitFilesAsync(string[] files, bool runtime, bool force);
        Task<UnitFileInfo[]> LinkUnitFilesAsync(string[] files, bool runtime, bool force);
        Task<EnableResult> PresetUnitFilesAsync(string[] files, bool runtime, bool force);
        Task<UnitFileInfo[]> MaskUnitFilesAsync(string[] files, bool runtime, bool force);
        Task<UnitFileInfo[]> UnmaskUnitFilesAsync(string[] files, bool runtime);
        Task<UnitFileInfo[]> SetDefaultTargetAsync(string name, bool force);
        Task<string> GetDefaultTargetAsync();
    }

    [DBusInterface("org.freedesktop.systemd1.Service")]
    public interface ISystemdService : IDBusObject
    {
        Task<object> GetAsync(string property_name);
        Task SetAsync(string property_name, object value);
        Task<IDictionary<string, object>> GetAllAsync();
    }

    /// <summary>
    /// Offers the same control calls as the job interface plus property access, on a unit's object
    /// path.
    /// </summary>
    [DBusInterface("org.freedesktop.systemd1.Unit")]
    public interface ISystemdUnit : IDBusObject
    {
        Task<ObjectPath> StartAsync(string mode);
        Task<ObjectPath> StopAsync(string mode);
        Task<ObjectPath> ReloadAsync(string mode);
        Task<ObjectPath> RestartAsync(string mode);
        Task<ObjectPath> TryRestartAsync(string mode);
        Task<ObjectPath> ReloadOrRestartAsync(string mode);
        Task<ObjectPath> ReloadOrTryRestartAsync(string mode);
        Task KillAsync(string who, int signal);
        Task ResetFailedAsync();
        Task SetPropertiesAsync(bool runtime, PropertyValue[] properties);
        Task<object> GetAsync(string property_name);
        Task SetAsync(string property_name, object value);
        Task<IDictionary<string, object>> GetAllAsync();
    }
}
