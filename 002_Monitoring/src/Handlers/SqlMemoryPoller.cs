/*
 * Polls one local SQL Server instance for the physical memory its process reports, and overrides
 * the working set of samples passed to Apply with that value. A one-shot timer runs Update, which
 * opens the connection if needed and starts an asynchronous query. The read continuation stores
 * the result and rearms the timer through Schedule, so polls run one after another. _sync guards
 * _disposed, _command and the stored value against Release running on another thread.
 */
using System;
using App.Networking;

namespace Handlers
{
    public class SqlMemoryPoller : global::Monitoring.SampleSink // polls the memory in use by a SQL Server instance over a dedicated connection
    {
        //
        // Private data
        //

        private bool _disposed;
        private global::Microsoft.Data.SqlClient.SqlConnection _connection;
        private global::Microsoft.Data.SqlClient.SqlCommand _command;
        private System.Threading.Timer _timer;

        /// <summary>
        /// One-shot delay between the end of one poll and the start of the next; the timer is never
        /// given a period.
        /// </summary>
        private const int PollInterval = 5000;  // poll interval, in milliseconds

        private EndpointHelper _sample;

        private object _sync;

        //
        // Constructor/destructor
        //

        public SqlMemoryPoller(string instanceName)
        {
            _disposed = false;
            // The timer is created unarmed and first fires from the Change call at the end of the
            // constructor, after the connection exists.
            _timer = new System.Threading.Timer(Update);
            _sync = new object();

            string server = ".\\" + instanceName;
            // The default instance is addressed as "." and a named one as ".\name", so "SALES"
            // gives ".\SALES".
            if (instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                server = ".";
            string connectionString = "Server=" + server + "; Initial Catalog=master;Integrated Security=SSPI;Pooling=yes;";

            _connection = new global::Microsoft.Data.SqlClient.SqlConnection(connectionString);

            _command = null;

            // Due time 0 with period 0 fires Update once, immediately; later polls come only from
            // Schedule.
            _timer.Change(0, 0);
        }

        protected override void Release(bool disposing)  // releases the connection, the timer and any pending command
        {
            global::Microsoft.Data.SqlClient.SqlCommand pending = null;
            // Only the flag and the pending command are handled under the lock; a read that
            // finishes later sees _disposed and neither stores its value nor rearms the timer.
            lock (_sync)
            {
                if (_disposed)
                    return;
                _disposed = true;

                if (_command != null)
                {
                    pending = _command;
                    _command = null;
                }
            }

            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }

            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }

            // Zero makes Apply leave samples untouched from now on.
            _sample.WorkingSetKb = 0;

            if (pending != null)
                pending.Dispose();
        }

        //
        // Private methods
        //

        private void Schedule()
        {
            // Checking _disposed under the same lock Release uses keeps Change from being called
            // on a disposed timer.
            lock (_sync)
            {
                if (!_disposed)
                    _timer.Change(PollInterval, 0);
            }
        }

        private void Update(object state)
        {
            try
            {
                // Closing before opening resets a closed or broken connection so Open can run
                // again.
                if (_connection.State != global::System.Data.ConnectionState.Open)
                {
                    _connection.Close();
                    _connection.Open();
                }

                DoAsyncQuery();
            }
            catch (Exception)
            {
                // A failed open or query start zeroes the value so Apply falls back to the
                // caller's sample, and the poll is retried after PollInterval.
                _sample.WorkingSetKb = 0;
                Schedule();
            }
        }

        private void DoAsyncQuery()
        {
            global::Microsoft.Data.SqlClient.SqlCommand cmd;
            while (true)
            {
                global::Microsoft.Data.SqlClient.SqlCommand oldcommand = null;
                // Any command left from an earlier poll is taken out under the lock and disposed
                // outside it, looping until the slot is empty and the new command can be stored.
                lock (_sync)
                {
                    if (_command == null)
                    {
                        cmd = _connection.CreateCommand();
                        _command = cmd;
                        break;
                    }
                    oldcommand = _command;
                    _command = null;
                }
                if (oldcommand != null)
                    oldcommand.Dispose();
            }

            cmd.CommandText = "SELECT physical_memory_in_use_kb FROM sys.dm_os_process_memory;";

            global::System.Threading.Tasks.Task<global::Microsoft.Data.SqlClient.SqlDataReader> task = cmd.ExecuteReaderAsync();
            // The continuation runs whether the query succeeds or faults; DoAsyncRead handles
            // both.
            task.ContinueWith((x) => { DoAsyncRead(x); });
        }

        private void DoAsyncRead(global::System.Threading.Tasks.Task<global::Microsoft.Data.SqlClient.SqlDataReader> x)
        {
            try
            {
                // Reading Result rethrows a query failure, which the empty catch swallows, so the
                // last stored value stays in place.
                using (global::Microsoft.Data.SqlClient.SqlDataReader reader = x.Result)
                {
                    // The query is expected to return one row; none is treated as a failure.
                    if (!reader.Read())
                        throw new Exception("fail");

                    lock (_sync)
                    {
                        if (!_disposed)
                            _sample.WorkingSetKb = (uint)reader.GetInt64(0);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Rearms the timer on every outcome, so polling continues after errors.
                Schedule();
            }
        }

        public override EndpointHelper Apply(EndpointHelper sample)
        {
            // Zero means no valid reading, so the incoming sample keeps its own working set.
            if (_sample.WorkingSetKb != 0)
                sample.WorkingSetKb = _sample.WorkingSetKb;  // override with the memory reported by the instance
            return sample;
        }
    }
}
