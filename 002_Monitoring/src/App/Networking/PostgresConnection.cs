using System;
using System.Collections.Generic;
using System.Threading;
using Npgsql;

namespace App.Networking
{
    /// <summary>
    /// Encapsulates a database connection so that we can expand on its capabilities.
    /// </summary>
    internal sealed class PostgresConnection : IDisposable
    {
        #region Properties

        Npgsql.NpgsqlConnection connection;
        ILogger logger;
        MessageHandler messageHandler;

        #endregion

        #region Connection state

        /// <summary>
        /// Gets the state of the underlying NpgsqlConnection.
        /// </summary>
        public System.Data.ConnectionState State => connection.State;

        public static implicit operator NpgsqlConnection(PostgresConnection wrapper)
        {
            return wrapper.connection;
        }

        #endregion

        #region Construction and lifetime

        public PostgresConnection(ILogger logger = null, MessageHandler messageHandler = null)
        {
            this.logger = logger;
            this.messageHandler = messageHandler;

            connection = new NpgsqlConnection();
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

        bool disposed;

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                disposed = true;

                if (connection != null)
                    connection.Dispose();
            }
        }

        #endregion

        #region Connection handling

        /// <summary>
        /// Connects to the database as configured for the instance, retrying until the
        /// configured timeout expires.
        /// </summary>
        /// <param name="target">Database connection details.</param>
        public void Open2(global::Monitoring.ResourceTarget target)
        {
            // Build a connection string
            List<string> parts = new List<string>();

            // This always connects to the local host. The port is included only when it is
            // nonzero, and Npgsql's default applies otherwise.
            parts.Add(string.Format("Host = 127.0.0.1"));

            if (target.Port != 0)
                parts.Add(string.Format("Port = {0}", target.Port));

            if (target.Credentials != null)
            {
                switch (target.Credentials.Type)
                {
                    case global::Monitoring.CredentialType.UsernamePassword:
                        {
                            // Values[0] is the user name and Values[1] is the password. If
                            // decryption fails, the stored value is used as it is.
                            string password = target.Credentials.Values[1];
                            try
                            {
                                // The password will likely be AES encrypted when loaded
                                // from an ini file. Try to decrypt it.

                                password = global::Monitoring.HostInfo.Decrypt(password);
                            }
                            catch { }

                            parts.Add(string.Format("Username = {0}", NameNormalizer.Escape(target.Credentials.Values[0])));
                            parts.Add(string.Format("Password = {0}", NameNormalizer.Escape(password)));

                            break;
                        }
                    default:
                        {
                            throw new ArgumentException(
                                string.Format("Credential type not supported for PGS: {0}", target.Credentials));
                        }
                }
            }

            connection.ConnectionString = string.Join("; ", parts);

            MonotonicTime start = MonotonicTime.Now();

            while (true)
            {
                try
                {
                    // The server version query after Open checks that the session actually works,
                    // not just that the socket connected.
                    connection.Open();

                    using (NpgsqlCommand command = new NpgsqlCommand("select version()", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // A PostgresException is retried only when its inner exception is an end of
                    // stream. Any other server error is rethrown at once.
                    if (ex is PostgresException)
                    {
                        if (ex.InnerException is System.IO.EndOfStreamException)
                        {
                            // We can sometimes make connections too quickly and the service is too
                            // busy, so it sends us an EOF asking us to retry.
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Any other failure is retried until we time out.

                    MonotonicTime now = MonotonicTime.Now();
                    int elapsed = (now - start).ToMilliseconds();

                    // A negative ConnectTimeout retries forever. Otherwise the last error is
                    // rethrown once the elapsed time passes the timeout, measured in milliseconds
                    // on the monotonic clock.
                    if (target.ConnectTimeout >= 0)
                    {
                        if (elapsed > target.ConnectTimeout)
                            throw;
                    }

                    // Waiting 500 ms between attempts means a timeout of 2000 ms allows about five
                    // attempts.
                    Thread.Sleep(500);
                    continue;
                }

                break;
            }
        }

        public delegate void MessageHandler(int code, string message);

        #endregion
    }
}
