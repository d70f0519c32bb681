/*
 * Tmds.DBus proxy interfaces for firewalld, whose D-Bus member names are the C# names without the
 * Async suffix. getZoneByNameAsync returns an object path on which a Zone proxy can add, remove or
 * list ports.
 */
using System.Threading.Tasks;
using Hashing;
using Tmds.DBus;

namespace ObtaLio.FirewallD1
{
    [DBusInterface("org.fedoraproject.FirewallD1.config")]
    public interface Config : IDBusObject
    {
        Task<ObjectPath> getZoneByNameAsync(string name);
    }

    [DBusInterface("org.fedoraproject.FirewallD1")]
    public interface Intf : IDBusObject
    {
        Task reloadAsync();
    }

    [DBusInterface("org.fedoraproject.FirewallD1.config.zone")]
    public interface Zone : IDBusObject
    {
        /// <summary>
        /// port and protocol are strings, the same shape as the PortInfo entries getPortsAsync
        /// returns.
        /// </summary>
        Task addPortAsync(string port, string protocol);

        Task removePortAsync(string port, string protocol);

        Task<PortInfo[]> getPortsAsync();
    }
}
