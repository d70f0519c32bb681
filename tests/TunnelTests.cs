using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static Tests.ClusterMonitorTests;

namespace Tests
{
	/// <summary>
	/// Tunnels between instances on loopback: the monitors get "set-tunnel" as TunnelManager sends
	/// it (hook,name,dest node,dest address,node/endpoint[/filter]|...,filters).
	/// </summary>
	public class TunnelTests
	{
		/// <summary>
		/// A TCP echo server on a free loopback port.
		/// </summary>
		private static TcpListener Echo()
		{
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						Socket client = server.AcceptSocket();
						new Thread(() =>
						{
							byte[] buffer = new byte[4096];
							int n;
							try { while ((n = client.Receive(buffer)) > 0) client.Send(buffer, n, SocketFlags.None); } catch (SocketException) { }
							client.Dispose();
						}) { IsBackground = true }.Start();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			return server;
		}

		/// <summary>
		/// What comes back for text sent to the port, until the far end closes ("" if it closes at once).
		/// </summary>
		private static string Through(int port, string text)
		{
			using (TcpClient client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, port);
				client.ReceiveTimeout = 10000;
				NetworkStream stream = client.GetStream();
				try { stream.Write(Encoding.ASCII.GetBytes(text)); } catch (IOException) { return ""; }
				byte[] buffer = new byte[text.Length];
				int got = 0, n;
				try { while (got < buffer.Length && (n = stream.Read(buffer, got, buffer.Length - got)) > 0) got += n; } catch (IOException) { }
				return Encoding.ASCII.GetString(buffer, 0, got);
			}
		}

		[Fact]
		public void NtopTunnelRelaysToAnEchoServerBehindTheDestinationNodeAndItsFilterRefuses()
		{
			int a = FreePort(), b = FreePort(), open = FreePort(), filtered = FreePort();
			TcpListener echo = Echo();
			int target = ((IPEndPoint)echo.LocalEndpoint).Port;
			using (ProgramRun nodeA = Node("A", a))
			using (ProgramRun nodeB = Node("B", b))
			{
				Directory.CreateDirectory(Path.Combine(nodeA.Folder, "config"));
				File.WriteAllText(Path.Combine(nodeA.Folder, "config", "DxVhost.xml"), "<dxvhost><addressfilters><filter name='NOLOOP'><accept address='10.0.0.1'/><deny address='127.0.0.0/8'/></filter></addressfilters></dxvhost>");
				Assert.True(nodeA.WaitForOutput("Cluster coordinator") && nodeB.WaitForOutput("Cluster coordinator"));
				Assert.Equal("Join successful", Ask(b, null, "join", "127.0.0.1:" + a).d()[0]);
				WaitFor(() => Ask(a, null, "status").d().Contains("B/active"), "B joined");

				string tunnel = string.Format("CM,T1,B,127.0.0.1:{0},A/127.0.0.1:{1}|A/127.0.0.1:{2}/0,NOLOOP", target, open, filtered);
				var reply = Ask(a, null, "set-tunnel", tunnel);
				Assert.True(reply.D() == 0, string.Join(" ", reply.d()) + nodeA.Output + nodeB.Output);
				Assert.Equal("hello through the tunnel", Through(open, "hello through the tunnel"));
				Assert.Equal("", Through(filtered, "refused"));
				Assert.True(nodeA.WaitForOutput("Tunnel T1: client 127.0.0.1:"), nodeA.Output);

				// B got the tunnel from A and runs its pton end.
				Assert.Contains("<listener node=\"A\" addr=\"127.0.0.1:" + filtered + "\" sfilt=\"NOLOOP\" />", Ask(b, null, "get-tunnels", "CM").d()[0]);
				string status = Ask(a, null, "get-tunnel-status", "CM", "T1").d()[0];
				Assert.Contains("type=\"pton\" listen=\"local:" + target + "\" target=\"127.0.0.1:" + target, status);
				Assert.Contains("type=\"ntop\" listen=\"127.0.0.1:" + open + "\" target=\"B:" + target, status);

				Assert.Equal(0, Ask(a, null, "set-tunnel", "CM,T1,,,").D());
				Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, open));
				Assert.Equal("<tunnels />", Ask(b, null, "get-tunnels", "CM").d()[0]);
			}
			echo.Stop();
		}
	}
}
