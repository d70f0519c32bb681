/*
 * Tracks remote clients connecting to this cluster node. Each client moves from connect, through a
 * credential check and login, to an attach that asks the master for a session grant, and then to
 * tunnel port assignment. Client events, control commands, timers and configuration hooks all
 * change the session tables while holding syncRoot. Configuration changes recompute each
 * authorized session's tunnel endpoints, push port maps, and queue batched refresh notices for
 * clients that have already fetched endpoints or hub info. A second pair of tables counts granted
 * sessions per user across nodes so the master can enforce per-user limits; these tables are
 * rebuilt from sync commands when membership changes. Administrative commands validate add, update
 * and remove requests and forward them, and the matching node commands rewrite the clients and
 * tunnels XML and store it together with a change record.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.Linq;
using Hashing;
using AuthServices;
using ClusterManagement;
using Cluster;
using Policy;
using Commands;
using System.Diagnostics;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;

namespace Cluster.Clients {
  /// <summary>
  /// Every dictionary and per-session flag below is read and written under syncRoot. The exceptions
  /// are the lockless entry points marked as such, which take the lock themselves around table
  /// access.
  /// </summary>
  class ClusterClientHandler: ClusterCommandProcessor.ComponentBase {
    /// <summary>
    /// Used only to turn the login timeout into a count of timer ticks in OnSettingsChanged, so it
    /// must stay equal to the 2000 ms reschedule delay used in OnSessionTimer.
    /// </summary>
    const int RetryIntervalMs = 2000;

    /// <summary>
    /// One mapping exists per tunnel name per session. ListenPort is the session-local port
    /// announced to the client in a "port|TUN|name" entry, and ListenEndpoints is the listener list
    /// reported by get-endpoints and get-client-connections.
    /// </summary>
    class TunnelMapping {
      public string TunnelName;
      public uint ListenPort;
      public List<IPEndPoint> ListenEndpoints;
      public TunnelMapping(string name) {
        TunnelName = name;
        ListenEndpoints = new List<IPEndPoint>();
      }
    }
    /// <summary>
    /// State for one connected client, keyed by ClientId in sessions. Being logged in (UserName
    /// set) and being authorized (grant accepted) are separate stages: a session can be logged in
    /// for a while before it is authorized.
    /// </summary>
    class ClientSession {
      public uint ClientId;
      /// <summary>
      /// Set by HandleAttach. It stays 0 until an attach happens, and OnRefreshTimer skips sessions
      /// whose token is still 0 because it has nothing to address the notice to.
      /// </summary>
      public ulong ControlToken;
      public string HostName;
      public string UserName;
      /// <summary>
      /// Key under which this session sits in sessionsByUser, taken from the user entry's b at
      /// login. It is cleared together with UserName on logout.
      /// </summary>
      public string UserKey;
      /// <summary>
      /// Counts timer ticks, whether or not the session has logged in. Once it exceeds
      /// maxAuthAttempts the session is dropped unless the timer was stopped by attach or by
      /// alt-channel linking.
      /// </summary>
      public int AuthAttempts;
      /// <summary>
      /// Null after StopTimer. OnSessionTimer treats a null timer as a cancelled session, so ticks
      /// already queued do nothing.
      /// </summary>
      public RetryTimer ClientTimer;
      /// <summary>
      /// Set only when the master accepted client-grant-session. While it is true, the session
      /// counts against the user's remote session total and must be released with client-logout.
      /// </summary>
      public bool IsAuthorized;//Logged in
      public uint NextPort;
      public Dictionary<string, TunnelMapping> TunnelsByName;
      /// <summary>
      /// Ports currently handed out, used by AllocatePort to skip them. A non-empty set also tells
      /// HandleAttach that the client has already attached.
      /// </summary>
      public HashSet<uint> UsedPorts;
      /// <summary>
      /// EndpointsPending is armed when the client fetches its endpoints. EndpointsChanged records
      /// that a change was queued for notice, so at most one refresh-endpoints notice goes out per
      /// fetch.
      /// </summary>
      public bool EndpointsChanged;
      public bool EndpointsPending;
      /// <summary>
      /// HubsChanged and ConfigSent follow the same pattern for the hub info text: ConfigSent is
      /// armed by a get-hubs fetch and HubsChanged queues a single refresh-hubs notice.
      /// </summary>
      public bool HubsChanged;
      public bool ConfigSent;
      /// <summary>
      /// A random key that another connection presents through set-altchannel to become this
      /// session's secondary channel. It exists only while the session is logged in.
      /// </summary>
      public string AltChannelKey;
      /// <summary>
      /// Always set on both sides of the link or on neither. The logged-in side is the primary, and
      /// the side that is not logged in is the secondary.
      /// </summary>
      public ClientSession AltChannelPeer;
      public bool IsLoggedIn() {
        return UserName != null;
      }
      /// <summary>
      /// The port search starts at 1024. HostName keeps its placeholder in log messages when the
      /// connect event carries no host field.
      /// </summary>
      public ClientSession(uint clientId) {
        ClientId = clientId;
        TunnelsByName = new Dictionary<string, TunnelMapping>();
        UsedPorts = new HashSet<uint>();
        NextPort = 1024;
        HostName = "(Unknown)";
      }
      /// <summary>
      /// Scans upward from NextPort for a port that is not in use, wrapping back to 1024 once the
      /// scan passes 65535. For example, with NextPort 1024 and UsedPorts {1024, 1025}, it returns
      /// 1026 and sets NextPort to 1027. A freed port is reused only after the scan wraps around.
      /// </summary>
      public uint AllocatePort() {
        uint port = NextPort;
        while (true) {
          if (UsedPorts.Contains(port)) {
            port++;
            continue;
          }
          // This check is reached only when the port is not in UsedPorts, so a value past 65535
          // restarts the scan at 1024 instead of being returned.
          if (port > 65535) port = 1024;
          else break;
        }
        UsedPorts.Add(port);
        NextPort = port + 1;
        return port;
      }
    }
    /// <summary>
    /// Collects the distinct listen endpoints that one user should have for one tunnel, keeping
    /// first-seen order. It then applies them to a session's mapping through ApplyTunnel.
    /// </summary>
    class EndpointCollector {
      public HashSet<IPEndPoint> SeenEndpoints;
      public List<IPEndPoint> EndpointList;
      public EndpointCollector() {
        SeenEndpoints = new HashSet<IPEndPoint>();
        EndpointList = new List<IPEndPoint>();
      }
      public void ClearEndpoints() {
        SeenEndpoints.Clear();
        EndpointList.Clear();
      }
      /// <summary>
      /// HashSet.Add returns false for a duplicate, so EndpointList keeps only the first occurrence
      /// of each endpoint.
      /// </summary>
      public void AddEndpoint(IPEndPoint endpoint) {
        if (SeenEndpoints.Add(endpoint)) EndpointList.Add(endpoint);
      }
      /// <summary>
      /// Reconciles one named tunnel of a session with the collected endpoints and appends any
      /// port-map line for the client to portMaps. It returns true when the tunnel's visible
      /// endpoints changed, which callers use to trigger MarkEndpointsChanged.
      /// </summary>
      public bool ApplyTunnel(ClientSession session, string tunnelName, List<string> portMaps) {
        TunnelMapping mapping;
        // With no endpoints collected, the user should not have this tunnel. Any existing mapping
        // is removed, its port freed, and a "port|DEL" entry queued. With no mapping, nothing
        // changes and the method returns false.
        if (EndpointList.Count == 0) {
          if (session.TunnelsByName.TryGetValue(tunnelName, out mapping)) {
            session.UsedPorts.Remove(mapping.ListenPort);
            session.TunnelsByName.Remove(tunnelName);

            portMaps.Add(string.Format("{0}|DEL", mapping.ListenPort));
            return true;
          }
        } else {
          if (!session.TunnelsByName.TryGetValue(tunnelName, out mapping)) {
            mapping = new TunnelMapping(tunnelName);
            mapping.ListenPort = session.AllocatePort();
            // The mapping holds the collector's own list, not a copy. That list is later shared by
            // every session of the same user that this collector is applied to.
            mapping.ListenEndpoints = EndpointList;
            session.TunnelsByName.Add(mapping.TunnelName, mapping);

            portMaps.Add(string.Format("{0}|TUN|{1}", mapping.ListenPort, mapping.TunnelName));
            return true;
          }
          // SequenceEqual is order-sensitive, so the same endpoints in a different order count as
          // a change. The port stays the same here, which is why no port-map line is added.
          if (!EndpointList.SequenceEqual(mapping.ListenEndpoints)) {
            mapping.ListenEndpoints = EndpointList;
            return true;
          }
        }
        return false;
      }
    }
    internal class TunnelMemberSpec {
      public bool IsAddition;
      public string Name;
      public IPEndPoint ListenEndpoint;
      public static List<TunnelMemberSpec> ParseMembers(string text) {
        List<TunnelMemberSpec> members = new List<TunnelMemberSpec>();
        foreach (string entry in text.Split(',')) {
          string trimmed = entry.Trim();
          if (trimmed.Length == 0) continue;
          TunnelMemberSpec spec = new TunnelMemberSpec();
          // The split is limited to two parts so that an address containing colons stays whole in
          // parts[1].
          string[] parts = trimmed.Split(new char[] { ':' }, 2);
          if (parts.Length > 1) {
            int port;
            // A bare number in range 1 to 65535 means a listener on IPAddress.Loopback at that
            // port, matching how FormatEndpoints prints loopback endpoints as bare ports.
            if (int.TryParse(parts[1], out port)) {
              if (port <= 0 || port > 65535) throw new CommandException("Invalid listener port");
              spec.ListenEndpoint = new IPEndPoint(IPAddress.Loopback, port);
            } else {
              if (!ArgumentParser.A(parts[1], out spec.ListenEndpoint, 0) || spec.ListenEndpoint.Port == 0) throw new CommandException("Invalid listener address");
            }
          }
          // A name with no sign prefix counts as an addition. Only a leading '-' makes a removal.
          if (parts[0][0] == '+') {
            spec.Name = parts[0].Substring(1);
            spec.IsAddition = true;
          } else if (parts[0][0] == '-') spec.Name = parts[0].Substring(1);
          else {
            spec.Name = parts[0];
            spec.IsAddition = true;
          }
          // A removal without an endpoint means "all listeners for this name". An addition has no
          // such default and is rejected without one.
          if (spec.IsAddition && spec.ListenEndpoint == null) throw new CommandException("A default listener port must be specified for new tunnel members");
          members.Add(spec);
        }
        return members;
      }
    }

    /// <summary>
    /// Guards the session tables, the alt-channel keys, the remote-session tables, the refresh
    /// flags and hubInfo.
    /// </summary>
    object syncRoot = new object();
    bool clusterReady;
    /// <summary>
    /// Client limit. A value of 0 disables clients and makes OnClientAuth drop every login; a
    /// negative value removes the cap.
    /// </summary>
    int maxClients;
    Dictionary<uint, ClientSession> sessions = new Dictionary<uint, ClientSession>();
    /// <summary>
    /// Holds only logged-in sessions. Empty sets are removed as soon as their last session logs
    /// out.
    /// </summary>
    Dictionary<string, HashSet<ClientSession>> sessionsByUser = new Dictionary<string, HashSet<ClientSession>>();
    Dictionary<string, ClientSession> sessionsByAltKey = new Dictionary<string, ClientSession>();
    /// <summary>
    /// Kept in step with the total size of the sets in sessionsByUser and compared against
    /// maxClients at login.
    /// </summary>
    int loggedInCount;
    /// <summary>
    /// A single timer shared by all sessions. refreshPending ensures it is scheduled at most once
    /// per batch of changes.
    /// </summary>
    RetryTimer refreshTimer = new RetryTimer();
    bool refreshPending;
    /// <summary>
    /// Null until the first get-hubs request builds it. After that, RefreshHubInfo rebuilds it only
    /// when it already exists.
    /// </summary>
    string hubInfo;
    int maxAuthAttempts;
    /// <summary>
    /// Master-side count of granted sessions: user key maps to a set of "node:clientId" strings.
    /// remoteSessionsByNode is the reverse index, node to client id to user key. Both tables must
    /// change together.
    /// </summary>
    Dictionary<string, HashSet<string>> remoteSessionsByUser = new Dictionary<string, HashSet<string>>();
    Dictionary<string, Dictionary<uint, string>> remoteSessionsByNode = new Dictionary<string, Dictionary<uint, string>>();

    /// <summary>
    /// Returns the configured limit, not a count of entries.
    /// </summary>
    public int LocalCommandEntries() {
      return maxClients;
    }

    public void SetMaxClients(int limit) {
      SetClientLimit(limit);
    }

    /// <summary>
    /// Counts every session, including ones that have not logged in yet.
    /// </summary>
    public int ClientCommandEntries() {
      lock (syncRoot) return sessions.Count();
    }

    /// <summary>
    /// The refresh timer callback is wired for every instance. With a null processor, no client
    /// command handler is attached, so HandleClientCommand never runs.
    /// </summary>
    public ClusterClientHandler(ClusterCommandProcessor processor): base(processor) {
      refreshTimer.A = OnRefreshTimer;
      if (processor != null) NodeId().aim = HandleClientCommand;
    }

    /// <summary>
    /// When a limit was loaded before the cluster became ready, SetClientLimit could not announce
    /// it, so the enable message is sent here instead.
    /// </summary>
    [CommandModule.Hook(ActionKind.a)]
    void OnClusterReady() {
      lock (syncRoot) clusterReady = true;
      if (maxClients != 0) SendEnable(true).A(30000);
    }

    /// <summary>
    /// Only a change between zero and nonzero sends client-enable. For example, 0→5 sends enable,
    /// 5→0 sends disable, and 10→20 sends nothing. Before the cluster is ready nothing is sent and
    /// OnClusterReady takes over.
    /// </summary>
    void SetClientLimit(int limit) {
      lock (syncRoot) {
        if (maxClients == limit) return;//No change
        if (maxClients == 0) {
          if (clusterReady) SendEnable(true);
        } else if (limit == 0) {
          if (clusterReady) SendEnable(false);
        }
        maxClients = limit;
        // The NAT advisory depends on whether clients are enabled, so it is re-evaluated on every
        // limit change.
        UpdateAdvisory(null, null);
      }
    }
    /// <summary>
    /// Builds "client-enable" with HookTypes() and "1" or "0", passes it to Accept, and returns the
    /// command so the caller can act on it further.
    /// </summary>
    ClusterCommand SendEnable(bool enable) {
      CommandMessage message = new CommandMessage();
      message.A("client-enable");
      message.d().Add(HookTypes());
      message.d().Add(enable ? "1" : "0");
      ClusterCommand command = new ClusterCommand(message);
      Accept(command);
      return command;
    }

    /// <summary>
    /// The sessions are forgotten without sending disconnect notices, and the remote-session tables
    /// are left as they are.
    /// </summary>
    [CommandModule.Hook(ActionKind.B)]
    void OnClusterStopped() {
      lock (syncRoot) {
        clusterReady = false;
        ForgetClients(false);
      }
    }
    /// <summary>
    /// Stops each session's timer, optionally sending a disconnect first, and then clears all local
    /// tables at once instead of logging sessions out one by one. This is why loggedInCount is
    /// reset directly.
    /// </summary>
    void ForgetClients(bool notify) {
      foreach (ClientSession session in sessions.Values) {
        if (notify) SendDisconnect(session);
        StopTimer(session);
      }
      sessions.Clear();
      sessionsByUser.Clear();
      sessionsByAltKey.Clear();
      loggedInCount = 0;
    }

    [CommandModule.Event("client-connect")]
    void OnClientConnect(CommandMessage message) {
      if (message.d().Count < 1 || !uint.TryParse(message.d()[0], out var clientId)) throw new ArgumentException("Malformed client-connect");
      var session = new ClientSession(clientId);
      if (message.d().Count > 1) session.HostName = message.d()[1];
      session.ClientTimer = new RetryTimer();
      session.ClientTimer.cez = session;
      session.ClientTimer.A = OnSessionTimer;
      lock (syncRoot) {
        sessions[clientId] = session;
        ScheduleTimer(session, 0);
      }
    }
    [CommandModule.Event("client-disconnect")]
    void OnClientDisconnect(CommandMessage message) {
      if (message.d().Count < 1 || !uint.TryParse(message.d()[0], out var clientId)) throw new ArgumentException("Malformed client-disconnect");
      lock (syncRoot) {
        ClientSession session;
        if (sessions.TryGetValue(clientId, out session)) {
          RevokeSession(session);
          StopTimer(session);
          RemoveSession(session);
        }
      }
    }

    /// <summary>
    /// Clears every login trace from a session that is about to become a secondary channel. When
    /// ports had been assigned, it sends a client-set-ports with no entries before forgetting them.
    /// </summary>
    void ResetSession(ClientSession session) {
      RevokeSession(session);
      LogoutSession(session);
      if (session.UsedPorts.Count > 0) {
        SendPorts(session.ClientId);
        session.UsedPorts.Clear();
      }
    }
    /// <summary>
    /// Breaks the mutual link. With dropPeer set, the peer must be the secondary side; it is
    /// removed from sessions and disconnected because it cannot outlive its primary.
    /// </summary>
    void UnlinkAltChannel(ClientSession session, bool dropPeer) {
      var peer = session.AltChannelPeer;
      if (peer != null) {
        Trace.Assert(peer.AltChannelPeer == session);
        session.AltChannelPeer = null;
        peer.AltChannelPeer = null;
        if (dropPeer) {
          Trace.Assert(!peer.IsLoggedIn());
          RemoveSession(peer);
          SendDisconnect(peer);
        }
      }
    }
    /// <summary>
    /// For a logged-in session: removes it from its user set, dropping the set when it becomes
    /// empty, decrements loggedInCount, retires the alt-channel key and drops any secondary. For a
    /// session that is not logged in, only the link to its primary is cut and the primary keeps
    /// running.
    /// </summary>
    void LogoutSession(ClientSession session) {
      if (session.IsLoggedIn()) {
        HashSet<ClientSession> userSessions;
        if (sessionsByUser.TryGetValue(session.UserKey, out userSessions)) {
          userSessions.Remove(session);
          if (userSessions.Count == 0) sessionsByUser.Remove(session.UserKey);
          loggedInCount--;
        }
        session.UserName = null;
        session.UserKey = null;
        if (session.AltChannelKey != null) {
          sessionsByAltKey.Remove(session.AltChannelKey);
          session.AltChannelKey = null;
        }
        UnlinkAltChannel(session, true);
      } else {
        Trace.Assert(session.AltChannelKey == null);
        UnlinkAltChannel(session, false);
      }
    }
    /// <summary>
    /// Removing the session from sessions before logging it out means that a stale timer tick or
    /// grant callback that looks the id up finds nothing.
    /// </summary>
    void RemoveSession(ClientSession session) {
      sessions.Remove(session.ClientId);
      LogoutSession(session);
    }
    /// <summary>
    /// Sends client-logout only when the grant was accepted, and clears the flag so that a second
    /// call sends nothing.
    /// </summary>
    void RevokeSession(ClientSession session) {
      if (session.IsAuthorized) {
        SendLogout(new uint[] { session.ClientId });
        session.IsAuthorized = false;
      }
    }
    /// <summary>
    /// An empty list sends nothing. Several ids travel in one message, for example "3,7,12".
    /// </summary>
    void SendLogout(IEnumerable<uint> clientIds) {
      if (clientIds.Any()) {
        var message = new CommandMessage();
        message.A("client-logout");
        message.d().Add(string.Join(",", clientIds));
        Send(new ClusterCommand(message));
      }
    }
    /// <summary>
    /// Cancels the tick through NodeName() and nulls the field. The null field is what makes a tick
    /// that is already queued return early in OnSessionTimer.
    /// </summary>
    void StopTimer(ClientSession session) {
      if (session.ClientTimer != null) {
        NodeName().A(session.ClientTimer);
        session.ClientTimer = null;
      }
    }
    void ScheduleTimer(ClientSession session, int delay) {
      NodeName().A(session.ClientTimer, delay);
    }
    void SendDisconnect(ClientSession session) {
      CommandMessage message = new CommandMessage();
      message.A("client-disconnect");
      message.d().Add(session.ClientId.ToString());
      ClusterCommand command = new ClusterCommand(message);
      Accept(command);
    }
    /// <summary>
    /// Full teardown of one session. The disconnect is sent first, then the grant is released, the
    /// timer stopped and the tables updated.
    /// </summary>
    void DropSession(ClientSession session) {
      SendDisconnect(session);
      RevokeSession(session);
      StopTimer(session);
      RemoveSession(session);
    }
    /// <summary>
    /// Same teardown as above, but the ids of authorized sessions are gathered into loggedOut so
    /// the caller can release all of them in a single SendLogout.
    /// </summary>
    void DropSession(ClientSession session, List<uint> loggedOut) {
      SendDisconnect(session);
      StopTimer(session);
      if (session.IsAuthorized) {
        loggedOut.Add(session.ClientId);
        session.IsAuthorized = false;
      }
      RemoveSession(session);
    }

    /// <summary>
    /// Runs every 2000 ms for a session that has not attached yet. Ticks still count after login,
    /// so a client that logs in but never attaches is dropped too. With maxAuthAttempts 7, ticks
    /// run at 0 to 12 s and the eighth tick, at 14 s, drops the session.
    /// </summary>
    void OnSessionTimer(object state) {
      ClientSession session = (ClientSession)state;
      lock (syncRoot) {
        ClientSession current;
        // Compares against the live entry so that a tick belonging to a replaced or removed
        // session, or to a stopped timer, does nothing.
        if (session.ClientTimer == null || !sessions.TryGetValue(session.ClientId, out current) || current != session) return;//No longer relevant
        // A secondary channel whose primary is logged in stops its timer cycle here without being
        // rescheduled.
        if (session.AltChannelPeer != null && !session.IsLoggedIn() && session.AltChannelPeer.IsLoggedIn()) return;
        if (++session.AuthAttempts > maxAuthAttempts) {
          DropSession(session);
        } else {
          // Logged-in sessions keep ticking toward the drop limit but are not asked for
          // credentials again.
          if (!session.IsLoggedIn()) {
            CommandMessage request = new CommandMessage(LogLevel.B);
            request.d().Add("request-pap");
            NodeId().A(request, session.ClientId);
          }
          ScheduleTimer(session, 2000);
        }
      }
    }
    /// <summary>
    /// The reason field is added only when it is non-null.
    /// </summary>
    void SendFailure(uint clientId, string reason) {
      CommandMessage message = new CommandMessage(LogLevel.B);
      message.d().Add("failure");
      if (reason != null) message.d().Add(reason);
      NodeId().A(message, clientId);
    }
    void SendPorts(uint clientId, params string[] portMaps) {
      SendPorts(clientId, portMaps.AsEnumerable());
    }
    /// <summary>
    /// Sends "client-set-ports" with the client id followed by each map entry, such as
    /// "1026|TUN|WEB" or "1026|DEL". An empty sequence still sends a message with just the id.
    /// </summary>
    void SendPorts(uint clientId, IEnumerable<string> portMaps) {
      CommandMessage message = new CommandMessage();
      message.A("client-set-ports");
      message.d().Add(clientId.ToString());
      message.d().AddRange(portMaps);
      ClusterCommand command = new ClusterCommand(message);
      NodeId().e(command);
    }

    [CommandModule.Event("client-auth")]
    void OnClientAuth(CommandMessage message) {
      if (message.d().Count < 2 || !uint.TryParse(message.d()[0], out var clientId)) throw new ArgumentException("Malformed client-auth message");
      switch (message.d()[1]) {
        case "response-pap": {
            if (message.d().Count < 4) throw new ArgumentException("Malformed client-auth message");
            ClusterManager config = GetAccessChecker();
            lock (syncRoot) {
              ClientSession session;
              // A reply for a session that is gone, already logged in or linked as an alt channel
              // is stale and is dropped without an answer.
              if (!sessions.TryGetValue(clientId, out session) || session.IsLoggedIn() || session.AltChannelPeer != null) return;//No longer relevant
              Trace.Assert(!session.IsAuthorized);
              ClusterManager.UserEntry user;
              // Every condition must hold: the user exists, user.a() holds, btq is non-empty and
              // parses as a Credential, and that credential accepts the supplied text. Any failure
              // gets an explicit failure reply before the drop.
              if (!config.A(message.d()[2], out user) || !user.a() || string.IsNullOrEmpty(user.btq) || !Credential.A(user.btq, out var credential) || !credential.A(message.d()[3])) {
                LogWarning(3153, "Remote client {0} authentication failed from {1}", message.d()[2], session.HostName);
                SendFailure(clientId, "Authentication failed");
                DropSession(session);//Drop it
                return;
              }
              // Capacity is checked only after the credential passes. A client dropped here
              // receives no failure message. With maxClients 0 every login ends here.
              if (maxClients >= 0 && loggedInCount >= maxClients) {
                LogWarning(3154, "Remote client {0} {1} dropped due to capacity limitation", user.btp, session.HostName);
                DropSession(session);
                return;
              }
              LogDebug(3152, "Remote client {0} authenticated from {1}", user.btp, session.HostName);
              session.UserName = user.btp;
              session.UserKey = user.b;
              // Login only registers the user locally. The auth timer keeps running until
              // HandleAttach stops it, and authorization comes later through the grant.
              loggedInCount++;
              HashSet<ClientSession> userSessions;
              if (!sessionsByUser.TryGetValue(user.b, out userSessions)) {
                userSessions = new HashSet<ClientSession>();
                sessionsByUser.Add(user.b, userSessions);
              }
              userSessions.Add(session);
              CommandMessage setName = new CommandMessage();
              setName.A("client-set-name");
              setName.d().Add(clientId.ToString());
              setName.d().Add(session.UserName);
              NodeId().e(new ClusterCommand(setName));

              // This single fixed entry is sent at login. HandleAttach later reserves the same
              // port in UsedPorts so that AllocatePort never hands it to a tunnel.
              SendPorts(clientId, "7979|ADM");

              CommandMessage reply = new CommandMessage(LogLevel.B);
              reply.d().Add("success");
              NodeId().A(reply, clientId);
            }
          }
          break;
      }
    }
    [CommandModule.Event("client-dgram-relay")]
    void OnDgramRelay(CommandMessage message) {
      if (message.d().Count < 2 || !uint.TryParse(message.d()[0], out var clientId)) throw new ArgumentException("Malformed client-dgram-relay message");
      switch (message.d()[1]) {
        case "get-altchannel":
          lock (syncRoot) {
            ClientSession session;
            if (!sessions.TryGetValue(clientId, out session) || !session.IsLoggedIn()) return;
            CommandMessage reply;
            // The key is created once per login and reused for later requests. It is 32 random
            // bytes in base64, which is 44 characters, and it is regenerated in the rare case that
            // it collides with a key already registered.
            if (session.AltChannelKey == null) {
              byte[] buffer = new byte[32];
              for (;;) {
                RandomNumberGenerator.Fill(buffer);
                string key = Convert.ToBase64String(buffer);
                if (sessionsByAltKey.ContainsKey(key)) continue;
                session.AltChannelKey = key;
                break;
              }
              sessionsByAltKey.Add(session.AltChannelKey, session);
            }
            reply = new CommandMessage(LogLevel.B);
            reply.A("get-altchannel");
            reply.d().Add(session.AltChannelKey);
            NodeId().a(reply, clientId);
          }
          break;
        case "set-altchannel":
          lock (syncRoot) {
            ClientSession session;
            // Unlike get-altchannel, this request does not require the calling session to be
            // logged in. It joins as the secondary.
            if (!sessions.TryGetValue(clientId, out session)) return;
            ClientSession peer;
            CommandMessage reply = new CommandMessage(LogLevel.B);
            reply.A("set-altchannel");
            if (message.d().Count < 3 || !sessionsByAltKey.TryGetValue(message.d()[2], out peer)) {
              reply.d().Add("fail");
              NodeId().a(reply, clientId);
              return;
            }
            Trace.Assert(peer.IsLoggedIn());
            // The key owner can have only one secondary, so a different existing secondary is
            // disconnected first. Re-presenting the same key keeps the current link.
            if (peer.AltChannelPeer != session) UnlinkAltChannel(peer, true);
            // Resetting clears any login the joining session had and frees its ports. Stopping its
            // timer keeps it from being dropped for not logging in.
            ResetSession(session);
            StopTimer(session);
            peer.AltChannelPeer = session;
            session.AltChannelPeer = peer;
            reply.d().Add("success");
            NodeId().a(reply, clientId);
          }
          break;
        case "probe-altchannel":
          lock (syncRoot) {
            ClientSession session;
            // Only a logged-in session that owns a key may probe. The endpoint list is parsed up
            // to the first item that ArgumentParser.A rejects, and an empty result sends nothing.
            if (message.d().Count < 3 || !sessions.TryGetValue(clientId, out session) || !session.IsLoggedIn() || session.AltChannelKey == null) return;
            List<IPEndPoint> endpoints = new List<IPEndPoint>();
            foreach (var item in message.d()[2].Split(',')) {
              if (!ArgumentParser.A(item, out IPEndPoint endpoint, 0)) {
                break;
              }
              endpoints.Add(endpoint);
            }
            if (endpoints.Count > 0) NodeId().A(clientId, endpoints);
          }
          break;
      }
    }
    /// <summary>
    /// Dispatches the client's command by name to attach, get-endpoints or get-hubs. A
    /// CommandException is passed back to the client as the error; any other exception is logged
    /// and reported as "Command failed". A SocketException while replying is swallowed because the
    /// client may already be gone.
    /// </summary>
    void HandleClientCommand(ClusterCommand request, uint clientId, ulong controlToken, ClusterConnection connection) {//Lockless
      try {
        switch (request.ann.c()) {
          case "attach": HandleAttach(request, clientId, controlToken); break;
          case "get-endpoints": SendEndpoints(request, clientId); break;
          case "get-hubs": SendHubs(request, clientId); break;
          default: request.A(1, "Unrecognized command"); break;
        }
      } catch (CommandException ex) {
        if (request != null) {
          Trace.Assert(request.B());
          Trace.Assert(ex.A().B() && ex.A().F());
          try {
            request.a(ex.A());//Proxy error
          } catch (SocketException) { }
        }
      } catch (Exception ex) {
        LogException(ex);
        if (request != null && request.B())
          try {
            request.A(1, "Command failed: " + ex.Message);
          } catch (SocketException) { }
      }
    }
    /// <summary>
    /// Second stage after login: records the control token, stops the login timer and asks the
    /// master to grant a session, with GrantSession applying the per-user limit there. The reply to
    /// the client is sent from the grant callback, not from this method.
    /// </summary>
    void HandleAttach(ClusterCommand request, uint clientId, ulong controlToken) {//Lockless
      ClusterManager config = GetAccessChecker();
      lock (syncRoot) {
        ClientSession session;
        ClusterManager.UserEntry user;
        // A session that is missing, not logged in, or whose user has since disappeared from
        // configuration cannot attach. Such a session is dropped when it exists.
        if (!sessions.TryGetValue(clientId, out session) || !session.IsLoggedIn() || !config.A(session.UserName, out user)) {
          if (session != null) DropSession(session);
          request.A(1, "Internal error");
          return;
        }
        // Non-empty UsedPorts means an earlier grant already succeeded, so a repeated attach is
        // answered with code 0 and nothing is sent.
        if (session.UsedPorts.Count > 0) {
          request.A(0, "Client already authorized");
          return;
        }
        session.ControlToken = controlToken;
        StopTimer(session);
        CommandMessage grant = new CommandMessage();
        grant.A("client-grant-session");
        grant.d().Add(session.UserName);
        grant.d().Add(clientId.ToString());
        ClusterCommand grantCommand = new ClusterCommand(grant);
        grantCommand.C((sender, reply) => {
          lock (syncRoot) {
            ClientSession current;
            // If the session was replaced or removed while the grant was in flight, a successful
            // grant is released immediately so that the master's per-user count does not keep a
            // slot nobody uses.
            if (!sessions.TryGetValue(clientId, out current) || current != session) {
              if (reply != null && reply.D() == 0) SendLogout(new uint[] { clientId });
            } else if (reply != null && reply.D() == 0) {
              // On a successful grant the session becomes authorized, the fixed port sent at login
              // is reserved, and the full tunnel set is computed and sent as port maps.
              session.IsAuthorized = true;
              session.UsedPorts.Add(7979);
              RefreshTunnels(session, config, user);
            }
          }
          try {
            if (reply == null) request.A(1, "Authorization aborted");
            else request.A(reply.D(), reply.d()[0]);
          } catch { }
        });
        request.A((Thread)null);//Don't release on the caller's execution context
        try {
          Send(grantCommand);
        } catch {
          // When sending the grant fails, the callback will not run, so the client gets the abort
          // reply here instead.
          request.A(1, "Authorization aborted");
        }
      }
    }
    //Locked
    void MarkEndpointsChanged(ClientSession session) {
      if (session.EndpointsPending) {
        session.EndpointsPending = false;
        if (!session.EndpointsChanged) {
          session.EndpointsChanged = true;
          ScheduleRefresh();
        }
      }
    }
    /// <summary>
    /// Changes arriving within 500 ms of each other are coalesced into one timer run.
    /// </summary>
    void ScheduleRefresh() {
      if (!refreshPending) {
        NodeName().A(refreshTimer, 500);
        refreshPending = true;
      }
    }
    /// <summary>
    /// Sends each queued refresh-endpoints and refresh-hubs notice using the session's control
    /// token. Sessions without a token keep their flags and get no notice in this run. Send errors
    /// are ignored so that one failed client does not stop the rest.
    /// </summary>
    void OnRefreshTimer(object state) {
      lock (syncRoot) {
        if (!refreshPending) return;
        refreshPending = false;
        foreach (ClientSession session in sessions.Values) {
          if (session.ControlToken == 0) continue;
          if (session.EndpointsChanged) {
            session.EndpointsChanged = false;
            CommandMessage message = new CommandMessage(LogLevel.B);
            message.A("refresh-endpoints");
            try {
              NodeId().A(message, session.ClientId, session.ControlToken);
            } catch { }
          }
          if (session.HubsChanged) {
            session.HubsChanged = false;
            CommandMessage message = new CommandMessage(LogLevel.B);
            message.A("refresh-hubs");
            try {
              NodeId().A(message, session.ClientId, session.ControlToken);
            } catch { }
          }
        }
      }
    }
    /// <summary>
    /// Recomputes every tunnel for one session from scratch and sends all port-map changes in one
    /// message. It returns true when any tunnel was added, removed or had its listeners changed.
    /// Endpoints from user entries are considered before group entries, and nothing is collected
    /// for a tunnel whose a() is false, so its mapping is deleted.
    /// </summary>
    bool RefreshTunnels(ClientSession session, ClusterManager config, ClusterManager.UserEntry user) {
      bool changed = false;
      HashSet<ClusterManager.GroupEntry> groups = new HashSet<ClusterManager.GroupEntry>();
      foreach (ClusterManager.GroupEntry group in config.J()) if (group.btu.Contains(user)) groups.Add(group);
      List<string> portMaps = new List<string>();
      HashSet<IPEndPoint> seen = new HashSet<IPEndPoint>();
      // The listeners are kept sorted by Policy.w.bdt so that the stored list has a stable order.
      // SetEquals ignores order in any case.
      SortedSet<IPEndPoint> listeners = new SortedSet<IPEndPoint>(Policy.w.bdt);
      foreach (ClusterManager.Tunnel tunnel in config.H()) {
        listeners.Clear();
        if (tunnel.a()) {
          if (tunnel.btm != null) {
            foreach (Tuple<ClusterManager.UserEntry, IPEndPoint> entry in tunnel.btm) if (entry.Item1 == user && seen.Add(entry.Item2)) listeners.Add(entry.Item2);
          }
          if (tunnel.btn != null) {
            foreach (Tuple<ClusterManager.GroupEntry, IPEndPoint> entry in tunnel.btn) if (groups.Contains(entry.Item1) && seen.Add(entry.Item2)) listeners.Add(entry.Item2);
          }
        }
        TunnelMapping mapping;
        session.TunnelsByName.TryGetValue(tunnel.bth, out mapping);
        if (listeners.Count == 0) {
          if (mapping != null) {
            portMaps.Add(string.Format("{0}|DEL", mapping.ListenPort));
            session.TunnelsByName.Remove(mapping.TunnelName);
            session.UsedPorts.Remove(mapping.ListenPort);
            changed = true;
          }
        } else if (mapping == null) {
          mapping = new TunnelMapping(tunnel.bth);
          mapping.ListenPort = session.AllocatePort();
          mapping.ListenEndpoints = new List<IPEndPoint>(listeners);
          session.TunnelsByName.Add(mapping.TunnelName, mapping);
          portMaps.Add(string.Format("{0}|TUN|{1}", mapping.ListenPort, mapping.TunnelName));
          changed = true;
        } else if (!listeners.SetEquals(mapping.ListenEndpoints)) {
          mapping.ListenEndpoints = new List<IPEndPoint>(listeners);
          changed = true;
        }
      }
      if (portMaps.Count > 0) SendPorts(session.ClientId, portMaps);
      return changed;
    }
    /// <summary>
    /// Incremental update for one tunnel. It first picks the users that have connected sessions,
    /// either from the changed user and group names or from every user and group member the tunnel
    /// references. It then collects each picked user's endpoints and applies them to that user's
    /// authorized sessions. A picked user who ends up with no endpoints loses the tunnel mapping.
    /// </summary>
    void UpdateTunnel(
      ClusterManager config,
      ClusterManager.Tunnel tunnel,
      IEnumerable<string> userChanges = null,//User changes
      IEnumerable<string> groupChanges = null//Group changes
    ) {
      Dictionary<string, EndpointCollector> collectors = new Dictionary<string, EndpointCollector>();
      if (userChanges != null) {//Start with target users
        foreach (string userName in userChanges) {
          // sessionsByUser is keyed by lowercased names, so the changed names are lowercased
          // before lookup.
          string key = userName.ToLower();
          if (!sessionsByUser.ContainsKey(key)) continue;//No connections
          if (!collectors.ContainsKey(key)) collectors.Add(key, new EndpointCollector());
        }
      } else if (tunnel.btm != null) {
        foreach (Tuple<ClusterManager.UserEntry, IPEndPoint> entry in tunnel.btm) {
          if (!sessionsByUser.ContainsKey(entry.Item1.b)) continue;//No connections
          EndpointCollector collector;
          if (!collectors.TryGetValue(entry.Item1.b, out collector)) {
            collector = new EndpointCollector();
            collectors.Add(entry.Item1.b, collector);
          }
        }
      }
      if (groupChanges != null) {
        foreach (string groupName in groupChanges) {
          ClusterManager.GroupEntry group;
          if (!config.A(groupName, out group)) continue;
          foreach (ClusterManager.UserEntry user in group.btu) {
            if (!sessionsByUser.ContainsKey(user.b)) continue;//No connections
            if (!collectors.ContainsKey(user.b)) collectors.Add(user.b, new EndpointCollector());
          }
        }
      } else if (tunnel.btn != null) {
        foreach (Tuple<ClusterManager.GroupEntry, IPEndPoint> entry in tunnel.btn) {
          foreach (ClusterManager.UserEntry user in entry.Item1.btu) {
            if (!sessionsByUser.ContainsKey(user.b)) continue;//No connections
            EndpointCollector collector;
            if (!collectors.TryGetValue(user.b, out collector)) {
              collector = new EndpointCollector();
              collectors.Add(user.b, collector);
            }
          }
        }
      }
      // Collectors for every picked user exist before this point, even if they stay empty, so that
      // users removed from the tunnel still get a DEL. Endpoints are added only when the tunnel's
      // a() holds and the user's a() holds.
      if (tunnel.a()) {
        if (tunnel.btm != null) {
          foreach (Tuple<ClusterManager.UserEntry, IPEndPoint> entry in tunnel.btm) {
            EndpointCollector collector;
            if (entry.Item1.a() && collectors.TryGetValue(entry.Item1.b, out collector)) collector.AddEndpoint(entry.Item2);
          }
        }
        if (tunnel.btn != null) {
          foreach (Tuple<ClusterManager.GroupEntry, IPEndPoint> entry in tunnel.btn) {
            foreach (ClusterManager.UserEntry user in entry.Item1.btu) {
              EndpointCollector collector;
              if (user.a() && collectors.TryGetValue(user.b, out collector)) collector.AddEndpoint(entry.Item2);
            }
          }
        }
      }
      // The same collector, and so the same list, is applied to each authorized session of the
      // user. Sessions that are only logged in are skipped because they have no tunnel mappings
      // yet.
      foreach (KeyValuePair<string, EndpointCollector> pair in collectors) {
        HashSet<ClientSession> userSessions;
        if (!sessionsByUser.TryGetValue(pair.Key, out userSessions)) continue;
        foreach (ClientSession session in userSessions) {
          if (!session.IsAuthorized) continue;//Not logged in
          List<string> portMaps = new List<string>();
          if (pair.Value.ApplyTunnel(session, tunnel.bth, portMaps)) {
            if (portMaps.Count > 0) SendPorts(session.ClientId, portMaps);
            MarkEndpointsChanged(session);
          }
        }
      }
    }
    /// <summary>
    /// Incremental update for one group. The affected users are its logged-in members, taken either
    /// from the changed names or from the group's member list. The affected tunnels are either the
    /// changed names or every tunnel with an entry for this group. For each user, every affected
    /// tunnel is rebuilt from all of its user and group entries, not only from this group's
    /// entries.
    /// </summary>
    void UpdateGroup(ClusterManager config, ClusterManager.GroupEntry group, IEnumerable<string> userChanges = null, IEnumerable<string> tunnelChanges = null) {
      HashSet<ClusterManager.UserEntry> users = new HashSet<ClusterManager.UserEntry>();
      if (userChanges != null) {
        foreach (string userName in userChanges) {
          ClusterManager.UserEntry user;
          // User keys are lower-cased names, as in UpdateTunnel.
          if (!sessionsByUser.ContainsKey(userName.ToLower()) || !config.A(userName, out user)) continue;
          users.Add(user);
        }
      } else if (group.btu != null) {
        foreach (ClusterManager.UserEntry user in group.btu) {
          if (!sessionsByUser.ContainsKey(user.b)) continue;
          users.Add(user);
        }
      }
      HashSet<string> tunnelNames;
      if (tunnelChanges != null) tunnelNames = new HashSet<string>(tunnelChanges);
      else {
        tunnelNames = new HashSet<string>();
        foreach (ClusterManager.Tunnel tunnel in config.H()) if (tunnel.btn != null) {
          foreach (Tuple<ClusterManager.GroupEntry, IPEndPoint> entry in tunnel.btn) if (entry.Item1 == group) {
            tunnelNames.Add(tunnel.bth);
            break;
          }
        }
      }
      foreach (ClusterManager.UserEntry member in users) {//Start with target users
        Dictionary<string, EndpointCollector> collectors = new Dictionary<string, EndpointCollector>();
        HashSet<ClientSession> userSessions;
        // When member.a() is false, no collectors are created, so this member's sessions receive
        // no changes.
        if (member.a()) foreach (string tunnelName in tunnelNames) {
          EndpointCollector collector = new EndpointCollector();
          collectors.Add(tunnelName, collector);
          ClusterManager.Tunnel tunnel;
          // A tunnel that is missing or whose a() is false keeps an empty collector, so
          // ApplyTunnel removes its mapping.
          if (!member.a() || !config.A(tunnelName, out tunnel) || !tunnel.a()) continue;
          if (tunnel.btm != null) {
            foreach (Tuple<ClusterManager.UserEntry, IPEndPoint> entry in tunnel.btm) if (entry.Item1 == member) collector.AddEndpoint(entry.Item2);
          }
          if (tunnel.btn != null) {
            foreach (Tuple<ClusterManager.GroupEntry, IPEndPoint> entry in tunnel.btn) {
              if (entry.Item1.btu.Contains(member)) collector.AddEndpoint(entry.Item2);
            }
          }
        }
        // The users set only holds names found in sessionsByUser, and nothing leaves that table
        // between the two lookups, so a miss here breaks that invariant.
        if (!sessionsByUser.TryGetValue(member.b, out userSessions)) {
          Trace.Assert(false);
          continue;
        }
        foreach (ClientSession session in userSessions) {
          if (!session.IsAuthorized) continue;//Not logged in
          List<string> portMaps = new List<string>();
          bool changed = false;
          foreach (KeyValuePair<string, EndpointCollector> pair in collectors) changed |= pair.Value.ApplyTunnel(session, pair.Key, portMaps);
          if (portMaps.Count > 0) SendPorts(session.ClientId, portMaps);
          if (changed) MarkEndpointsChanged(session);
        }
      }
    }
    /// <summary>
    /// Incremental update for one user. If the user was removed or user.a() no longer holds, all of
    /// the user's sessions are dropped and released in one logout. Otherwise every tunnel that
    /// references the user directly, through a group it belongs to, or through a changed group gets
    /// a fresh collector and is applied to each authorized session.
    /// </summary>
    void UpdateUser(ClusterManager config, string userName, IEnumerable<string> groupChanges = null) {
      string key = userName.ToLower();
      HashSet<ClientSession> userSessions;
      if (!sessionsByUser.TryGetValue(key, out userSessions)) return;
      Trace.Assert(userSessions.Any());
      ClusterManager.UserEntry user;
      if (!config.A(key, out user) || !user.a()) {
        List<uint> loggedOut = new List<uint>();
        // ToArray takes a snapshot because DropSession removes sessions from the set being
        // iterated.
        foreach (ClientSession session in userSessions.ToArray()) DropSession(session, loggedOut);//Drop them
        SendLogout(loggedOut);
      } else {
        Dictionary<string, EndpointCollector> collectors = new Dictionary<string, EndpointCollector>();
        HashSet<string> groupNames;
        if (groupChanges != null) groupNames = new HashSet<string>(groupChanges);
        else {
          groupNames = new HashSet<string>();
          // With no explicit group list, the groups the user currently belongs to stand in as the
          // changed groups.
          foreach (ClusterManager.GroupEntry group in config.J()) if (group.btu.Contains(user)) groupNames.Add(group.btt);
        }
        foreach (ClusterManager.Tunnel tunnel in config.H()) {
          EndpointCollector collector = null;
          if (tunnel.btm != null) {
            // The comparison is against the lowercased key, matching how user keys are stored.
            foreach (Tuple<ClusterManager.UserEntry, IPEndPoint> entry in tunnel.btm) if (entry.Item1.b == key) {
              if (collector == null) collector = new EndpointCollector();
              if (tunnel.a()) collector.AddEndpoint(entry.Item2);
            }
          }
          if (tunnel.btn != null) {
            foreach (Tuple<ClusterManager.GroupEntry, IPEndPoint> entry in tunnel.btn) {
              bool isMember = entry.Item1.btu.Contains(user);
              bool isChanged = groupNames.Contains(entry.Item1.btt);
              // In C#, | binds tighter than &&, so this reads collector == null && (isChanged ||
              // isMember). A tunnel reachable through a group the user just left still gets an
              // empty collector, which then removes its mapping.
              if (collector == null && isChanged | isMember) collector = new EndpointCollector();
              if (isMember && tunnel.a()) collector.AddEndpoint(entry.Item2);
            }
          }
          if (collector != null) collectors.Add(tunnel.bth, collector);
        }
        foreach (ClientSession session in userSessions) {
          if (!session.IsAuthorized) continue;//Not logged in
          List<string> portMaps = new List<string>();
          bool changed = false;
          foreach (KeyValuePair<string, EndpointCollector> pair in collectors) changed |= pair.Value.ApplyTunnel(session, pair.Key, portMaps);
          if (portMaps.Count > 0) SendPorts(session.ClientId, portMaps);
          if (changed) MarkEndpointsChanged(session);
        }
      }
    }
    /// <summary>
    /// A null update means a full refresh of every authorized session, dropping those whose user
    /// vanished or whose a() no longer holds. Otherwise the change is routed by target kind: B goes
    /// to the tunnel update, a to the group update and A to the user update.
    /// </summary>
    void ApplyConfigUpdate(ClusterManager config, ConfigUpdate update) {
      lock (syncRoot) {
        if (update == null) {
          List<uint> loggedOut = new List<uint>();
          foreach (ClientSession session in sessions.Values) {
            if (!session.IsAuthorized) continue;//Not logged in
            ClusterManager.UserEntry user;
            if (config.A(session.UserName, out user) && user.a()) {
              if (RefreshTunnels(session, config, user)) MarkEndpointsChanged(session);
            } else DropSession(session, loggedOut);
          }
          SendLogout(loggedOut);
        } else {
          switch (update.cpu) {
            case ConfigUpdate.ConfigTargetKind.B: {
                ClusterManager.Tunnel tunnel;
                // A tunnel or group deleted from configuration is replaced by a placeholder that
                // carries only its name, so the update removes its mappings instead of being
                // skipped.
                if (!config.A(update.cpv, out tunnel)) {
                  tunnel = new ClusterManager.Tunnel();
                  tunnel.bth = update.cpv;
                  tunnel.btj = EventKind.b;
                }
                UpdateTunnel(config, tunnel, update.cpw, update.cpx);
              }
              break;
            case ConfigUpdate.ConfigTargetKind.a: {
                ClusterManager.GroupEntry group;
                if (!config.A(update.cpv, out group)) {
                  group = new ClusterManager.GroupEntry();
                  group.btt = update.cpv;
                }
                UpdateGroup(config, group, update.cpw, update.B);
              }
              break;
            case ConfigUpdate.ConfigTargetKind.A:
              UpdateUser(config, update.cpv, update.cpx);
              break;
          }
        }
        UpdateAdvisory(config, null);
      }
    }
    /// <summary>
    /// Raises a NAT warning alert at level 2 when clients are enabled, the cluster settings lack
    /// nat.enabled or ArgumentParser.c rejects its value, and config.i() is above 0. In every other
    /// case it posts a level 0 alert with empty text. If fetching config or members throws, that
    /// failure is swallowed and the result is no warning.
    /// </summary>
    void UpdateAdvisory(ClusterManager config, ClusterMembers members = null) {
      bool warn = false;
      if (maxClients != 0) {
        try {
          if (config == null) config = GetAccessChecker();
          if (members == null) members = TryAcquireDefault();
        } catch { }
        string natEnabled;
        if (members != null && config != null && (!members.alj.TryGetValue("nat.enabled", out natEnabled) || !ArgumentParser.c(natEnabled)) && config.i() > 0) warn = true;
      }
      if (warn) base.AllTypes().B(new AlertMessage(((CommandModule)this).NodeName(), "CLIENT", "NAT", 2, "Remote clients are unable to find this server while \"nat.enabled\" is set to FALSE. To allow remote clients to connect to this server, set \"nat.enabled\" to TRUE in the Global Settings."), this);
      else base.AllTypes().B(new AlertMessage(((CommandModule)this).NodeName(), "CLIENT", "NAT", 0, ""), this);
    }
    string FormatEndpoints(IEnumerable<IPEndPoint> endpoints) {
      List<string> items = new List<string>();
      foreach (IPEndPoint endpoint in endpoints) {
        if (endpoint.Address.Equals(IPAddress.Loopback)) items.Add(endpoint.Port.ToString());
        else items.Add(endpoint.ToString());
      }
      return string.Join(",", items);
    }
    /// <summary>
    /// Replies with &lt;endpoints&gt; containing one &lt;tunnel name port listen&gt; element per
    /// mapping. Reading the mappings also arms EndpointsPending and clears EndpointsChanged, so the
    /// next change produces exactly one notice.
    /// </summary>
    void SendEndpoints(ClusterCommand request, uint clientId) {
      StringBuilder output = new StringBuilder();
      using (XmlWriter writer = XmlWriter.Create(output)) {
        writer.WriteStartElement("endpoints");
        lock (syncRoot) {
          ClientSession session;
          if (!sessions.TryGetValue(clientId, out session)) {
            // The return leaves both the lock and the using block, so the writer is disposed and
            // only the error reply is sent.
            request.A(1, "Internal error");
            return;
          }
          foreach (TunnelMapping mapping in session.TunnelsByName.Values) {
            writer.WriteStartElement("tunnel");
            writer.WriteAttributeString("name", mapping.TunnelName);
            writer.WriteAttributeString("port", mapping.ListenPort.ToString());
            writer.WriteAttributeString("listen", FormatEndpoints(mapping.ListenEndpoints));
            writer.WriteEndElement();
          }
          session.EndpointsPending = true;
          session.EndpointsChanged = false;
        }
        writer.WriteEndElement();
        writer.Flush();
      }
      request.A(0, output.ToString());
    }
    /// <summary>
    /// Returns the cached hub info, building it on first use, and arms ConfigSent so that a later
    /// rebuild with different text notifies this session.
    /// </summary>
    void SendHubs(ClusterCommand request, uint clientId) {
      string info;
      lock (syncRoot) {
        ClientSession session;
        if (!sessions.TryGetValue(clientId, out session)) {
          request.A(1, "Internal error");
          return;
        }
        info = hubInfo;
        if (info == null) {
          hubInfo = BuildHubInfo();
          info = hubInfo;
        }
        session.ConfigSent = true;
        session.HubsChanged = false;
      }
      request.A(0, info);
    }
    /// <summary>
    /// Builds key=value lines separated by CRLF: one pubkey_hash per distinct key hash across all
    /// members, then secret, match and descr when present. The hashes go through a SortedSet so
    /// that the text is the same whatever the member order, which lets RefreshHubInfo detect real
    /// changes by string comparison.
    /// </summary>
    string BuildHubInfo() {
      ClusterMembers members = TryAcquireDefault();
      StringBuilder output = new StringBuilder();
      SortedSet<string> hashes = new SortedSet<string>();
      foreach (ClusterMembers.ClusterMember member in members.alg)
        if (member.amb != null)
          foreach (byte[] hash in member.amb)
            hashes.Add(Convert.ToBase64String(hash));
      foreach (string hash in hashes)
        output.AppendFormat("pubkey_hash={0}\r\n", hash);
      if (members.aln != null && members.aln.Length > 0)
        output.AppendFormat("secret={0}\r\n", Convert.ToBase64String(members.aln));
      string agent;
      if (members.alj.TryGetValue("nat.agent", out agent) && !string.IsNullOrEmpty(agent))
        output.AppendFormat("match={0}\r\n", agent);
      ClusterManager config = GetAccessChecker();
      string description;
      if (config.bom.TryGetValue("cluster.description", out description))
        output.AppendFormat("descr={0}\r\n", description.Split('\r', '\n')[0]);
      return output.ToString();
    }
    /// <summary>
    /// Does nothing until some client has requested hub info. When the rebuilt text differs, each
    /// session that fetched it is disarmed, and authorized ones get a single refresh-hubs notice.
    /// </summary>
    void RefreshHubInfo() {
      lock (syncRoot) {
        if (hubInfo != null) {
          string info = BuildHubInfo();
          if (info != hubInfo) {
            hubInfo = info;
            foreach (ClientSession session in sessions.Values) if (session.ConfigSent) {
                session.ConfigSent = false;
                if (session.IsAuthorized && !session.HubsChanged) {
                  session.HubsChanged = true;
                  ScheduleRefresh();
                }
              }
          }
        }
      }
    }

    //Remote query interface (client master)
    [ClusterCommandProcessor.ComponentBase.Command("get-client-connections")]
    void GetClientConnections(CommandGroup group) {
      ClusterCommand command = group.Connection;
      CommandJob job = null;
      List<PluginManifest> targets = null;
      Notify(group);
      ClusterManager config = GetAccessChecker();
      ScheduleVhostCommand("clients", group, AccessFlags.a, config);
      try {
        if (command.ann.d().Count > 0) {
          if (!string.IsNullOrEmpty(command.ann.d()[0])) {
            targets = new List<PluginManifest>();
            HashSet<PluginManifest> seen = new HashSet<PluginManifest>();
            foreach (string name in command.ann.d()[0].ToUpper().Split(',')) {
              if (string.IsNullOrEmpty(name)) continue;
              PluginManifest target;
              if (!TryGetVhost(name, out target) || !seen.Add(target)) continue;
              targets.Add(target);
            }
          }
        }
        if (targets == null) targets = QueryVhosts(group.Context);
        // When no node is targeted, job stays null and the reply is an empty <nodes> element.
        if (targets.Count() > 0) {
          CommandMessage query = command.ann.g();
          query.A(GuidFormatter.a(query.G()));
          job = CreateTask(query, -1, targets, null);
          Delete(job);
          job.A(-1);
        }
        StringBuilder output = new StringBuilder();
        using (XmlWriter writer = XmlWriter.Create(output)) {
          writer.WriteStartElement("nodes");
          if (job != null) {
            foreach (KeyValuePair<string, CommandMessage> result in job.agd) {
              string nodeName = result.Key;
              CommandMessage reply = result.Value;
              // A node that was removed while the query ran leaves a null reply, which is reported
              // as "Member removed".
              if (reply == null || reply.D() != 0) throw new CommandException("Failed to query clients on {0}: {1}", nodeName, reply == null ? "Member removed" : reply.d()[0]);
              writer.WriteStartElement("node");
              writer.WriteAttributeString("name", nodeName);
              if (reply.D() == 0) {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply.d()[0]);
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                  writer.WriteRaw(node.OuterXml);
              }
              writer.WriteEndElement();
            }
          }
          writer.WriteEndElement();
        }
        command.A(0, output.ToString());
      } catch {
        // The job is handled with A(-1) on the failure path too before the exception is rethrown.
        if (job != null) job.A(-1);
        throw;
      }
    }
    [ClusterCommandProcessor.ComponentBase.Command("get-client-detail")]
    [ClusterCommandProcessor.ComponentBase.Command("get-client-detail-xml")]
    void GetClientDetail(CommandGroup group) {
      string userName = "";
      ClusterCommand command = group.Connection;
      CommandJob job = null;
      bool asXml = command.ann.c() == "get-client-detail-xml";
      Notify(group);
      try {
        if (command.ann.d().Count > 0) {
          if (!string.IsNullOrEmpty(command.ann.d()[0])) userName = command.ann.d()[0];
        }
        ClusterManager config = GetAccessChecker();
        ScheduleVhostCommand("clients", group, AccessFlags.a, config);
        CommandMessage query = new CommandMessage();
        query.A("get-client-connections");
        // The fields are node list (empty for all), user filter, and "1" to include tunnel
        // mappings in each node's reply.
        query.d().Add("");
        query.d().Add(userName);
        query.d().Add("1");
        query.A(GuidFormatter.a(query.G()));
        job = CreateTaskFromRequest(query, -1, group.Context);
        Delete(job);
        CommandMessage statusQuery = new CommandMessage();
        statusQuery.A("get-tunnel-status-xml");
        statusQuery.d().Add("");
        statusQuery.d().Add("");
        statusQuery.d().Add(userName);
        statusQuery.A(GuidFormatter.a(query.G()));
        ClusterCommand statusCommand = new ClusterCommand(statusQuery);
        Execute(statusCommand, null, false);
        Submit(statusCommand, -1);
        job.A(-1);
        Push(statusCommand, null);
        Schedule(job, null);
        XmlDocument statusDoc = new XmlDocument();
        statusDoc.LoadXml(statusCommand.ant.d()[0]);
        Dictionary<string, Dictionary<string, List<XmlElement>>> sessionsByClient = new Dictionary<string, Dictionary<string, List<XmlElement>>>();
        foreach (XmlNode svcNode in statusDoc.DocumentElement.ChildNodes) {
          XmlElement svc = svcNode as XmlElement;
          // Only the svc element named after HookTypes() is read. Each tunnel's rcsession children
          // are grouped by client, then by tunnel name.
          if (svc == null || svc.Name != "svc" || !svc.HasAttribute("name") || svc.GetAttribute("name") != HookTypes()) continue;
          foreach (XmlNode tunnelNode in svc.ChildNodes) {
            XmlElement tunnelElement = tunnelNode as XmlElement;
            if (tunnelElement == null || tunnelElement.Name != "tunnel" || !tunnelElement.HasAttribute("name")) continue;
            string tunnelName = tunnelElement.GetAttribute("name");
            foreach (XmlNode childNode in tunnelElement.ChildNodes) {
              XmlElement child = childNode as XmlElement;
              if (child == null) continue;
              switch (child.Name) {
                case "dest":
                  break;
                case "rcsession":
                  if (!child.HasAttribute("origin")) break;
                  string origin = child.GetAttribute("origin");
                  // The origin's text up to its last colon is the client key. For example,
                  // "NODE1:42:51000" gives "NODE1:42", the same node:id form built later from the
                  // node replies.
                  int separator = origin.LastIndexOf(':');
                  // Inside this switch, continue moves on to the next child element.
                  if (separator < 0) continue;
                  string clientKey = origin.Substring(0, separator);
                  Dictionary<string, List<XmlElement>> tunnelSessions;
                  if (!sessionsByClient.TryGetValue(clientKey, out tunnelSessions)) {
                    tunnelSessions = new Dictionary<string, List<XmlElement>>();
                    sessionsByClient.Add(clientKey, tunnelSessions);
                  }
                  List<XmlElement> sessionElements;
                  if (!tunnelSessions.TryGetValue(tunnelName, out sessionElements)) {
                    sessionElements = new List<XmlElement>();
                    tunnelSessions.Add(tunnelName, sessionElements);
                  }
                  sessionElements.Add(child);
                  break;
              }
            }
          }
        }
        Dictionary<string, List<Tuple<IPEndPoint, string>>> configured = null;
        // Configured listeners are computed only for a named user. Each endpoint goes to the first
        // tunnel that lists it, and the group name is kept when the endpoint came through a group.
        if (!string.IsNullOrEmpty(userName)) {
          Dictionary<IPEndPoint, Tuple<string, string>> listeners = new Dictionary<IPEndPoint, Tuple<string, string>>();
          ClusterManager.UserEntry user = null;
          if (config.A(userName, out user)) {
            configured = new Dictionary<string, List<Tuple<IPEndPoint, string>>>();
            foreach (ClusterManager.Tunnel tunnel in config.H()) {
              if (tunnel.btm != null) {
                foreach (Tuple<ClusterManager.UserEntry, IPEndPoint> entry in tunnel.btm)
                  if (entry.Item1 == user && !listeners.ContainsKey(entry.Item2)) listeners.Add(entry.Item2, new Tuple<string, string>(tunnel.bth, null));
              }
              if (tunnel.btn != null) {
                foreach (Tuple<ClusterManager.GroupEntry, IPEndPoint> entry in tunnel.btn)
                  if (entry.Item1.btu.Contains(user) && !listeners.ContainsKey(entry.Item2)) listeners.Add(entry.Item2, new Tuple<string, string>(tunnel.bth, entry.Item1.btt));
              }
            }
            foreach (KeyValuePair<IPEndPoint, Tuple<string, string>> listener in listeners) {
              List<Tuple<IPEndPoint, string>> tunnelListeners;
              if (!configured.TryGetValue(listener.Value.Item1, out tunnelListeners)) {
                tunnelListeners = new List<Tuple<IPEndPoint, string>>();
                configured.Add(listener.Value.Item1, tunnelListeners);
              }
              tunnelListeners.Add(new Tuple<IPEndPoint, string>(listener.Key, listener.Value.Item2));
            }
          }
        }
        StringBuilder output = new StringBuilder();
        if (asXml) {//XML
          using (XmlWriter writer = XmlWriter.Create(output)) {
            writer.WriteStartElement("clients");
            if (configured != null) {//Start with configured tunnels/listeners
              writer.WriteStartElement("config");
              if (!string.IsNullOrEmpty(userName)) writer.WriteAttributeString("user", userName);
              foreach (KeyValuePair<string, List<Tuple<IPEndPoint, string>>> tunnelEntry in configured) {
                writer.WriteStartElement("tunnel");
                writer.WriteAttributeString("name", tunnelEntry.Key);
                foreach (Tuple<IPEndPoint, string> listener in tunnelEntry.Value) {
                  writer.WriteStartElement("listen");
                  writer.WriteAttributeString("dfl", listener.Item1.ToString());
                  if (!string.IsNullOrEmpty(listener.Item2)) writer.WriteAttributeString("group", listener.Item2);
                  writer.WriteEndElement();
                }
                writer.WriteEndElement();
              }
              writer.WriteEndElement();
            }
            foreach (KeyValuePair<string, CommandMessage> result in job.agd) {
              string nodeName = result.Key;
              CommandMessage reply = result.Value;
              if (reply == null || reply.D() != 0) throw new CommandException("Failed to query clients on {0}: {1}", nodeName, reply == null ? "Member removed" : reply.d()[0]);
              XmlDocument clientsDoc = new XmlDocument();
              clientsDoc.LoadXml(reply.d()[0]);
              foreach (XmlNode clientNode in clientsDoc.DocumentElement.ChildNodes) {
                XmlElement client = clientNode as XmlElement;
                if (client == null || client.Name != "client" || !client.HasAttribute("id")) continue;
                string clientKey = string.Format("{0}:{1}", nodeName, client.GetAttribute("id"));
                writer.WriteStartElement("client");
                writer.WriteAttributeString("id", clientKey);
                writer.WriteAttributeString("node", nodeName);
                if (client.HasAttribute("user")) writer.WriteAttributeString("user", client.GetAttribute("user"));
                if (client.HasAttribute("raddr")) writer.WriteAttributeString("raddr", client.GetAttribute("raddr"));
                Dictionary<string, List<XmlElement>> tunnelSessions;
                // Taking the client's sessions out of the lookup is what keeps them from appearing
                // again in the unaccounted-client pass at the end.
                if (sessionsByClient.TryGetValue(clientKey, out tunnelSessions)) sessionsByClient.Remove(clientKey);
                foreach (XmlNode mapNode in client.ChildNodes) {
                  XmlElement map = mapNode as XmlElement;
                  if (map == null || map.Name != "map" || !map.HasAttribute("tun") || !map.HasAttribute("port") || !map.HasAttribute("dfl")) continue;
                  string tunnelName = map.GetAttribute("tun");
                  writer.WriteStartElement("tunnel");
                  writer.WriteAttributeString("name", tunnelName);
                  List<XmlElement> sessionElements;
                  if (tunnelSessions != null && tunnelSessions.TryGetValue(tunnelName, out sessionElements)) {
                    // Matched tunnels are removed so that only tunnels with no mapping remain for
                    // the unaccounted-tunnel pass that follows.
                    tunnelSessions.Remove(tunnelName);
                    foreach (XmlElement sessionElement in sessionElements)
                      writer.WriteRaw(sessionElement.OuterXml);
                  }
                  writer.WriteEndElement();
                }
                if (tunnelSessions != null) {//Unaccounted tunnels
                  foreach (KeyValuePair<string, List<XmlElement>> tunnelEntry in tunnelSessions) {
                    string tunnelName = tunnelEntry.Key;
                    writer.WriteStartElement("tunnel");
                    writer.WriteAttributeString("accounted", "false");
                    writer.WriteAttributeString("name", tunnelName);
                    List<XmlElement> sessionElements;
                    if (tunnelSessions != null && tunnelSessions.TryGetValue(tunnelName, out sessionElements)) {
                      tunnelSessions.Remove(tunnelName);
                      foreach (XmlElement sessionElement in sessionElements)
                        writer.WriteRaw(sessionElement.OuterXml);
                    }
                    writer.WriteEndElement();
                  }
                }
                writer.WriteEndElement();
              }
            }
            // Whatever is left belongs to clients that no node listed. The node name is recovered
            // from the part of the key before the first colon.
            foreach (KeyValuePair<string, Dictionary<string, List<XmlElement>>> clientEntry in sessionsByClient) {//Unaccounted clients
              string clientKey = clientEntry.Key;
              string nodeName = clientKey.Split(':')[0];
              writer.WriteStartElement("client");
              writer.WriteAttributeString("id", clientKey);
              writer.WriteAttributeString("node", nodeName);
              writer.WriteAttributeString("accounted", "false");
              foreach (KeyValuePair<string, List<XmlElement>> tunnelEntry in clientEntry.Value) {
                string tunnelName = tunnelEntry.Key;
                writer.WriteStartElement("tunnel");
                writer.WriteAttributeString("accounted", "false");
                writer.WriteAttributeString("name", tunnelName);
                foreach (XmlElement sessionElement in tunnelEntry.Value)
                  writer.WriteRaw(sessionElement.OuterXml);
                writer.WriteEndElement();
              }
              writer.WriteEndElement();
            }
            writer.WriteEndElement();
          }
        } else {//Text
          // The text branch mirrors the XML branch item for item, with sessions shown as origin ->
          // dest destep plus the rx and tx counts.
          if (configured != null) {//Start with configured tunnels/listeners
            if (!string.IsNullOrEmpty(userName)) {
              if (configured.Count == 0) output.AppendFormat("No configured tunnels for user {0}{1}", userName, "\r\n");
              else output.AppendFormat("Configured tunnels for user {0}:{1}", userName, "\r\n");
            }
            foreach (KeyValuePair<string, List<Tuple<IPEndPoint, string>>> tunnelEntry in configured) {
              output.AppendFormat("\tTunnel {0}:{1}", tunnelEntry.Key, "\r\n");
              foreach (Tuple<IPEndPoint, string> listener in tunnelEntry.Value) {
                if (string.IsNullOrEmpty(listener.Item2)) output.AppendFormat("\t\tListen on {0}{1}", listener.Item1, "\r\n");
                else output.AppendFormat("\t\tListen on {0} (via group {1}){2}", listener.Item1, listener.Item2, "\r\n");
              }
            }
          }
          foreach (KeyValuePair<string, CommandMessage> result in job.agd) {
            string nodeName = result.Key;
            CommandMessage reply = result.Value;
            if (reply == null || reply.D() != 0) throw new CommandException("Failed to query clients on {0}: {1}", nodeName, reply == null ? "Member removed" : reply.d()[0]);
            XmlDocument clientsDoc = new XmlDocument();
            clientsDoc.LoadXml(reply.d()[0]);
            foreach (XmlNode clientNode in clientsDoc.DocumentElement.ChildNodes) {
              XmlElement client = clientNode as XmlElement;
              if (client == null || client.Name != "client" || !client.HasAttribute("id")) continue;
              string clientKey = string.Format("{0}:{1}", nodeName, client.GetAttribute("id"));
              output.AppendFormat("Remote client via {0}:{1}", nodeName, "\r\n");
              if (client.HasAttribute("user")) output.AppendFormat("\tUsername: {0}{1}", client.GetAttribute("user"), "\r\n");
              if (client.HasAttribute("raddr")) output.AppendFormat("\tRemote address: {0}{1}", client.GetAttribute("raddr"), "\r\n");
              Dictionary<string, List<XmlElement>> tunnelSessions;
              if (sessionsByClient.TryGetValue(clientKey, out tunnelSessions)) sessionsByClient.Remove(clientKey);
              foreach (XmlNode mapNode in client.ChildNodes) {
                XmlElement map = mapNode as XmlElement;
                if (map == null || map.Name != "map" || !map.HasAttribute("tun") || !map.HasAttribute("port") || !map.HasAttribute("dfl")) continue;
                string tunnelName = map.GetAttribute("tun");
                output.AppendFormat("\tTunnel {0}:{1}", tunnelName, "\r\n");
                List<XmlElement> sessionElements;
                if (tunnelSessions != null && tunnelSessions.TryGetValue(tunnelName, out sessionElements)) {
                  tunnelSessions.Remove(tunnelName);
                  foreach (XmlElement sessionElement in sessionElements)
                    output.AppendFormat("\t\tSession: {0} -> {1} {2} (Rx:{3} Tx:{4}){5}", sessionElement.GetAttribute("origin"), sessionElement.GetAttribute("dest"), sessionElement.GetAttribute("destep"), sessionElement.GetAttribute("rx"), sessionElement.GetAttribute("tx"), "\r\n");
                }
              }
              if (tunnelSessions != null) {//Unaccounted tunnels
                foreach (KeyValuePair<string, List<XmlElement>> tunnelEntry in tunnelSessions) {
                  string tunnelName = tunnelEntry.Key;
                  output.AppendFormat("\tTunnel {0} (Unaccounted):{1}", tunnelName, "\r\n");
                  List<XmlElement> sessionElements;
                  if (tunnelSessions != null && tunnelSessions.TryGetValue(tunnelName, out sessionElements)) {
                    tunnelSessions.Remove(tunnelName);
                    foreach (XmlElement sessionElement in sessionElements)
                      output.AppendFormat("\t\tSession: {0} -> {1} {2} (Rx:{3} Tx:{4}){5}", sessionElement.GetAttribute("origin"), sessionElement.GetAttribute("dest"), sessionElement.GetAttribute("destep"), sessionElement.GetAttribute("rx"), sessionElement.GetAttribute("tx"), "\r\n");
                  }
                }
              }
            }
          }
          foreach (KeyValuePair<string, Dictionary<string, List<XmlElement>>> clientEntry in sessionsByClient) {//Unaccounted clients
            string clientKey = clientEntry.Key;
            string nodeName = clientKey.Split(':')[0];
            output.AppendFormat("Remote client via {0} (Unaccounted):{1}", nodeName, "\r\n");
            output.AppendFormat("\tClient ID: {0}{1}", clientKey, "\r\n");
            foreach (KeyValuePair<string, List<XmlElement>> tunnelEntry in clientEntry.Value) {
              string tunnelName = tunnelEntry.Key;
              output.AppendFormat("\tTunnel {0}:{1}", tunnelName, "\r\n");
              foreach (XmlElement sessionElement in tunnelEntry.Value)
                output.AppendFormat("\t\tSession: {0} -> {1} {2} (Rx:{3} Tx:{4}){5}", sessionElement.GetAttribute("origin"), sessionElement.GetAttribute("dest"), sessionElement.GetAttribute("destep"), sessionElement.GetAttribute("rx"), sessionElement.GetAttribute("tx"), "\r\n");
            }
          }
        }
        command.A(0, output.ToString());
      } catch {
        if (job != null) job.A(-1);
        throw;
      }
    }

    //Cluster interface
    [CommandModule.Hook(ActionKind.b)]
    void OnMembersChanged(ClusterConnection.ClusterMembersChangedArgs change) {
      lock (syncRoot) {
        HashSet<string> staleNodes = new HashSet<string>(remoteSessionsByNode.Keys);
        if (change.ajt) {
          foreach (string nodeName in change.A) staleNodes.Remove(nodeName);
          foreach (string nodeName in change.a) staleNodes.Add(nodeName);
          staleNodes.Remove(((CommandModule)this).NodeName());
          if (change.ajs) {
            ForgetNode(((CommandModule)this).NodeName());
            foreach (ClientSession session in sessions.Values)
              if (session.IsAuthorized) RegisterRemoteSession(((CommandModule)this).NodeName(), session.ClientId, session.UserName);
          }
        }
        foreach (string nodeName in staleNodes) ForgetNode(nodeName);
      }
    }
    /// <summary>
    /// Removes a node and its "node:id" strings from the user sets. Emptied user sets are left in
    /// place; they count as zero sessions in GrantSession.
    /// </summary>
    void ForgetNode(string nodeName) {
      Dictionary<uint, string> nodeSessions;
      if (remoteSessionsByNode.TryGetValue(nodeName, out nodeSessions)) {
        remoteSessionsByNode.Remove(nodeName);
        foreach (KeyValuePair<uint, string> entry in nodeSessions) {
          HashSet<string> userSessions;
          bool found = remoteSessionsByUser.TryGetValue(entry.Value, out userSessions);
          if (found) userSessions.Remove(string.Format("{0}:{1}", nodeName, entry.Key));
          else Trace.Assert(false);
        }
      }
    }
    [CommandModule.Hook(ActionKind.C)]
    void OnNodeRemoved(string nodeName) {
      lock (syncRoot) {
        ForgetNode(nodeName);
      }
    }
    /// <summary>
    /// Records a session reported by a node. A duplicate id on the same node is logged and not
    /// recorded, so the first registration wins. User keys are lowercased to match the other
    /// tables.
    /// </summary>
    void RegisterRemoteSession(string nodeName, uint clientId, string userName) {
      HashSet<string> userSessions;
      Dictionary<uint, string> nodeSessions;
      if (!remoteSessionsByNode.TryGetValue(nodeName, out nodeSessions)) {
        nodeSessions = new Dictionary<uint, string>();
        remoteSessionsByNode.Add(nodeName, nodeSessions);
      }
      string existing;
      if (nodeSessions.TryGetValue(clientId, out existing)) {//Collision
        LogException(new Exception(string.Format("Remote session {0}:{1} already exists, not registering to {2}", nodeName, clientId, existing)));
        return;
      }
      string key = userName.ToLower();
      nodeSessions.Add(clientId, key);
      if (!remoteSessionsByUser.TryGetValue(key, out userSessions)) {
        userSessions = new HashSet<string>();
        remoteSessionsByUser.Add(key, userSessions);
      }
      userSessions.Add(string.Format("{0}:{1}", nodeName, clientId));
    }

    //Client master command interface
    [ClusterCommandProcessor.ComponentBase.Command("client-grant-session")]
    void GrantSession(CommandGroup group) {
      Enqueue(group);
      ClusterCommand command = group.Connection;
      uint clientId;
      if (command.ann.d().Count < 2 || string.IsNullOrEmpty(command.ann.d()[0]) || !uint.TryParse(command.ann.d()[1], out clientId)) throw new CommandException("Invalid parameters");
      ClusterManager config = GetAccessChecker();
      lock (syncRoot) {
        ClusterManager.UserEntry user;
        if (!config.A(command.ann.d()[0], out user) || user.btr == 0) throw new CommandException("Session limit exceeded");
        HashSet<string> userSessions;
        if (!remoteSessionsByUser.TryGetValue(user.b, out userSessions)) {
          userSessions = new HashSet<string>();
          remoteSessionsByUser.Add(user.b, userSessions);
        }
        if (user.btr >= 0 && userSessions.Count >= user.btr) throw new CommandException("Session limit exceeded");
        // The key takes the form "node:clientId", the same form UnregisterRemoteSession rebuilds
        // when releasing the grant.
        string sessionKey = string.Format("{0}:{1}", group.Context.dmk, clientId, user.b);
        Dictionary<uint, string> nodeSessions;
        if (!remoteSessionsByNode.TryGetValue(group.Context.dmk, out nodeSessions)) {
          nodeSessions = new Dictionary<uint, string>();
          remoteSessionsByNode.Add(group.Context.dmk, nodeSessions);
        }
        nodeSessions.Add(clientId, user.b);
        userSessions.Add(sessionKey);
      }
      group.Connection.A(0, "Session granted");
    }
    [ClusterCommandProcessor.ComponentBase.Command("client-logout")]
    void LogoutClients(CommandGroup group) {
      Enqueue(group);
      ClusterCommand command = group.Connection;
      List<uint> clientIds = new List<uint>();
      if (command.ann.d().Count < 1) throw new Exception("Invalid parameters to client-logout command");
      foreach (string item in command.ann.d()[0].Split(',')) {
        if (string.IsNullOrEmpty(item)) continue;
        uint clientId;
        if (!uint.TryParse(item, out clientId)) throw new Exception("Invalid parameters to client-logout command");
        clientIds.Add(clientId);
      }
      lock (syncRoot) {
        foreach (uint clientId in clientIds) UnregisterRemoteSession(group.Context.dmk, clientId);
      }
      command.A(0, "Client(s) logged out");
    }
    /// <summary>
    /// Removes one grant from both tables and prunes containers that become empty. It returns false
    /// when the node and id pair was never recorded.
    /// </summary>
    bool UnregisterRemoteSession(string nodeName, uint clientId) {
      HashSet<string> userSessions;
      Dictionary<uint, string> nodeSessions;
      string userKey;
      if (!remoteSessionsByNode.TryGetValue(nodeName, out nodeSessions) || !nodeSessions.TryGetValue(clientId, out userKey)) return false;
      string sessionKey = string.Format("{0}:{1}", nodeName, clientId);
      if (!remoteSessionsByUser.TryGetValue(userKey, out userSessions) || !userSessions.Remove(sessionKey)) {
        Trace.Assert(false);
        return false;
      }
      nodeSessions.Remove(clientId);
      if (nodeSessions.Count == 0) remoteSessionsByNode.Remove(nodeName);
      if (userSessions.Count == 0) remoteSessionsByUser.Remove(userKey);
      return true;
    }
    /// <summary>
    /// Checks that each name being added exists as a user or, with isGroup, as a group. Removal
    /// entries are not checked, and "+name:port" is reduced to name before the lookup.
    /// </summary>
    void ValidateMembers(string members, bool isGroup, ClusterManager config) {
      foreach (string item in members.Split(',')) {
        if (string.IsNullOrEmpty(item) || item[0] == '-') continue;
        string name = item.TrimStart('+').Split(':')[0];
        ClusterManager.UserEntry user;
        if (!isGroup && !config.A(name, out user)) throw new CommandException("Client '{0}' does not exist", name);
        ClusterManager.GroupEntry groupEntry;
        if (isGroup && !config.A(name, out groupEntry)) throw new CommandException("Group '{0}' does not exist", name);
      }
    }
    /// <summary>
    /// Runs ScheduleMessage once for each distinct existing user named in a member list, ignoring
    /// +/- prefixes and case. Unknown names are skipped because ValidateMembers has already
    /// rejected them where that matters.
    /// </summary>
    void ScheduleUsers(string members, CommandGroup group, AccessFlags access, ClusterManager config) {
      HashSet<string> seen = new HashSet<string>();
      foreach (string item in members.Split(',')) {
        string name = item.ToLower().Trim();
        if (string.IsNullOrEmpty(name)) continue;
        if (name[0] == '-' || name[0] == '+') {
          name = name.Substring(1);
          if (string.IsNullOrEmpty(name)) continue;
        }
        if (seen.Add(name)) {
          ClusterManager.UserEntry user;
          if (config.A(name, out user)) ScheduleMessage(user, group, AccessFlags.C, config, false);
        }
      }
    }
    /// <summary>
    /// Same as ScheduleUsers, but for group names, which are compared in upper case.
    /// </summary>
    void ScheduleGroups(string members, CommandGroup group, AccessFlags access, ClusterManager config) {
      HashSet<string> seen = new HashSet<string>();
      foreach (string item in members.Split(',')) {
        string name = item.ToUpper().Trim();
        if (string.IsNullOrEmpty(name)) continue;
        if (name[0] == '-' || name[0] == '+') {
          name = name.Substring(1);
          if (string.IsNullOrEmpty(name)) continue;
        }
        if (seen.Add(name)) {
          ClusterManager.GroupEntry groupEntry;
          if (config.A(name, out groupEntry)) ScheduleMessage(groupEntry, group, AccessFlags.C, config, false);
        }
      }
    }
    /// <summary>
    /// Rewrites a member list into explicit form for add or remove commands. Adding
    /// "alice:80,+carol:90" gives "+alice:80,carol:90", since an unsigned name is still an addition
    /// in TunnelMemberSpec. Removing "alice" gives "-alice". A sign that goes against the direction
    /// of the command is rejected.
    /// </summary>
    string NormalizeMembers(string members, bool removing) {
      List<string> items = new List<string>();
      foreach (string item in members.Split(',')) {
        if (string.IsNullOrEmpty(item)) continue;
        switch (item[0]) {
          case '+':
            if (removing) throw new CommandException("Refusing to add entries");
            items.Add(item.Substring(1));
            break;
          case '-':
            if (!removing) throw new CommandException("Refusing to remove entries");
            items.Add(item);
            break;
          default:
            items.Add((removing ? "-" : "+") + item);
            break;
        }
      }
      return string.Join(",", items);
    }
    [ClusterCommandProcessor.ComponentBase.Command("add-tunnel-clients")]
    [ClusterCommandProcessor.ComponentBase.Command("update-tunnel-clients")]
    [ClusterCommandProcessor.ComponentBase.Command("remove-tunnel-clients")]
    void UpdateTunnelClients(CommandGroup group) {
      if (group.Connection.ann.d().Count < 1) throw new CommandException("Invalid parameters");
      string tunnelName = group.Connection.ann.d()[0].ToUpper();
      string users = group.Connection.ann.d().Count > 1 ? group.Connection.ann.d()[1] : "";
      string groups = group.Connection.ann.d().Count > 2 ? group.Connection.ann.d()[2] : "";
      ClusterManager config = GetAccessChecker();
      switch (group.Connection.ann.c()) {
        case "add-tunnel-clients":
          users = NormalizeMembers(users, false);
          groups = NormalizeMembers(groups, false);
          ValidateMembers(users, false, config);
          ValidateMembers(groups, true, config);
          break;
        case "update-tunnel-clients":
          ValidateMembers(users, false, config);
          ValidateMembers(groups, true, config);
          break;
        case "remove-tunnel-clients":
          users = NormalizeMembers(users, true);
          groups = NormalizeMembers(groups, true);
          break;
      }
      List<Condition> locks = new List<Condition>(new Condition[] { LockKeys.dix, LockKeys.f, LockKeys.F});
      // When Invoke returns false, the method returns without replying.
      if (!Invoke(group, locks)) {
        return;
      }
      Notify(group);
      ReleaseLocks();
      List<PluginManifest> vhosts = QueryVhosts(group.Context);
      SetVersion(vhosts, ClusterCommandProcessor.chq, null);
      config = GetAccessChecker();
      ClusterManager.Tunnel tunnel;
      if (!config.A(tunnelName, out tunnel)) throw new CommandException("Unknown tunnel '{0}'", tunnelName);
      ScheduleMessage(tunnel, group, AccessFlags.C, config, false);
      ScheduleUsers(users, group, AccessFlags.a, config);
      ScheduleGroups(groups, group, AccessFlags.a, config);
      CommandMessage update = new CommandMessage();
      update.A("update-tunnel-clients");
      update.d().Add(tunnelName);
      update.d().Add(users);
      update.d().Add(groups);
      update.A(GuidFormatter.a(group.Connection.ann.G()));
      DependentCommandIssuer issuer = new DependentCommandIssuer(group, true);
      Job job = CreateNode(update, false, null);
      issuer.AddCommand(job, null);
      issuer.Start();
      issuer.Wait(-1, false);
      Publish(issuer, null);
      group.Connection.A(0, "Tunnel configuration updated");
    }
    [ClusterCommandProcessor.ComponentBase.Command("add-client")]
    [ClusterCommandProcessor.ComponentBase.Command("update-client")]
    [ClusterCommandProcessor.ComponentBase.Command("remove-client")]
    void UpdateClient(CommandGroup group) {
      // Fields are the user name, then an optional password, description, session limit and group
      // changes, in that order. The name must pass ClusterManager.c. Remove is carried as an
      // update whose password field is "del".
      CommandMessage message = group.Connection.ann;
      if (message.d().Count < 1 || !ClusterManager.c(message.d()[0])) throw new CommandException("Invalid parameters");
      if (!Invoke(group, new object[] { new Condition[] { LockKeys.dix, LockKeys.F, LockKeys.f } })) {
        return;
      }
      Notify(group);
      ReleaseLocks();
      string password = null;
      if (message.d().Count > 1) {
        password = message.d()[1];
        Credential credential;
        // "*" and text that already parses as a Credential pass through unchanged. Any other
        // non-empty value goes through ArgumentParser.C, ignoring its failures, and is stored as a
        // new Credential's string form. An empty value is forwarded as it is.
        if (password == "*" || Credential.A(password, out credential)) {//Passthru
        } else {//Defaulting or auto
          if (!string.IsNullOrEmpty(message.d()[1])) {
            try { password = ArgumentParser.C(password); } catch { }
            credential = new Credential(password, null, null);
            password = credential.ToString();
          }
        }
      }
      CommandMessage update = new CommandMessage();
      update.A("update-client");
      update.A(GuidFormatter.a(message.G()));
      update.d().Add(message.d()[0]);
      ClusterManager config = GetAccessChecker();
      ClusterManager.UserEntry user;
      switch (message.c()) {
        case "add-client":
          if (config.A(message.d()[0], out user)) throw new CommandException("Client already exists");
          ScheduleVhostCommand("clients", group, AccessFlags.C, config);
          // Without a password field, none of the later fields are forwarded, because the update
          // is positional.
          if (password != null) {
            update.d().Add(password);
            for (int index = 2; index < message.d().Count; index++)
              update.d().Add(message.d()[index]);
          }
          break;
        case "update-client":
          if (!config.A(message.d()[0], out user)) throw new CommandException("Client does not exist");
          ScheduleMessage(user, group, AccessFlags.Modify, config, false);
          if (password != null) {
            update.d().Add(password);
            for (int index = 2; index < message.d().Count; index++)
              update.d().Add(message.d()[index]);
          }
          break;
        case "remove-client":
          if (!config.A(message.d()[0], out user)) throw new CommandException("Client does not exist");
          ScheduleMessage(user, group, AccessFlags.Modify, config, false);
          update.d().Add("del");
          break;
        default: throw new Exception("Unexpected command " + message.c());
      }
      // Field 4 is the group change list, and each group it names is scheduled for access
      // checking.
      if (update.d().Count > 4) ScheduleGroups(update.d()[4], group, AccessFlags.C, config);
      DependentCommandIssuer issuer = new DependentCommandIssuer(group, true);
      issuer.AddCommand(CreateNode(update, false, null), null);
      issuer.Start();
      issuer.Wait(-1, false);
      Publish(issuer, null);
      group.Connection.A(0, "Client Updated");
    }
    [ClusterCommandProcessor.ComponentBase.Command("add-client-group")]
    [ClusterCommandProcessor.ComponentBase.Command("update-client-group")]
    [ClusterCommandProcessor.ComponentBase.Command("remove-client-group")]
    void UpdateClientGroup(CommandGroup group) {
      // Fields are the group name, then an optional user change list and a description. Remove is
      // sent as the special user list "-*", which ApplyGroupUpdate treats as deletion.
      CommandMessage message = group.Connection.ann;
      if (message.d().Count < 1 || !ClusterManager.c(message.d()[0])) throw new CommandException("Invalid parameters");
      if (!Invoke(group, new object[] { new Condition[] { LockKeys.dix, LockKeys.F, LockKeys.f } })) {
        return;
      }
      Notify(group);
      ReleaseLocks();
      CommandMessage update = new CommandMessage();
      update.A("update-client-group");
      update.A(GuidFormatter.a(message.G()));
      update.d().Add(message.d()[0]);
      ClusterManager config = GetAccessChecker();
      ClusterManager.GroupEntry groupEntry;
      switch (message.c()) {
        case "add-client-group":
          if (config.A(message.d()[0], out groupEntry)) throw new CommandException("Client group already exists");
          ScheduleVhostCommand("clients", group, AccessFlags.C, config);
          for (int index = 1; index < message.d().Count; index++)
            update.d().Add(message.d()[index]);
          break;
        case "update-client-group":
          if (!config.A(message.d()[0], out groupEntry)) throw new CommandException("Client group does not exist");
          ScheduleMessage(groupEntry, group, AccessFlags.C, config, false);
          for (int index = 1; index < message.d().Count; index++)
            update.d().Add(message.d()[index]);
          break;
        case "remove-client-group":
          if (!config.A(message.d()[0], out groupEntry)) throw new CommandException("Client group does not exist");
          ScheduleVhostCommand("clients", group, AccessFlags.C, config);
          ScheduleMessage(groupEntry, group, AccessFlags.C, config, false);
          update.d().Add("-*");
          break;
        default: throw new Exception("Unexpected command " + message.c());
      }
      DependentCommandIssuer issuer = new DependentCommandIssuer(group, true);
      issuer.AddCommand(CreateNode(update, false, null), null);
      issuer.Start();
      issuer.Wait(-1, false);
      Publish(issuer, null);
      group.Connection.A(0, "Group Updated");
    }

    //Remote configuration interface
    [ClusterCommandProcessor.ComponentBase.Command("cluster-get-client-limit")]
    void GetClusterClientLimit(CommandGroup group) {
      Report(group);
    }

    [CommandModule.Hook(ActionKind.c)]
    void CollectSyncCommands(string nodeName, List<ClusterCommand> commands) {
      CommandMessage message = null;
      lock (syncRoot) {
        foreach (ClientSession session in sessions.Values) {
          if (!session.IsAuthorized) continue;
          if (message == null) {
            message = new CommandMessage();
            message.A("sync-client-sessions");
          }
          message.d().Add(string.Format("{0},{1}", session.ClientId, session.UserName));
          if (message.d().Count >= 256) {//Stay below packet limit
            ClusterCommand command = new ClusterCommand(message);
            Reject(command, nodeName);
            commands.Add(command);
            message = null;
          }
        }
      }
      if (message != null) {
        ClusterCommand command = new ClusterCommand(message);
        Reject(command, nodeName);
        commands.Add(command);
      }
    }

    [CommandModule.Hook(ActionKind.d)]
    void OnConfigChanged(CommandMessage message, ClusterManager config, object change) {
      if (message.d().Count < 1 || string.IsNullOrEmpty(message.d()[0]) || message.d()[0].Equals("dxcluster", StringComparison.OrdinalIgnoreCase)) {
        RefreshHubInfo();
        UpdateAdvisory(config);
      }
      if (message.d().Count < 1 || string.IsNullOrEmpty(message.d()[0]) || message.d()[0].Equals("dxvhost", StringComparison.OrdinalIgnoreCase)) {
        if (change != null) {
          ConfigUpdate update = change as ConfigUpdate;
          if (update != null) ApplyConfigUpdate(config, update);
        } else if (message.d().Count < 2 || string.IsNullOrEmpty(message.d()[1])) ApplyConfigUpdate(config, null);
      }
    }

    [CommandModule.Hook(ActionKind.E)]
    void OnSettingsChanged(ClusterManager config) {
      int timeout = 0;
      string value;
      if (config.bom.TryGetValue("timeout.clientlogin", out value)) int.TryParse(value, out timeout);
      if (timeout <= 0) timeout = 14;
      maxAuthAttempts = (timeout * 1000 + RetryIntervalMs - 1) / RetryIntervalMs;
    }

    [CommandModule.Hook(ActionBinding.A)]
    void LoadClientLimit() {
      int limit = 0;
      string setting = GetSetting("ClusterClients");
      if (!string.IsNullOrEmpty(setting)) int.TryParse(GetSetting("ClusterClients"), out limit);
      SetClientLimit(limit);
    }

    //Cluster master command interface
    [CommandModule.Command("sync-client-sessions", IsSyncCommand = true)]
    void SyncClientSessions(ClusterCommand command, string peer, CommandContext context) {
      if (context != null) throw new UnauthorizedAccessException();
      lock (syncRoot) {
        PluginManifest self = null;
        PluginManifest other = null;
        if (!TryGetVhost(((CommandModule)this).NodeName(), out self)) throw new Exception("Cluster member info for self not present");
        if (!self.IsDebug || !TryGetVhost(peer, out other) || other.IsLocked) throw new Exception(string.Format("Received sync-client-sessions from peer {0} in inappropriate state", peer));
        foreach (string line in command.ann.d()) {
          int separator = line.IndexOf(',');
          uint clientId;
          if (separator < 0 || !uint.TryParse(line.Substring(0, separator), out clientId)) {
            LogException(new Exception(string.Format("Malformed line to sync-client-sessions from {0}: {1}", peer, line)));
            continue;
          }
          string userName = line.Substring(separator + 1);
          RegisterRemoteSession(peer, clientId, userName);
        }
      }
      command.A(0, "Sessions synchronized");
    }

    [CommandModule.Command("get-client-connections")]
    void GetLocalClientConnections(ClusterCommand request) {
      string userFilter = null;
      bool includeTunnels = false;
      if (request.ann.d().Count > 1) {
        if (!string.IsNullOrEmpty(request.ann.d()[1])) userFilter = request.ann.d()[1];
        if (request.ann.d().Count > 2) {
          if (!string.IsNullOrEmpty(request.ann.d()[2])) includeTunnels = ArgumentParser.c(request.ann.d()[2]);
        }
      }
      ClusterCommand.MonitorCallback callback = (sender, reply) => {
        request.A(Thread.CurrentThread);
        try {
          // Parse errors in the info reply are logged and only remove the raddr attributes; the
          // client list is still produced.
          Dictionary<uint, string> addresses = new Dictionary<uint, string>();
          try {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reply.d()[0]);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
              XmlElement element = node as XmlElement;
              if (element == null || element.Name != "client") continue;
              uint clientId;
              if (element.HasAttribute("id") && uint.TryParse(element.GetAttribute("id"), out clientId) && element.HasAttribute("raddr")) {
                if (addresses.ContainsKey(clientId)) continue;//Shouldn't happen, but just in case
                addresses.Add(clientId, element.GetAttribute("raddr"));
              }
            }
          } catch (XmlException ex) {
            LogException(ex);
          }
          StringBuilder output = new StringBuilder();
          using (XmlWriter writer = XmlWriter.Create(output)) {
            writer.WriteStartElement("clients");
            lock (syncRoot) {
              foreach (ClientSession session in sessions.Values) {
                if (!string.IsNullOrEmpty(userFilter)) {
                  if (!session.IsLoggedIn()) {
                    // A non-empty filter other than "!" never matches a session that is not logged
                    // in, and "!" never matches a logged-in one, because no user key equals "!".
                    if (userFilter != "!") continue;
                  } else if (!userFilter.Equals(session.UserKey, StringComparison.OrdinalIgnoreCase)) continue;
                }
                writer.WriteStartElement("client");
                writer.WriteAttributeString("id", session.ClientId.ToString());
                if (session.IsLoggedIn()) writer.WriteAttributeString("user", session.UserName);
                string address;
                if (addresses.TryGetValue(session.ClientId, out address)) writer.WriteAttributeString("raddr", address);
                if (session.ControlToken != 0) writer.WriteAttributeString("ctrl", string.Format("{0:X}", session.ControlToken));
                if (includeTunnels) {
                  foreach (TunnelMapping mapping in session.TunnelsByName.Values) {
                    writer.WriteStartElement("map");
                    writer.WriteAttributeString("tun", mapping.TunnelName);
                    writer.WriteAttributeString("port", mapping.ListenPort.ToString());
                    writer.WriteAttributeString("dfl", FormatEndpoints(mapping.ListenEndpoints));
                    writer.WriteEndElement();
                  }
                }
                writer.WriteEndElement();
              }
            }
            writer.WriteEndElement();
          }
          request.A(0, output.ToString());
        } catch (Exception ex) {
          LogException(ex);
          if (request.B()) request.A(1, ex.Message);
        }
      };
      ClusterCommand query = Find("client-getinfo-xml", string.IsNullOrEmpty(userFilter) ? "" : userFilter);
      request.A((Thread)null);//Release executing thread while waiting
      if (!query.D(callback)) {
        request.A(Thread.CurrentThread);
        callback(query, query.ant);
      }
    }

    /// <summary>
    /// Adds or removes one name in the group's comma-separated &lt;members&gt; text, comparing
    /// case-insensitively, and returns whether anything changed. For example, removing "bob" from
    /// "alice, Bob" leaves "alice". Creating a missing members element for an addition also counts
    /// as a change.
    /// </summary>
    static bool UpdateMembership(string userName, bool add, XmlElement groupElement) {
      bool changed = false;
      XmlElement members = null;
      foreach (XmlNode node in groupElement.ChildNodes) {
        XmlElement element = node as XmlElement;
        if (element == null || element.Name != "members") continue;
        members = element;
        break;
      }
      if (members == null) {
        if (!add) return false;//Removal operation, but user not a member
        members = groupElement.OwnerDocument.CreateElement("members");
        groupElement.AppendChild(members);
        changed = true;
      }
      bool isMember = false;
      foreach (string item in members.InnerText.Split(',')) {
        string name = item.Trim();
        if (name.Equals(userName, StringComparison.OrdinalIgnoreCase)) {
          isMember = true;
          break;
        }
      }
      if (!add & isMember) {
        List<string> remaining = new List<string>();
        foreach (string item in members.InnerText.Split(',')) {
          string name = item.Trim();
          if (!name.Equals(userName, StringComparison.OrdinalIgnoreCase)) remaining.Add(name);
        }
        members.InnerText = string.Join(",", remaining);
        changed = true;
      } else if (add && !isMember) {
        if (string.IsNullOrWhiteSpace(members.InnerText)) members.InnerText = userName;
        else members.InnerText = members.InnerText + "," + userName;
        changed = true;
      }
      return changed;
    }

    [CommandModule.Command("update-client")]
    void ApplyClientUpdate(ClusterCommand command) {
      if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");
      string userName = command.ann.d()[0];
      string password = null;//Password
      string description = null;//Description
      bool hasMaxSessions = false;
      int maxSessions = -1;//Count
      HashSet<string> addGroups = null;
      HashSet<string> removeGroups = null;
      if (command.ann.d().Count > 1) {
        if (!string.IsNullOrEmpty(command.ann.d()[1])) password = command.ann.d()[1];
        if (command.ann.d().Count > 2) {
          if (!string.IsNullOrEmpty(command.ann.d()[2])) description = command.ann.d()[2];
          if (command.ann.d().Count > 3) {
            if (!string.IsNullOrEmpty(command.ann.d()[3])) {
              if (!int.TryParse(command.ann.d()[3], out maxSessions)) throw new CommandException("Invalid parameters");
              hasMaxSessions = true;
            }
            if (command.ann.d().Count > 4) {
              addGroups = new HashSet<string>();
              removeGroups = new HashSet<string>();
              foreach (string item in command.ann.d()[4].Split(',')) {
                string name = item.ToUpper().Trim();
                if (string.IsNullOrEmpty(name)) continue;
                if (name[0] == '-') {
                  name = name.Substring(1);
                  if (!string.IsNullOrEmpty(name)) {
                    removeGroups.Add(name);
                    addGroups.Remove(name);
                  }
                } else {
                  if (name[0] == '+') {
                    name = name.Substring(1);
                    if (string.IsNullOrEmpty(name)) continue;
                  }
                  addGroups.Add(name);
                  removeGroups.Remove(name);
                }
              }
            }
          }
        }
      }

      bool deleting = password == "del";//Deleting the user affects groups too
      if (!deleting && !ClusterManager.c(userName)) throw new CommandException("Invalid user name");

      // When TryAcquireDefault fails, the method returns without replying.
      if (!((CommandModule)this).TryAcquireDefault()) return;
      using (IXmlSink sink = GetContext()) {
        XmlDocument doc = new XmlDocument();
        sink.A(doc);
        bool dirty = false;//Dirty flag
        XmlElement clients = (XmlElement)doc.DocumentElement.SelectSingleNode("clients");
        if (!deleting && clients == null) {
          clients = doc.CreateElement("clients");
          doc.DocumentElement.AppendChild(clients);
          dirty = true;
        }
        List<XmlElement> obsolete = new List<XmlElement>();//Duplicates
        XmlElement client = null;
        if (clients != null) {
          foreach (XmlNode node in clients.ChildNodes) {
            XmlElement element = node as XmlElement;
            if (element == null || element.Name != "client" || !element.HasAttribute("user")) continue;
            string existingName = element.GetAttribute("user");
            // The first matching client element wins and its stored spelling becomes userName.
            // Later matches are queued for removal as duplicates.
            if (userName.Equals(existingName, StringComparison.OrdinalIgnoreCase)) {
              if (client == null) {
                client = element;
                userName = existingName;
              } else obsolete.Add(element);
            }
          }
        }
        List<string> changedGroups = new List<string>();//Changed groups
        // Deletion removes the client element, its membership in every group, and every tunnel
        // entry for the user. Groups themselves are kept even when they become empty.
        if (deleting) {
          if (client != null) {
            obsolete.Add(client);
          }
          if (clients != null) {
            foreach (XmlNode node in clients.ChildNodes) {
              XmlElement groupElement = node as XmlElement;
              if (groupElement == null || groupElement.Name != "group" || !groupElement.HasAttribute("name")) continue;
              if (UpdateMembership(userName, false, groupElement)) {
                changedGroups.Add(groupElement.GetAttribute("name"));
                dirty = true;
              }
            }
          }
          XmlElement tunnels = (XmlElement)doc.DocumentElement.SelectSingleNode("tunnels");
          if (tunnels != null) {
            foreach (XmlNode tunnelNode in tunnels.ChildNodes) {
              XmlElement tunnelElement = tunnelNode as XmlElement;
              if (tunnelElement == null || tunnelElement.Name != "tunnel" || !tunnelElement.HasAttribute("name")) continue;
              foreach (XmlNode memberNode in tunnelElement.ChildNodes) {
                XmlElement member = memberNode as XmlElement;
                if (member == null || member.Name != "client" || !member.HasAttribute("user")) continue;
                if (userName.Equals(member.GetAttribute("user"), StringComparison.OrdinalIgnoreCase)) obsolete.Add(member);
              }
            }
          }
        } else {
          if (client == null) {//New
            client = doc.CreateElement("client");
            client.SetAttribute("user", userName);
            clients.AppendChild(client);
            dirty = true;
          }
          if (password != null) {
            if (password == "*") client.RemoveAttribute("pass");
            else client.SetAttribute("pass", password);
            dirty = true;
          }
          if (description != null) {
            client.SetAttribute("desc", description);
            dirty = true;
          }
          if (hasMaxSessions) {
            if (maxSessions < 0) client.RemoveAttribute("max-sessions");
            else client.SetAttribute("max-sessions", maxSessions.ToString());
            dirty = true;
          }
          // Groups named for addition that exist are updated in place. The names left over
          // afterwards are created as new groups with this user as the only member.
          if (addGroups != null) {//Migrate to groups
            foreach (XmlNode node in clients.ChildNodes) {
              XmlElement groupElement = node as XmlElement;
              if (groupElement == null || groupElement.Name != "group" || !groupElement.HasAttribute("name")) continue;
              string groupName = groupElement.GetAttribute("name").ToUpper();
              if (addGroups.Contains(groupName)) {
                addGroups.Remove(groupName);
                if (UpdateMembership(userName, true, groupElement)) {
                  dirty = true;
                  changedGroups.Add(groupName);
                }
              } else if (removeGroups.Contains(groupName)) {
                if (UpdateMembership(userName, false, groupElement)) {
                  dirty = true;
                  changedGroups.Add(groupName);
                }
              }
            }
            foreach (string groupName in addGroups) {//Create new groups
              XmlElement groupElement = doc.CreateElement("group");
              groupElement.SetAttribute("name", groupName);
              clients.AppendChild(groupElement);

              XmlElement members = doc.CreateElement("members");
              groupElement.AppendChild(members);
              members.InnerText = userName;
              dirty = true;
              changedGroups.Add(groupName);
            }
          }
        }
        foreach (XmlElement element in obsolete) {//Nuke duplicates
          element.ParentNode.RemoveChild(element);
          dirty = true;
        }
        if (dirty) Store(sink, doc, "clients", true, ConfigUpdate.A(userName, changedGroups));
      }
      command.A(0, "Client configuration updated");
    }
    [CommandModule.Command("update-client-group")]
    void ApplyGroupUpdate(ClusterCommand command) {
      if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");
      string groupName = command.ann.d()[0].ToUpper();
      if (string.IsNullOrEmpty(groupName)) throw new CommandException("Invalid parameters");
      HashSet<string> addUsers = null;
      HashSet<string> removeUsers = null;
      List<string> changedUsers = null;
      List<string> changedTunnels = null;
      string description = null;
      bool deleting = false;
      if (command.ann.d().Count > 1) {
        if (command.ann.d()[1] == "-*") deleting = true;
        else {
          addUsers = new HashSet<string>();
          removeUsers = new HashSet<string>();
          foreach (string item in command.ann.d()[1].Split(',')) {
            string name = item.Trim().ToLower();
            if (string.IsNullOrEmpty(name)) continue;
            if (name[0] == '-') {
              name = name.Substring(1);
              if (!string.IsNullOrEmpty(name)) {
                removeUsers.Add(name);
                addUsers.Remove(name);
              }
            } else {
              if (name[0] == '+') {
                name = name.Substring(1);
                if (string.IsNullOrEmpty(name)) continue;
              }
              addUsers.Add(name);
              removeUsers.Remove(name);
            }
          }
        }
        if (command.ann.d().Count > 2) {
          if (!string.IsNullOrEmpty(command.ann.d()[2])) description = command.ann.d()[2];
        }
      }

      if (!((CommandModule)this).TryAcquireDefault()) return;
      using (IXmlSink sink = GetContext()) {
        XmlDocument doc = new XmlDocument();
        sink.A(doc);
        bool dirty = false;//Dirty flag
        XmlElement clients = (XmlElement)doc.DocumentElement.SelectSingleNode("clients");
        if (!deleting && clients == null) {
          clients = doc.CreateElement("clients");
          doc.DocumentElement.AppendChild(clients);
          dirty = true;
        }
        HashSet<string> existingUsers = new HashSet<string>();
        List<XmlElement> obsolete = new List<XmlElement>();//Duplicates
        XmlElement groupElement = null;
        if (clients != null) {
          foreach (XmlNode node in clients.ChildNodes) {
            XmlElement element = node as XmlElement;
            if (element == null) continue;
            if (element.Name == "group" && element.HasAttribute("name") && element.GetAttribute("name").Equals(groupName, StringComparison.OrdinalIgnoreCase)) {
              if (groupElement == null) groupElement = element;
              else obsolete.Add(element);
            } else if (addUsers != null && element.Name == "client" && element.HasAttribute("user")) {
              string userName = element.GetAttribute("user");
              // Only users that have a client element are added, using its stored spelling. Names
              // in addUsers without an element are silently left out.
              if (addUsers.Remove(userName.ToLower())) existingUsers.Add(userName);
            }
          }
        }
        changedUsers = new List<string>();//Changed users
        // Deletion lists the former members as changed users and removes every tunnel entry for
        // the group, recording those tunnels as changed.
        if (deleting) {
          if (groupElement != null) {
            obsolete.Add(groupElement);
            foreach (XmlNode node in groupElement.ChildNodes) {
              XmlElement members = node as XmlElement;
              if (members == null || members.Name != "members") continue;
              foreach (string item in members.InnerText.Split(',')) {
                string name = item.Trim();
                if (!string.IsNullOrEmpty(name)) changedUsers.Add(name);
              }
            }
          }
          changedTunnels = new List<string>();//Changed tunnels
          XmlElement tunnels = (XmlElement)doc.DocumentElement.SelectSingleNode("tunnels");
          if (tunnels != null) {
            foreach (XmlNode tunnelNode in tunnels.ChildNodes) {
              XmlElement tunnelElement = tunnelNode as XmlElement;
              if (tunnelElement == null || tunnelElement.Name != "tunnel" || !tunnelElement.HasAttribute("name")) continue;
              string tunnelName = tunnelElement.GetAttribute("name");
              if (string.IsNullOrEmpty(tunnelName)) continue;
              bool affected = false;
              foreach (XmlNode memberNode in tunnelElement.ChildNodes) {
                XmlElement member = memberNode as XmlElement;
                if (member == null || member.Name != "client" || !member.HasAttribute("group")) continue;
                if (member.GetAttribute("group").Equals(groupName, StringComparison.OrdinalIgnoreCase)) {
                  obsolete.Add(member);
                  affected = true;
                }
              }
              if (affected) changedTunnels.Add(tunnelName);
            }
          }
        } else {
          if (groupElement == null) {//New
            groupElement = doc.CreateElement("group");
            groupElement.SetAttribute("name", groupName);
            clients.AppendChild(groupElement);
            dirty = true;
          }
          // The description attribute is written only when its value differs from the stored one,
          // so repeating the same text does not mark the document dirty.
          if (description != null) {
            if (!groupElement.HasAttribute("desc")) {
              if (!string.IsNullOrEmpty(description)) {
                groupElement.SetAttribute("desc", description);
                dirty = true;
              }
            } else {
              string currentDescription = groupElement.GetAttribute("desc");
              if (description != currentDescription) {
                if (string.IsNullOrEmpty(description)) groupElement.RemoveAttribute("desc");
                else groupElement.SetAttribute("desc", description);
                dirty = true;
              }
            }
          }
          if (addUsers != null) {
            foreach (string userName in existingUsers) if (UpdateMembership(userName, true, groupElement)) {
              changedUsers.Add(userName);//Add
              dirty = true;
            }
            foreach (string userName in removeUsers) if (UpdateMembership(userName, false, groupElement)) {
              changedUsers.Add(userName);//Remove
              dirty = true;
            }
          }
        }
        foreach (XmlElement element in obsolete) {//Nuke duplicates
          element.ParentNode.RemoveChild(element);//May or may not be the group element itself
          dirty = true;
        }
        if (dirty) Store(sink, doc, "clients", true, ConfigUpdate.a(groupName, changedUsers, changedTunnels));
      }
      command.A(0, "Client group updated");
    }
    [CommandModule.Command("update-tunnel-clients")]
    void ApplyTunnelClients(ClusterCommand command) {
      List<TunnelMemberSpec> userSpecs = new List<TunnelMemberSpec>();//Target
      List<TunnelMemberSpec> groupSpecs = new List<TunnelMemberSpec>();//Listeners
      if (command.ann.d().Count < 1) throw new CommandException("Invalid parameters");
      string tunnelName = command.ann.d()[0].ToUpper();
      if (command.ann.d().Count > 1) {
        userSpecs = TunnelMemberSpec.ParseMembers(command.ann.d()[1]);
        if (command.ann.d().Count > 2) groupSpecs = TunnelMemberSpec.ParseMembers(command.ann.d()[2]);
      }
      if (!((CommandModule)this).TryAcquireDefault()) return;
      using (IXmlSink sink = GetContext()) {
        XmlDocument doc = new XmlDocument();
        sink.A(doc);
        bool dirty = false;//Dirty flag
        List<XmlElement> obsolete = new List<XmlElement>();//Duplicates
        XmlElement tunnelElement = null;
        XmlElement tunnels = (XmlElement)doc.DocumentElement.SelectSingleNode("tunnels");
        if (tunnels != null) {
          foreach (XmlNode node in tunnels.ChildNodes) {
            XmlElement element = node as XmlElement;
            if (element == null || element.Name != "tunnel" || !element.HasAttribute("name")) continue;
            if (element.GetAttribute("name").Equals(tunnelName, StringComparison.OrdinalIgnoreCase)) {
              if (tunnelElement == null) tunnelElement = element;
              else obsolete.Add(element);
            }
          }
        }
        // The tunnel must already exist. Duplicate tunnel elements found during the scan are
        // removed along with any other obsolete entries.
        if (tunnelElement == null) throw new CommandException("Tunnel does not exist");
        List<string> users = new List<string>();//Users
        List<string> groups = new List<string>();//Groups
        HashSet<Tuple<string, IPEndPoint>> addedUsers = new HashSet<Tuple<string, IPEndPoint>>();
        HashSet<Tuple<string, IPEndPoint>> removedUsers = new HashSet<Tuple<string, IPEndPoint>>();
        HashSet<string> removedAllUsers = new HashSet<string>();
        foreach (TunnelMemberSpec spec in userSpecs) {
          users.Add(spec.Name);
          if (spec.IsAddition) addedUsers.Add(new Tuple<string, IPEndPoint>(spec.Name.ToLower(), spec.ListenEndpoint));
          else if (spec.ListenEndpoint != null) removedUsers.Add(new Tuple<string, IPEndPoint>(spec.Name.ToLower(), spec.ListenEndpoint));
          else removedAllUsers.Add(spec.Name.ToLower());
        }
        HashSet<Tuple<string, IPEndPoint>> addedGroups = new HashSet<Tuple<string, IPEndPoint>>();
        HashSet<Tuple<string, IPEndPoint>> removedGroups = new HashSet<Tuple<string, IPEndPoint>>();
        HashSet<string> removedAllGroups = new HashSet<string>();
        foreach (TunnelMemberSpec spec in groupSpecs) {
          groups.Add(spec.Name);
          if (spec.IsAddition) addedGroups.Add(new Tuple<string, IPEndPoint>(spec.Name.ToUpper(), spec.ListenEndpoint));
          else if (spec.ListenEndpoint != null) removedGroups.Add(new Tuple<string, IPEndPoint>(spec.Name.ToUpper(), spec.ListenEndpoint));
          else removedAllGroups.Add(spec.Name.ToUpper());
        }
        foreach (XmlNode node in tunnelElement.ChildNodes) {
          XmlElement member = node as XmlElement;
          IPEndPoint listener;
          // Members whose defaultlisten attribute is missing, unparsable or has port 0 are left
          // alone, so they can neither satisfy an addition nor be removed here.
          if (member == null || member.Name != "client" || !member.HasAttribute("defaultlisten") || !ArgumentParser.A(member.GetAttribute("defaultlisten"), out listener, 0) || listener.Port == 0) continue;
          if (member.HasAttribute("user")) {
            Tuple<string, IPEndPoint> entry = new Tuple<string, IPEndPoint>(member.GetAttribute("user").ToLower(), listener);
            // Tuple equality compares both items, and IPEndPoint compares by address and port, so
            // an existing identical entry cancels the pending addition.
            addedUsers.Remove(entry);
            if (removedUsers.Remove(entry) || removedAllUsers.Contains(entry.Item1)) obsolete.Add(member);
          } else if (member.HasAttribute("group")) {
            Tuple<string, IPEndPoint> entry = new Tuple<string, IPEndPoint>(member.GetAttribute("group").ToUpper(), listener);
            addedGroups.Remove(entry);
            if (removedGroups.Remove(entry) || removedAllGroups.Contains(entry.Item1)) obsolete.Add(member);
          }
        }
        foreach (Tuple<string, IPEndPoint> entry in addedUsers) {//New users
          XmlElement member = doc.CreateElement("client");
          member.SetAttribute("user", entry.Item1);
          member.SetAttribute("defaultlisten", entry.Item2.ToString());
          tunnelElement.AppendChild(member);
          dirty = true;
        }
        foreach (Tuple<string, IPEndPoint> entry in addedGroups) {//New groups
          XmlElement member = doc.CreateElement("client");
          member.SetAttribute("group", entry.Item1);
          member.SetAttribute("defaultlisten", entry.Item2.ToString());
          tunnelElement.AppendChild(member);
          dirty = true;
        }
        foreach (XmlElement element in obsolete) {
          element.ParentNode.RemoveChild(element);
          dirty = true;
        }
        // The change record lists the names as given in the command, not their stored spelling.
        if (dirty) Store(sink, doc, "tunnels", true, ConfigUpdate.A(tunnelName, users, groups));
      }
      command.A(0, "Tunnel configuration updated");
    }

    //Local configuration interface
    [CommandModule.ClientCommand("get-clients")]
    void GetClients(ClusterCommand command, CommandContext context) {
      ClusterManager config = GetAccessChecker();
      CheckAccess("clients", context, AccessFlags.a, config);
      using (StringWriter output = new Utf8StringWriter()) {
        using (XmlWriter writer = XmlWriter.Create(output)) {
          config.E(writer, context);
        }
        command.A(0, output.ToString());
      }
    }
    [CommandModule.ClientCommand("get-client-limit")]
    void GetClientLimit(ClusterCommand command) {
      command.A(0, maxClients.ToString());
    }
  }
}
