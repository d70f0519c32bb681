using System;

namespace Policy
{
    /// <summary>
    /// The parsing the SQL Server components call.
    /// </summary>
    public static partial class ArgumentParser
    {
        /// <summary>Splits "vhost\instance".</summary>
        public static bool TryParseInstance(string text, out string vhost, out string instance) => A(text, out vhost, out instance);

        public static bool IsValidApplicationName(string name) => ClusterManagement.ClusterManager.IsValidName(name);

        public static bool IsValidInstanceName(string name) => ClusterManagement.ClusterManager.IsValidName(name);

        public static bool ToBoolean(string text) => ParseBool(text);

        public static bool Convert(string text) => ParseBool(text);

        /// <summary>Bytes as upper-case hex, as a certificate's thumbprint is written ("" for none).</summary>
        public static string Convert(byte[] bytes) => bytes == null ? "" : System.Convert.ToHexString(bytes);

        /// <summary>The system service of the SQL Server instance of this name (its systemd unit).</summary>
        public static c.ServiceManagerConnection OpenService(string name, bool remote) => new c.ServiceManagerConnection(ClusterManagement.SqlInstance.UnitName(name), remote);
    }
}
