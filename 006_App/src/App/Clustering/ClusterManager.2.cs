/*
 * Delegate signatures for ClusterManager's host hooks, plus small helper classes that carry state
 * into its asynchronous callbacks. The removal and join handlers turn a remote response, or its
 * absence, into a status reply on a client channel. The validator checks a server certificate
 * against stored payload bytes. The queue handler passes a connection binding to threads waiting
 * on the manager. Here the connection queue and RemovalState are changed only inside
 * Controller.syncLock.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace App.Clustering
{
	public partial class ClusterManager : System.IDisposable
	{
		private delegate void NodeCallback(Message msg);
		private delegate void ResponseCallback(ClientRequest cmd);

		internal delegate global::App.Tunnels.p ConnectionFactory();
		public delegate XmlDocument XmlFactory();
		internal delegate void ConnectionCallback(global::App.Tunnels.p xml);
		public delegate void XmlDocumentCallback(XmlDocument xml);
		public delegate void ClusterStateCallback(ib ips);
		public delegate void LogCallback(int id, Severity level, string message, object [] args);

		private static class ComparatorCache
		{
			public static Comparison<Command> Comparison;
		}

		private sealed partial class PendingState
		{
			/// <summary>
			/// A null response means the link dropped, so a status 1 reply is built and sent; a
			/// non-zero status is relayed unchanged; only status 0 reaches the restart.
			/// </summary>
			internal void HandleRemovalResponse (ClusterSession session, Message response)
			{
				try {
					if (response == null) {
						response = session.A ().bbp.B (true);
						response.A (1);
						response.d ().Add ("Connection lost while removing self from existing cluster");
						session.A ().a (response);
						return;
					}
					if (response.D () != 0) {
						session.A ().a (response);
						return;
					}
					// Setting the started flag and calling wd.b happen in one lock hold; a false
					// result from wd.b becomes an exception handled below.
					lock (Controller.syncLock) {
						RemovalState.started = true;
						if (!Controller.wd.b (session.A ()))
							throw new Exception ("Failed to restart command after cluster self-removal");
					}
				} catch (Exception e) {
					// Failures are logged, then sent as status 1 with the exception text unless
					// session.A().A() returns true; a SocketException on that send is dropped.
					Controller.A (e);
					if (!session.A ().A ()) {
						try {
							session.A ().A (1, new string[] { e.Message });
						} catch (SocketException) {
						}
					}
				}
			}
		}

		private sealed class JoinContext
		{
			public ClusterManager Controller;
			public bool ReleaseOnExit;
			public bool ReleaseOnError;
			public ClientRequest ResponseChannel;
			public ClusterPeer JoinTarget;
		}

		private sealed class JoinResponseHandler
		{
			public global::App.Tunnels.pq DisconnectTrace;
			public global::a.O.rs ResultHandler;
			public JoinContext JoinContextRef;

			internal void OnJoinResponse (object state)
			{
				Message response = (Message)state;
				// yk runs with the context's two release flags before the response is examined, so
				// it runs on success, failure and disconnect alike.
				JoinContextRef.Controller.yk (JoinContextRef.ReleaseOnExit, JoinContextRef.ReleaseOnError);
				if (response != null) {
					JoinContextRef.Controller.A (6068, "Join: received response from target cluster: Status {0}, {1}", new object[] { response.D (), string.Join (" ", response.d ()) });
					try {
						if (response.D () != 0)
							JoinContextRef.ResponseChannel.A (response.D (), new string[] { string.Format ("Join failed: remote cluster failed to add: {0}", response.d () [0]), JoinContextRef.JoinTarget.hostname });
						else
							JoinContextRef.ResponseChannel.A (0, new string[] { "Join successful", JoinContextRef.JoinTarget.hostname });
					} catch (SocketException) {
					}
				} else {
					JoinContextRef.Controller.A (6069, "Join: disconnected before remote add completed", Array.Empty<object> ());
					if (DisconnectTrace != null && !string.IsNullOrEmpty (DisconnectTrace.i ()))
						JoinContextRef.Controller.A ("Disconnection stack: {0}", new object[] { DisconnectTrace.i () });
					try {
						JoinContextRef.ResponseChannel.A (1, new string[] { "Lost connection while requesting remote cluster add" });
					} catch {
					}
				}
			}

			/// <summary>
			/// If we.A throws, yk is called with both flags false and the client gets status 1 with
			/// the exception message; errors while replying are ignored.
			/// </summary>
			internal void ForwardResult (ClusterSession session, Message result)
			{
				try {
					JoinContextRef.Controller.we.A (ResultHandler, result);
				} catch (Exception e) {
					JoinContextRef.Controller.yk (false, false);
					try {
						JoinContextRef.ResponseChannel.A (1, new string[] { e.Message });
					} catch {
					}
				}
			}
		}

		private sealed class CertificatePinContext
		{
			public ClusterPeer Target;
		}

		private sealed class CertificateValidator
		{
			public bool ChainMismatch;
			public CertificatePinContext Pin;

			/// <summary>
			/// Only a target with a stored payload is checked: P.a of the presented certificate
			/// must equal it byte for byte, and a mismatch sets ChainMismatch before rejecting.
			/// </summary>
			internal bool ValidateServerCertificate (global::D.M connection, X509Certificate2 cert, X509Chain chain)
			{
				if (Pin.Target != null && Pin.Target.payload != null) {
					byte [] hash = P.a (cert);
					if (!hash.SequenceEqual (Pin.Target.payload)) {
						ChainMismatch = true;
						return false;
					}
				}
				return true;
			}
		}

		private sealed class ConnectionQueueHandler
		{
			public ClusterManager Controller;
			public ClientRequest NodeSession;

			internal void OnConnected (ClientRequest request, Message response)
			{
				if (response != null) {
					lock (Controller.syncLock) {
						Controller.yj.Enqueue (new ConnectionBinding (NodeSession.bbo, NodeSession.bbp.G ()));
						// Monitor.PulseAll must run while syncLock is held; it wakes every thread
						// waiting on that lock once the binding is queued.
						System.Threading.Monitor.PulseAll (Controller.syncLock);
					}
				}
			}
		}

		private sealed class SequenceNumberer
		{
			public int Counter;

			/// <summary>
			/// Only non-null responses are numbered: the first gets "0" appended, the next "1", and
			/// a null one leaves Counter unchanged.
			/// </summary>
			internal void AppendIndex (ClusterSession session, object state, Message response)
			{
				if (response != null) {
					response.d ().Add (Counter.ToString ());
					Counter++;
				}
			}
		}
	}
}
