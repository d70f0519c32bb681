using System;
using System.Data;
using C;
using Microsoft.Data.SqlClient;
using Policy;

namespace AuthServices
{
    /// <summary>
    /// A connection to a SQL Server instance of this host (002 calls it SqlConnectionWrapper): the
    /// instance's port and login from ConnectionSettings2, its timeout.sql as the connect timeout,
    /// and the client encryption mode of the global setting sql.encrypt ("off" and "optional": not
    /// required, "mandatory", "strict"). A credential that is not a login uses integrated security.
    /// </summary>
    internal sealed class SqlSession : IDisposable
    {
        private readonly ConnectionSettings2 settings;
        private SqlConnection connection;

        public SqlSession(object owner, ConnectionSettings2 settings)
        {
            this.settings = settings;
        }

        public SqlConnection Connection => connection;

        public ConnectionState State => connection == null ? ConnectionState.Closed : connection.State;

        public static implicit operator SqlConnection(SqlSession session) => session.connection;

        /// <summary>
        /// Opens the connection to the instance this session was made for (the group's instance).
        /// </summary>
        public void Open(Handlers.AvailabilityGroupConfig group) => Connect(settings);

        public void Open(ConnectionSettings2 settings) => Connect(settings);

        public void Setup(ConnectionSettings2 settings) => Connect(settings);

        /// <summary>
        /// Port 0: the port this host's SQL Server listens on (MSSQL_TCP_PORT, as SQL Server on
        /// Linux reads it), else its default.
        /// </summary>
        public void Connect(ConnectionSettings2 settings)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            int port = settings.Port;
            if (port == 0 && !int.TryParse(Environment.GetEnvironmentVariable("MSSQL_TCP_PORT"), out port)) port = 0;
            builder.DataSource = port != 0 ? settings.Host + "," + port : settings.Host;
            builder.ConnectTimeout = settings.TimeoutSeconds;
            switch (settings.Encrypt.ToLowerInvariant())
            {
                case "mandatory": builder.Encrypt = SqlConnectionEncryptOption.Mandatory; break;
                case "strict": builder.Encrypt = SqlConnectionEncryptOption.Strict; break;
                default: builder.Encrypt = SqlConnectionEncryptOption.Optional; break;
            }
            if (!string.IsNullOrEmpty(settings.UserName))
            {
                builder.UserID = settings.UserName;
                builder.Password = settings.Password ?? "";
            }
            else if (settings.Credential != null && settings.Credential.Mode == ListenMode.Enabled)
            {
                string password = settings.Credential.Values[1];
                try
                {
                    // As PostgresConnection: a stored password that does not decode is used as it is.
                    password = ArgumentParser.Decipher(password);
                }
                catch { }
                builder.UserID = settings.Credential.Values[0];
                builder.Password = password;
            }
            else
                builder.IntegratedSecurity = true;
            connection?.Dispose();
            connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
        }

        public void Dispose()
        {
            connection?.Dispose();
        }
    }
}
