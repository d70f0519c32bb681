using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using App.Networking;
using Policy;
using Xunit;
using Packet = Policy.CommandMessage;

namespace Tests
{
	/// <summary>
	/// 002's secure datagram Connections: DTLS between two transports on loopback.
	/// </summary>
	public class SecureDatagramTests : IDisposable
	{
		private readonly List<DatagramTransport> transports = new List<DatagramTransport>();

		private sealed class Peer : Connection
		{
			public readonly BlockingCollection<Packet> Received = new BlockingCollection<Packet>();
			private readonly X509Certificate2 trusted;

			public Peer(DatagramTransport transport, IPEndPoint endpoint, X509Certificate2 own, X509Certificate2 trusted) : base(transport, endpoint, 0)
			{
				this.trusted = trusted;
				retransmitEnabled = true;
				SetCertificates(own, own);
			}

			protected override bool ValidateRemoteCertificate(X509Certificate2 certificate, X509Chain chain, bool isServer) => certificate.Thumbprint == trusted.Thumbprint;

			protected override void OnMessageReceived(Packet packet, bool isServer) => Received.Add(packet);
		}

		private static X509Certificate2 Certificate(string name)
		{
			using (RSA key = RSA.Create(2048))
			{
				CertificateRequest request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
			}
		}

		/// <summary>
		/// A polled transport on loopback whose peers are Peers with the certificate, trusting the
		/// trusted one; log lines go to the queue.
		/// </summary>
		private DatagramTransport Transport(X509Certificate2 own, X509Certificate2 trusted, ConcurrentQueue<string> log, int port = 0)
		{
			DatagramTransport transport = DatagramTransport.Bind(IPAddress.Loopback, port);
			transports.Add(transport);
			transport.ConnectionFactory = (endpoint, tag) => new Peer(transport, endpoint, own, trusted);
			transport.Logger = log.Enqueue;
			new Thread(transport.Run) { IsBackground = true }.Start();
			return transport;
		}

		private static IPEndPoint Where(DatagramTransport transport) => (IPEndPoint)transport.Socket.LocalEndPoint;

		private static Packet Command(string name)
		{
			Packet message = new Packet(LogLevel.Data);
			message.SetName(name);
			return message;
		}

		private static bool WaitFor(Func<bool> condition, int ms)
		{
			Stopwatch watch = Stopwatch.StartNew();
			bool held;
			while (!(held = condition()) && watch.ElapsedMilliseconds < ms) Thread.Sleep(20);
			return held;
		}

		public void Dispose()
		{
			foreach (DatagramTransport transport in transports) transport.Dispose();
		}

		[Fact]
		public void ConnectionsHandshakeAndExchangeMessages()
		{
			X509Certificate2 certificate = Certificate("cluster");
			ConcurrentQueue<string> log = new ConcurrentQueue<string>();
			DatagramTransport first = Transport(certificate, certificate, log), second = Transport(certificate, certificate, log);
			Peer toSecond = (Peer)first.Connect(Where(second), 0);

			Assert.False(toSecond.Send(Command("ping")));
			Assert.True(WaitFor(toSecond.IsActive, 10000), string.Join("\n", log));
			Assert.True(toSecond.Send(Command("ping")));
			Peer toFirst = (Peer)second.Connect(Where(first), 0);
			Assert.True(toFirst.Received.TryTake(out Packet ping, 10000));
			Assert.Equal("ping", ping.c());
			Assert.Equal("cluster", toFirst.AssociationName());

			Assert.True(toFirst.Send(Command("pong")));
			Assert.True(toSecond.Received.TryTake(out Packet pong, 10000));
			Assert.Equal("pong", pong.c());
		}

		[Fact]
		public void AnUntrustedCertificateFailsTheHandshakeWithOpenSslsError()
		{
			X509Certificate2 trusted = Certificate("cluster"), other = Certificate("other");
			ConcurrentQueue<string> refusing = new ConcurrentQueue<string>(), refused = new ConcurrentQueue<string>();
			DatagramTransport server = Transport(trusted, trusted, refusing), client = Transport(other, trusted, refused);
			Peer connection = (Peer)client.Connect(Where(server), 0);

			connection.Send(Command("ping"));
			Assert.True(WaitFor(() => refusing.Any(line => line.Contains("certificate verify failed")), 10000), string.Join("\n", refusing));
			Assert.True(WaitFor(() => refused.Any(line => line.Contains("alert")), 10000), string.Join("\n", refused));
			Assert.True(connection.IsClosed());
			Assert.False(connection.Send(Command("ping")));
		}

		[Fact]
		public void ALostHandshakeDatagramIsRetransmittedAfter500ms()
		{
			X509Certificate2 certificate = Certificate("cluster");
			ConcurrentQueue<string> log = new ConcurrentQueue<string>();
			DatagramTransport client = Transport(certificate, certificate, log);
			// Nothing answers at first: the client hello and its first retransmission are lost.
			Socket lost = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			lost.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			IPEndPoint where = (IPEndPoint)lost.LocalEndPoint;
			Peer connection = (Peer)client.Connect(where, 0);
			connection.Send(Command("ping"));
			byte[] buffer = new byte[2048];
			lost.ReceiveTimeout = 5000;
			byte[] hello = buffer.Take(lost.Receive(buffer)).ToArray();
			Stopwatch watch = Stopwatch.StartNew();
			byte[] again = buffer.Take(lost.Receive(buffer)).ToArray();
			Assert.InRange(watch.ElapsedMilliseconds, 400, 800);
			Assert.Equal(hello, again);
			lost.Dispose();

			// The next one, a second later, reaches the server.
			Transport(certificate, certificate, log, where.Port);
			Assert.True(WaitFor(connection.IsActive, 5000), string.Join("\n", log));
			Assert.InRange(watch.ElapsedMilliseconds, 800, 2500);
			Assert.Contains(log, line => line.StartsWith("Retransmitting to Server"));
		}

		/// <summary>
		/// A datagram sent as the transport stops (its socket shut, not yet closed) is not reported:
		/// a stopping monitor logs no "Error sending ... Broken pipe".
		/// </summary>
		[Fact]
		public void ADatagramSentOnceTheSocketIsShutIsNotReported()
		{
			DatagramTransport transport = DatagramTransport.Bind(IPAddress.Loopback, 0);
			transports.Add(transport);
			List<Exception> errors = new List<Exception>();
			transport.ErrorHandler = errors.Add;
			// As the transport's Shutdown does: unconnected, the socket answers ENOTCONN, yet is shut.
			try { transport.Socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
			transport.A(new byte[8], 0, Where(transport));
			Assert.Empty(errors);
		}
	}
}
