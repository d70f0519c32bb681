/*
 * Runs a program as a long-lived service process. Execute installs an assertion handler, sets the
 * program and log identity, and lets TryParseArgs handle a command; anything it declines falls
 * through to Run. Run registers SIGTERM and SIGQUIT handlers, then under stopLock calls the start
 * hooks, optionally switches user, sets capabilities and, unless HostUtilities.SkipDBus is set,
 * connects to the system bus and claims a name. It then waits until stopRequested is set before
 * calling OnStop. Log output goes to handlers added with AddLogHandler.
 */
global using LogSeverity = ObtaLio.DxComLogSeverity;

namespace Platform.Services
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Xml;

	using Tmds.DBus;

	using Kerberos.Interop;

	public class DaemonHost : IDisposable, App.Networking.o
	{
		public string ServiceName;

		public bool IsDaemon;

		public bool AllowReload;

		public bool HasStarted;

		public int ExitCode;

		public Connection DbusConnection;

		private LogHandler logHandler;

		internal UsageBuilder Usage;

		private string runAsUser;

		private string capabilityText;

		private const int SIGTERM = 15;

		private const string LIBC = "libc.so.6";

		private int pid;

		private object stopLock;

		private bool stopRequested;

		private PosixSignalRegistration termRegistration;

		private PosixSignalRegistration quitRegistration;

		[DllImport(LIBC, EntryPoint = "kill")]
		private static extern int kill(int pid, int signal);

		[DllImport(LIBC, EntryPoint = "getpid")]
		private static extern int getpid();

		/// <summary>
		/// Lock-free add: the combined chain is published only if the field still holds the
		/// snapshot; if another thread changed it, CompareExchange returns the newer value and the
		/// loop retries with it. RemoveLogHandler uses the same loop.
		/// </summary>
		internal void AddLogHandler(LogHandler handler)
		{
			LogHandler seen = logHandler;
			LogHandler expected;
			do
			{
				expected = seen;
				seen = Interlocked.CompareExchange(ref logHandler, (LogHandler)Delegate.Combine(expected, handler), expected);
			} while (seen != expected);
		}

		internal void RemoveLogHandler(LogHandler handler)
		{
			LogHandler seen = logHandler;
			LogHandler expected;
			do
			{
				expected = seen;
				seen = Interlocked.CompareExchange(ref logHandler, (LogHandler)Delegate.Remove(expected, handler), expected);
			} while (seen != expected);
		}

		public DaemonHost()
		{
			Usage = new UsageBuilder();
			Usage.AddCommand("Service Management (INTERNAL USE ONLY)", "run-service", "Run program as a system service\n-f Write log messages to stdout");
		}

		~DaemonHost()
		{
			Dispose2(false);
		}

		public void Dispose()
		{
			Dispose2(true);
		}

		protected virtual void Dispose2(bool disposing)
		{
		}

		/// <summary>
		/// Setting the flag alone would not wake Run, which is blocked in Monitor.Wait; the SIGTERM
		/// sent to the pid recorded by Run reaches OnSignal, which pulses the lock.
		/// </summary>
		public void RequestStop()
		{
			stopRequested = true;
			kill(pid, SIGTERM);
		}

		protected virtual void OnStarting()
		{
		}

		protected virtual void OnConfigure(string[] args)
		{
		}

		protected virtual void OnStart()
		{
		}

		protected virtual void OnStop()
		{
		}

		protected virtual void OnTest()
		{
			Log(10000, LogSeverity.Information, "Test");
		}

		protected virtual void OnShutdown()
		{
		}

		/// <summary>
		/// Null-conditional call, so logging before any handler is added does nothing.
		/// </summary>
		protected void Log(int eventId, LogSeverity severity, string format, params object[] args)
		{
			logHandler?.Invoke(eventId, severity, format, args);
		}

		/// <summary>
		/// Tries three private runtime fields in turn and points the first one found at the
		/// OnAssert overload matching its delegate shape, so failed Debug assertions are logged as
		/// event 1001; if none exists, nothing changes.
		/// </summary>
		private void InstallAssertHandler()
		{
			BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;

			FieldInfo showAssert = typeof(Debug).GetField("s_ShowAssertDialog", flags);
			if (showAssert != null)
			{
				showAssert.SetValue(null, new Action<string, string, string>(OnAssert));
				return;
			}

			FieldInfo showDialog = typeof(Debug).GetField("s_ShowDialog", flags);
			if (showDialog != null)
			{
				showDialog.SetValue(null, new Action<string, string, string, string>(OnAssert));
				return;
			}

			Type provider = null;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				provider = assembly.GetType("System.Diagnostics.DebugProvider", false);
				if (provider != null)
					break;
			}
			if (provider != null)
			{
				FieldInfo failCore = provider.GetField("s_FailCore", flags);
				if (failCore != null)
					failCore.SetValue(null, new Action<string, string, string, string>(OnAssert));
			}
		}

		private void OnAssert(string stackTrace, string message, string detailMessage)
		{
			Log(1001, LogSeverity.Error, "Assertion failed: {0}\n{1}", message, stackTrace);
		}

		private void OnAssert(string stackTrace, string message, string detailMessage, string errorSource)
		{
			Log(1001, LogSeverity.Error, "Assertion failed: {0}\n{1}", message, stackTrace);
		}

		/// <summary>
		/// Setting Cancel suppresses the signal's default termination, so the process ends only
		/// when Run returns.
		/// </summary>
		private void OnSignal(PosixSignalContext context)
		{
			context.Cancel = true;
			lock (stopLock)
			{
				stopRequested = true;
				Monitor.PulseAll(stopLock);
			}
		}

		protected int Run()
		{
			stopLock = new object();
			// A signal during startup blocks in OnSignal until Run reaches Monitor.Wait, which
			// releases the lock; the flag is then set and the wait loop ends.
			termRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
			quitRegistration = PosixSignalRegistration.Create(PosixSignal.SIGQUIT, OnSignal);

			lock (stopLock)
			{
				OnStarting();

				if (!string.IsNullOrEmpty(runAsUser))
					HostUtilities.SwitchUser(runAsUser);

				// A failure to apply capabilities is only printed, and startup continues.
				if (!string.IsNullOrEmpty(capabilityText))
				{
					try
					{
						Capabilities.SetCapabilities(capabilityText);
					}
					catch (Exception ex)
					{
						Console.WriteLine("Failed to set capabilities: {0}", ex.Message);
					}
				}

				if (!HostUtilities.SkipDBus)
				{
					DbusConnection = new Connection(Address.System);
					System.Threading.Tasks.Task connect = DbusConnection.ConnectAsync();
					connect.Wait();
				}

				OnConfigure(new string[0]);
				OnStart();

				// The name is claimed only after OnStart, built from a fixed prefix and
				// ServiceName; ReplaceExisting with AllowReplacement lets this instance take the
				// name from a current owner and later give it up.
				if (!HostUtilities.SkipDBus)
				{
					string busName = "com.obtalio." + ServiceName;
					System.Threading.Tasks.Task register = DbusConnection.RegisterServiceAsync(busName, null, ServiceRegistrationOptions.ReplaceExisting | ServiceRegistrationOptions.AllowReplacement);
					register.Wait();
					if (!register.IsCompletedSuccessfully)
						throw new Exception("Failed to register DBus identity");
				}

				pid = getpid();

				// The loop guards against wakeups that arrive without a stop request.
				while (!stopRequested)
					Monitor.Wait(stopLock);

				OnStop();

				if (DbusConnection != null)
				{
					DbusConnection.Dispose();
					DbusConnection = null;
				}
			}
			return ExitCode;
		}

		public static void RunAll(DaemonHost[] hosts)
		{
			Trace.Assert(hosts.Length == 1);
			hosts[0].Run();
		}

		/// <summary>
		/// Returns true when the command was handled, with exitCode set only by run-service, and
		/// false to let Execute call Run. Options match on their first two lowercased characters,
		/// so "-foreground" counts as "-f". -u and -c consume the next argument; with none left, as
		/// in ["run-service", "-u"] where 2 &lt; 1 + 2, usage is shown and exitCode stays 0.
		/// </summary>
		protected virtual bool TryParseArgs(string[] args, ref int exitCode)
		{
			if (args.Length == 0)
				return false;

			switch (args[0].ToLower())
			{
				case "run-service":
					for (int i = 1; i < args.Length; i++)
					{
						string arg = args[i].ToString().ToLower();
						string option = arg.Length >= 2 ? arg.Substring(0, 2) : arg;
						switch (option)
						{
							case "-f":
							case "/f":
								LogSettings.WriteToConsole = true;
								break;
							case "-u":
								if (args.Length < i + 2)
								{
									ShowUsage();
									return true;
								}
								runAsUser = args[++i];
								break;
							case "-c":
								if (args.Length < i + 2)
								{
									ShowUsage();
									return true;
								}
								capabilityText = args[++i];
								break;
							default:
								ShowUsage();
								return true;
						}
					}
					exitCode = Run();
					return true;

				// Reads a whole XML document from standard input and writes it back indented by
				// two spaces.
				case "format-xml":
					XmlDocument document = new XmlDocument();
					document.LoadXml(Console.In.ReadToEnd());
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.Indent = true;
					settings.IndentChars = "  ";
					using (XmlWriter writer = XmlWriter.Create(Console.Out, settings))
					{
						document.WriteTo(writer);
					}
					return true;

				default:
					return false;
			}
		}

		protected void ShowUsage()
		{
			Console.Write(Usage.Build((ISet<string>)null, null));
		}

		int App.Networking.o.a(string[] args)
		{
			return Execute(args);
		}

		/// <summary>
		/// With no arguments, or with an unknown first argument, the program runs as a service with
		/// default settings.
		/// </summary>
		public int Execute(string[] args)
		{
			int exitCode = 0;
			InstallAssertHandler();
			HostUtilities.SetProgramName(ServiceName);
			HostUtilities.SetLogIdentity(ServiceName);
			if (TryParseArgs(args, ref exitCode))
				return exitCode;
			return Run();
		}

		internal delegate void LogHandler(int eventId, LogSeverity severity, string format, object[] args);
	}
}
