using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using Monitoring;

namespace App.Clustering
{
	/// <summary>
	/// The cluster monitor: peers over the UDP port (xr), local services and admin clients over the
	/// TCP port (xq), the cluster's nodes in DxCluster.xml, one coordinator (the first node of the
	/// list that is up), groups of local services, and the relay of commands to a group (the
	/// relay engine in ClusterManager.cs). Every event runs on one thread (we) under syncLock. The
	/// protocol is described in monitor-protocol.md beside the brief and in the README.
	/// </summary>
	public partial class ClusterManager
	{
		/// <summary>
		/// The ports the monitor listens on, for the firewall: TCP, UDP, and the admin-only ones.
		/// </summary>
		public class ib
		{
			public IEnumerable<int> A, a, B, b;
		}

		public XmlFactory xk;
		internal ConnectionFactory xi;
		internal ConnectionCallback xj;
		public ClusterStateCallback xn;
		public int xq = 7980, xr = 7981;
		/// <summary>
		/// The matchmaker hosts and port from the settings (nothing here asks them yet).
		/// </summary>
		public string[] xs;
		public int xt;
		public bool xu, xv, xw;

		internal readonly object syncLock = new object();
		internal global::a.O we;
		internal RequestQueue wd;
		internal readonly Queue<ConnectionBinding> yj = new Queue<ConnectionBinding>();

		private LogCallback logCallback;
		private bool useDtls = true, isDebugEnabled, running;
		private const int AckBatchThreshold = 8, RemovalCode = 2, ReassignmentCode = 3;
		private const int HelloMs = 500, LossMs = 3000, CommitWaitMs = 5000;

		private readonly CommandList commands = new CommandList();
		private readonly Dictionary<Guid, Command> commandsById = new Dictionary<Guid, Command>();
		private readonly Dictionary<string, IdentityContext> peers = new Dictionary<string, IdentityContext>();
		private readonly Dictionary<string, LocalGroupState> localGroups = new Dictionary<string, LocalGroupState>();
		private string localNodeId;
		private IdentityContext selfPeer, localConnection;
		private bool isCoordinator, isReady, isSyncing, isSyncComplete, resequenceNeeded;
		private string clusterSyncId, pendingSyncId;
		private ulong sequenceCounter;

		// The cluster as DxCluster.xml keeps it.
		private sealed class NodeInfo
		{
			public string Name, Address;
			public int TcpPort, UdpPort;
			public bool Active;
		}
		private Guid clusterId;
		private string clusterName;
		private int configVersion;
		private List<NodeInfo> nodes = new List<NodeInfo>();
		private X509Certificate2 certificate;
		private byte[] thumbprint;

		// Coordinator and synchronisation.
		private string coordinatorName, coordinatorEpoch;
		private bool epochCommitted, syncPending;
		private DateTime epochStarted, syncStarted, lastHello, started;
		private readonly Dictionary<string, string> announced = new Dictionary<string, string>();
		private readonly Dictionary<string, Message> announcements = new Dictionary<string, Message>();

		private PeerChannel channel;
		private readonly List<Socket> listeners = new List<Socket>();
		private readonly List<TcpSession> sessions = new List<TcpSession>();
		private readonly Dictionary<Guid, ClientRequest> joinRequests = new Dictionary<Guid, ClientRequest>();
		private readonly Dictionary<string, DateTime> refusedPeers = new Dictionary<string, DateTime>();
		private readonly Dictionary<string, byte[]> acceptedCertificates = new Dictionary<string, byte[]>();
		private Timer timer;
		private bool joinInProgress;
		private RemovalInfo removal;

		public ClusterManager(object owner, object options)
		{
			wd = new RequestQueue(this);
		}

		public void Dispose() => F();

		/// <summary>
		/// true: peers talk plain UDP (useDtls false); else DTLS (002 Connection).
		/// </summary>
		public void yk(bool plain)
		{
			useDtls = !plain;
		}

		/// <summary>
		/// Ends the join in progress.
		/// </summary>
		private void yk(bool releaseOnExit, bool releaseOnError)
		{
			lock (syncLock)
				if (releaseOnExit || releaseOnError) joinInProgress = false;
		}

		public void A(LogCallback callback) => logCallback += callback;

		/// <summary>
		/// The cluster's id.
		/// </summary>
		public Guid B() => clusterId;

		/// <summary>
		/// The local address datagrams leave from.
		/// </summary>
		public IPAddress C() => IPAddress.Any;

		/// <summary>
		/// Sends a log entry to every peer, which logs it.
		/// </summary>
		public void A(S entry)
		{
			lock (syncLock)
				foreach (IdentityContext peer in peers.Values)
					if (peer != selfPeer && peer.Session != null)
						try { peer.Send(entry.Clone()); } catch (SocketException) { }
		}

		private void Log(int id, Severity level, string format, object[] args)
		{
			LogCallback callback = logCallback;
			if (callback != null) callback(id, level, format, args ?? Array.Empty<object>());
		}

		private void LogDebug(string format, object[] args) { if (isDebugEnabled) Log(6000, Severity.Debug, format, args); }

		private void LogWarning(int id, string format, object[] args) => Log(id, Severity.Warning, format, args);

		private void LogNotice(int id, string format, object[] args) => Log(id, Severity.Notice, format, args);

		internal void A(int id, string format, object[] args) => Log(id, Severity.Info, format, args);

		internal void A(string format, object[] args) => Log(6000, Severity.Info, format, args);

		internal void A(Exception error) => Log(6001, Severity.Error, "{0}", new object[] { error.GetMessageChain() });

		/// <summary>
		/// Starts the monitor: reads DxCluster.xml (or makes a cluster of this node), derives the
		/// cluster key from the passkey, opens the TCP and UDP ports and starts the clock.
		/// </summary>
		public void e()
		{
			lock (syncLock)
			{
				if (running) return;
				running = true;
				// Node names are upper case, as in DxVhost.xml.
				localNodeId = i.a().ToUpperInvariant();
				isDebugEnabled = i.C(ConfigurationManager.AppSettings["debug"]);
				selfPeer = new IdentityContext(localNodeId) { Session = new LoopbackSession(this), LastSeen = DateTime.MaxValue };
				we = new global::a.O("cluster monitor") { ErrorHandler = A };
				LoadCluster();
				DeriveKey();
				OpenPorts();
				SyncPeers();
				epochStarted = started = DateTime.Now;
				timer = new Timer(_ => Post(Tick), null, 100, 250);
				A(6070, "Cluster monitor {0} of cluster {1} on TCP port {2}, UDP port {3}", new object[] { localNodeId, clusterName, xq, xr });
			}
		}

		/// <summary>
		/// Stops the monitor: tells the peers, closes the ports and the sessions.
		/// </summary>
		public void F()
		{
			global::a.O dispatcher;
			lock (syncLock)
			{
				if (!running) return;
				running = false;
				timer.Dispose();
				Message bye = NewMessage("bye");
				foreach (IdentityContext peer in peers.Values)
					if (peer != selfPeer && peer.Session != null)
						try { peer.Send(bye); } catch (SocketException) { }
				foreach (Socket listener in listeners) listener.Dispose();
				listeners.Clear();
				foreach (TcpSession session in sessions.ToList()) session.Close();
				foreach (TunnelRecord record in tunnels.Values) StopTunnel(record);
				StopClients();
				if (channel != null) channel.Dispose();
				dispatcher = we;
			}
			dispatcher.Dispose();
		}

		/// <summary>
		/// The host's addresses changed: listens on the new ones and tells the firewall.
		/// </summary>
		public void G()
		{
			Post(() => { if (running) OpenListeners(); });
		}

		/// <summary>
		/// Runs an action on the monitor's thread, under its lock.
		/// </summary>
		internal void Post(Action action)
		{
			global::a.O dispatcher = we;
			if (dispatcher != null) dispatcher.A(_ => Run(action), null);
		}

		internal void Post(Message message) => Post(() => HandlePeerMessage(selfPeer, message));

		private void Run(Action action)
		{
			lock (syncLock)
			{
				action();
				ProcessBindings();
				ProcessScheduled();
			}
		}

		/// <summary>
		/// Restarts client requests (wd.b): a join after leaving the old cluster.
		/// </summary>
		internal sealed class RequestQueue
		{
			private readonly ClusterManager manager;

			public RequestQueue(ClusterManager manager)
			{
				this.manager = manager;
			}

			public bool b(ClientRequest request)
			{
				if (manager.we == null || !manager.running) return false;
				manager.Post(() => manager.HandleClientRequest(request));
				return true;
			}
		}

		private sealed partial class PendingState
		{
			internal ClusterManager Controller;
			internal RemovalInfo RemovalState;
		}

		private sealed class RemovalInfo
		{
			internal bool started;
		}

		private Message NewMessage(string name, params string[] args)
		{
			Message message = new Message(MessageChannel.Cluster);
			message.A(name);
			message.A(Guid.NewGuid());
			message.Arguments().AddRange(args);
			return message;
		}

		// ---- DxCluster.xml ----

		private void LoadCluster()
		{
			XmlDocument document = null;
			if (xk != null)
			{
				try { document = xk(); }
				catch (FileNotFoundException) { }
				catch (Exception ex) { A(ex); }
			}
			XmlElement root = document == null ? null : document.DocumentElement;
			nodes = new List<NodeInfo>();
			if (root != null)
			{
				if (!Guid.TryParse(root.GetAttribute("id"), out clusterId)) clusterId = Guid.NewGuid();
				clusterName = root.GetAttribute("name");
				if (clusterName == "") clusterName = ConfiguredClusterName;
				if (!int.TryParse(root.GetAttribute("version"), out configVersion)) configVersion = 1;
				foreach (XmlElement node in root.SelectNodes("nodes/node"))
				{
					int tcp, udp;
					int.TryParse(node.GetAttribute("tcpPort"), out tcp);
					int.TryParse(node.GetAttribute("udpPort"), out udp);
					nodes.Add(new NodeInfo { Name = node.GetAttribute("name"), Address = node.GetAttribute("address"), TcpPort = tcp, UdpPort = udp, Active = node.GetAttribute("status").Equals("active", StringComparison.OrdinalIgnoreCase) });
				}
			}
			else
			{
				clusterId = Guid.NewGuid();
				clusterName = ConfiguredClusterName;
				configVersion = 1;
			}
			NodeInfo self = nodes.FirstOrDefault(n => n.Name == localNodeId);
			if (self == null) nodes.Add(self = new NodeInfo { Name = localNodeId, Address = "" });
			self.TcpPort = xq;
			self.UdpPort = xr;
			self.Active = true;
			Persist();
		}

		private XmlDocument ClusterXml()
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement("cluster");
			document.AppendChild(root);
			root.SetAttribute("id", clusterId.ToString());
			root.SetAttribute("name", clusterName);
			root.SetAttribute("version", configVersion.ToString());
			XmlElement list = document.CreateElement("nodes");
			root.AppendChild(list);
			foreach (NodeInfo node in nodes)
			{
				XmlElement element = document.CreateElement("node");
				element.SetAttribute("name", node.Name);
				element.SetAttribute("address", node.Address ?? "");
				element.SetAttribute("tcpPort", node.TcpPort.ToString());
				element.SetAttribute("udpPort", node.UdpPort.ToString());
				element.SetAttribute("status", node.Active ? "active" : "lost");
				list.AppendChild(element);
			}
			return document;
		}

		/// <summary>
		/// Saves DxCluster.xml under its write lock; xj keeps the backups first.
		/// </summary>
		private void Persist()
		{
			if (xi == null) return;
			try
			{
				using (global::App.Tunnels.p file = xi())
				{
					if (xj != null) xj(file);
					file.Write(ClusterXml());
				}
			}
			catch (Exception ex) { A(ex); }
		}

		private void SetActive(string name, bool active)
		{
			NodeInfo node = nodes.FirstOrDefault(n => n.Name == name);
			if (node == null || node.Active == active) return;
			node.Active = active;
			Persist();
		}

		/// <summary>
		/// The cluster key from the passkey and the cluster name of the settings; a node without a
		/// passkey has no certificate and no peers.
		/// </summary>
		private void DeriveKey()
		{
			string passkey = ConfigurationManager.AppSettings["passkey"];
			certificate = null;
			thumbprint = null;
			if (string.IsNullOrEmpty(passkey))
			{
				LogWarning(6071, "No passkey is set: this node can neither join a cluster nor be joined", null);
				return;
			}
			try
			{
				ClusterKey key = new ClusterKey(Encoding.UTF8.GetBytes(passkey), ConfiguredClusterName);
				certificate = key.Certificate;
				thumbprint = P.a(certificate);
			}
			catch (Exception ex) { A(ex); }
		}

		private string NodesText() => string.Join(", ", nodes.Select(n => n.Name));

		/// <summary>
		/// The node list as it goes on the wire: cluster id, name, version, then name|address|tcp|udp.
		/// </summary>
		private string[] NodesArgs()
		{
			List<string> args = new List<string> { clusterId.ToString(), clusterName, configVersion.ToString() };
			foreach (NodeInfo node in nodes)
			{
				IdentityContext peer;
				string address = peers.TryGetValue(node.Name, out peer) && peer.EndPoint != null ? peer.EndPoint.Address.ToString() : node.Address;
				args.Add(string.Join("|", node.Name, address ?? "", node.TcpPort, node.UdpPort));
			}
			return args.ToArray();
		}

		private static List<NodeInfo> ParseNodes(List<string> args)
		{
			List<NodeInfo> list = new List<NodeInfo>();
			foreach (string entry in args.Skip(3))
			{
				string[] parts = entry.Split('|');
				if (parts.Length < 4) continue;
				list.Add(new NodeInfo { Name = parts[0], Address = parts[1], TcpPort = int.Parse(parts[2]), UdpPort = int.Parse(parts[3]) });
			}
			return list;
		}

		/// <summary>
		/// Takes a node list from the coordinator (or from the cluster joined). A list without this
		/// node means it was removed.
		/// </summary>
		private void AdoptNodes(List<string> args, bool joined)
		{
			Guid id;
			int version;
			if (args.Count < 3 || !Guid.TryParse(args[0], out id) || !int.TryParse(args[2], out version)) return;
			if (!joined && (id != clusterId || version <= configVersion)) return;
			List<NodeInfo> list = ParseNodes(args);
			if (!list.Any(n => n.Name == localNodeId))
			{
				LeaveCluster();
				return;
			}
			foreach (NodeInfo node in list)
			{
				NodeInfo old = nodes.FirstOrDefault(n => n.Name == node.Name);
				node.Active = old == null || old.Active;
				if (string.IsNullOrEmpty(node.Address) && old != null) node.Address = old.Address;
			}
			clusterId = id;
			clusterName = args[1];
			configVersion = version;
			nodes = list;
			SyncPeers();
			Persist();
			A(6072, "Cluster {0} (version {1}): nodes {2}", new object[] { clusterName, configVersion, NodesText() });
			UpdateCoordinator();
		}

		/// <summary>
		/// This node left its cluster (it was removed): it restarts as a cluster of its own.
		/// </summary>
		private void LeaveCluster()
		{
			A(6073, "Node {0} was removed from cluster {1}: restarting out of it", new object[] { localNodeId, clusterName });
			if (xw)
			{
				certificate = null;
				thumbprint = null;
				A(6073, "The passkey is wiped (wipePasskeyOnRemove)", null);
			}
			NodeInfo self = nodes.First(n => n.Name == localNodeId);
			nodes = new List<NodeInfo> { self };
			clusterId = Guid.NewGuid();
			configVersion = 1;
			SyncPeers();
			Persist();
			epochStarted = DateTime.Now;
			UpdateCoordinator();
		}

		/// <summary>
		/// One peer for each node of the list, reached at its address and UDP port until it says
		/// hello from elsewhere; peers no longer listed go.
		/// </summary>
		private void SyncPeers()
		{
			peers[localNodeId] = selfPeer;
			foreach (NodeInfo node in nodes)
			{
				IdentityContext peer;
				if (node.Name == localNodeId || peers.ContainsKey(node.Name)) continue;
				peer = new IdentityContext(node.Name) { LastSeen = DateTime.Now };
				IPAddress address;
				if (IPAddress.TryParse(node.Address, out address)) peer.EndPoint = new IPEndPoint(address, node.UdpPort);
				if (channel != null) peer.Session = new PeerSession(channel, peer);
				peers[node.Name] = peer;
			}
			foreach (IdentityContext peer in peers.Values.ToList())
			{
				if (peer == selfPeer || nodes.Any(n => n.Name == peer.Name)) continue;
				if (peer.Session != null) PeerLost(peer);
				peers.Remove(peer.Name);
			}
		}

		// ---- ports ----

		private void OpenPorts()
		{
			OpenListeners();
			try
			{
				channel = new PeerChannel(IPAddress.Any, xr, useDtls);
				channel.ErrorHandler = A;
				if (useDtls)
				{
					// Each peer's datagrams go through a DTLS connection with the cluster
					// certificate; the handshake checks the peer's against the pin.
					channel.ConnectionFactory = (endpoint, tag) => new global::D.M(channel, endpoint, tag, certificate)
					{
						Validator = (connection, cert, chain) => thumbprint != null && new CertificateValidator { Pin = new CertificatePinContext { Target = new ClusterPeer { payload = thumbprint } } }.ValidateServerCertificate(connection, cert, chain),
						Received = (connection, packet) => Post(() => HandleDatagram(packet, connection.RemoteEndPoint())),
					};
					channel.Logger = line => Post(() => LogDatagramLine(line));
					new Thread(channel.Run) { IsBackground = true, Name = "monitor datagrams" }.Start();
				}
				else
				{
					channel.Received += (packet, source, from) => Post(() => HandleDatagram(packet, from));
					channel.Start();
				}
			}
			catch (Exception ex) { A(ex); }
		}

		/// <summary>
		/// Listens on the TCP port on every address (defaultBindToAll or forceBindToAll), else on
		/// each address of the host, and tells the firewall (xn) the ports.
		/// </summary>
		private void OpenListeners()
		{
			List<IPAddress> addresses = new List<IPAddress>();
			if (xu || xv) addresses.Add(IPAddress.Any);
			else
				foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
					if (adapter.OperationalStatus == OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
						foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
							if (unicast.Address.AddressFamily == AddressFamily.InterNetwork) addresses.Add(unicast.Address);
			foreach (Socket listener in listeners.ToList())
			{
				IPAddress bound = ((IPEndPoint)listener.LocalEndPoint).Address;
				if (addresses.Remove(bound)) continue;
				listener.Dispose();
				listeners.Remove(listener);
			}
			foreach (IPAddress address in addresses)
			{
				try
				{
					Socket listener = ProtocolHost.A(new IPEndPoint(address, xq), true);
					listener.Listen(64);
					listeners.Add(listener);
					new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "monitor accept " + address }.Start();
				}
				catch (SocketException ex) { Log(6075, Severity.Error, "Can't listen on {0}:{1}: {2}", new object[] { address, xq, ex.Message }); }
			}
			if (xn != null) xn(new ib { A = new[] { xq }, a = new[] { xr } });
		}

		private void AcceptLoop(Socket listener)
		{
			while (true)
			{
				Socket socket;
				try { socket = listener.Accept(); }
				catch (Exception) { return; }
				Udp.DisposableResource connection = new Udp.DisposableResource(socket, null, Guid.NewGuid());
				TcpSession session = new TcpSession(connection);
				// A tunnel's channel (opened with "channel") gets its session's messages itself.
				connection.A(new ProtocolHost.jw((packet, host) => { if (session.Channel != null) session.Channel.Receive(packet); else Post(() => HandleSessionMessage(session, packet)); }));
				connection.A(new ProtocolHost.jy(host => { if (session.Channel != null) session.Channel.C(); Post(() => HandleSessionClosed(session)); }));
				lock (syncLock)
				{
					if (!running) { connection.C(); return; }
					sessions.Add(session);
				}
				connection.A();
			}
		}

		// ---- the clock: hellos, losses, coordinator, groups, sync ----

		private void Tick()
		{
			if (!running) return;
			DateTime now = DateTime.Now;
			if ((now - lastHello).TotalMilliseconds >= HelloMs)
			{
				lastHello = now;
				SendHellos();
			}
			foreach (IdentityContext peer in peers.Values.ToList())
				if (peer != selfPeer && peer.Session != null && (now - peer.LastSeen).TotalMilliseconds > LossMs && (peer.Heard || !Starting()))
					PeerLost(peer);
			UpdateCoordinator();
			if (isCoordinator)
			{
				UpdateGroups();
				TryCommit();
			}
			if (syncPending && (now - syncStarted).TotalMilliseconds > 2000) syncPending = false;
			if (!isSyncComplete) StartSync();
		}

		private void SendHellos()
		{
			if (channel == null || certificate == null) return;
			Message hello = NewMessage("hello", localNodeId, clusterId.ToString(), configVersion.ToString(), xq.ToString(), xr.ToString(), string.Join(",", selfPeer.Groups));
			// With DTLS the handshake has shown the certificate.
			if (!useDtls) hello.SetBlobs(new List<byte[]> { certificate.RawData });
			foreach (IdentityContext peer in peers.Values)
				if (peer != selfPeer && peer.EndPoint != null)
					channel.SendTo(hello, peer.EndPoint, LossMs / HelloMs);
		}

		/// <summary>
		/// The certificate a peer shows must be the cluster's (the pinned one): else it is refused,
		/// and the refusal logged once a minute.
		/// </summary>
		private bool CheckPeerCertificate(string name, IPEndPoint source, byte[] raw)
		{
			byte[] known;
			if (raw != null && acceptedCertificates.TryGetValue(name, out known) && known.SequenceEqual(raw)) return true;
			bool valid = false;
			if (raw != null && thumbprint != null)
			{
				try
				{
					CertificateValidator validator = new CertificateValidator { Pin = new CertificatePinContext { Target = new ClusterPeer { hostname = name, payload = thumbprint } } };
					valid = validator.ValidateServerCertificate(null, new X509Certificate2(raw), null);
				}
				catch (Exception) { }
			}
			if (valid)
			{
				acceptedCertificates[name] = raw;
				return true;
			}
			DateTime last;
			if (!refusedPeers.TryGetValue(name, out last) || (DateTime.Now - last).TotalSeconds > 60)
			{
				refusedPeers[name] = DateTime.Now;
				LogWarning(6076, "Refused peer {0} at {1}: its certificate differs from this cluster's", new object[] { name, source });
			}
			return false;
		}

		/// <summary>
		/// A line of the secure datagram layer: a failed handshake (a refused certificate) is a
		/// warning, logged once a minute for each, the rest debug.
		/// </summary>
		private void LogDatagramLine(string line)
		{
			DateTime last;
			if (!line.StartsWith("Handshake of")) LogDebug("{0}", new object[] { line });
			else if (!refusedPeers.TryGetValue(line, out last) || (DateTime.Now - last).TotalSeconds > 60)
			{
				refusedPeers[line] = DateTime.Now;
				LogWarning(6074, "{0}", new object[] { line });
			}
		}

		private void HandleDatagram(Message packet, IPEndPoint source)
		{
			if (!running) return;
			if (packet.c() == "hello")
			{
				HandleHello(packet, source);
				return;
			}
			IdentityContext from = peers.Values.FirstOrDefault(p => p != selfPeer && p.Session != null && source.Equals(p.EndPoint));
			if (from != null) HandlePeerMessage(from, packet);
		}

		private void HandleHello(Message hello, IPEndPoint source)
		{
			List<string> args = hello.Arguments();
			if (args.Count < 6) return;
			string name = args[0];
			if (name == localNodeId || (!useDtls && !CheckPeerCertificate(name, source, hello.Blobs() == null ? null : hello.Blobs().FirstOrDefault()))) return;
			Guid id;
			int version;
			Guid.TryParse(args[1], out id);
			int.TryParse(args[2], out version);
			IdentityContext peer;
			if (!peers.TryGetValue(name, out peer))
			{
				// A node this list does not hold: removed (tell it), or added since (ask).
				if (id == clusterId && version < configVersion && isCoordinator)
				{
					Message list = NewMessage("nodes", NodesArgs());
					list.Type = MessageChannel.Cluster;
					channel.SendTo(list, source);
				}
				return;
			}
			if (id != clusterId) return;
			peer.EndPoint = source;
			peer.LastSeen = DateTime.Now;
			peer.Heard = true;
			if (peer.Session == null)
			{
				peer.Session = new PeerSession(channel, peer);
				peer.State = 0;
				SetActive(name, true);
				A(6077, "Peer {0} is up at {1}", new object[] { name, source });
			}
			NodeInfo node = nodes.FirstOrDefault(n => n.Name == name);
			if (node != null && node.Address != source.Address.ToString())
			{
				node.Address = source.Address.ToString();
				Persist();
			}
			peer.Groups = new HashSet<string>(args[5].Split(',', StringSplitOptions.RemoveEmptyEntries));
			if (version > configVersion) SendRequest(peer, NewMessage("get-nodes"), reply => AdoptNodes(reply.Arguments(), false));
			else if (version < configVersion && isCoordinator) try { peer.Send(NewMessage("nodes", NodesArgs())); } catch (SocketException) { }
		}

		/// <summary>
		/// Just started (for twice the loss time) with a peer not heard yet: the coordinator is
		/// not chosen, and no peer lost, from this node's own partial view.
		/// </summary>
		private bool Starting() => (DateTime.Now - started).TotalMilliseconds < 2 * LossMs && peers.Values.Any(p => p != selfPeer && !p.Heard);

		private void PeerLost(IdentityContext peer)
		{
			peer.Session = null;
			peer.State = 0;
			peer.Groups.Clear();
			// Its secure association goes with it: when it comes back, it handshakes anew.
			if (useDtls && channel != null && peer.EndPoint != null) channel.Reset(peer.EndPoint, 0);
			SetActive(peer.Name, false);
			LogWarning(6078, "Peer {0} is lost", new object[] { peer.Name });
			if (isCoordinator) HandlePeerDisconnect(peer);
		}

		/// <summary>
		/// Sends a request; the handler gets its final reply on the monitor's thread.
		/// </summary>
		private void SendRequest(IdentityContext peer, Message message, Action<Message> handler)
		{
			ClientRequest request = new ClientRequest(message);
			request.SetCompleteHandler((r, reply) => handler(reply));
			try { peer.Submit(request); } catch (SocketException) { }
		}

		/// <summary>
		/// The coordinator is the first node of the list that is up. A new one starts a sync epoch;
		/// every node then synchronises with it.
		/// </summary>
		private void UpdateCoordinator()
		{
			if (Starting()) return;
			string name = nodes.Select(n => n.Name).FirstOrDefault(n => n == localNodeId || (peers.ContainsKey(n) && peers[n].Session != null)) ?? localNodeId;
			if (name == coordinatorName) return;
			coordinatorName = name;
			A(6079, "Cluster coordinator: {0}", new object[] { name });
			if (name == localNodeId && !isCoordinator)
			{
				EnterCoordinatorMode();
				coordinatorEpoch = Guid.NewGuid().ToString("N").Substring(0, 12);
				epochCommitted = false;
				epochStarted = DateTime.Now;
				foreach (IdentityContext peer in peers.Values) peer.State = 0;
				announced.Clear();
				announcements.Clear();
				foreach (LocalGroupState group in localGroups.Values)
					announced[group.Name] = MemberList(group) + "|" + CoordinatorOf(group);
			}
			else if (name != localNodeId && isCoordinator) ExitCoordinatorMode();
			// An old coordinator still up is not told its deliveries failed: the new one delivers them again.
			if (localConnection != null && localConnection.Session != null) foreach (Command command in AllCommands()) command.Subscriber = null;
			if (localConnection != null && localConnection.Name != name) HandleCoordinatorDisconnect();
			localConnection = null;
			syncPending = false;
			isSyncing = isSyncComplete = isReady = false;
			StartSync();
		}

		// ---- client sessions ----

		private void HandleSessionMessage(TcpSession session, Message message)
		{
			if (message.B())
			{
				session.OnReply(message);
				return;
			}
			HandleClientRequest(session.Incoming(message));
		}

		private void HandleSessionClosed(TcpSession session)
		{
			sessions.Remove(session);
			foreach (KeyValuePair<Guid, ClientRequest> entry in joinRequests.ToList())
				if (entry.Value.bbo == session) joinRequests.Remove(entry.Key);
			foreach (LocalGroupState group in localGroups.Values)
				if (group.Binding != null && group.Binding.Session == session) Unbind(group);
			session.FailPending(RemovalCode, "The group member disconnected");
		}

		/// <summary>
		/// A request of a local service or admin client. Monitor commands are answered here, relays
		/// go to the relay engine, and any other command is relayed to the coordinator of group app.
		/// </summary>
		internal void HandleClientRequest(ClientRequest request)
		{
			try
			{
				switch (request.bbp.c())
				{
					case "join": HandleJoin(request); break;
					case "remove-node": HandleRemoveNode(request); break;
					case "add-node": HandleAddNode(request); break;
					case "get-certificate":
						if (certificate == null) { request.A(1, "This node has no cluster key (no passkey)"); break; }
						Message reply = request.bbp.B(true);
						reply.Arguments().Add(clusterName);
						reply.SetBlobs(new List<byte[]> { certificate.RawData });
						request.Respond(reply);
						break;
					case "join-group": HandleJoinGroup(request); break;
					case "leave-group":
						LocalGroupState left;
						if (request.bbp.d().Count > 0 && localGroups.TryGetValue(request.bbp.d()[0], out left) && left.Binding != null && left.Binding.Session == request.bbo) Unbind(left);
						request.SendResponse(0);
						break;
					case "members":
						request.A(0, GroupReply(GetGroup(request.bbp.d().FirstOrDefault() ?? "app")));
						break;
					case "status": request.A(0, StatusReply()); break;
					case "relay": HandleClientRelay(request); break;
					// get-tunnels with no hook is the coordinator's admin command (the configured tunnels).
					case "get-tunnels" when request.bbp.d().Count == 0: HandleAdminCommand(request); break;
					case "set-tunnel":
					case "get-tunnels":
					case "get-tunnel-status":
					case "channel": HandleTunnelRequest(request, false); break;
					case "client-enable": case "client-set-name": case "client-set-ports": case "client-disconnect": case "client-send": case "client-getinfo-xml": case "get-tunnel-status-xml": HandleClientControl(request); break;
					default: HandleAdminCommand(request); break;
				}
			}
			catch (SocketException) { }
			catch (Exception ex)
			{
				A(ex);
				if (!request.A()) try { request.A(1, ex.Message); } catch (SocketException) { }
			}
		}

		private string[] StatusReply()
		{
			List<string> args = new List<string> { clusterName, coordinatorName ?? "", commands.Count.ToString() };
			foreach (NodeInfo node in nodes)
				args.Add(node.Name + "/" + (node.Name == localNodeId || (peers.ContainsKey(node.Name) && peers[node.Name].Session != null) ? "active" : "lost"));
			return args.ToArray();
		}

		// ---- join, add and remove nodes ----

		/// <summary>
		/// A new cluster's name (and its key's): the clusterName setting; unset or empty, "cluster".
		/// </summary>
		private static string ConfiguredClusterName => string.IsNullOrEmpty(ConfigurationManager.AppSettings["clusterName"]) ? "cluster" : ConfigurationManager.AppSettings["clusterName"];

		private static IPEndPoint ParseTarget(string text)
		{
			IPEndPoint endPoint;
			if (i.TryParse(text, out endPoint, 7980)) return endPoint;
			int colon = text.LastIndexOf(':');
			string host = colon < 0 ? text : text.Substring(0, colon);
			int port = 7980;
			if (colon >= 0 && !int.TryParse(text.Substring(colon + 1), out port)) throw new ArgumentException("Bad join target " + text);
			IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
			return new IPEndPoint(address, port);
		}

		/// <summary>
		/// join host[:port] [certificate hash in hex]: a node of a cluster of several first leaves
		/// it (remove-node through its coordinator), then the join starts again. The target's
		/// certificate must match the pinned hash, if one is given; the target's cluster checks
		/// this node's certificate and adds it.
		/// </summary>
		private void HandleJoin(ClientRequest request)
		{
			List<string> args = request.bbp.d();
			if (args.Count < 1) { request.A(1, "join takes host[:port] [certificate hash]"); return; }
			if (certificate == null) { request.A(1, "This node has no cluster key (no passkey)"); return; }
			if (joinInProgress) { request.A(1, "A join is already in progress"); return; }
			IPEndPoint target = ParseTarget(args[0]);
			// The pin is read before this node leaves its cluster: one that is no hex leaves it whole.
			byte[] pin = args.Count > 1 ? Convert.FromHexString(args[1]) : null;
			if (nodes.Count > 1 && (removal == null || !removal.started))
			{
				NodeInfo coordinator = nodes.First(n => n.Name == coordinatorName);
				IPAddress address = coordinatorName == localNodeId ? IPAddress.Loopback : peers[coordinatorName].EndPoint.Address;
				PendingState pending = new PendingState { Controller = this, RemovalState = removal = new RemovalInfo() };
				A(6080, "Join: leaving cluster {0} first", new object[] { clusterName });
				ClusterSession leave = new ClusterSession(request, new IPEndPoint(address, coordinator.TcpPort));
				Message message = new Message();
				message.A("remove-node");
				message.Arguments().Add(localNodeId);
				leave.Send(message, (session, reply) => { pending.HandleRemovalResponse(session, reply); session.Close(); });
				return;
			}
			if (removal != null && removal.started)
			{
				removal = null;
				LeaveCluster();
			}
			JoinContext context = new JoinContext { Controller = this, ReleaseOnExit = true, ReleaseOnError = true, ResponseChannel = request, JoinTarget = new ClusterPeer { hostname = args[0], payload = pin } };
			joinInProgress = true;
			ClusterSession join;
			try { join = new ClusterSession(request, target); }
			catch (SocketException ex)
			{
				joinInProgress = false;
				request.A(1, string.Format("Join failed: can't reach {0}: {1}", args[0], ex.Message));
				return;
			}
			JoinResponseHandler handler = new JoinResponseHandler { JoinContextRef = context, DisconnectTrace = join };
			handler.ResultHandler = new global::a.O.rs(handler.OnJoinResponse);
			Message ask = new Message();
			ask.A("get-certificate");
			join.Send(ask, (session, reply) =>
			{
				if (reply == null || reply.D() != 0)
				{
					handler.ForwardResult(session, reply);
					session.Close();
					return;
				}
				CertificateValidator validator = new CertificateValidator { Pin = new CertificatePinContext { Target = context.JoinTarget } };
				if (!validator.ValidateServerCertificate(null, new X509Certificate2(reply.Blobs()[0]), null))
				{
					Post(() =>
					{
						yk(context.ReleaseOnExit, context.ReleaseOnError);
						LogWarning(6081, "Join: the certificate of {0} differs from the pinned one", new object[] { context.JoinTarget.hostname });
						request.A(1, "Join refused: the certificate of " + context.JoinTarget.hostname + " differs from the pinned one", context.JoinTarget.hostname);
					});
					session.Close();
					return;
				}
				Message add = new Message();
				add.A("add-node");
				add.Arguments().AddRange(new[] { localNodeId, xq.ToString(), xr.ToString() });
				add.SetBlobs(new List<byte[]> { certificate.RawData });
				session.Send(add, (s, result) =>
				{
					if (result != null && result.D() == 0) Post(() => JoinedCluster(result.Arguments(), target));
					handler.ForwardResult(s, result);
					s.Close();
				});
			});
		}

		/// <summary>
		/// The cluster joined: its node list replaces this node's.
		/// </summary>
		private void JoinedCluster(List<string> args, IPEndPoint target)
		{
			// The cluster joined names its coordinator: this node is no longer starting.
			started = DateTime.MinValue;
			// This node's configuration is behind the cluster's (seq -1), whichever coordinator brings it in line.
			if (File.Exists(i.IniFile))
				using (global::App.Tunnels.p file = new global::App.Tunnels.p(i.IniFile, false, 30000))
				{
					XmlDocument document = new XmlDocument();
					file.A(document);
					(document.DocumentElement.SelectSingleNode("seq") ?? document.DocumentElement.AppendChild(document.CreateElement("seq"))).InnerText = "-1";
					file.Write(document);
				}
			AdoptNodes(args, true);
			foreach (IdentityContext peer in peers.Values)
				if (peer != selfPeer) peer.LastSeen = DateTime.Now;
			epochStarted = DateTime.Now;
		}

		/// <summary>
		/// add-node name tcpPort udpPort [address]: a node joins. Its certificate must be the
		/// cluster's (same passkey); the coordinator adds it and sends the list to every node.
		/// </summary>
		private void HandleAddNode(ClientRequest request)
		{
			List<string> args = request.bbp.d();
			if (args.Count < 3) { request.A(1, "add-node takes name, TCP and UDP ports"); return; }
			string name = args[0];
			string address = args.Count > 3 ? args[3] : request.bbo is TcpSession ? ProtocolHost.NormalizeAddress(((TcpSession)request.bbo).Connection.j().Address).ToString() : "";
			if (request.bbo is TcpSession)
			{
				NodeInfo self = nodes.First(n => n.Name == localNodeId);
				if (string.IsNullOrEmpty(self.Address)) self.Address = ProtocolHost.NormalizeAddress(((TcpSession)request.bbo).Connection.J().Address).ToString();
			}
			byte[] raw = request.bbp.Blobs() == null ? null : request.bbp.Blobs().FirstOrDefault();
			bool valid = false;
			try { valid = raw != null && thumbprint != null && P.a(new X509Certificate2(raw)).SequenceEqual(thumbprint); }
			catch (Exception) { }
			if (!valid)
			{
				LogWarning(6082, "Node {0} was refused: its certificate differs from this cluster's (another passkey)", new object[] { name });
				request.A(1, string.Format("node {0} has another cluster key (passkey) than cluster {1}", name, clusterName));
				return;
			}
			if (!isCoordinator)
			{
				Message forward = request.bbp.Clone();
				forward.A(Guid.NewGuid());
				while (forward.Arguments().Count > 3) forward.Arguments().RemoveAt(3);
				forward.Arguments().Add(address);
				ForwardToCoordinator(request, forward);
				return;
			}
			NodeInfo node = nodes.FirstOrDefault(n => n.Name == name);
			if (node != null && name != localNodeId && peers[name].Session != null && !address.Equals(peers[name].EndPoint?.Address.ToString()))
			{
				request.A(1, string.Format("A node named {0} is already in cluster {1}", name, clusterName));
				return;
			}
			if (node == null) nodes.Add(node = new NodeInfo { Name = name });
			node.Address = address;
			node.TcpPort = int.Parse(args[1]);
			node.UdpPort = int.Parse(args[2]);
			node.Active = true;
			configVersion++;
			SyncPeers();
			if (peers.ContainsKey(name)) peers[name].LastSeen = DateTime.Now;
			Persist();
			BroadcastNodes(null);
			A(6083, "Node {0} joined cluster {1}", new object[] { name, clusterName });
			request.A(0, NodesArgs());
		}

		/// <summary>
		/// remove-node name: the coordinator takes the node out of the list and tells every node,
		/// the removed one too, which restarts out of the cluster.
		/// </summary>
		private void HandleRemoveNode(ClientRequest request)
		{
			List<string> args = request.bbp.d();
			if (args.Count < 1) { request.A(1, "remove-node takes a node name"); return; }
			string name = args[0];
			if (!isCoordinator)
			{
				Message forward = request.bbp.Clone();
				forward.A(Guid.NewGuid());
				ForwardToCoordinator(request, forward);
				return;
			}
			if (!nodes.Any(n => n.Name == name)) { request.A(1, string.Format("No node {0} in cluster {1}", name, clusterName)); return; }
			nodes.RemoveAll(n => n.Name == name);
			configVersion++;
			A(6084, "Node {0} was removed from cluster {1}", new object[] { name, clusterName });
			// Answered first: the removed node may have asked, and its session goes with it.
			request.A(0, "Node " + name + " removed");
			IdentityContext removed;
			if (peers.TryGetValue(name, out removed) && removed != selfPeer && removed.Session != null)
				try { removed.Send(NewMessage("nodes", NodesArgs())); } catch (SocketException) { }
			if (name == localNodeId)
			{
				BroadcastNodes(null);
				nodes.Add(new NodeInfo { Name = localNodeId, TcpPort = xq, UdpPort = xr, Active = true });
				LeaveCluster();
				return;
			}
			SyncPeers();
			Persist();
			BroadcastNodes(null);
		}

		private void BroadcastNodes(IdentityContext only)
		{
			Message list = NewMessage("nodes", NodesArgs());
			foreach (IdentityContext peer in peers.Values)
				if (peer != selfPeer && peer.Session != null && (only == null || only == peer))
					try { peer.Send(list); } catch (SocketException) { }
		}

		/// <summary>
		/// Hands a request to the coordinator and its reply back to the requester.
		/// </summary>
		private void ForwardToCoordinator(ClientRequest request, Message forward)
		{
			IdentityContext coordinator;
			if (coordinatorName == null || !peers.TryGetValue(coordinatorName, out coordinator) || coordinator.Session == null)
			{
				request.A(1, "No cluster coordinator is reachable");
				return;
			}
			forward.Type = MessageChannel.Cluster;
			SendRequest(coordinator, forward, reply => { try { request.Respond(reply); } catch (SocketException) { } });
		}
	}
}
