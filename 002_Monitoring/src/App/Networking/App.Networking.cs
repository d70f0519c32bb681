using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using Monitoring;

#pragma warning disable 1591

namespace App.Networking
{

public class AlertManager
{
  private object syncRoot;
  // All active alerts, keyed to their unique names.
  private Dictionary<string, Packet> alerts;
  // All active alerts submitted by each host, keyed to the alert name.
  private Dictionary<object, Dictionary<string, Packet>> alertsBySource;
  // A map from alert names to the remote hosts that have submitted each one,
  // for all alerts with more than one submitter.
  private Dictionary<string, List<object>> alertSources;
  // A map from alert names to the host that originally submitted that alert.
  // This may not be the same host whose alert is currently displayed, since an
  // earlier alert can become displayed again if the more recent alert is
  // lowered.
  private Dictionary<string, object> alertOwners;
  // Keyed by connection to the host.
  private Dictionary<ProtocolHost, PeerState> peers;

  private AlertHandler alertRaised;
  private AlertChangeHandler alertChanged;
  private StatusHandler statusChanged;

  private string MakeKey(string source, string target, string name) {
    return WebUtility.HtmlEncode(source) + "<" + WebUtility.HtmlEncode(target) + "<" + WebUtility.HtmlEncode(name);
  }

  public IEnumerable<Alert> Alerts {
    get {
      lock(syncRoot) {
        Alert[] result = new Alert[alerts.Count];
        int index = 0;
        foreach(Packet alert in alerts.Values) result[index++] = new Alert(alert);
        return result;
      }
    }
  }

  public delegate void AlertHandler(Alert result);
  public void AddAlertRaised(AlertHandler handler) {
    // Subscribing uses a compare-and-swap loop instead of a lock, retrying if another thread
    // changed the delegate in between.
    AlertHandler current = alertRaised;
    AlertHandler expected;
    do {
      expected = current;
      AlertHandler combined = (AlertHandler)System.Delegate.Combine(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref alertRaised, combined, expected);
    } while ((object)current != (object)expected);
  }

  public void RemoveAlertRaised(AlertHandler handler) {
    AlertHandler current = alertRaised;
    AlertHandler expected;
    do {
      expected = current;
      AlertHandler combined = (AlertHandler)System.Delegate.Remove(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref alertRaised, combined, expected);
    } while ((object)current != (object)expected);
  }

  public delegate void AlertChangeHandler(Alert state, Alert oldState);
  public void AddAlertChanged(AlertChangeHandler handler) {
    AlertChangeHandler current = alertChanged;
    AlertChangeHandler expected;
    do {
      expected = current;
      AlertChangeHandler combined = (AlertChangeHandler)System.Delegate.Combine(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref alertChanged, combined, expected);
    } while ((object)current != (object)expected);
  }

  public void RemoveAlertChanged(AlertChangeHandler handler) {
    AlertChangeHandler current = alertChanged;
    AlertChangeHandler expected;
    do {
      expected = current;
      AlertChangeHandler combined = (AlertChangeHandler)System.Delegate.Remove(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref alertChanged, combined, expected);
    } while ((object)current != (object)expected);
  }

  public delegate void StatusHandler(string notification);
  public void AddStatusChanged(StatusHandler handler) {
    StatusHandler current = statusChanged;
    StatusHandler expected;
    do {
      expected = current;
      StatusHandler combined = (StatusHandler)System.Delegate.Combine(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref statusChanged, combined, expected);
    } while ((object)current != (object)expected);
  }

  public void RemoveStatusChanged(StatusHandler handler) {
    StatusHandler current = statusChanged;
    StatusHandler expected;
    do {
      expected = current;
      StatusHandler combined = (StatusHandler)System.Delegate.Remove(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref statusChanged, combined, expected);
    } while ((object)current != (object)expected);
  }

  public AlertManager() {
    syncRoot = new object();
    alerts = new Dictionary<string, Packet>();
    alertsBySource = new Dictionary<object, Dictionary<string, Packet>>();
    alertSources = new Dictionary<string, List<object>>();
    alertOwners = new Dictionary<string, object>();
    peers = new Dictionary<ProtocolHost, PeerState>();
  }

  public void Reset() {
  }

  private void Log(string message) {
    if(statusChanged != null) statusChanged(message);
  }

  private void OnPacketReceived(Packet packet, ProtocolHost peer) {
    AlertChange change = null;
    // Only packets for which b() is true and whose c() is "alert" are handled; others are ignored
    // without error.
    if(!packet.b() || packet.c() != "alert") return;
    try {
      lock(syncRoot) {
        // Packets from a peer that has been untracked are dropped, so late packets after DropPeer
        // cannot recreate its alerts.
        if(peers.ContainsKey(peer)) change = SetAlert(packet, peer);
      }
    } catch(Exception exception) {
      Log(exception.ToString());
      // Any failure applying a peer's alert logs it and calls C() on that peer, and no change is
      // raised.
      peer.C();
      return;
    }
    // Handlers run outside the lock so they can call back into the manager without deadlocking.
    if(change != null) RaiseChange(change);
  }

  private void OnDisconnected(ProtocolHost peer) {
    Log("Lost connection from " + peer.ToString());
    this.DropPeer(peer);
  }

  // Call without lock held
  private void RaiseChange(AlertChange change) {
    if(alertRaised != null) alertRaised(new Alert(change.Current));
    if(alertChanged != null) alertChanged(new Alert(change.Current), change.Previous == null ? null : new Alert(change.Previous));
  }

  // Call with lock held
  private void TrackPeer(ProtocolHost peer, object owner) {
    PeerState state;
    if(!peers.ContainsKey((peer))) {
      state = new PeerState();
      state.Owner = owner;
      state.Sent = false;
      peers.Add(peer, state);
      // Handlers are attached only on first tracking; a repeated call just updates the owner, so
      // handlers are never doubled.
      peer.A(new ProtocolHost.jw(OnPacketReceived));
      peer.A(new ProtocolHost.jy(OnDisconnected));
    } else {
      state = peers[peer];
      state.Owner = owner;
    }
  }

  // Call with lock held
  private void SendExistingAlerts(ProtocolHost peer) {
    if(!peers.ContainsKey((peer))) ProtocolHost.l();
    // The full set is sent once per peer; the flag is set before sending so a failure part-way
    // does not cause a repeat, and the peer is untracked and the error rethrown.
    if(peers[peer].Sent) return;
    peers[peer].Sent = true;
    try {
      PeerState state = peers[peer];
      foreach(var entry in alerts) {
        object owner = alertOwners[entry.Key];
        Packet alert = entry.Value;
        // Alerts owned by this peer, or by any peer sharing its owner, are not sent back to it.
        if(owner == (object)peer) continue;
        if(owner is ProtocolHost) {
          if(peers.ContainsKey((ProtocolHost)owner)) {
            PeerState ownerState = peers[(ProtocolHost)owner];
            if(ownerState.Owner == state.Owner) continue;
          }
        }
        peer.A(alert);
      }
    } catch {
      UntrackPeer(peer);
      throw;
    }
  }

  // Call with lock held
  private void UntrackPeer(ProtocolHost peer) {
    if(peers.ContainsKey((peer))) {
      peers.Remove(peer);
      peer.a(new ProtocolHost.jw(OnPacketReceived));
      peer.a(new ProtocolHost.jy(OnDisconnected));
    }
  }

  // Call with lock held
  private void Broadcast(Packet alert, object source) {
    // If host is another connection from the same remote endpoint as host,
    // then don't replicate the alert back to there either.
    object owner = source;
    // Peers are grouped by Owner, so an alert is not echoed back through a second connection from
    // the same remote endpoint.
    if (source is ProtocolHost && peers.ContainsKey((ProtocolHost)source)) owner = peers[((ProtocolHost)source)].Owner;
    List<ProtocolHost> failed;
    failed = new List<ProtocolHost>();
    foreach(var entry in peers) {
      ProtocolHost peer = entry.Key;
      // Peers that have not yet been resynced get nothing here; they receive the full set later
      // from SendExistingAlerts.
      if(!entry.Value.Sent || owner == entry.Value.Owner) continue;
      if(source == (object)peer) continue;
      try {
        Log("Sending alert to peer: " + peer.ToString());
        peer.A(alert);
      } catch(SocketException) {
        // Only socket errors drop a peer; removal happens after the loop because the dictionary
        // cannot change while enumerated. Its handlers stay attached.
        failed.Add(peer);   // Disconnected
      }
    }
    foreach(var peer in failed) peers.Remove(peer);
  }

  // Call with lock held
  private IEnumerable<AlertChange> RemoveSource(object source, object owner) {
    // Returns null rather than an empty list when the source has no alerts, so callers check for
    // null before raising changes.
    List<AlertChange> changes = new List<AlertChange>();
    if(!alertsBySource.ContainsKey(source)) return null;
    foreach(var entry in alertsBySource[source]) {
      string key = entry.Key;
      if(alertOwners[key] != source) {
        List<object> sources = alertSources[key];
        sources.Remove(source);
        if(sources.Count == 1) {
          // No need to track multiple hosts, if only one host left.
          alertSources.Remove(key);
        }
      } else {
        // Masked by alternate host
        if(alertSources.ContainsKey(key)) {
          List<object> sources = alertSources[key];
          sources.Remove(source);
          // The first remaining source becomes owner again and its own stored packet is
          // redisplayed and rebroadcast.
          object next = sources.First();
          if(sources.Count == 1) alertSources.Remove(key);
          Packet unmasked = alertsBySource[next][key];
          alerts[key] = unmasked;
          alertOwners[key] = next;
          Broadcast(unmasked, next);
          changes.Add(new AlertChange(unmasked, entry.Value));
        } else {
          // With no other source the alert is cleared: a copy is set to level "0" with text
          // "Source lost" and a file-time stamp in field 5, appended if the packet has only five
          // fields.
          Packet lost = entry.Value.g();
          lost.d()[3] = "0";
          lost.d()[4] = "Source lost";
          string time = DateTime.Now.ToFileTime().ToString();
          if(lost.d().Count <= 5) lost.d().Add(time);
          else lost.d()[5] = time;
          alerts.Remove(key);
          alertOwners.Remove(key);
          // The lost-alert broadcast skips peers under the departed source's owner, since they
          // sent the alert.
          Broadcast(lost, owner);
          changes.Add(new AlertChange(lost, entry.Value));
        }
      }
    }
    // Removing the source only after the loop keeps the enumerated dictionary intact while alerts
    // are reassigned.
    alertsBySource.Remove(source);
    return changes;
  }

  // Call with lock held
  private AlertChange SetAlert(Packet alert, object source) {
    Log("Set alert: " + alert.ToString());
    Packet previous = null;
    // The key joins source, target and name with '<' after HTML-encoding each part, so a '<'
    // inside a part becomes "&lt;" and cannot shift the boundary; ("a<b","c","d") and
    // ("a","b<c","d") give different keys.
    string key = MakeKey(alert.d()[0], alert.d()[1], alert.d()[2]);
    // Field 3 is the level as text; zero means the alert is being lowered or removed, any other
    // value raises or updates it. A non-numeric value throws here before any state is touched.
    int level = Convert.ToInt32(alert.d()[3]);
    Dictionary<string, Packet> submitted;
    if(alertsBySource.ContainsKey((source))) submitted = alertsBySource[source];
    else {
      // A lowering from a source that has never submitted anything is ignored, so no empty
      // per-source dictionary is created for it.
      if(level == 0) {
        Log("No existing record for removed alert, skipping");
        return null;
      }
      submitted = new Dictionary<string, Packet>();
      alertsBySource.Add(source, submitted);
    }
    if(level != 0) {
      if(!submitted.ContainsKey(key)) {
        submitted.Add(key, alert);
        if(!alerts.TryGetValue(key, out previous)) {
          alerts.Add(key, alert);
          alertOwners.Add(key, source);
        } else {
          // A second submitter of an already displayed alert takes over display and ownership. The
          // alternate-source list always starts with the previous owner, so lowering the newer
          // alert can fall back to it.
          List<object> sources;
          if(!alertSources.ContainsKey(key)) {
            sources = new List<object>();
            sources.Add(alertOwners[key]);
            alertSources.Add(key, sources);
          } else {
            sources = alertSources[key];
          }
          sources.Add(source);
          alerts[key] = alert;
          alertOwners[key] = source;
        }
      } else {
        previous = submitted[key].g();
        int previousLevel = Convert.ToInt32(previous.d()[3]);
        // An update with the same level and the same text in field 4 is a no-op: nothing is
        // broadcast and no change is raised, which keeps repeated reports from echoing around the
        // peers.
        if(previousLevel == level && previous.d()[4] == alert.d()[4]) {
          Log("Alert did not change, skipping");
          return null;
        }
        // With an unchanged level only the text is patched in place on the stored packet; the
        // displayed entry is the same object only when this source owns the displayed alert.
        if(previousLevel == level) {
          submitted[key].d()[4] = alert.d()[4];
        } else {
          submitted[key] = alert;
          alerts[key] = alert;
        }
        // Re-raising makes this source the owner even if it was masked by another source's alert.
        if(alertOwners[key] != source) {
          // This host raised an alert raised by someone else already
          alertOwners[key] = source;
        }
      }
    } else {
      if(!submitted.TryGetValue(key, out previous)) {
        Log("No existing record for removed alert, skipping");
        return null;
      }
      // Remove alert from host's submitted alerts
      submitted.Remove(key);
      // If this alert is masking other alerts, then display another one.
      if(alertOwners[key] == source) {
        // There are multiple sources, masked by this host's alert.
        if(alertSources.ContainsKey(key)) {
          List<object> sources = alertSources[key];
          sources.Remove(source);
          // Once a single source remains the alternate list is dropped, so an alertSources entry
          // always holds at least two sources.
          if(sources.Count == 1) alertSources.Remove(key);
          source = sources.First();
          alert = alertsBySource[source][key];
          Packet displayed = alerts[key];
          alerts[key] = alert;
          alertOwners[key] = source;
          int displayedLevel = Convert.ToInt32(displayed.d()[3]);
          int unmaskedLevel = Convert.ToInt32(alert.d()[3]);
          // Don't spam new alerts if same as old alert
          if(displayedLevel == unmaskedLevel && displayed.d()[4] == alert.d()[4]) {
            Log("Alert lowered, but unmasked alert raised by alternate source is identical");
            return null;
          }
        } else {
          // Single source, so just remove it
          alertOwners.Remove(key);
          alerts.Remove(key);
        }
      }
      else {
          // A non-owner lowering an alert it submitted must have been recorded as an alternate
          // source, since owners change on every raise; the list is trimmed like the owner path.
          List<object> sources = alertSources[key];
          sources.Remove(source);
          // If only one source is left, stop tracking multiple sources.
          if(sources.Count == 1) alertSources.Remove(key);
      }
    }
    // The broadcast goes out with the source that is now displayed, so peers sharing that source's
    // owner are skipped.
    Broadcast(alert, source);
    return new AlertChange(alert, previous);
  }

  public void PublishAlert(ProtocolHost peer, object owner) {
    lock(syncRoot) {
      TrackPeer(peer, owner);
      // If A() returns false for the peer, tracking is undone at once under the same lock.
      if(!peer.A()) UntrackPeer(peer);
    }
  }

  public void SetOwnAlert(ProtocolHost peer) {
    this.PublishAlert(peer, (object)peer);
  }

  // Call this method when host has successfully authenticated, to send host
  // existing alerts.
  public void ResyncPeer(ProtocolHost peer) {
    lock(syncRoot) {
      this.SendExistingAlerts(peer);
    }
  }

  public void DropPeer(ProtocolHost peer) {
    IEnumerable<AlertChange> changes;
    lock(syncRoot) {
      object owner = peer;
      // The owner is read before untracking, because UntrackPeer discards the state that holds it.
      if(peers.ContainsKey(peer)) owner = peers[peer].Owner;
      UntrackPeer(peer);
      changes = this.RemoveSource(peer, owner);
    }
    if(changes != null) {
      foreach(var change in changes) RaiseChange(change);
    }
  }

  // Call this method when the local host has established that a remote host
  // peer is no longer communicating. This will clear alerts submitted by
  // that host.
  public void ReleaseSource(object source) {
    IEnumerable<AlertChange> changes;
    lock(syncRoot) {
      changes = this.RemoveSource(source, source);
    }
    if(changes != null) {
      foreach(var change in changes) RaiseChange(change);
    }
  }

  public void PublishLocalAlert(Packet alert, object source) {
    AlertChange change = null;
    // A copy is stored so later changes by the caller do not alter the tracked alert, and A(false)
    // is applied to the copy only.
    Packet copy = alert.g();
    copy.A(false);
    lock(syncRoot) {
      change = SetAlert(copy, source);
    }
    if(change != null) RaiseChange(change);
  }

  private class PeerState {
    public object Owner;
    public bool Sent;

    public PeerState() {
    }
  }

  private class AlertChange {
    public Packet Current, Previous;
    public AlertChange(Packet current, Packet previous) {
      Current = current;
      Previous = previous;
    }
  }
}

public class PeerListener : System.IDisposable
{
  private object syncRoot;
  private bool listening;
  private bool accepting;
  private Socket socket;
  private SocketAsyncEventArgs pendingAccept;
  public delegate void ConnectionHandler(Udp.DisposableResource conn);
  public ConnectionHandler ConnectionAccepted;

  public IPEndPoint LocalEndPoint {
    get {
      return (IPEndPoint)socket.LocalEndPoint;
    }
  }

  public IPAddress LocalAddress {
    get {
      return this.LocalEndPoint.Address;
    }
  }

  public int LocalPort {
    get {
      return this.LocalEndPoint.Port;
    }
  }

  // Initialize only. Doesn't bind.
  public PeerListener() {
    syncRoot = new object();
    listening = false;
  }

  ~PeerListener() {
    DisposeResources(false);
  }

  public PeerListener(ConnectionHandler handler, IPEndPoint endPoint, bool exclusive = true) {
    syncRoot = new object();
    listening = false;
    ConnectionAccepted = handler;
    this.Start(endPoint, exclusive);
  }

  public void Dispose() {
    DisposeResources(true);
    System.GC.SuppressFinalize(this);
  }

  protected virtual void DisposeResources(bool disposing) {
    this.Stop();
    Socket oldSocket = null;
    lock(syncRoot) {
      oldSocket = this.socket;
      socket = null;
    }
    if(oldSocket != null) oldSocket.Dispose();
  }

  // Start listening
  public void Start(IPEndPoint endPoint, bool exclusive = true) {
    lock(syncRoot) {
      socket = ProtocolHost.A(endPoint, exclusive);
      // The backlog of 5 bounds pending connections queued before they are accepted.
      socket.Listen(5);
      listening = true;
      accepting = true;
      BeginAccept();
    }
  }

  public void Stop() {
    lock(syncRoot) {
      if(listening) {
        listening = false;
        socket.Dispose();
      }
    }
    CancelAccept();
  }

  // Initiate new accept asynchronously.
  private void BeginAccept() {
    while(listening && accepting) {
      SocketAsyncEventArgs args = new SocketAsyncEventArgs();
      args.Completed += new EventHandler<SocketAsyncEventArgs>(OnAcceptCompleted);
      // AcceptAsync returning false means it finished synchronously and Completed will not fire,
      // so the handler is called directly and the loop keeps accepting instead of recursing.
      if(!socket.AcceptAsync(args)) OnAcceptCompleted(null, args);
      else {
        pendingAccept = args;
        break;
      }
    }
  }

  private void OnAcceptCompleted(object sender, SocketAsyncEventArgs args) {
    bool reenter = false, synchronous = false;
    Socket listener;
    lock(syncRoot) {
      // A null pending accept marks a synchronous completion, reached while BeginAccept still
      // holds the lock; it is released for the handler and re-entered in finally so the caller's
      // lock stays balanced.
      if(pendingAccept == null) {
        synchronous = true;
        if(listening) {
          System.Threading.Monitor.Exit(syncRoot);
          reenter = true;
        }
      }
      pendingAccept = null;
      listener = socket;
    }
    Udp.DisposableResource connection = null;
    try {
      var accepted = args.AcceptSocket;
      if(listener == null) return;   // Closed or aborted
      if(accepted != null) {
        connection = new Udp.DisposableResource(accepted, null, default(Guid));
        if(listening) {
          try {
            ConnectionAccepted(connection);
            // Clearing the connection hands ownership to the handler; if the handler throws or
            // listening has stopped, finally disposes it.
            connection = null;
          } catch(Exception exception) {
            if(ProtocolHost.aiw != null) ProtocolHost.aiw(exception);
          }
        }
      }
      lock(syncRoot) {
        // Only asynchronous completions restart accepting; synchronous ones return to the loop in
        // BeginAccept.
        if(!synchronous && listening && accepting) BeginAccept();
      }
    } catch(t) {
    } catch(PacketFormatException) {
    } catch(ObjectDisposedException) {
    } catch(Exception exception) {
      if(ProtocolHost.aiw != null) ProtocolHost.aiw(exception);
    } finally {
      if(connection != null) connection.Dispose();
      args.Dispose();
      if(reenter) System.Threading.Monitor.Enter(syncRoot);
    }
  }

  private void CancelAccept() {
    SocketAsyncEventArgs args = null;
    lock(syncRoot) {
      if(accepting) {
        accepting = false;
        args = pendingAccept;
        pendingAccept = null;
      }
    }
    if(args != null) args.Dispose();
  }

  public static bool IsSameEndpoint(ProtocolHost host) {
    IPEndPoint local, remote;
    try {
      if(!(host is Udp.DisposableResource) || !host.I()) return false;
      local = host.J();
      remote = host.j();
      if(local == null || remote == null) return false;
    } catch {
      return false;
    }
    return HostInfo.A(local, remote);
  }
}

// Tracks connections to a set of remote hosts, which is defined by our main
// process. If there's no active connection to one of them, queues up a
// connection.
public class EndpointManager : System.IDisposable
{
  private object syncRoot;
  private Dictionary<string, EndpointState> states;
  private Dictionary<ProtocolHost, string> connectionHosts;
  // All the peer hosts that we would currently like connections to, regardless
  // of whether or not the connections exist.
  private HashSet<string> wantedHostnames;
  private System.Threading.Timer timer;
  private bool updatePending;
  private bool updateRunning;
  private bool disposed;

  // Seconds between attempts to access each endpoint. Should be set before
  // any connections are initiated.
  public int RetryDelaySeconds;

  // Called before replacing an existing connection for a host, to decide
  // whether to replace it. Passed the hostname, and the old and new
  // connections.
  public delegate bool ReplacementDecider(string hostname, ProtocolHost oldConnection, ProtocolHost newConnection);
  public ReplacementDecider ReplacementPolicy;

  public delegate ProtocolHost EndpointFactory(string hostname);

  public EndpointFactory EndpointCreator;

  // Called after a connection has been installed for a host.
  public delegate void EndpointInstalledHandler(string hostname, ProtocolHost new_conn);
  private EndpointInstalledHandler endpointInstalled;
  public void AddEndpointInstalled(EndpointInstalledHandler handler) {
    EndpointInstalledHandler current = endpointInstalled;
    EndpointInstalledHandler expected;
    do {
      expected = current;
      EndpointInstalledHandler combined = (EndpointInstalledHandler)System.Delegate.Combine(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref endpointInstalled, combined, expected);
    } while ((object)current != (object)expected);
  }

  public void RemoveEndpointInstalled(EndpointInstalledHandler handler) {
    EndpointInstalledHandler current = endpointInstalled;
    EndpointInstalledHandler expected;
    do {
      expected = current;
      EndpointInstalledHandler combined = (EndpointInstalledHandler)System.Delegate.Remove(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref endpointInstalled, combined, expected);
    } while ((object)current != (object)expected);
  }

  public delegate void LogHandler(string message);
  private LogHandler logMessage;
  public void AddLogMessage(LogHandler handler) {
    LogHandler current = logMessage;
    LogHandler expected;
    do {
      expected = current;
      LogHandler combined = (LogHandler)System.Delegate.Combine(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref logMessage, combined, expected);
    } while ((object)current != (object)expected);
  }

  public void RemoveLogMessage(LogHandler handler) {
    LogHandler current = logMessage;
    LogHandler expected;
    do {
      expected = current;
      LogHandler combined = (LogHandler)System.Delegate.Remove(expected, handler);
      current = System.Threading.Interlocked.CompareExchange(ref logMessage, combined, expected);
    } while ((object)current != (object)expected);
  }

  public EndpointManager() {
    syncRoot = new object();
    states = new Dictionary<string, EndpointState>();
    connectionHosts = new Dictionary<ProtocolHost, string>();
    wantedHostnames = new HashSet<string>();
    timer = new System.Threading.Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
    updatePending = false;
    updateRunning = false;
    RetryDelaySeconds = 5;
  }

  ~EndpointManager() {
    DisposeEndpoints(false);
  }

  public void Dispose() {
    DisposeEndpoints(true);
    System.GC.SuppressFinalize(this);
  }

  // Close all connections and optionally kill the update timer and wait for
  // it to exit. If disposing is false, does not wait for the timer to exit,
  // so it's merely best-effort.
  protected virtual void DisposeEndpoints(bool disposing) {
    lock(syncRoot) {
      if(disposed) return;
      disposed = true;
      wantedHostnames.Clear();
      updatePending = false;
      if(disposing && timer != null) {
        timer.Change(Timeout.Infinite, Timeout.Infinite);
        while(updateRunning) System.Threading.Monitor.Wait(syncRoot);
        timer.Dispose();
        timer = null;
      }
    }
    while(true) {
      string hostname = null;
      lock(syncRoot) {
        // Purge takes the lock itself, so one host is picked under the lock and purged outside it
        // until none remain.
        if(!states.Any()) break;
        hostname = states.FirstOrDefault().Key;
      }
      this.Purge(hostname);
    }
  }

  private void Log(string message) {
    if(logMessage != null) logMessage(message);
  }

  // Schedule the update timer. Call with lock held.
  private void ScheduleUpdate(int delay) {
    // A zero delay becomes 1 ms because zero would fire immediately on the calling thread's
    // schedule; other delays are seconds.
    timer.Change(delay == 0 ? 1 : delay * 1000, Timeout.Infinite);
    updatePending = true;
  }

  private void OnTimer(object state) {
    int consecutive_failures = 0;
    lock(syncRoot) {
      // Only one update runs at a time; a timer firing during a run just leaves updatePending for
      // the running loop.
      if(updateRunning) return;
      updateRunning = true;
    }
    while(true) {
      List<string> hostnames;
      lock(syncRoot) {
        // We need to grab the hostnames list with the lock, so that the value
        // is consistent. And even after that, we need to check whether any of
        // the hostnames are currently in the hostname list, since that can
        // change in between.
        if(!updatePending) {
          updateRunning = false;
          System.Threading.Monitor.PulseAll(syncRoot);
          // After a pass with failures a retry is scheduled RetryDelaySeconds later, unless
          // disposing.
          if(consecutive_failures != 0 && !disposed) this.ScheduleUpdate(RetryDelaySeconds);
          return;
        }
        updatePending = false;
        hostnames = wantedHostnames.ToList();
      }
      // Visit hostnames in arbitrary order
      consecutive_failures = 0;
      foreach(string hostname in hostnames) {
        lock(syncRoot) {
          // Make sure the endpoint is in our current endpoint list.
          if(!wantedHostnames.Contains(hostname)) {
            continue;
          }
        }
        try {
          // Blocking creation is used so each wanted host gets a connection attempt; exceptions
          // are counted, with socket errors left out of the log.
          var connection = this.GetEndpoint(hostname, true);
        } catch(Exception exception) {
          consecutive_failures++;
          if(!(exception is SocketException)) this.Log(exception.ToString());
        }
      }
    }
  }

  // Automatically called when the connection gets closed.
  private void OnConnectionClosed(ProtocolHost connection) {
    lock(syncRoot) {
      if(connectionHosts.ContainsKey(connection)) {
        string hostname = connectionHosts[connection];
        this.Log("Lost connection to endpoint for \"" + hostname + "\"");
        connection.a(new ProtocolHost.jy(OnConnectionClosed));
        states.Remove(hostname);
        connectionHosts.Remove(connection);
        // Wake up in case anything was waiting for this peer's status to
        // change.
        System.Threading.Monitor.PulseAll(syncRoot);
        // Losing a wanted host's connection schedules an immediate reconnect.
        if(wantedHostnames.Contains(hostname)) this.ScheduleUpdate(0);
      }
    }
  }

  // Replacing an existing connection is subject to a veto by the replacement
  // policy. Return false if a connection already existed for hostname, and
  // the policy vetoed replacing it. Also return false while disposing.
  public bool TryInstall(string hostname, ProtocolHost conn) {
    lock(syncRoot) {
      EndpointState orig_state, state;
      /* Allow race conditions with [what was supposed to be] a serial
       * function. */
      while(states.TryGetValue(hostname, out orig_state)) {
        if(disposed) return false;  // Destructing
        // If the connection object changes, the state object will change.
        ProtocolHost old_connection = orig_state.Endpoint;
        bool accept;
        // The policy runs without the lock; afterwards the state is checked again and the decision
        // redone if the connection changed meanwhile.
        System.Threading.Monitor.Exit(syncRoot);
        try {
          accept = ReplacementPolicy(hostname, old_connection, conn);
        } finally {
          System.Threading.Monitor.Enter(syncRoot);
        }
        if(!states.TryGetValue(hostname, out state)) {
          /* Expired */
          break;
        }
        // Connection was changed, retry
        if(!state.Equals(orig_state)) continue;
        if(!accept) {
          this.Log("Not replacing existing endpoint for \"" + hostname + "\"");
          return false;
        }
        break;
      }
      if(disposed) return false;  // Destructing
      state = new EndpointState();
      if(!states.TryGetValue(hostname, out orig_state)) {
        states.Add(hostname, state);
        this.Log("Installing endpoint for \"" + hostname + "\" as " + conn.ToString());
      } else {
        this.Log("Replacing existing endpoint for \"" + hostname + "\" with " + conn.ToString());
        var old_conn = orig_state.Endpoint;
        if(old_conn != null) {
          if(connectionHosts.ContainsKey(old_conn)) {
            connectionHosts.Remove(old_conn);
            old_conn.a(new ProtocolHost.jy(OnConnectionClosed));
          }
        }
        states[hostname] = state;
      }
      // Ready is set and waiters pulsed so GetEndpoint callers blocked on a placeholder get this
      // connection.
      states[hostname].Endpoint = conn;
      states[hostname].Ready = true;
      connectionHosts.Add(conn, hostname);
      conn.A(new ProtocolHost.jy(OnConnectionClosed));
      System.Threading.Monitor.PulseAll(syncRoot);
    }
    // If A() fails on the new connection it is torn down as closed and true is still returned.
    if (!conn.A()) this.OnConnectionClosed(conn);
    else if(endpointInstalled != null) endpointInstalled(hostname, conn);
    return true;
  }

  // Get existing connection, or create a new one if missing.
  //
  // If wait is true, wait for the connection to be installed, if it's not
  // there yet. If wait is false, return null if already-established
  // connection doesn't yet exist.
  public ProtocolHost GetEndpoint(string hostname, bool wait = true) {
    EndpointState state = null;
    while(true) {
      lock(syncRoot) {
        /* Allow race conditions with a function that was supposed to be
         * serial. */
        while(states.TryGetValue(hostname, out state)) {
          if(state.Ready) return state.Endpoint;
          if(!wait) return null;
          // A placeholder with Ready false means another thread is creating the connection;
          // waiting avoids a second attempt.
          System.Threading.Monitor.Wait(syncRoot);
        }
        if(!wait) return null;
        this.Log("No endpoint for \"" + hostname + "\", creating state for it");
        state = new EndpointState();
        state.Ready = false;
        // The placeholder reserves the host so only this thread calls EndpointCreator for it.
        states.Add(hostname, state);
      }
      // Make sure we were the one that added the placeholder above
      ProtocolHost new_connection = null;
      try {
        new_connection = EndpointCreator(hostname);
        bool discard = false;
        lock(syncRoot) {
          EndpointState temp;
          // The result is kept only if the placeholder is still this one; a purge or TryInstall in
          // between means the new connection is discarded and the lookup retried.
          if(states.TryGetValue(hostname, out temp) && temp == state) {
            this.Log("Created new endpoint for \"" + hostname + "\" as " + new_connection.ToString());
            state.Endpoint = new_connection; state.Ready = true;
            connectionHosts.Add(new_connection, hostname);
            new_connection.A(new ProtocolHost.jy(OnConnectionClosed));
            System.Threading.Monitor.PulseAll(syncRoot);
          } else {
            /* This might happen if the checker function lets us steal
             * someone else's connection. */
            this.Log("Created endpoint for \"" + hostname + "\", but was superseded");
            discard = true;
          }
        }
        if(!discard) {
          if(!new_connection.A()) {
            this.OnConnectionClosed(new_connection);
            // Our endpoint was deleted. Try again.
            continue;
          }
          if(endpointInstalled != null) endpointInstalled(hostname, new_connection);
          return new_connection;
        }
        new_connection.Dispose();
        /* Retry */
        continue;
      } catch(Exception exception) {
        this.Log("Caught exception creating endpoint for \"" + hostname + "\": " + exception.ToString());
        lock(syncRoot) {
          EndpointState temp;
          /* We only want to delete our own placeholder, not anyone else's. A
           * lot of state can change in between our previous lock and this
           * lock, but if it didn't change, then this is our placeholder, and
           * we need to delete it. */
          if(states.TryGetValue(hostname, out temp) && temp == state) {
            // Removing the placeholder on failure lets waiters wake and retry instead of waiting
            // on a connection that will not come.
            states.Remove(hostname);
            /* Wait for something else to happen, like a retry countdown. */
            System.Threading.Monitor.PulseAll(syncRoot);
          }
        }
        if(new_connection != null) new_connection.Dispose();
        throw;
      }
    }
  }

  public void Purge(string hostname) {
    ProtocolHost connection = null;
    lock(syncRoot) {
      EndpointState state;
      if(states.TryGetValue(hostname, out state)) {
        this.Log("Purging endpoint for \"" + hostname + "\"");
        connection = state.Endpoint;
        if(connection != null) {
          connectionHosts.Remove(connection);
          connection.a(new ProtocolHost.jy(OnConnectionClosed));
        }
        /* The outstanding retry actions also refer to the state we're about
         * to delete. Since we've disconnected it explicitly, we should make
         * it go away before they wake up. */
        states.Remove(hostname);
        System.Threading.Monitor.PulseAll(syncRoot);
      }
    }
    if(connection != null) connection.Dispose();
  }

  // Replace the set of peer hosts we're currently interested in. Queues
  // retries for any endpoints we're missing and want. Doesn't actually
  // initiate the connections if we have enough work queued already.
  public void SetPendingEndpoints(IEnumerable<string> hostnames) {
    lock(syncRoot) {
      if(disposed) return;
      int missing = 0;
      HashSet<string> hostnames_set = new HashSet<string>(hostnames);
      EndpointState state;
      // Hosts with no state or only a pending placeholder count as missing and trigger an
      // immediate update.
      foreach(string hostname in hostnames_set) if(!states.TryGetValue(hostname, out state) || !state.Ready) missing++;
      wantedHostnames = hostnames_set;
      if(missing > 0) this.ScheduleUpdate(0);
    }
  }

  private class EndpointState {
    public ProtocolHost Endpoint;
    public bool Ready;

    public EndpointState() {
    }
  }
}

}
