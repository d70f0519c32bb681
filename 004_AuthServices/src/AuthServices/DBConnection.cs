/*
 * Builds the settings for database connections from cluster settings and replica records, and
 * opens a PostgreSQL connection that retries until it succeeds or a time limit passes.
 * ConnectionSettings2 begins with defaults: loopback host, a 45-second timeout and encryption
 * "off". Its constructors chain through the lookup constructor, so the "timeout.sql" and
 * "sql.encrypt" overrides apply on every path that has a collection. PostgresConnection wraps one
 * NpgsqlConnection for its whole life. OpenWithRetry turns the port and credential into a
 * connection string, then opens the connection and runs a probe query, retrying every 500 ms.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using C;
using Cluster;
using ClusterManagement;
using Npgsql;
using Policy;

namespace AuthServices
{
    internal class ConnectionSettings2
    {
        public string Host;
        public int Port;
        public CredentialRecord Credential;
        public string Description;
        /// <summary>
        /// Number of seconds OpenWithRetry keeps retrying. A negative value removes the time limit.
        /// </summary>
        public int TimeoutSeconds;
        /// <summary>The service (systemd unit) of the resource on this node (002's ResourceTarget).</summary>
        public string ServiceName;
        /// <summary>SQL Server's client encryption mode, the global setting sql.encrypt.</summary>
        public string Encrypt = "off";
        /// <summary>The SQL Server instance's server (its vhost or node) and instance name; the instance is this host's.</summary>
        public string Server;
        public string Instance;
        /// <summary>A SQL login given with the command; it goes before the credential.</summary>
        public string UserName;
        public string Password;

        /// <summary>
        /// These properties are aliases over Server and Instance, so writing either name changes
        /// the same field.
        /// </summary>
        public string ServerName { get => Server; set => Server = value; }
        public string InstanceName { get => Instance; set => Instance = value; }

        public ConnectionSettings2()
        {
            Host = "127.0.0.1";
            TimeoutSeconds = 45;
        }

        /// <summary>
        /// A value is taken only when lookup reports it found. A non-numeric "timeout.sql" such as
        /// "abc", or an empty "sql.encrypt", leaves the default in place.
        /// </summary>
        public ConnectionSettings2(SettingLookup lookup) : this()
        {
            if (lookup != null)
            {
                if (lookup("timeout.sql", out string t) && int.TryParse(t, out int timeout))
                    TimeoutSeconds = timeout;
                if (lookup("sql.encrypt", out string encrypt) && !string.IsNullOrEmpty(encrypt))
                    Encrypt = encrypt;
            }
        }

        /// <summary>
        /// Passes the settings dictionary's TryGetValue as the lookup. A null collection passes a
        /// null lookup, so only the defaults apply.
        /// </summary>
        public ConnectionSettings2(ClusterManager collection) : this(collection == null ? null : new SettingLookup(collection.Settings.TryGetValue))
        {
        }

        /// <summary>
        /// Copies server, instance name, port and credential from the instance record. A null
        /// instance throws here.
        /// </summary>
        public ConnectionSettings2(ClusterManager collection, ClusterManager.ServiceInstance instance) : this(collection)
        {
            Server = instance.GetServerName();
            Instance = instance.GetName();
            Port = instance.GetPort();
            Credential = instance.PreStopScript;
        }

        public ConnectionSettings2(ClusterManager collection, ClusterManager.PgsqlReplication incident) : this(collection)
        {
            Port = incident.Port;
            Credential = incident.Credential;
        }

        /// <summary>
        /// Matches the signature of Dictionary.TryGetValue, so a dictionary method group can be
        /// passed directly.
        /// </summary>
        public delegate bool SettingLookup(string name, out string value);
    }

    internal sealed class PostgresConnection : IDisposable
    {
        private NpgsqlConnection _connection;
        private ILogger _subject;
        private LogCallback _reporter;
        private bool _disposed;

        public PostgresConnection(ILogger subject = null, LogCallback reporter = null)
        {
            this._subject = subject;
            this._reporter = reporter;
            _connection = new NpgsqlConnection();
        }

        public System.Data.ConnectionState State
        {
            get { return _connection.State; }
        }

        /// <summary>
        /// Hands out the wrapped connection so it can be given to Npgsql APIs such as
        /// NpgsqlCommand. Disposing this wrapper disposes that same connection.
        /// </summary>
        public static implicit operator NpgsqlConnection(PostgresConnection connection)
        {
            return connection._connection;
        }

        ~PostgresConnection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path passes false and does nothing, because the managed connection must
        /// not be touched during finalization.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposed = true;

                _connection?.Dispose();
            }
        }

        public void OpenWithRetry(ConnectionSettings2 arguments)
        {
            List <string> parameters = new List <string>();

            parameters.Add("Host = 127.0.0.1");

            // A port of 0 is left out, so Npgsql falls back to its own default port.
            if (arguments.Port != 0)
                parameters.Add($"Port = {arguments.Port}");

            if (arguments.Credential != null)
            {
                switch (arguments.Credential.Mode)
                {
                    case ListenMode.Enabled:

                        // Values[0] holds the user name and Values[1] holds the stored password.
                        string pd = arguments.Credential.Values[1];

                        try
                        {
                            // If Decipher throws, the stored value is used as it stands and only
                            // StringUtility.Escape is applied.
                            pd = ArgumentParser.Decipher(pd);
                        }
                        catch { }

                        parameters.Add($"Username = {StringUtility.Escape(arguments.Credential.Values[0])}");
                        parameters.Add($"Password = {StringUtility.Escape(pd)}");

                        break;

                    default:

                        // Any mode other than Enabled fails before a connection is attempted.
                        throw new ArgumentException($"Credential type not supported for PGS: {arguments.Credential}");
                }
            }

            this._connection.ConnectionString = string.Join("; ", parameters);

            Clock start = Clock.Now();

            while (true)
            {
                try
                {
                    _connection.Open();

                    // The probe query shows that the server actually answers, not only that the
                    // socket opened.
                    using (NpgsqlCommand command = new NpgsqlCommand("select version()", _connection))
                    {
                        command.ExecuteNonQuery();
                    }

                    break;
                }
                catch (Exception e)
                {
                    switch (e)
                    {
                        // Errors reported by the PostgreSQL server, such as a failed login, are
                        // rethrown at once. The exception is one that wraps an
                        // EndOfStreamException, which is retried like any other failure.
                        case PostgresException pe when !(pe.InnerException is EndOfStreamException):

                            throw;
                    }

                    Clock now = Clock.Now();

                    int elapsed = (now - start).ToSeconds();

                    // With TimeoutSeconds 45, a failure at 45 elapsed seconds is retried and a
                    // failure at 46 is rethrown.
                    if (arguments.TimeoutSeconds >= 0 && elapsed > arguments.TimeoutSeconds)
                        throw;

                    Thread.Sleep(500);

                    continue;
                }
            }
        }

        public delegate void LogCallback(int event_id, string message);
    }
}
