using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Platform.Services;

namespace a
{
	/// <summary>
	/// 006's name for the daemon host: bzj is the service name, bzk the daemon flag, A(qb) adds a
	/// log handler and OnStart2 is OnConfigure.
	/// </summary>
	public class e : DaemonHost
	{
		public delegate void qb(int eventId, Severity level, string format, object[] args);

		public string bzj { get => ServiceName; set => ServiceName = value; }

		public bool bzk { get => IsDaemon; set => IsDaemon = value; }

		public void A(qb handler) => AddLogHandler(new LogHandler(handler));

		protected override void OnConfigure(string[] args) => OnStart2(args);

		protected virtual void OnStart2(string[] args)
		{
		}
	}

	/// <summary>
	/// The kind of an event-log entry.
	/// </summary>
	public enum B
	{
		A,	// information
		a,	// warning
		B,	// error
		C,	// critical
	}

	public static class a
	{
		/// <summary>
		/// Verbose: the log goes to the console (run-service -f).
		/// </summary>
		public static bool bvr => LogSettings.WriteToConsole;
	}

	/// <summary>
	/// Runs posted work one item at a time, in order, on a thread of its own.
	/// </summary>
	public class O : IDisposable
	{
		public delegate void rs(object state);

		private readonly Queue<KeyValuePair<rs, object>> work = new Queue<KeyValuePair<rs, object>>();
		private readonly Thread thread;
		private bool stopped;

		/// <summary>
		/// Gets what a work item throws.
		/// </summary>
		public Action<Exception> ErrorHandler;

		public O(string name)
		{
			thread = new Thread(Run) { IsBackground = true, Name = name };
			thread.Start();
		}

		public void A(rs handler, object state)
		{
			lock (work)
			{
				if (stopped) return;
				work.Enqueue(new KeyValuePair<rs, object>(handler, state));
				Monitor.Pulse(work);
			}
		}

		public bool IsCurrent => Thread.CurrentThread == thread;

		private void Run()
		{
			while (true)
			{
				KeyValuePair<rs, object> item;
				lock (work)
				{
					while (work.Count == 0 && !stopped) Monitor.Wait(work);
					if (work.Count == 0) return;
					item = work.Dequeue();
				}
				try { item.Key(item.Value); }
				catch (Exception ex) { if (ErrorHandler != null) ErrorHandler(ex); }
			}
		}

		/// <summary>
		/// Runs what is queued, then ends the thread.
		/// </summary>
		public void Dispose()
		{
			lock (work)
			{
				stopped = true;
				Monitor.Pulse(work);
			}
			if (!IsCurrent) thread.Join(5000);
		}
	}
}

namespace App.Tunnels
{
	/// <summary>
	/// The monitor's event log: the console with run-service -f, else syslog.
	/// </summary>
	public class b
	{
		[DllImport("libc.so.6", EntryPoint = "syslog", CharSet = CharSet.Ansi)]
		private static extern void syslog(int priority, string format, string text);

		private string name;

		public void bvv(string logName) => name = logName;

		public void A(string text, global::a.B type, int eventId)
		{
			if (LogSettings.WriteToConsole)
				Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}", DateTime.Now, type == global::a.B.C ? "Critical" : type == global::a.B.B ? "Error" : type == global::a.B.a ? "Warning" : "Information", eventId, text);
			else
				syslog(type == global::a.B.C ? 2 : type == global::a.B.B ? 3 : type == global::a.B.a ? 4 : 6, "%s", text);
		}
	}

	/// <summary>
	/// What ended a connection: the error of its close, if any.
	/// </summary>
	public class pq
	{
		protected string disconnectTrace;

		public string i() => disconnectTrace;
	}

	/// <summary>
	/// The firewall is not there to ask (no firewalld on the system bus).
	/// </summary>
	public class C : Exception
	{
		public C(string message, Exception inner) : base(message, inner)
		{
		}
	}
}

namespace D
{
	/// <summary>
	/// The secure datagram connection (002 Connection) to a peer monitor, handed to the
	/// certificate check: the cluster certificate on both sides, the peer's checked by Validator
	/// (the monitor's pin), its messages to Received. What is sent before its handshake is done
	/// waits for it (up to 64 messages).
	/// </summary>
	public class M : App.Networking.Connection
	{
		public Func<M, X509Certificate2, X509Chain, bool> Validator;
		public Action<M, Message> Received;
		private readonly Queue<Message> waiting = new Queue<Message>();

		public M(App.Networking.DatagramTransport transport, IPEndPoint endpoint, int tag, X509Certificate2 certificate) : base(transport, endpoint, tag)
		{
			retransmitEnabled = true;
			SetCertificates(certificate, certificate);
		}

		/// <summary>
		/// Sends the message after those waiting. With maxRetries, the association is dropped as
		/// stale once that many such sends have had nothing back on it (the peer restarted), and a
		/// new handshake follows.
		/// </summary>
		public void A(Message message, int maxRetries = 0)
		{
			// The connection's own lock, which its handshake holds when it calls back.
			lock (syncRoot)
			{
				SendWaiting();
				if (waiting.Count == 0 && Send(message, true, maxRetries)) return;
				if (waiting.Count < 64) waiting.Enqueue(message);
			}
		}

		private void SendWaiting()
		{
			lock (syncRoot)
				while (waiting.Count > 0 && Send(waiting.Peek())) waiting.Dequeue();
		}

		protected override void OnContextChanged(bool notify) => SendWaiting();

		protected override bool ValidateRemoteCertificate(X509Certificate2 certificate, X509Chain chain, bool isServer) => Validator != null && Validator(this, certificate, chain);

		protected override void OnMessageReceived(Message packet, bool isServer)
		{
			if (Received != null) Received(this, packet);
		}
	}

	public static class y
	{
		/// <summary>
		/// A datagram sender to address:port from the local address.
		/// </summary>
		public static SocketHelper A(IPAddress address, int port, IPAddress local)
		{
			return Udp.UdpChannel.CreateForRemote(local, address, port, false);
		}
	}
}
