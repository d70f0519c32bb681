/*
 * Hosts a ClusterManager as a service. The constructor creates the manager, installs hooks for
 * loading and saving the DxCluster XML file, for logging and for address-state changes, and then
 * reads settings for the manager and local logging. OnStart2 applies ports and matchmaker
 * settings, opens the firewall, starts the manager with c.e() and subscribes to network address
 * changes, which call c.G(). The manager reports port sets through AddressChange, which opens or
 * resets firewall rules. OnStop stops the manager and resets the firewall.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;

using App.Clustering;

namespace DxCluster.Monitor
{
	public class DxClusterMonitorService : global::a.e
	{
		private const int MaxUserMessageChars = 1024;
		ClusterManager c;
		bool logEnabled;
		string logName;
		global::App.Tunnels.b log;
		private static void lg(string i)
		{
		}
		string configFile = Path.Combine(global::App.Clustering.i.b(), "DxCluster.xml");
		private string FileSystemType = string.Empty;

		public DxClusterMonitorService()
		{
			lg ("DxCMonitor is starting");

			bzj = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
			bzk = true;
			// The manager must exist before LoadSettings runs, because LoadSettings writes its xu,
			// xv and xw fields and may call yk.
			c = new ClusterManager(null, null);

			lg ("ClusterMonitor instantiated");

			c.xk = new ClusterManager.XmlFactory(iLoadXmlConfig);
			c.xi = new ClusterManager.ConnectionFactory(iLoadContract);
			c.xj = new ClusterManager.ConnectionCallback (PersistContract);
			c.A(new ClusterManager.LogCallback(WriteAdminLog));
			c.xn = new ClusterManager.ClusterStateCallback(AddressChange);

			lg ("ClusterMonitor hooks set");

			LoadSettings();
			lg ("Event log initialized");

			SocketHelper.bcc += new SocketHelper.mw (WriteAdminLog);
		}

		protected void ConfigureAndStart ()
		{
			try {
				// The ports come from i.D and i.A. The matchmaker list is split on commas, and
				// matchmakerPort is applied only when it parses as an int.
				c.xq = global::App.Clustering.i.D (7980);
				c.xr = global::App.Clustering.i.A (7981, "udpPort");
				string matchmaker = ConfigurationManager.AppSettings ["matchmaker"];
				if (!string.IsNullOrEmpty (matchmaker))
					c.xs = matchmaker.Split (',');
				int v;
				matchmaker = ConfigurationManager.AppSettings ["matchmakerPort"];
				if (!string.IsNullOrEmpty (matchmaker) && int.TryParse(matchmaker, out v))
					c.xt = v;

				TrackUser(" enabling firewall for TCP port: " + c.xq.ToString(), global::a.B.A, 1003);

				// Rules are reset before the TCP port is opened; failures here are only logged, so
				// start-up goes on.
				ResetFirewall ();
				DoEnableFirewall ();
			} catch (Exception e) {
				WriteAdminLog (e);
			}
		}

		/// <summary>
		/// Read operating parameters from the application configuration
		/// </summary>
		protected void LoadSettings ()
		{
			string AppReg = ConfigurationManager.AppSettings ["useDbus"];
			// useDbus sets i.avz only when the value is present and i.C returns false for it. The
			// bind and wipe settings take i.C's result directly and leave the manager's values
			// alone when absent.
			if (!string.IsNullOrEmpty (AppReg) && !global::App.Clustering.i.C (AppReg))
				global::App.Clustering.i.avz = true;
			AppReg = ConfigurationManager.AppSettings ["defaultBindToAll"];
			if (!string.IsNullOrEmpty (AppReg))
				c.xu = global::App.Clustering.i.C (AppReg);
			AppReg = ConfigurationManager.AppSettings ["forceBindToAll"];
			if (!string.IsNullOrEmpty (AppReg))
				c.xv = global::App.Clustering.i.C (AppReg);
			AppReg = ConfigurationManager.AppSettings ["wipePasskeyOnRemove"];
			if (!string.IsNullOrEmpty (AppReg))
				c.xw = global::App.Clustering.i.C (AppReg);
			AppReg = ConfigurationManager.AppSettings ["useDtls"];
			// Any non-empty value other than exactly "true", including "True", calls c.yk(true).
			if (!string.IsNullOrEmpty (AppReg) && AppReg != "true")
				c.yk(true);
			logName = bzj;
			AppReg = ConfigurationManager.AppSettings ["LogName"];
			if (!string.IsNullOrEmpty (AppReg)) {
				logName = AppReg;
				bzj = AppReg;		// Not just the log name, but the service name as well
			}
			AppReg = ConfigurationManager.AppSettings ["LoggingEnabled"];
			// A missing LoggingEnabled counts as enabled. log is created only when logging is
			// enabled, and TrackUser checks logEnabled before touching it.
			if (string.IsNullOrEmpty (AppReg) || global::App.Clustering.i.C (AppReg))
				logEnabled = true;
			else
				logEnabled = false;
			if (logEnabled) {
				log = new global::App.Tunnels.b();
				log.bvv(logName);
			}
			A (new global::a.e.qb (WriteAdminLog));
		}

		protected override void OnStart2(string[] i)
		{
			try {
				lg("Entering OnStart()");
				this.ConfigureAndStart();
				lg("See event log for further information");
				TrackUser(bzj + " " + global::App.Clustering.i.J() + " Started", global::a.B.A, 1002);
				FileSystemCheck();

				// c.e() runs after the ports and firewall are set. The hook is attached on a
				// separate thread that ends once subscribed, and any start-up exception is logged
				// and rethrown.
				c.e();

				System.Threading.Thread t = new System.Threading.Thread(HookAddressChanges);
				t.Start();

				UserLog(bzj + " started.", Severity.Info);
			}
			catch (Exception e) {
				WriteAdminLog (e);
				throw;
			}
		}

		protected override void OnStop()
		{
			UserLog (bzj + " is stopping.", Severity.Info);
			c.F ();
			ResetFirewall ();
		}

		private void FileSystemCheck()
		{
			// FileSystemType stays empty unless DxLMonitor.exe exists in the current directory and
			// its config holds a non-empty value; read errors are logged.
			string settingFile = Path.Combine (Directory.GetCurrentDirectory(), "DxLMonitor.exe");
			// FileSystemType is read from the XML configuration file
			if (File.Exists(settingFile)) {
				try {
					System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration (settingFile);
					if (config != null) {
						KeyValueConfigurationElement value = config.AppSettings.Settings ["FileSystemType"];
						if (value != null && ! (string.IsNullOrEmpty (value.Value)))
							FileSystemType = value.Value;
					}
				} catch (Exception e) {
					WriteAdminLog (e);
				}
			}
		}

		private void DoEnableFirewall ()
		{
			try {
			    global::App.Clustering.i.A(true, bzj, false, new int[] { c.xq });
			} catch (global::App.Tunnels.C) {
			} catch (Exception e) {
				WriteAdminLog (e);
			}
		}

		private void DoEnableFirewall(IEnumerable<int> PortList, bool tcpPortNotUdp, bool requiresAdmin)
		{
			if (PortList != null) {
				try {
					global::App.Clustering.i.A(tcpPortNotUdp, bzj, requiresAdmin, PortList.ToArray ());
				} catch (global::App.Tunnels.C) {
				} catch(Exception e) {
					WriteAdminLog (e);
				}
			}
		}

		private void AddressChange (ClusterManager.ib ports)
		{
			// When all four lists are null or empty the firewall is reset. Otherwise a and b open
			// as UDP and A and B as TCP, and only b and B pass requiresAdmin.
			bool empty = (ports.A == null || !ports.A.Any ())
				&& (ports.a == null || !ports.a.Any ())
				&& (ports.B == null || !ports.B.Any ())
				&& (ports.b == null || !ports.b.Any ());
			if (empty) {
				ResetFirewall ();
			} else {
				DoEnableFirewall (ports.a, false, false);
				DoEnableFirewall (ports.A, true, false);
				DoEnableFirewall (ports.b, false, true);
				DoEnableFirewall (ports.B, true, true);
			}
		}

		private void ResetFirewall ()
		{
			try {
				// Passes a one-element array holding 0, once with the TCP flag set and once
				// without.
				global::App.Clustering.i.A (true, bzj, false, new int[1]);
				global::App.Clustering.i.A (false, bzj, false, new int[1]);
			} catch (global::App.Tunnels.C) {
			} catch (Exception e) {
				WriteAdminLog (e);
			}
		}

		private XmlDocument iLoadXmlConfig ()
		{
			XmlDocument doc = new XmlDocument ();
			try {
				using (global::App.Tunnels.p file = global::App.Tunnels.p.a (configFile, 5000)) {
					file.A (doc);
					return doc;
				}
			} catch {
				// Any failure to read the file falls back to the backups; if none loads, the bare
				// throw rethrows the original exception.
				XmlDocument backup = TryLoadBackup ();
				if (backup != null)
					return backup;
				throw;
			}
		}

		private global::App.Tunnels.p iLoadContract ()
		{
			return new global::App.Tunnels.p (configFile, true, 30000);
		}

		private void PersistContract (global::App.Tunnels.p contract)
		{
			global::App.Clustering.i.A (configFile, contract, 10);
		}
		private XmlDocument TryLoadBackup()
		{
			// Candidates from i.p are tried in order and missing paths are skipped. The first that
			// parses as XML wins, a failed load is logged before the next is tried, and null means
			// none worked.
			foreach (string path in global::App.Clustering.i.p(configFile)) {
				if (!File.Exists(path))
					continue;
				try {
					TrackUser (string.Format ("Attempting to load DxCluster backup {0}", path), global::a.B.a, 1025);
					XmlDocument result = new XmlDocument();
					result.Load(path);
					TrackUser("Restoring backup DxCluster file", global::a.B.A, 1026);
					return result;
				} catch (Exception e) {
					WriteAdminLog (e);
				}
			}
			return null;
		}

		private void HookAddressChanges ()
		{
			try {
				NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChanged);
			} catch (Exception e) {
				WriteAdminLog (e);
			}
		}
		private void AddressChanged(object sender, EventArgs e)
		{
			try {
				c.G ();
			} catch(Exception ex) {
				WriteAdminLog(ex);
			}
		}

		private void UserLog (string msg, Severity type = Severity.Info)
		{
			// Messages are cut to 1024 characters, as in every logging helper here.
			if (msg.Length > MaxUserMessageChars)
				msg = msg.Substring (0, MaxUserMessageChars);

			try {
				S l = new S (logName, type, msg);
				Message m = l;
				m.A (c.B ());

				// The log address comes from the settings (logAddress, host[:port]; by default the
				// broadcast address and the monitor's TCP port).
				IPEndPoint logTarget;
				// An unparsable address drops the message silently; send errors are swallowed and
				// printed only when a.a.bvr is set.
				if (!global::App.Clustering.i.TryParse (ConfigurationManager.AppSettings ["logAddress"] ?? IPAddress.Broadcast.ToString (), out logTarget, c.xq))
					return;
				using (SocketHelper w = global::D.y.A (logTarget.Address, logTarget.Port, c.C ())) {
					w.A (m);
				}

			} catch (Exception e) {
				if(global::a.a.bvr)
                    Console.WriteLine(e);
			}
		}
		private void TrackUser (string msg, global::a.B msgType, int id)
		{
			if (logEnabled) {
				if (msg.Length > MaxUserMessageChars)
					msg = msg.Substring (0, MaxUserMessageChars);

				try {
					log.A(msg, msgType, id);
				} catch {
				}
			}
		}
		private void WriteUserLog (int AdminEventID, global::a.B admType, string format, params object[] args)
		{
			string s = string.Format (format, args);
			if (s.Length > MaxUserMessageChars)
				s = s.Substring (0, MaxUserMessageChars);

			TrackUser (s, admType, AdminEventID);
		}

		private void WriteAdminLog (int AdminEventID, Severity level, string format, params object[] args)
		{
			string s = string.Format (format, args);
			if (s.Length > MaxUserMessageChars)
				s = s.Substring (0, MaxUserMessageChars);
			// The local entry uses S.A(level) as its type. Levels above Severity.b also go to the
			// cluster manager as an S from "DxCMonitor".
			this.TrackUser (s, S.A (level), AdminEventID);
			if (level > Severity.b)
				c.A (new S ("DxCMonitor", level, s));
		}

		private void WriteAdminLog (Exception e)
		{
			// The chain and stack trace go into one entry, which TrackUser cuts to 1024
			// characters.
			TrackUser (ExceptionExtensions.GetMessageChain (e) + "\n" + e.StackTrace, global::a.B.B, 1001);
		}
	}
}
