/*
 * Receives alerts and log entries, keeps the alerts raised on the local node, and routes them to
 * notification handlers that send mail or start scripts. ProcessAlert stores local alerts by
 * policy key and dispatches raise or resolve calls to handlers chosen by the policy's category and
 * each action's type. ProcessAlert and ProcessLogEntry then build a tag set and test it against
 * filter rules compiled from enabled FILTER policies. Reload installs a configuration under the
 * shared lock, rebuilds those rules and replays stored alerts so handlers see only what changed;
 * it needs to run before alerts are processed, because the dispatch paths read the configuration
 * it installs. Dispose flushes and disposes every handler, and later Reload or Process calls then
 * return at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using App.Networking;
using ClusterConfig = ClusterManagement.ClusterManager;
using Handlers;
using LogLevel = ObtaLio.DxComLogSeverity;
using XmlFileLoader = E.LockedFile;

namespace Monitoring
{
	public class AlertMonitor : IDisposable
	{
		/// <summary>
		/// Subscribers receive the message id, severity and the unformatted format string with its
		/// arguments, so formatting is left to them.
		/// </summary>
		public delegate void LogMessageHandler(int id, LogLevel level, string format, object[] args);
		public delegate void NotifyHandler(string message);
		public delegate void ReportHandler(string name, string value);
		public delegate EndpointHelper LookupProvider(string name, string type);

		/// <summary>
		/// One entry per policy key (type plus id) for alerts raised on this node; an entry is
		/// added at severity 2 or more and removed when a lower severity arrives for the same key.
		/// </summary>
		private Dictionary<ClusterConfig.PolicyKey, Alert> localAlerts;
		/// <summary>
		/// Outer key is the policy category (PERF, SYSTEM, ALLOC, FILTER) and inner key the action
		/// type; dispatch looks up policy.Category() and then action.Type(), and skips actions with
		/// no entry.
		/// </summary>
		public Dictionary<string, Dictionary<string, HandlerBase>> handlersByCategory;
		/// <summary>
		/// Rebuilt by ApplyConfig from enabled FILTER policies; while empty, ProcessAlert and
		/// ProcessLogEntry skip filter matching.
		/// </summary>
		private List<FilterRule> filterRules;
		/// <summary>
		/// Guarded by syncLock; set by Dispose3 and checked by Reload, ProcessAlert and
		/// ProcessLogEntry.
		/// </summary>
		private bool disposed;
		internal string localNode;
		/// <summary>
		/// Serialises Reload, ProcessAlert, ProcessLogEntry, GetConfig and the disposed flag.
		/// </summary>
		internal object syncLock;
		/// <summary>
		/// Null until the first ApplyConfig, then replaced as a whole under syncLock.
		/// </summary>
		internal ClusterConfig settings;

		public event LogMessageHandler LogMessage;
		public event NotifyHandler Notify;
		public event ReportHandler Reported;

		public LookupProvider lookupProvider;

		/// <summary>
		/// When true, filter-rule matching is skipped in ProcessAlert, ProcessLogEntry and
		/// ApplyConfig; local alert storage and policy dispatch still run.
		/// </summary>
		public bool isSuppressed;

		/// <summary>
		/// Used in sent mail to identify the cluster when the configuration
		/// holds no cluster.description setting.
		/// </summary>
		public string defaultClusterName;

		/// <summary>
		/// Raises LogMessage only when someone has subscribed; the arguments are passed on
		/// unformatted.
		/// </summary>
		internal void LogInfo(int id, string format, params object[] args)
		{
			if (LogMessage != null)
				LogMessage(id, LogLevel.Info, format, args);
		}

		internal void LogError(int id, string format, params object[] args)
		{
			if (LogMessage != null)
				LogMessage(id, LogLevel.Error, format, args);
		}

		/// <summary>
		/// Logs with id 1001 and the exception's full ToString text, stack trace included.
		/// </summary>
		internal void LogException(Exception exception)
		{
			LogError(1001, "Caught exception: {0}", exception.ToString());
		}

		#region Lifecycle methods

		/// <summary>
		/// Constructs a <c>AlertMonitor</c> instance.
		/// </summary>
		/// <param name="localNodeName">Name of the node we are executing on</param>
		public AlertMonitor(String localNodeName = null)
		{
			// A null or empty name falls back to the host's node name, which ProcessAlert compares
			// with alert.Host to decide what is stored locally.
			if (string.IsNullOrEmpty(localNodeName))
				localNodeName = HostInfo.GetLocalNodeName();
			localAlerts = new Dictionary<ClusterConfig.PolicyKey, Alert>();
			syncLock = new object();

			// create module structure for available modules
			handlersByCategory = new Dictionary<string, Dictionary<string, HandlerBase>>();
			filterRules = new List<FilterRule>();
			disposed = false;
			localNode = localNodeName;
			isSuppressed = false;
			defaultClusterName = "Dx Cluster";

			// trigger gathering stuff
			Dictionary<string, HandlerBase> perfHandlers = new Dictionary<string, HandlerBase>();
			// PERF gets a grouped qos handler plus throttled email and script handlers, created
			// with 0 as the last argument where SYSTEM and ALLOC pass 5000.
			handlersByCategory.Add("PERF", perfHandlers);
			perfHandlers.Add("qos", new GroupedHandler(this));
			perfHandlers.Add("email", new ThrottledHandler(this, "email", SendPolicyMail, 0));
			perfHandlers.Add("script", new ThrottledHandler(this, "script", RunScript, 0));

			Dictionary<string, HandlerBase> systemHandlers = new Dictionary<string, HandlerBase>();
			handlersByCategory.Add("SYSTEM", systemHandlers);
			systemHandlers.Add("email", new ThrottledHandler(this, "email", SendSystemMail, 5000));
			systemHandlers.Add("script", new ThrottledHandler(this, "script", RunScript, 5000));

			Dictionary<string, HandlerBase> allocHandlers = new Dictionary<string, HandlerBase>();
			handlersByCategory.Add("ALLOC", allocHandlers);
			allocHandlers.Add("email", new ThrottledHandler(this, "email", SendAllocationMail, 5000));
			allocHandlers.Add("script", new ThrottledHandler(this, "script", RunScript, 5000));

			// Only the FILTER email handler gets a predicate, perfFilter.ShouldReport; ApplyConfig
			// later overwrites its DelayMs from interval.eventfilter, whose default of 15 seconds
			// gives 15000, the value passed here.
			PerfEventFilter perfFilter = new PerfEventFilter();
			Dictionary<string, HandlerBase> filterHandlers = new Dictionary<string, HandlerBase>();
			handlersByCategory.Add("FILTER", filterHandlers);
			filterHandlers.Add("email", new QueuedHandler(this, "email", SendEventMail, 15000, perfFilter.ShouldReport));
		}

		/// <summary>
		/// Runs the same cleanup as Dispose, passing false for disposing.
		/// </summary>
		~AlertMonitor()
		{
			Dispose3(false);
		}

		public void Dispose()
		{
			Dispose3(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The flag is set under the lock first so concurrent Reload and Process calls return
		/// early; every handler is flushed before any is disposed.
		/// </summary>
		protected virtual void Dispose3(bool disposing)
		{
			lock (syncLock)
			{
				disposed = true;
			}

			StopAllHandlers();

			foreach (Dictionary<string, HandlerBase> handlers in handlersByCategory.Values)
				foreach (HandlerBase handler in handlers.Values)
					handler.Dispose();
		}

		#endregion

		#region Event Dispatch and Callback

		/// <summary>
		/// One enabled FILTER policy compiled for matching: each entry in conditionGroups comes
		/// from one of policy.Filters(); all groups must match, and within a group any one
		/// condition is enough.
		/// </summary>
		private class FilterRule
		{
			public ClusterConfig.PolicyKey Key;
			public ClusterConfig.ResourceFilter policy;
			public List<List<IFilterCondition>> conditionGroups;
		}

		#endregion

		#region Internal methods

		/// <summary>
		/// Email callback for PERF actions: builds a subject from the policy and sends one mail to
		/// action.Target(). Any failure, including a missing SMTP server, is logged as 8101 and not
		/// rethrown. Example: object X, threshold "high", not disabled, host n1 gives "HIGH policy
		/// for X on host n1".
		/// </summary>
		private void SendPolicyMail(Alert alert, ClusterConfig config, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action)
		{
			try
			{
				// Throwing here lands in this method's own catch, so incomplete SMTP settings end
				// as a logged error.
				if (config.smtp == null ||
				    string.IsNullOrEmpty(config.smtp.Server))
					throw new Exception("SMTP configuration incomplete, unable to send mail");

				string subjectText;
				// Without an object name the subject names the policy id; otherwise the wording
				// depends on policy.Disabled().
				if (string.IsNullOrEmpty(policy.ObjectName()))
					subjectText = string.Format("Policy {0} on host {1}",
					                   policy.Id(), alert.Host);
				else
				{
					if (policy.Disabled())
						subjectText = string.Format("{0} policy for host {1}",
						                   policy.Threshold().ToUpper(),
						                   policy.ObjectName());
					else
						subjectText = string.Format("{0} policy for {1} on host {2}",
						                   policy.Threshold().ToUpper(),
						                   policy.ObjectName(),
						                   alert.Host);
				}

				string clusterName = this.GetClusterDescription(config);
				string sender = config.smtp.Sender;
				// With no cluster.description the subject reads, for example, "Dx Cluster Alert:
				// HIGH policy for X on host n1 was raised or triggered".
				string subject = string.Format("{0} Alert: {1} was raised or triggered",
				                          clusterName, subjectText);
				string body = string.Format("*** {0} Alert Notification ***\n{1} was raised or triggered.\n",
				                          clusterName, subjectText);

				HostInfo.SendMail(config.smtp.Server,
				                                config.smtp.Port,
				                                config.smtp.User,
				                                config.smtp.Password,
				                                sender,
				                                action.Target(),
				                                subject,
				                                body);
				LogInfo(8104,
				                                "Message sent to {0}",
				                                action.Target());
			}
			catch (Exception exception)
			{
				LogError(8101,
				                                "Could not send alert email: {0}",
				                                ExceptionFormatter.Format(exception));
			}
		}

		/// <summary>
		/// Same flow as SendPolicyMail for ALLOC actions, with "allocation" and "has been exceeded"
		/// wording, and with alert.Message added to the body.
		/// </summary>
		private void SendAllocationMail(Alert alert, ClusterConfig config, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action)
		{
			try
			{
				if (config.smtp == null ||
				    string.IsNullOrEmpty(config.smtp.Server))
					throw new Exception("SMTP configuration incomplete, unable to send mail");

				string subjectText;
				if (string.IsNullOrEmpty(policy.ObjectName()))
					subjectText = string.Format("Policy {0} on host {1}",
					                   policy.Id(), alert.Host);
				else
				{
					if (policy.Disabled())
						subjectText = string.Format("{0} allocation for host {1}",
						                   policy.Threshold().ToUpper(),
						                   policy.ObjectName());
					else
						subjectText = string.Format("{0} allocation for {1} on host {2}",
						                   policy.Threshold().ToUpper(),
						                   policy.ObjectName(),
						                   alert.Host);
				}

				string clusterName = this.GetClusterDescription(config);
				string sender = config.smtp.Sender;
				string subject = string.Format("{0} Alert: {1} has been exceeded",
				                          clusterName, subjectText);
				string body = string.Format("*** {0} Alert Notification ***\n{1} has been exceeded: {2}\n",
				                          clusterName, subjectText, alert.Message);

				HostInfo.SendMail(config.smtp.Server,
				                                config.smtp.Port,
				                                config.smtp.User,
				                                config.smtp.Password,
				                                sender,
				                                action.Target(),
				                                subject,
				                                body);
				LogInfo(8104,
				                                "Message sent to {0}",
				                                action.Target());
			}
			catch (Exception exception)
			{
				LogError(8101,
				                                "Could not send alert email: {0}",
				                                ExceptionFormatter.Format(exception));
			}
		}

		/// <summary>
		/// SYSTEM email callback: subject and body are built from the cluster name and alert.Id
		/// alone, e.g. "Dx Cluster Alert: n2 is DOWN".
		/// </summary>
		private void SendSystemMail(Alert alert, ClusterConfig config, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action)
		{
			try
			{
				if (config.smtp == null ||
				    string.IsNullOrEmpty(config.smtp.Server))
					throw new Exception("SMTP configuration incomplete, unable to send mail");

				string clusterName = this.GetClusterDescription(config);
				string sender = config.smtp.Sender;
				string subject = string.Format("{0} Alert: {1} is DOWN",
				                          clusterName, alert.Id);
				string body = string.Format("*** {0} Alert Notification ***\nNode {1} is inaccessible.\n",
				                          clusterName, alert.Id);

				HostInfo.SendMail(config.smtp.Server,
				                                config.smtp.Port,
				                                config.smtp.User,
				                                config.smtp.Password,
				                                sender,
				                                action.Target(),
				                                subject,
				                                body);
				LogInfo(8104,
				                                "Message sent to {0}",
				                                action.Target());
			}
			catch (Exception exception)
			{
				LogError(8101,
				                                "Could not send alert email: {0}",
				                                ExceptionFormatter.Format(exception));
			}
		}

		/// <summary>
		/// Builds one line for a batched mail: the policy description for the alert's type and id,
		/// plus host, RESOLVED and message. Example: description "CPU", PERF on n1, severity 0,
		/// message "ok" gives "CPU on system n1 RESOLVED: ok".
		/// </summary>
		private string FormatAlert(Alert alert, ClusterConfig config)
		{
			string text = config.GetPolicyDescription(new ClusterConfig.PolicyKey(alert.Type, alert.Id));

			switch (alert.Type)
			{
				case "PERF":
				case "ALLOC":
				case "LICENSE":
				case "APP":
				case "APPWATCHDOG":
					text += " on system " + alert.Host;
					break;
			}

			if (alert.Severity == 0)
				text += " RESOLVED";

			if (!string.IsNullOrEmpty(alert.Message))
				text += ": " + alert.Message;

			// Carriage returns are dropped and line feeds become spaces so each event stays on one
			// body line.
			return text.Replace("\r", "").Replace('\n', ' ');
		}

		/// <summary>
		/// Three-letter level codes for log lines; any other level gives "???".
		/// </summary>
		private string FormatLevel(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.Info: return "INF";
				case LogLevel.Warning: return "WRN";
				case LogLevel.Error: return "ERR";
				case LogLevel.Critical: return "CRI";
				case LogLevel.Debug: return "DBG";
			}

			return "???";
		}

		/// <summary>
		/// Produces "LVL time [source] text" with the text flattened to one line.
		/// </summary>
		private string FormatLogEntry(LogCategoryNames entry, ClusterConfig config)
		{
			return string.Format("{0} {1} [{2}] {3}",
			                     FormatLevel(entry.Level),
			                     entry.Time,
			                     entry.Source,
			                     entry.Text.Replace("\r", "").Replace('\n', ' '));
		}

		/// <summary>
		/// Email callback for the queued FILTER handler: formats every queued entry as a line and
		/// sends one mail. Entries whose payload is neither Alert nor LogCategoryNames are skipped.
		/// An empty batch returns before any SMTP check.
		/// </summary>
		private void SendEventMail(List<QueuedHandler.QueuedEntry> entries, ClusterConfig config, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action)
		{
			if (!entries.Any())
				return;

			List<string> lines = new List<string>();

			// Declared outside the loop so it still holds the last formatted entry, which the
			// single-line subject uses.
			string eventText = string.Empty;

			foreach (QueuedHandler.QueuedEntry item in entries)
			{
				QueuedHandler.QueuedEntry entry = item;
				string added = entry.Added.ToString();
				if (entry.Payload is Alert)
					eventText = FormatAlert((Alert)entry.Payload, config);
				else if (entry.Payload is LogCategoryNames)
					eventText = FormatLogEntry((LogCategoryNames)entry.Payload, config);
				else
					continue;
				lines.Add(string.Format("{0} {1}", added, eventText));
			}

			try
			{
				if (config.smtp == null ||
				    string.IsNullOrEmpty(config.smtp.Server))
					throw new Exception("SMTP configuration incomplete, unable to send mail");

				string sender = config.smtp.Sender;
				string subject;
				string body;

				string clusterName = GetClusterDescription(config);

				// One line puts that event into the subject; otherwise the subject counts entries,
				// e.g. "Dx Cluster: 3 events".
				if (lines.Count == 1)
					subject = string.Format("{0} Event: {1}", clusterName, eventText);
				else
					subject = string.Format("{0}: {1} events", clusterName, entries.Count);

				// Sorted so the active-node list reads in a stable order.
				List<string> activeNodes = new List<string>(GetActiveNodes());
				activeNodes.Sort();

				body = string.Format("The below event(s) occurred recently:\n{0}\n\nCurrent active node(s): {1}\n",
				                   string.Join("\n", lines),
				                   string.Join(", ", activeNodes));

				HostInfo.SendMail(config.smtp.Server,
				                                config.smtp.Port,
				                                config.smtp.User,
				                                config.smtp.Password,
				                                sender,
				                                action.Target(),
				                                subject,
				                                body);
				LogInfo(8104,
				                                "Message sent to {0}",
				                                action.Target());
			}
			catch (Exception exception)
			{
				LogError(8101,
				                                "Could not send alert email: {0}",
				                                ExceptionFormatter.Format(exception));
			}
		}

		/// <summary>
		/// TryGetValue leaves description null when the key is missing, so a missing and an empty
		/// setting both fall back to defaultClusterName.
		/// </summary>
		private string GetClusterDescription(ClusterConfig config)
		{
			string description = null;

			config.globalSettingValues.TryGetValue("cluster.description", out description);

			if (string.IsNullOrEmpty(description))
				description = defaultClusterName;

			return description;
		}

		/// <summary>
		/// Runs from the process Exited event, outside syncLock, and logs the script's exit code as
		/// 8103.
		/// </summary>
		private void OnScriptExited(Alert alert, Process process, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action)
		{
			LogInfo(8103,
			                                "Script \"{0}\" for policy {1} terminated with exit code {2}",
			                                action.Target(),
			                                policy.Id(),
			                                process.ExitCode);
		}

		/// <summary>
		/// Holds what the exit log needs; the Exited delegate references this object, so it needs
		/// no other owner.
		/// </summary>
		private class ScriptExitWatcher
		{
			private AlertMonitor monitor;
			private Process process;
			private Alert alert;
			private ClusterConfig.ResourceFilter policy;
			private ClusterConfig.NameValue action;

			public ScriptExitWatcher(AlertMonitor monitor, Process process, Alert alert, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action)
			{
				this.monitor = monitor;
				this.process = process;
				this.alert = alert;
				this.policy = policy;
				this.action = action;

				// Exited is raised only when EnableRaisingEvents is true, and RunScript builds the
				// watcher before Start so an early exit is still seen.
				this.process.EnableRaisingEvents = true;
				this.process.Exited += new EventHandler(this.OnExited);
			}

			private void OnExited(object sender, EventArgs e)
			{
				monitor.OnScriptExited(alert, process, policy, action);

				// ExitCode is read by the log call before the process is disposed.
				process.Dispose();
			}
		}

		/// <summary>
		/// Splits action.Target() into program and arguments, runs it without shell or window in
		/// the program's directory, and returns without waiting. On success the watcher disposes
		/// the process at exit; on failure it is logged as 8102 and disposed here.
		/// </summary>
		private void RunScript(Alert alert, ClusterConfig config, ClusterConfig.ResourceFilter policy, ClusterConfig.NameValue action)
		{
			Process process = null;

			try
			{
				process = new Process();

				string fileName;
				string arguments;

				HostInfo.SplitCommandLine(action.Target(), out fileName, out arguments);

				process.StartInfo.FileName = fileName;
				process.StartInfo.Arguments = arguments;
				process.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(fileName);
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.UseShellExecute = false;

				ScriptExitWatcher watcher = new ScriptExitWatcher(this, process, alert, policy, action);

				process.Start();
			}
			catch (Exception exception)
			{
				LogError(8102,
				                                "Could not start script \"{0}\": {1}",
				                                action.Target(),
				                                exception.ToString());

				if (process != null)
					process.Dispose();
			}
		}

		/// <summary>
		/// Parses "name op value" terms separated by commas into one condition group. The operator
		/// is the first of = &lt; &gt; !. Names are lower-cased. "severity&gt;1" becomes a
		/// threshold condition; "!" terms are dropped.
		/// </summary>
		private List<IFilterCondition> ParseConditions(string filter)
		{
			List<IFilterCondition> conditions = new List<IFilterCondition>();

			foreach (string term in filter.Split(','))
			{
				int index = term.IndexOfAny(new char[] { '=', '<', '>', '!' });

				// -1 means no operator and 0 means an empty name; both drop the term.
				if (index < 1)
					continue;

				string name = term.Substring(0, index).ToLower();
				string op = term.Substring(index, 1);
				// Only one operator character is taken, so "a<=5" gives op "<" and value "=5",
				// which fails TryParse and is dropped.
				string value = term.Substring(index + 1);
				int limit;

				switch (op)
				{
					case "=":
						break;
					case "<":
					case ">":
						if (int.TryParse(value, out limit))
							conditions.Add(new ThresholdCondition(name, op, limit));
						continue;
					default:
						continue;
				}

				// A name that is a target-kind prefix gets two conditions in the same group: the
				// upper-cased object name on that tag, or "prefix:OBJECT" on the app tag, so
				// either may match.
				PolicyCategory kind = ClusterConfig.GetTargetKindByPrefix(name);

				if (kind != PolicyCategory.None)
				{
					string prefix;
					string objectName;

					if (!HostInfo.TryParseObjectName(value.ToUpper(), out prefix, out objectName))
						objectName = value.ToUpper();

					conditions.Add(new PatternCondition(name, objectName));
					conditions.Add(new PatternCondition("app", string.Format("{0}:{1}", ClusterConfig.GetTargetPrefix(kind), objectName)));
				}
				else
				{
					conditions.Add(new PatternCondition(name, value));

					// An app value naming a target kind also adds a condition on that kind's
					// display-name tag, using the value with its first four characters removed.
					if (name == "app")
					{
						kind = ClusterConfig.GetTargetKind(value);

						if (kind != PolicyCategory.None)
							conditions.Add(new PatternCondition(ClusterConfig.GetTargetDisplayName(kind), value.Substring(4)));
					}
				}
			}

			return conditions;
		}

		/// <summary>
		/// Tags every alert with event, alerttype and severity, then adds type-specific tags. A
		/// null return tells callers to skip filter matching. Reads settings directly; its callers
		/// already hold syncLock.
		/// </summary>
		private TagSet BuildTags(Alert alert)
		{
			TagSet tagSet = new TagSet();
			tagSet.Add2("event", "alert");
			tagSet.Add2("alerttype", alert.Type);
			tagSet.Add2("severity", alert.Severity.ToString());

			string[] parts;

			switch (alert.Type)
			{
				case "PERF":
				case "ALLOC":
					tagSet.Add2("policy", alert.Id);

					ClusterConfig.PolicyKey key = new ClusterConfig.PolicyKey(alert.Type, alert.Id);
					ClusterConfig.ResourceFilter policy;

					// PERF and ALLOC look up their own policy: node policies tag the node, others
					// tag app, instance and vhost only when the application is found for this
					// host.
					if (settings.TryGetPolicy(key, out policy))
					{
						if (policy.Kind() == PolicyCategory.Node)
							tagSet.Add2("node", policy.ObjectName());
						else
						{
							ClusterConfig.Resource application = settings.FindAppOfType(policy.Description(), alert.Host);

							if (application != null)
							{
								tagSet.Add2("app", policy.Description());

								if (policy.Kind() == PolicyCategory.Instance)
									tagSet.Add2("instance", policy.ObjectName());

								tagSet.Add2("vhost", application.IsActive);
							}
						}
					}
					break;

				case "SYSTEM":
					tagSet.Add2("node", alert.Id);
					break;

				case "APPENV":
					// An APPENV id like "v1.n2" gives vhost=v1 and node=n2; any other number of
					// dot-separated parts adds nothing.
					parts = alert.Id.Split('.');

					if (parts.Length == 2)
					{
						tagSet.Add2("vhost", parts[0]);
						tagSet.Add2("node", parts[1]);
					}
					break;

				case "VHOSTFAILOVER":
					tagSet.Add2("vhost", alert.Id);
					break;

				case "APPSTARTUP":
				case "APP":
					// Split at the first backslash only, so "v1\app" gives vhost=v1 and app=app.
					parts = alert.Id.Split(new char[] { '\\' }, 2);

					if (parts.Length == 2)
					{
						tagSet.Add2("vhost", parts[0]);
						tagSet.Add2("app", parts[1]);
					}
					else if (parts.Length == 1)
					{
						tagSet.Add2("app", parts[0]);

						PolicyCategory kind = ClusterConfig.GetTargetKind(parts[0]);

						if (kind != PolicyCategory.None)
						{
							parts = parts[0].Split(new char[] { ':' }, 2);

							// GetConfig takes syncLock again while callers hold it; C# lock is
							// re-entrant, so this does not block.
							ClusterConfig config = GetConfig();

							if (config != null && parts.Length == 2)
							{
								ClusterConfig.Resource found;
								ClusterConfig.Resource match = null;

								// The vhost tag is added only if exactly one virtual host contains
								// the application; a second match clears the result and stops the
								// search.
								foreach (ClusterConfig.VirtualHost vhost in config.Vhosts())
									if (vhost.TryFindApplication(kind, parts[1], out found))
									{
										if (match != null)
										{
											match = null;
											break;
										}

										match = found;
									}

								if (match != null)
									tagSet.Add2("vhost", match.IsActive);
							}
						}
					}
					else
						return null;
					break;
			}

			return tagSet;
		}

		/// <summary>
		/// Starts from entry.Tags parsed as "name=value" pairs, adds event=log and maps
		/// Info..Critical to severity 0..3; other levels get no severity tag, so severity
		/// conditions never match them.
		/// </summary>
		private TagSet BuildTags(LogCategoryNames entry)
		{
			TagSet tagSet = new TagSet(entry.Tags);
			tagSet.Add2("event", "log");

			string severity = null;

			switch (entry.Level)
			{
				case LogLevel.Info:
					severity = "0";
					break;
				case LogLevel.Warning:
					severity = "1";
					break;
				case LogLevel.Error:
					severity = "2";
					break;
				case LogLevel.Critical:
					severity = "3";
					break;
			}

			if (!string.IsNullOrEmpty(severity))
				tagSet.Add2("severity", severity);

			return tagSet;
		}

		/// <summary>
		/// A rule with no groups matches every tag set. Otherwise each group needs at least one
		/// condition matching some tag: named conditions look only at that tag's values, unnamed
		/// ones scan all tags.
		/// </summary>
		private bool MatchesRule(TagSet tagSet, FilterRule rule)
		{
			if (!rule.conditionGroups.Any())
				return true;

			foreach (List<IFilterCondition> group in rule.conditionGroups)
			{
				bool matched = false;

				foreach (IFilterCondition condition in group)
				{
					if (!string.IsNullOrEmpty(condition.TagName()))
					{
						if (tagSet.tags.ContainsKey(condition.TagName()))
						{
							foreach (TagPair tag in tagSet.tags[condition.TagName()])
								if (condition.Matches(tag))
								{
									matched = true;
									break;
								}
						}
					}
					else
					{
						// The break leaves only the inner loop; the outer loop keeps going, but
						// matched stays true.
						foreach (List<TagPair> tagList in tagSet.tags.Values)
						{
							foreach (TagPair tag in tagList)
								if (condition.Matches(tag))
								{
									matched = true;
									break;
								}
						}
					}

					if (matched)
						break;
				}

				if (!matched)
					return false;
			}

			return true;
		}

		private struct TagPair
		{
			public string Name;
			public string Value;

			public TagPair(string name, string value)
			{
				Name = name;
				this.Value = value;
			}
		}

		/// <summary>
		/// Tags are multi-valued: one name can carry several values, and a condition matches if any
		/// of them fits.
		/// </summary>
		private class TagSet
		{
			public Dictionary<string, List<TagPair>> tags;

			public void Add2(string name, string value)
			{
				if (!tags.ContainsKey(name))
					tags.Add(name, new List<TagPair>());

				tags[name].Add(new TagPair(name, value));
			}

			public TagSet()
			{
				tags = new Dictionary<string, List<TagPair>>();
			}

			/// <summary>
			/// Parses "a=1,b=2"; pairs with no '=' or an empty name are skipped, and a value keeps
			/// any further '=' characters.
			/// </summary>
			public TagSet(string text)
			{
				tags = new Dictionary<string, List<TagPair>>();

				if (string.IsNullOrEmpty(text))
					return;

				foreach (string pair in text.Split(','))
				{
					int index = pair.IndexOf('=');

					if (index < 1)
						continue;

					string name = pair.Substring(0, index);
					string value = pair.Substring(index + 1);

					Add2(name, value);
				}
			}
		}

		private interface IFilterCondition
		{
			System.String TagName();

			bool Matches(TagPair tag);
		}

		/// <summary>
		/// Turns a wildcard into a regex: '*' becomes any run and '?' any one character, with
		/// everything else escaped. The regex is not anchored and is case-sensitive, so "web*" also
		/// matches "myweb1".
		/// </summary>
		private class PatternCondition : IFilterCondition
		{
			private string tagName;
			private System.Text.RegularExpressions.Regex pattern;

			public string TagName()
			{
				return tagName;
			}

			public PatternCondition(string name, string wildcard)
			{
				tagName = name;

				string expression = System.Text.RegularExpressions.Regex.Escape(wildcard)
					.Replace("\\*", ".*")
					.Replace("\\?", ".");

				pattern = new System.Text.RegularExpressions.Regex(expression);
			}

			public bool Matches(TagPair tag)
			{
				return tag.Name == tagName && pattern.IsMatch(tag.Value);
			}
		}

		/// <summary>
		/// "&gt;" sets direction -1, meaning the tag value must exceed the limit; any other
		/// operator means it must be below. For example, "severity&gt;1" matches severity "2".
		/// Values that are not integers never match.
		/// </summary>
		private class ThresholdCondition : IFilterCondition
		{
			private string tagName = null;
			private int limit = 0;
			private int direction = 0; // {-1, 1}

			public string TagName()
			{
				return tagName;
			}

			public ThresholdCondition(string name, string op, int value)
			{
				tagName = name;
				limit = value;

				if (op == ">")
					direction = -1;
				else
					direction = 1;
			}

			public bool Matches(TagPair tag)
			{
				int number = 0;

				if (tag.Name != tagName)
					return false;

				if (!int.TryParse(tag.Value, out number))
					return false;

				switch (direction)
				{
					case -1:
						return number > limit;
					case 1:
						return number < limit;
				} return false;
			}
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Reads the cluster XML from the install directory, passing 30000 to the loader, and
		/// collects the names of node elements whose status is "active" in any case. A missing or
		/// unloadable file gives an empty set; other exceptions reach the caller.
		/// </summary>
		internal HashSet<string> GetActiveNodes()
		{
			HashSet<string> nodes = new HashSet<string>();

			try
			{
				XmlDocument document = XmlFileLoader.Load(Path.Combine(HostInfo.GetInstallDirectory(), "DxCluster.xml"), 30000);

				foreach (XmlNode node in document.DocumentElement
				         .SelectNodes("nodes/node"))
				{
					XmlNode nameAttribute = node.Attributes.GetNamedItem("name");

					if (nameAttribute == null)
						continue;

					string name = nameAttribute.Value;

					XmlNode statusAttribute = node.Attributes.GetNamedItem("status");

					if (statusAttribute != null &&
					    statusAttribute.Value.ToLower() == "active")
						nodes.Add(name);
				}
			}
			catch (FileNotFoundException)
			{
			}
			catch (FileLoadException)
			{
			}

			return nodes;
		}

		#endregion

		#region Function

		/// <summary>
		/// Gets the latest alert of type <c>{key.Type}</c> and identity
		/// <c>{key.Id}</c> raised locally (on the node alerting collection
		/// runs on).
		/// </summary>
		/// <param name="key">The requested alert</param>
		/// <returns>The alert entity or <c>null</c></returns>
		internal Alert GetAlert(ClusterConfig.PolicyKey key)
		{
			if (localAlerts.ContainsKey(key))
				return localAlerts[key];
			return null;
		} //GetLocalAlert

		#endregion

		#region Event Dispatch and Callback

		internal void Report(string name, string value)
		{
			if (Reported != null)
				Reported(name, value);
		}

		internal void RaiseNotify(string message)
		{
			if (Notify != null)
				Notify(message);
		}

		/// <summary>
		/// With no explicit actions every policy action is used; each goes to the handler for the
		/// policy's category and the action's type, and is skipped when none exists.
		/// </summary>
		private void DispatchAlertRaised(Alert alert, ClusterConfig.ResourceFilter policy,
		                   IEnumerable<ClusterConfig.NameValue> actions = null)
		{
			if (actions == null)
				actions = policy.Actions().Values;

			foreach (ClusterConfig.NameValue action in actions)
				if (handlersByCategory.ContainsKey(policy.Category()) &&
				    handlersByCategory[policy.Category()].ContainsKey(action.Type()))
					handlersByCategory[policy.Category()][action.Type()].OnAdded(alert, policy);
		} //DispatchAlertRaised

		private void DispatchAlertResolved(Alert alert, ClusterConfig.ResourceFilter policy,
		                     IEnumerable<ClusterConfig.NameValue> actions = null)
		{
			if (actions == null)
				actions = policy.Actions().Values;

			foreach (ClusterConfig.NameValue action in actions)
				if (handlersByCategory.ContainsKey(policy.Category()) &&
				    handlersByCategory[policy.Category()].ContainsKey(action.Type()))
					handlersByCategory[policy.Category()][action.Type()].OnRemoved(alert, policy);
		} //DispatchAlertResolved

		/// <summary>
		/// Log entries always use every action of the policy and reach handlers through
		/// OnStatEvent.
		/// </summary>
		private void DispatchLogMessage(LogCategoryNames entry, ClusterConfig.ResourceFilter policy)
		{
			foreach (ClusterConfig.NameValue action in policy.Actions().Values)
				if (handlersByCategory.ContainsKey(policy.Category()) &&
				    handlersByCategory[policy.Category()].ContainsKey(action.Type()))
					handlersByCategory[policy.Category()][action.Type()].OnStatEvent(entry, policy);
		} //DispatchLogMessageCreated

		/// <summary>
		/// Returns a copy of policy's actions minus those whose type also appears in other.
		/// Example: old {email, script} and new {email} leave script to resolve and nothing to
		/// raise.
		/// </summary>
		private static IEnumerable<ClusterConfig.NameValue> GetReducedActions(ClusterConfig.ResourceFilter policy, ClusterConfig.ResourceFilter other)
		{
			Dictionary<string, ClusterConfig.NameValue> actions = new Dictionary<string, ClusterConfig.NameValue>(policy.Actions());

			if (other != null)
			{
				foreach (ClusterConfig.NameValue action in other.Actions().Values)
					if (actions.ContainsKey(action.Type()))
						actions.Remove(action.Type());
			}

			return actions.Values;
		} //GetReducedGates

		/// <summary>
		/// Disabled policies count as absent. A category change resolves on all old actions and
		/// raises on all new ones; otherwise only actions present on one side are dispatched, so
		/// shared ones are not re-sent.
		/// </summary>
		private void DispatchAlertDelta(Alert alert, ClusterConfig.ResourceFilter oldPolicy, ClusterConfig.ResourceFilter newPolicy)
		{
			if (oldPolicy != null && !oldPolicy.Enabled())
				oldPolicy = null;

			if (newPolicy != null && !newPolicy.Enabled())
				newPolicy = null;

			if (oldPolicy != null && newPolicy != null &&
			    oldPolicy.Category() != newPolicy.Category())
			{
				DispatchAlertResolved(alert, oldPolicy);
				DispatchAlertRaised(alert, newPolicy);
			}
			else
			{
				if (oldPolicy != null)
					DispatchAlertResolved(alert, oldPolicy, GetReducedActions(oldPolicy, newPolicy));

				if (newPolicy != null)
					DispatchAlertRaised(alert, newPolicy, GetReducedActions(newPolicy, oldPolicy));
			}
		} //DispatchAlertDelta

		private void ApplyConfig(ClusterConfig config)
		{
			/* This is meant to be used when the whole system
			 * is reconfigured, triggered by a call on Reload.
			 */
			ClusterConfig oldConfig = settings;
			settings = config;

			/* EVENT FILTER processing
			* When event filters are updated, we will:
			*  A) rebuild event filter model
			*  B) reevaluate valid alerts against new model
			*  C) invoke action gates for "implicitly" resolved (i.e. removed from filter model)
			*     alerts, and invoke/create action gates for "implicitly" alerted (i.e. new in
			*     filter model) alerts - using delta algorithm described below.
			*/
			List<FilterRule> rules = new List<FilterRule>();
			List<FilterRule> newRules = new List<FilterRule>();
			// Keys of the rules before the reload; only rules whose key is new are replayed
			// against stored alerts.
			HashSet<ClusterConfig.PolicyKey> oldKeys = new HashSet<ClusterConfig.PolicyKey>();

			foreach (FilterRule rule in filterRules)
				oldKeys.Add(rule.Key);

			foreach (ClusterConfig.ResourceFilter policy in settings.Policies())
				if (policy.Category() == "FILTER" &&
				    policy.Enabled())
				{
					FilterRule rule = new FilterRule();
					rule.Key = policy.Key();
					rule.policy = policy;
					rule.conditionGroups = new List<List<IFilterCondition>>();

					foreach (string filter in policy.Filters())
					{
						List<IFilterCondition> conditions = ParseConditions(filter);

						// Filters that parse to no conditions are dropped; a rule left with no
						// groups matches everything.
						if (conditions.Any())
							rule.conditionGroups.Add(conditions);
					}
					rules.Add(rule);

					if (!oldKeys.Contains(rule.Key))
						newRules.Add(rule);
				}

			filterRules = rules;

			// Interval in seconds: a missing key keeps 15 (15000 ms); "abc" fails TryParse,
			// becomes 0 and is clamped to 1, giving 1000 ms.
			int interval = 15;

			if (settings.globalSettingValues.ContainsKey("interval.eventfilter"))
			{
				int.TryParse(settings.globalSettingValues["interval.eventfilter"],
				             out interval);

				if (interval <= 0)
					interval = 1;
			}

			// The FILTER entry is created in the constructor, so this lookup has a key to find.
			foreach (var entry in handlersByCategory["FILTER"])
			{
				HandlerBase handler = entry.Value;

				if (handler is QueuedHandler)
					((QueuedHandler)handler).DelayMs = interval * 1000;
			}

			// Each stored alert gets the delta between its old and new policy; unless suppressed,
			// it is then matched against new rules only, so rules that already existed are not
			// raised again.
			foreach (var entry in localAlerts)
			{
				ClusterConfig.PolicyKey key = entry.Key;
				Alert alert = entry.Value;
				ClusterConfig.ResourceFilter oldPolicy = null;
				ClusterConfig.ResourceFilter newPolicy = null;

				oldConfig.TryGetPolicy(key, out oldPolicy);
				settings.TryGetPolicy(key, out newPolicy);

				DispatchAlertDelta(alert, oldPolicy, newPolicy);

				if (isSuppressed)
					continue;

				TagSet tagSet = BuildTags(alert);

				if (tagSet != null)
				{
					foreach (FilterRule rule in newRules)
						if (MatchesRule(tagSet, rule))
							DispatchAlertRaised(alert, rule.policy);
				}
			}
		}

		internal ClusterConfig GetConfig()
		{
			lock (syncLock)
			{
				return settings;
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// A null config loads the default. Exceptions are logged, not thrown, and the call is
		/// ignored after disposal.
		/// </summary>
		public void Reload(ClusterConfig config = null)
		{
			lock (syncLock)
			{
				if (disposed)
					return;

				try
				{
					if (config == null)
						config = ClusterConfig.LoadDefault();

					ApplyConfig(config);
				}
				catch (Exception exception)
				{
					LogException(exception);
				}
			}
		}

		public void ProcessAlert(Alert alert)
		{
			ClusterConfig.PolicyKey key = new ClusterConfig.PolicyKey(alert.Type, alert.Id);
			ClusterConfig.ResourceFilter policy = null;
			// Severity 2 or more counts as raised; any lower value is a resolve for the same key.
			bool raised = alert.Severity >= 2;

			lock (syncLock)
			{
				if (disposed)
					return;

				#region Store the alert locally

				// Only alerts from this node are stored; others only go through filter rules.
				if (alert.Host == localNode)
				{
					if (!raised)
					{
						if (localAlerts.ContainsKey(key))
						{
							localAlerts.Remove(key);

							if (settings.TryGetPolicy(key, out policy) && policy.Enabled())
								DispatchAlertResolved(alert, policy);
						}
					}
					else
					{
						// The first raise for a key stores and dispatches; a repeat raise only
						// replaces the stored alert, so handlers see one raise per key until it is
						// resolved.
						if (!localAlerts.ContainsKey(key))
						{
							localAlerts.Add(key, alert);

							if (settings.TryGetPolicy(key, out policy) && policy.Enabled())
								DispatchAlertRaised(alert, policy);
						}
						else
							localAlerts[key] = alert;
					}
				}

				#endregion

				// Filter matching is skipped when suppressed, with no rules, for severities
				// outside -1..99, or for severity 0 with message "Source lost".
				if (isSuppressed ||
				    !filterRules.Any() ||
				    alert.Severity < -1 ||
				    alert.Severity >= 100 ||
				    (alert.Severity == 0 &&
				     alert.Message == "Source lost"))
					return;

				TagSet tagSet = BuildTags(alert);

				if (tagSet == null)
					return;

				// Every matching rule dispatches to its current policy's handlers: a raise for
				// raised alerts, a resolve otherwise.
				foreach (var rule in filterRules)
					if (MatchesRule(tagSet, rule) && settings.TryGetPolicy(rule.Key, out policy))
					{
						if (raised)
							DispatchAlertRaised(alert, policy);
						else
							DispatchAlertResolved(alert, policy);
					}
			}
		}

		public void ProcessLogEntry(LogCategoryNames entry)
		{
			lock (syncLock)
			{
				if (disposed)
					return;

				if (isSuppressed ||
				    !filterRules.Any())
					return;

				// The tag set built here is never null, so every entry reaches rule matching.
				TagSet tagSet = BuildTags(entry);

				if (tagSet == null)
					return;

				ClusterConfig.ResourceFilter policy;

				foreach (FilterRule rule in filterRules)
					if (MatchesRule(tagSet, rule) &&
					    settings.TryGetPolicy(rule.Key, out policy))
						DispatchLogMessage(entry, policy);
			}
		}

		/// <summary>
		/// Flushes each handler without taking syncLock; Dispose3 calls it before disposing the
		/// handlers.
		/// </summary>
		public void StopAllHandlers()
		{
			foreach (var handlers in handlersByCategory.Values)
				foreach (var handler in handlers.Values)
					handler.Flush();
		}

		public ulong GetElapsedMilliseconds(string name)
		{
			return 0ul;
		}

		#endregion
	}
}
