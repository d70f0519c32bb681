using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Policy;
using Monitoring;
using Platform.Services;

namespace Cluster
{
	/// <summary>
	/// The remote clients of the monitor's client port, as the coordinator's client handler
	/// (ClusterClientHandler) sees them: messages to a client go to the monitor as client-send
	/// [client id, control token] with the message as a blob; the monitor's events about its
	/// clients (client-connect, client-auth, client-disconnect, client-dgram-relay) reach the
	/// command loop as deliveries to this node (the [Event] handlers take them), and a client's
	/// control requests (client-command [id, token] + the request) go to aim, their replies back
	/// to the client.
	/// </summary>
	public partial class ClusterConnection
	{
		public delegate void ClientCommandCallback(ClusterCommand request, uint clientId, ulong controlToken, ClusterConnection connection);

		public ClientCommandCallback aim;

		public void A(CommandMessage message, uint clientId) => SendToClient(message, clientId, 0);

		/// <summary>
		/// A reply on the client's alternate channel: its one connection here.
		/// </summary>
		public void a(CommandMessage message, uint clientId) => SendToClient(message, clientId, 0);

		public void A(CommandMessage message, uint clientId, ulong controlToken) => SendToClient(message, clientId, controlToken);

		/// <summary>
		/// A request to the monitor (client-set-name, client-set-ports ...).
		/// </summary>
		public void e(ClusterCommand command) => Send(command);

		/// <summary>
		/// Asks the client to probe the endpoints for its alternate channel.
		/// </summary>
		public void A(uint clientId, List<IPEndPoint> endpoints)
		{
			CommandMessage probe = new CommandMessage(LogLevel.B);
			probe.A("probe-altchannel");
			probe.d().Add(string.Join(",", endpoints));
			SendToClient(probe, clientId, 0);
		}

		private void SendToClient(CommandMessage message, uint clientId, ulong controlToken)
		{
			CommandMessage send = new CommandMessage();
			send.A("client-send");
			send.d().Add(clientId.ToString());
			send.d().Add(controlToken.ToString());
			send.SetBlobs(new List<byte[]> { message.H() });
			Send(new ClusterCommand(send));
		}

		private void OnClientMessage(CommandMessage message)
		{
			List<string> args = message.d();
			if (message.c() == "client-command")
			{
				uint clientId;
				ulong token;
				if (args.Count < 2 || message.Blobs() == null || message.Blobs().Count < 1 || !uint.TryParse(args[0], out clientId) || !ulong.TryParse(args[1], out token)) return;
				byte[] data = message.Blobs()[0];
				ClusterCommand request = new ClusterCommand(new CommandMessage(CommandMessage.Decode(data, data.Length, 0, null, out int used)));
				request.SetResponseHandler((c, response) => ReplyAs(message, response));
				ClientCommandCallback handler = aim;
				if (handler == null) request.SendResponse(1, "Remote clients are not served here");
				else ThreadPool.QueueUserWorkItem(_ => handler(request, clientId, token, this));
				return;
			}
			if (!message.c().StartsWith("client-")) return;
			CommandMessage payload = new CommandMessage();
			payload.A(message.c());
			payload.d().AddRange(args);
			payload.A(message.G());
			Delivery delivered = new Delivery(payload) { Source = node, Destination = node };
			delivered.SetResponseHandler((c, response) => { });
			lock (received)
			{
				received.Enqueue(delivered);
				Monitor.PulseAll(received);
			}
		}

		private void ReplyAs(CommandMessage request, CommandMessage response)
		{
			CommandMessage reply = response.Clone();
			reply.A(request.c());
			reply.A(request.G());
			reply.A(true);
			Udp.DisposableResource open;
			lock (syncRoot) open = connection;
			try { if (open != null) open.A(reply); }
			catch (SessionClosedException) { }
		}
	}
}
