using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using App.Tunnels;
using B;

namespace App.Clustering
{
	/// <summary>
	/// Tunnels: the coordinator's TunnelManager sets each tunnel with "set-tunnel" (fields hook,
	/// name, destination node, destination address, node/endpoint[/filter index]|..., filter
	/// names|...; empty destination and listeners clear it). The monitor that gets it from a local
	/// service keeps it, passes it to every peer that is up, and answers once they have. Each node
	/// runs its part: an ntop listener (NtopListener) on each endpoint listed for it, which relays
	/// each TCP client through a channel (ChannelLink) to the destination node, where a pton
	/// listener (ReverseListener) on the channel port of the destination address's port connects
	/// out to that address. Filters are the addressfilters of this node's DxVhost.xml.
	/// </summary>
	public partial class ClusterManager
	{
		private sealed class TunnelRecord
		{
			public string Name, DestNode, DestAddress, Part;
			public readonly List<string[]> Listeners = new List<string[]>();
			public ProxyContext Context;
			public List<TunnelBase> Running = new List<TunnelBase>();
		}

		private readonly Dictionary<string, TunnelRecord> tunnels = new Dictionary<string, TunnelRecord>();

		/// <summary>
		/// set-tunnel, get-tunnels, get-tunnel-status and channel, from a local service (fromPeer
		/// false) or a peer.
		/// </summary>
		private void HandleTunnelRequest(ClientRequest request, bool fromPeer)
		{
			List<string> args = request.bbp.d();
			switch (request.bbp.c())
			{
				case "set-tunnel":
					string error = SetTunnel(args.FirstOrDefault() ?? "");
					if (fromPeer)
					{
						request.A(error == null ? 0 : 1, error == null ? new string[0] : new[] { error });
						break;
					}
					FanOut(request.bbp, replies =>
					{
						List<string> errors = replies.Where(r => r.D() != 0).SelectMany(r => r.d()).ToList();
						if (error != null) errors.Insert(0, error);
						request.A(errors.Count == 0 ? 0 : 1, errors.ToArray());
					});
					break;
				case "get-tunnels":
					request.A(0, TunnelsXml());
					break;
				case "get-tunnel-status":
					string status = TunnelStatus(args.Skip(1).ToList());
					if (fromPeer)
					{
						request.A(0, status);
						break;
					}
					FanOut(request.bbp, replies => request.A(0, "<tunnels>" + status + string.Concat(replies.Where(r => r.D() == 0 && r.d().Count > 0).Select(r => r.d()[0])) + "</tunnels>"));
					break;
				case "channel":
					TunnelRecord record;
					int port;
					TcpSession session = request.bbo as TcpSession;
					ChannelLink link = null;
					if (session != null && args.Count >= 2 && tunnels.TryGetValue(args[0], out record) && record.Context != null && int.TryParse(args[1], out port))
					{
						session.Channel = link = new ChannelLink(record.Context, request, session.Connection);
						if (!record.Context.Offer(port, link)) session.Channel = link = null;
					}
					if (link == null) request.A(1, "No listener of tunnel " + args.FirstOrDefault() + " on channel port " + args.ElementAtOrDefault(1));
					break;
			}
		}

		/// <summary>
		/// Sends the request to every peer that is up; done gets their final replies once all are
		/// in, or after 5 s.
		/// </summary>
		private void FanOut(Message message, Action<List<Message>> done)
		{
			List<IdentityContext> up = peers.Values.Where(p => p != selfPeer && p.Session != null).ToList();
			List<Message> replies = new List<Message>();
			int left = up.Count;
			Timer timer = null;
			Action finish = () =>
			{
				if (left < 0) return;
				left = -1;
				if (timer != null) timer.Dispose();
				done(replies);
			};
			if (left == 0)
			{
				finish();
				return;
			}
			timer = new Timer(_ => Post(finish), null, 5000, Timeout.Infinite);
			foreach (IdentityContext peer in up)
			{
				Message copy = message.Clone();
				copy.A(Guid.NewGuid());
				SendRequest(peer, copy, reply =>
				{
					replies.Add(reply);
					if (--left == 0) finish();
				});
			}
		}

		/// <summary>
		/// Keeps the tunnel the fields give and runs this node's part of it; a part that has not
		/// changed keeps running. Returns the listeners that failed ("tunnel:endpoint: reason"), or
		/// null.
		/// </summary>
		private string SetTunnel(string text)
		{
			string[] fields = text.Split(',');
			if (fields.Length < 5 || fields[1] == "") return "set-tunnel takes hook,name,destination node,destination address,listeners,filters";
			string[] filters = fields.Length > 5 ? fields[5].Split('|') : new string[0];
			TunnelRecord record = new TunnelRecord { Name = fields[1].ToUpperInvariant(), DestNode = fields[2].ToUpperInvariant(), DestAddress = fields[3] };
			foreach (string entry in fields[4].Split('|', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = entry.Split('/');
				int index;
				string filter = parts.Length > 2 && int.TryParse(parts[2], out index) && index < filters.Length ? filters[index] : "";
				record.Listeners.Add(new[] { parts[0].ToUpperInvariant(), parts.Length > 1 ? parts[1] : "", filter });
			}
			TunnelRecord old;
			tunnels.TryGetValue(record.Name, out old);
			if (record.DestNode == "" || record.DestAddress == "" || record.Listeners.Count == 0)
			{
				if (old == null) return null;
				StopTunnel(old);
				tunnels.Remove(record.Name);
				A(6090, "Tunnel {0} removed", new object[] { record.Name });
				return null;
			}
			Dictionary<string, XmlElement> definitions = FilterDefinitions(record);
			record.Part = (record.DestNode == localNodeId ? record.DestAddress : "") + "|" + string.Join("|", record.Listeners.Where(l => l[0] == localNodeId).Select(l => l[1] + "/" + l[2] + "/" + (definitions.ContainsKey(l[2]) ? definitions[l[2]].OuterXml : "")));
			tunnels[record.Name] = record;
			if (old != null && old.Part == record.Part)
			{
				record.Context = old.Context;
				record.Running = old.Running;
				return null;
			}
			if (old != null) StopTunnel(old);
			return StartTunnel(record, definitions);
		}

		/// <summary>
		/// The address filters this node's listeners of the tunnel name, from DxVhost.xml.
		/// </summary>
		private Dictionary<string, XmlElement> FilterDefinitions(TunnelRecord record)
		{
			Dictionary<string, XmlElement> definitions = new Dictionary<string, XmlElement>();
			if (!record.Listeners.Any(l => l[0] == localNodeId && l[2] != "")) return definitions;
			ClusterManagement.ClusterManager config = ClusterManagement.ClusterManager.LoadDefault();
			foreach (string[] listener in record.Listeners)
			{
				Policy.AddressFilter filter;
				if (listener[0] != localNodeId || listener[2] == "" || definitions.ContainsKey(listener[2]) || !config.TryGetSettingRecord(listener[2], out filter)) continue;
				StringBuilder xml = new StringBuilder();
				using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
					filter.A(writer);
				XmlDocument document = new XmlDocument();
				document.LoadXml(xml.ToString());
				definitions[listener[2]] = document.DocumentElement;
			}
			return definitions;
		}

		private string StartTunnel(TunnelRecord record, Dictionary<string, XmlElement> definitions)
		{
			List<string> errors = new List<string>();
			record.Context = new ProxyContext(record.Name, MonitorEndPoint);
			int colon = record.DestAddress.LastIndexOf(':');
			int port;
			if (colon < 0 || !int.TryParse(record.DestAddress.Substring(colon + 1), out port)) return record.Name + ": bad destination address " + record.DestAddress;
			string host = record.DestAddress.Substring(0, colon);
			if (record.DestNode == localNodeId)
			{
				try { record.Running.Add(new ReverseListener(record.Name, record.Context, port, host, port)); }
				catch (Exception ex) { errors.Add(record.Name + ":local:" + port + ": " + ex.Message); }
			}
			foreach (string[] listener in record.Listeners.Where(l => l[0] == localNodeId))
			{
				try
				{
					IPEndPoint endPoint;
					if (!i.TryParse(listener[1], out endPoint, 0)) throw new FormatException("bad endpoint");
					if (listener[2] != "" && !definitions.ContainsKey(listener[2])) throw new KeyNotFoundException("no address filter " + listener[2]);
					NtopListener ntop = new NtopListener(record.Name, record.Context, endPoint, record.DestNode, port, OnTunnelClient);
					if (listener[2] != "") ntop.SetSourceFilter(new SourceFilter(definitions[listener[2]]));
					record.Running.Add(ntop);
				}
				catch (Exception ex) { errors.Add(record.Name + ":" + listener[1] + ": " + ex.Message); }
			}
			List<string> lines = new List<string>();
			foreach (TunnelBase running in record.Running) running.AddDescription("", lines);
			foreach (string line in lines) A(6091, "{0}", new object[] { line });
			if (errors.Count == 0) return null;
			string failed = string.Join(", ", errors);
			LogWarning(6092, "Tunnel listeners failed: {0}", new object[] { failed });
			return failed;
		}

		private void OnTunnelClient(string name, IPEndPoint origin, bool accepted)
		{
			if (!accepted) LogWarning(6093, "Tunnel {0}: client {1} refused", new object[] { name, origin });
			else LogDebug("Tunnel {0}: client {1}", new object[] { name, origin });
		}

		private static void StopTunnel(TunnelRecord record)
		{
			foreach (TunnelBase running in record.Running) running.Dispose();
			record.Running = new List<TunnelBase>();
		}

		/// <summary>
		/// The TCP endpoint of a node's monitor, where channels go.
		/// </summary>
		private IPEndPoint MonitorEndPoint(string node)
		{
			lock (syncLock)
			{
				NodeInfo info = nodes.FirstOrDefault(n => n.Name == node);
				IdentityContext peer;
				IPAddress address;
				if (info == null) return null;
				if (info.Name == localNodeId) address = IPAddress.Loopback;
				else if (peers.TryGetValue(info.Name, out peer) && peer.EndPoint != null) address = peer.EndPoint.Address;
				else if (!IPAddress.TryParse(info.Address, out address)) return null;
				return new IPEndPoint(address, info.TcpPort);
			}
		}

		/// <summary>
		/// The tunnels kept, as TunnelManager's sync reads them: ctunnel name, dest node addr,
		/// listener node addr [sfilt].
		/// </summary>
		private string TunnelsXml()
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement("tunnels");
			document.AppendChild(root);
			foreach (TunnelRecord record in tunnels.Values)
			{
				XmlElement tunnel = document.CreateElement("ctunnel");
				tunnel.SetAttribute("name", record.Name);
				XmlElement dest = document.CreateElement("dest");
				dest.SetAttribute("node", record.DestNode);
				dest.SetAttribute("addr", record.DestAddress);
				tunnel.AppendChild(dest);
				foreach (string[] entry in record.Listeners)
				{
					XmlElement listener = document.CreateElement("listener");
					listener.SetAttribute("node", entry[0]);
					listener.SetAttribute("addr", entry[1]);
					if (entry[2] != "") listener.SetAttribute("sfilt", entry[2]);
					tunnel.AppendChild(listener);
				}
				root.AppendChild(tunnel);
			}
			return document.OuterXml;
		}

		/// <summary>
		/// This node's listeners of the tunnels named (all if none), as each writes itself.
		/// </summary>
		private string TunnelStatus(List<string> names)
		{
			StringBuilder xml = new StringBuilder();
			xml.AppendFormat("<node name=\"{0}\">", localNodeId);
			foreach (TunnelRecord record in tunnels.Values)
				if (names.Count == 0 || names.Any(n => n.Equals(record.Name, StringComparison.OrdinalIgnoreCase)))
					foreach (TunnelBase running in record.Running)
					{
						running.WriteXml(xml);
						xml.Append("</tunnel>");
					}
			return xml.Append("</node>").ToString();
		}
	}
}
