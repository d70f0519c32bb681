using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Monitoring;
using LogLevel = ObtaLio.DxComLogSeverity;
using SqlConnectionWrapper = AuthServices.SqlSession;

namespace Handlers
{
	/// <summary>
	/// The SQL Server health checks of one instance (its key), shared by the SQL, AGS and WLV health
	/// monitors on it: a pool of sql.connectionredundancy connections to the instance (the first
	/// monitor's Target) and one thread that, every interval (the shortest of its monitors'), runs
	/// each monitor's check on them: CheckSqlHealth, CheckAgsHealth or UpdateWriteLease. A check that
	/// succeeds on no connection, one at a time, sets every monitor of the instance to level 3; the
	/// connections are then all tried every 100 ms until one succeeds, and each check that succeeds
	/// sets its monitor to level 0.
	/// </summary>
	internal class SharedSqlChecker
	{
		public event HealthMonitor.LogHandler LogMessage;
		public event HealthMonitor.ErrorHandler UnhandledError;
		public event HealthMonitor.StatusHandler StatusChanged;

		private readonly object sync = new object();
		private readonly List<HealthMonitor> monitors = new List<HealthMonitor>();
		private ResourcePool<SqlConnectionWrapper> pool;
		private Thread thread;

		public SharedSqlChecker(string key)
		{
			Name = key;
		}

		public string Name { get; }

		public bool IsInUse
		{
			get { lock (sync) return monitors.Count > 0; }
		}

		/// <summary>
		/// The number of connections the checks share.
		/// </summary>
		public int UserCount => pool?.Size ?? 0;

		public void Add(HealthMonitor monitor)
		{
			lock (sync)
			{
				monitors.Add(monitor);
				Monitor.PulseAll(sync);
				if (thread != null)
					return;
				string value;
				int size;
				if (monitor.Settings == null || !monitor.Settings.TryGetValue("sql.connectionredundancy", out value) || !int.TryParse(value, out size) || size < 1)
					size = 1;
				var target = monitor.Target;
				pool = new ResourcePool<SqlConnectionWrapper>(size, () => new SqlConnectionWrapper(this, target));
				thread = new Thread(Run) { IsBackground = true, Name = Name };
				thread.Start();
			}
		}

		public void Remove(HealthMonitor monitor)
		{
			lock (sync)
			{
				monitors.Remove(monitor);
				Monitor.PulseAll(sync);
			}
		}

		private bool IsMonitored(HealthMonitor monitor)
		{
			lock (sync) return monitors.Contains(monitor);
		}

		private void Run()
		{
			while (true)
			{
				HealthMonitor[] current;
				lock (sync)
				{
					if (monitors.Count == 0)
					{
						thread = null;
						pool.Dispose();
						return;
					}
					current = monitors.ToArray();
				}
				foreach (HealthMonitor monitor in current)
				{
					try
					{
						Check(monitor, current);
					}
					catch (Exception exc)
					{
						UnhandledError?.Invoke(exc);
					}
				}
				lock (sync)
				{
					// A monitor added during the pass is checked at once: its pulse came before this wait.
					if (monitors.Count > 0 && monitors.All(current.Contains))
						Monitor.Wait(sync, 1000 * monitors.Min(monitor => monitor.CheckIntervalSeconds));
				}
			}
		}

		private void Check(HealthMonitor monitor, HealthMonitor[] current)
		{
			Func<SqlConnectionWrapper, int, bool, bool> check;
			switch (monitor.CheckType)
			{
				case "AGS": check = (db, id, retry) => monitor.CheckAgsHealth(db, id, retry); break;
				case "WLV": check = monitor.UpdateWriteLease; break;
				default: check = monitor.CheckSqlHealth; break;
			}
			// A monitor that has gone ends the retries; the pool's own passes must not see a fault.
			Func<SqlConnectionWrapper, int, bool, bool> predicate = (db, id, retry) =>
			{
				if (db == null || !IsMonitored(monitor))
					return true;
				try
				{
					return check(db, id, retry);
				}
				catch (Exception exc)
				{
					UnhandledError?.Invoke(exc);
					return false;
				}
			};
			if (!pool.ProcessFirstAsync(predicate).Result)
			{
				LogMessage?.Invoke(8015, LogLevel.Error, "[{0}] {1} did not succeed on any SQL connection", new object[] { Name, monitor.CheckSpec });
				foreach (HealthMonitor user in current)
					user.SetStatus(3, string.Format("SQL Server instance [{0}] is not responding", Name));
				pool.ProcessSecondAsync(predicate).Wait();
			}
			monitor.SetStatus(0, string.Format("SQL Server instance [{0}] is running", Name));
		}
	}
}
