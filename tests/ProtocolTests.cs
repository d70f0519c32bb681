using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.Networking;
using Monitoring;
using Policy;
using Udp;
using Xunit;
using Packet = Policy.CommandMessage;

namespace Tests
{
	public class ProtocolTests
	{
		private static CommandMessage Command(string name, params string[] args)
		{
			CommandMessage message = new CommandMessage(LogLevel.Data);
			message.SetName(name);
			message.d().AddRange(args);
			return message;
		}

		private static T Take<T>(BlockingCollection<T> queue)
		{
			Assert.True(queue.TryTake(out T item, 10000), "nothing arrived");
			return item;
		}

		/// <summary>
		/// Two channels on loopback, each connected to the other.
		/// </summary>
		private static (UdpChannel, UdpChannel) Pair()
		{
			UdpChannel first = UdpChannel.Bind(IPAddress.Loopback, 0);
			UdpChannel second = UdpChannel.CreateForRemote(IPAddress.Loopback, IPAddress.Loopback, ((IPEndPoint)first.Socket.LocalEndPoint).Port, false);
			first.Socket.Connect(second.Socket.LocalEndPoint);
			return (first, second);
		}

		[Fact]
		public void UdpChannelsExchangeMessagesAndDropForeignDatagrams()
		{
			(UdpChannel first, UdpChannel second) = Pair();
			using (first)
			using (second)
			{
				BlockingCollection<Packet> atFirst = new BlockingCollection<Packet>(), atSecond = new BlockingCollection<Packet>();
				first.Received += (packet, channel, source) => atFirst.Add(packet);
				second.Received += (packet, channel, source) => atSecond.Add(packet);
				first.Start();
				Thread polled = new Thread(second.Run) { IsBackground = true };
				polled.Start();

				second.A(Command("ping", "1"));
				Packet ping = Take(atFirst);
				Assert.Equal("ping", ping.c());
				Assert.Equal(new[] { "1" }, ping.d());

				// Not a packet: dropped, and the channel goes on.
				first.Socket.Send(new byte[] { 200, 1, 2, 3 });
				first.A(Command("pong", "2"));
				Packet pong = Take(atSecond);
				Assert.Equal("pong", pong.c());
				Assert.True(first.I() && second.I());

				second.C();
				Assert.True(polled.Join(10000));
			}
		}

		[Fact]
		public void UdpBurstBeyondTheSocketBufferLeavesTheChannelWorking()
		{
			(UdpChannel first, UdpChannel second) = Pair();
			using (first)
			using (second)
			{
				BlockingCollection<Packet> received = new BlockingCollection<Packet>();
				// On Linux the socket reports one waiting datagram at a time, so the check does not
				// fire here; it must not get in the way either.
				first.BufferOverflow += (channel, pending, size) => { };
				first.Received += (packet, channel, source) => received.Add(packet);
				first.Start();
				CommandMessage big = Command("fill", new string('x', 7000));
				int burst = 2 * first.ReceiveBufferSize / 7000;
				for (int i = 0; i < burst; i++) second.A(big);
				Assert.Equal("fill", Take(received).c());
				second.A(Command("after"));
				Packet last;
				do last = Take(received); while (last.c() == "fill");
				Assert.Equal("after", last.c());
				Assert.True(first.I() && second.I());
			}
		}

		[Fact]
		public void PeerListenerCarriesMessagesBothWaysAndReportsClose()
		{
			BlockingCollection<DisposableResource> accepted = new BlockingCollection<DisposableResource>();
			using (PeerListener listener = new PeerListener(connection => accepted.Add(connection), new IPEndPoint(IPAddress.Loopback, 0)))
			using (DisposableResource client = DisposableResource.Connect(listener.LocalEndPoint))
			using (DisposableResource server = Take(accepted))
			{
				BlockingCollection<Packet> atServer = new BlockingCollection<Packet>(), atClient = new BlockingCollection<Packet>();
				ManualResetEventSlim closed = new ManualResetEventSlim();
				server.A(new ProtocolHost.jw((packet, host) => atServer.Add(packet)));
				server.A(new ProtocolHost.jy(host => closed.Set()));
				client.A(new ProtocolHost.jw((packet, host) => atClient.Add(packet)));
				Assert.True(server.A() && client.A());

				client.A(Command("hello", "a", "b"));
				Assert.Equal(new[] { "a", "b" }, Take(atServer).d());
				CommandMessage reply = Command("hello").B(true);
				reply.A(3);
				server.A(reply);
				Packet back = Take(atClient);
				Assert.Equal(3, back.D());
				Assert.True(back.IsFinal());
				Assert.True(PeerListener.IsSameEndpoint(server));

				client.C();
				Assert.True(closed.Wait(10000));
				Assert.False(server.I());
			}
		}

		private static Packet AlertPacket(string host, string id, int level, string text)
		{
			return Command("alert", host, "PERF", id, level.ToString(), text, DateTime.Now.ToFileTime().ToString());
		}

		[Fact]
		public void AlertsReplicateBetweenPeersAndAreLostWithTheirSource()
		{
			BlockingCollection<DisposableResource> accepted = new BlockingCollection<DisposableResource>();
			using (PeerListener listener = new PeerListener(connection => accepted.Add(connection), new IPEndPoint(IPAddress.Loopback, 0)))
			using (DisposableResource toB = DisposableResource.Connect(listener.LocalEndPoint))
			using (DisposableResource toA = Take(accepted))
			{
				AlertManager a = new AlertManager(), b = new AlertManager();
				BlockingCollection<Alert> raisedOnB = new BlockingCollection<Alert>(), raisedOnA = new BlockingCollection<Alert>();
				b.AddAlertRaised(alert => raisedOnB.Add(alert));
				a.AddAlertRaised(alert => raisedOnA.Add(alert));
				a.SetOwnAlert(toB);
				b.SetOwnAlert(toA);
				a.ResyncPeer(toB);
				b.ResyncPeer(toA);

				a.PublishLocalAlert(AlertPacket("NODE1", "processor-consumption", 2, "CPU at 95%"), "local");
				Assert.Equal("CPU at 95%", Take(raisedOnA).Message);
				Alert copy = Take(raisedOnB);
				Assert.Equal(("NODE1", "PERF", "processor-consumption", 2, "CPU at 95%"), (copy.Host, copy.Type, copy.Id, copy.Severity, copy.Message));
				Assert.True(Math.Abs((DateTime.Now - copy.Time).TotalMinutes) < 1);

				// A newer submission of the same alert from B masks A's.
				b.PublishLocalAlert(AlertPacket("NODE1", "processor-consumption", 3, "CPU at 99%"), "local");
				Assert.Equal("CPU at 99%", Take(raisedOnB).Message);
				Assert.Equal("CPU at 99%", Take(raisedOnA).Message);
				Assert.Single(a.Alerts);

				// B lowers its own: A's is shown again; then A goes away and B loses it.
				b.PublishLocalAlert(AlertPacket("NODE1", "processor-consumption", 0, ""), "local");
				Assert.Equal("CPU at 95%", Take(raisedOnB).Message);
				toB.C();
				Alert lost = Take(raisedOnB);
				Assert.Equal((0, "Source lost"), (lost.Severity, lost.Message));
			}
		}

		[Fact]
		public void EndpointManagerReconnectsAfterThePeerRestarts()
		{
			BlockingCollection<DisposableResource> accepted = new BlockingCollection<DisposableResource>();
			PeerListener listener = new PeerListener(connection => { connection.A(); accepted.Add(connection); }, new IPEndPoint(IPAddress.Loopback, 0));
			IPEndPoint endPoint = listener.LocalEndPoint;
			BlockingCollection<ProtocolHost> installed = new BlockingCollection<ProtocolHost>();
			using (EndpointManager manager = new EndpointManager())
			{
				manager.RetryDelaySeconds = 1;
				manager.EndpointCreator = hostname => DisposableResource.Connect(endPoint);
				manager.ReplacementPolicy = (hostname, oldConnection, newConnection) => true;
				manager.AddEndpointInstalled((hostname, connection) => installed.Add(connection));
				manager.SetPendingEndpoints(new[] { "NODE2" });
				ProtocolHost first = Take(installed);
				Assert.Same(first, manager.GetEndpoint("NODE2", false));

				// The peer restarts: its listener and connection go, then it listens again.
				DisposableResource served = Take(accepted);
				listener.Dispose();
				served.C();
				Thread.Sleep(1500);
				listener = new PeerListener(connection => { connection.A(); accepted.Add(connection); }, endPoint, false);
				ProtocolHost second = Take(installed);
				Assert.NotSame(first, second);
				Assert.True(second.I());
				Assert.Same(second, manager.GetEndpoint("NODE2", false));
			}
			listener.Dispose();
			foreach (DisposableResource connection in accepted) connection.Dispose();
		}
	}
}
