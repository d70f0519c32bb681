using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Monitoring;

namespace App.Clustering
{
	/// <summary>
	/// Remote clients on the client port (setting clientPort, default 7979), which the
	/// coordinator's client handler opens with client-enable [service, 1|0]. Each connection gets a
	/// client id; the monitor tells the service that enabled clients what happens (client-connect
	/// [id, address], client-auth [id, response-pap, user, password], client-dgram-relay [id,
	/// ...], client-disconnect [id]) and hands it a client's control requests (client-command
	/// [id, token] + the request). The service sets the client's name and ports (client-set-name,
	/// client-set-ports "7979|ADM", "port|TUN|name", "port|DEL"), sends it messages (client-send
	/// [id, token] + the message), drops it (client-disconnect) and reads the list
	/// (client-getinfo-xml). A client whose ports hold ADM may send admin commands, which go to the
	/// coordinator of group app as a local admin client's do.
	/// </summary>
	public partial class ClusterManager
	{
		private sealed class RemoteClient
		{
			public uint Id;
			public ulong Token;
			public TcpSession Session;
			public string User;
			public readonly SortedDictionary<int, string> Ports = new SortedDictionary<int, string>();
		}

		private readonly Dictionary<uint, RemoteClient> remoteClients = new Dictionary<uint, RemoteClient>();
		private uint lastClientId;
		private Socket clientListener;
		private ClientSession clientService;

		private void HandleClientControl(ClientRequest request)
		{
			List<string> args = request.bbp.d();
			RemoteClient client = null;
			if (request.bbp.c() == "get-tunnel-status-xml")
			{
				// The remote clients' tunnel sessions: the client port carries none (admin only).
				request.A(0, "<status />");
				return;
			}
			if (request.bbp.c() != "client-enable" && request.bbp.c() != "client-getinfo-xml" && (args.Count < 1 || !uint.TryParse(args[0], out uint id) || !remoteClients.TryGetValue(id, out client)))
			{
				request.A(1, "Unknown client");
				return;
			}
			switch (request.bbp.c())
			{
				case "client-enable":
					EnableClients(request.bbo, args.Count > 1 && args[1] == "1");
					break;
				case "client-set-name":
					client.User = args.Count > 1 ? args[1] : null;
					break;
				case "client-set-ports":
					if (args.Count < 2) client.Ports.Clear();
					foreach (string map in args.Skip(1))
					{
						string[] parts = map.Split('|');
						if (parts.Length < 2 || !int.TryParse(parts[0], out int port)) continue;
						if (parts[1] == "DEL") client.Ports.Remove(port);
						else client.Ports[port] = string.Join("|", parts.Skip(1));
					}
					break;
				case "client-disconnect":
					LogDebug("Remote client {0} dropped", new object[] { client.Id });
					client.Session.Close();
					break;
				case "client-send":
					if (request.bbp.Blobs() == null || request.bbp.Blobs().Count < 1) { request.A(1, "No message"); return; }
					byte[] data = request.bbp.Blobs()[0];
					try { client.Session.Send(new Message(Message.Decode(data, data.Length, 0, null, out int used))); }
					catch (SocketException) { }
					break;
				case "client-getinfo-xml":
					request.A(0, ClientInfoXml(args.Count > 0 ? args[0] : ""));
					return;
			}
			request.SendResponse(0);
		}

		/// <summary>
		/// Opens (or closes, dropping every client) the client port.
		/// </summary>
		private void EnableClients(ClientSession service, bool enable)
		{
			if (enable) clientService = service;
			if (enable == (clientListener != null)) return;
			if (!enable)
			{
				StopClients();
				return;
			}
			int port = i.A(7979, "clientPort");
			try
			{
				Socket listener = ProtocolHost.A(new IPEndPoint(IPAddress.Any, port), true);
				listener.Listen(64);
				clientListener = listener;
				new Thread(() => ClientAcceptLoop(listener)) { IsBackground = true, Name = "monitor clients" }.Start();
				A(6100, "Remote clients enabled on TCP port {0}", new object[] { port });
			}
			catch (SocketException ex) { Log(6101, Severity.Error, "Can't listen for remote clients on port {0}: {1}", new object[] { port, ex.Message }); }
		}

		private void StopClients()
		{
			if (clientListener == null) return;
			clientListener.Dispose();
			clientListener = null;
			foreach (RemoteClient client in remoteClients.Values.ToList()) client.Session.Close();
			A(6102, "Remote clients disabled", new object[0]);
		}

		private void ClientAcceptLoop(Socket listener)
		{
			while (true)
			{
				Socket socket;
				try { socket = listener.Accept(); }
				catch (Exception) { return; }
				Udp.DisposableResource connection = new Udp.DisposableResource(socket, null, Guid.NewGuid());
				TcpSession session = new TcpSession(connection);
				RemoteClient client = new RemoteClient { Session = session, Token = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) };
				connection.A(new ProtocolHost.jw((packet, host) => Post(() => HandleRemoteClientMessage(client, packet))));
				connection.A(new ProtocolHost.jy(host => Post(() => HandleRemoteClientClosed(client))));
				lock (syncLock)
				{
					if (!running || clientListener != listener) { connection.C(); continue; }
					client.Id = ++lastClientId;
					remoteClients.Add(client.Id, client);
					SendClientEvent("client-connect", client.Id.ToString(), connection.j().ToString());
					LogDebug("Remote client {0} connected from {1}", new object[] { client.Id, connection.j() });
				}
				connection.A();
			}
		}

		private void SendClientEvent(string name, params string[] args)
		{
			if (clientService == null) return;
			try { clientService.Send(NewMessage(name, args)); }
			catch (SocketException) { }
		}

		/// <summary>
		/// A client's message: its answers to the service's requests (no name) are events, its
		/// named data messages control requests, its commands admin commands once it holds ADM.
		/// </summary>
		private void HandleRemoteClientMessage(RemoteClient client, Message message)
		{
			if (!remoteClients.ContainsKey(client.Id) || message.B()) return;
			ClientRequest request = client.Session.Incoming(message);
			if (message.Type != MessageChannel.Cluster)
			{
				if (client.Ports.ContainsValue("ADM")) HandleAdminCommand(request);
				else request.A(1, "Not logged in");
				return;
			}
			if (string.IsNullOrEmpty(message.c()))
			{
				List<string> args = new List<string> { client.Id.ToString() };
				args.AddRange(message.d());
				SendClientEvent(message.d().FirstOrDefault() == "response-pap" ? "client-auth" : "client-dgram-relay", args.ToArray());
				return;
			}
			if (clientService == null) { request.A(1, "Remote clients are not served here"); return; }
			Message command = NewMessage("client-command", client.Id.ToString(), client.Token.ToString());
			command.SetBlobs(new List<byte[]> { message.H() });
			ClientRequest wrapper = new ClientRequest(command);
			wrapper.SetResponseHandler((w, response) => request.Respond(response));
			try { clientService.Submit(wrapper); }
			catch (SocketException) { request.A(1, "Remote clients are not served here"); }
		}

		private void HandleRemoteClientClosed(RemoteClient client)
		{
			if (!remoteClients.Remove(client.Id)) return;
			LogDebug("Remote client {0} disconnected", new object[] { client.Id });
			SendClientEvent("client-disconnect", client.Id.ToString());
		}

		/// <summary>
		/// &lt;clients&gt;&lt;client id raddr [user]&gt;&lt;map port svc/&gt;... of the clients
		/// (filter: a user name, "!" the clients not logged in).
		/// </summary>
		private string ClientInfoXml(string filter)
		{
			StringBuilder output = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				writer.WriteStartElement("clients");
				foreach (RemoteClient client in remoteClients.Values)
				{
					if (filter == "!" ? client.User != null : filter.Length > 0 && !filter.Equals(client.User, StringComparison.OrdinalIgnoreCase)) continue;
					writer.WriteStartElement("client");
					writer.WriteAttributeString("id", client.Id.ToString());
					writer.WriteAttributeString("raddr", client.Session.Connection.j().ToString());
					if (client.User != null) writer.WriteAttributeString("user", client.User);
					foreach (KeyValuePair<int, string> map in client.Ports)
					{
						writer.WriteStartElement("map");
						writer.WriteAttributeString("port", map.Key.ToString());
						writer.WriteAttributeString("svc", map.Value);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			return output.ToString();
		}
	}
}
