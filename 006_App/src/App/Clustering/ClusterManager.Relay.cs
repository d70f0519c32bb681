using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace App.Clustering
{
	/// <summary>
	/// Peer messages, synchronisation with the coordinator, groups, and the three roles of a relay
	/// command (origin, coordinator, target) around the relay engine of ClusterManager.cs.
	/// </summary>
	public partial class ClusterManager
	{
		private sealed class SendContext
		{
			public ClusterManager Manager;
			public Command Command;

			internal void OnResponse(ClientRequest request, Message response)
			{
				lock (Manager.syncLock)
					if (!Command.IsDisposed) Manager.ProcessCoordinatorResponse(request, response, Command);
			}
		}

		/// <summary>
		/// A message from a peer (or from this node through its loopback session).
		/// </summary>
		internal void HandlePeerMessage(IdentityContext from, Message message)
		{
			if (message.B())
			{
				if (from.Session != null) from.Session.OnReply(message);
				return;
			}
			List<string> args = message.Arguments();
			Command command;
			switch (message.c())
			{
				case "sync":
					ClientRequest sync = from.Session.Incoming(message);
					if (!isCoordinator) { sync.A(1, "Not the coordinator"); break; }
					from.State = 1;
					sync.A(0, coordinatorEpoch);
					break;
				case "ready":
					if (!isCoordinator || args.Count < 1 || args[0] != coordinatorEpoch) break;
					from.State = 2;
					if (epochCommitted) SendCommit(from); else TryCommit();
					// A node that synced with this coordinator gets its groups again (it may have dropped them before).
					foreach (Message group in announcements.Values) try { from.Send(group); } catch (SocketException) { }
					break;
				case "commit":
					if (from != localConnection || args.Count < 1 || args[0] != pendingSyncId) break;
					CommitSyncId();
					isSyncing = isSyncComplete = true;
					Monitor.PulseAll(syncLock);
					Reschedule();
					break;
				case "seq":
					ulong sequence;
					if (from == localConnection && commandsById.TryGetValue(message.Key(), out command) && args.Count > 0 && ulong.TryParse(args[0], out sequence)) command.Sequence = sequence;
					break;
				case "group":
					// The sender may have become the coordinator since the last tick (its hello just came).
					if (from.Name != coordinatorName) UpdateCoordinator();
					if (from.Name == coordinatorName && args.Count >= 4) ApplyGroup(args[0], args[1], args[2], args[3]);
					break;
				case "relay": HandleRelayAtCoordinator(from, from.Session.Incoming(message)); break;
				case "deliver": HandleDeliver(from, from.Session.Incoming(message)); break;
				case "ack":
					if (!commandsById.TryGetValue(message.Key(), out command)) break;
					if (isCoordinator && from != selfPeer) ProcessAckMessage(command, message);
					else if (isCoordinator && command.IsLocalOrigin) RelayOwnAck(command, message);
					else if (from == localConnection && command.LocalTarget != null) ProcessAckString(command, args.Count == 0 ? "" : args[0]);
					if (command.CanDispose()) DisposeCommand(command);
					break;
				case "ihave": HandleIHave(from, message); break;
				case "join-group":
				case "leave-group":
					ClientRequest change = from.Session.Incoming(message);
					IdentityContext member;
					if (args.Count >= 2 && peers.TryGetValue(args[0], out member))
					{
						if (message.c() == "join-group") member.Groups.Add(args[1]); else member.Groups.Remove(args[1]);
						if (isCoordinator) UpdateGroups();
					}
					change.SendResponse(0);
					break;
				case "get-nodes": from.Session.Incoming(message).A(0, NodesArgs()); break;
				case "nodes": AdoptNodes(args, false); break;
				case "add-node":
				case "remove-node": HandleClientRequest(from.Session.Incoming(message)); break;
				case "bye":
					if (from != selfPeer && from.Session != null)
					{
						from.LastSeen = DateTime.MinValue;
						PeerLost(from);
					}
					break;
				case "set-tunnel":
				case "get-tunnel-status": HandleTunnelRequest(from.Session.Incoming(message), true); break;
				case "log":
					if (args.Count >= 3) LogWarning(6085, "[{0} on {1}] {2}", new object[] { args[0], from.Name, args[2] });
					break;
			}
		}

		// ---- synchronisation with the coordinator ----

		/// <summary>
		/// Asks the coordinator for its sync id; the reply applies it, replays this node's commands
		/// and tells the coordinator this node is ready.
		/// </summary>
		private void StartSync()
		{
			IdentityContext coordinator;
			if (syncPending || !running || coordinatorName == null || !peers.TryGetValue(coordinatorName, out coordinator) || coordinator.Session == null) return;
			localConnection = coordinator;
			syncPending = true;
			syncStarted = DateTime.Now;
			SendRequest(coordinator, NewMessage("sync", clusterSyncId ?? ""), reply => OnSyncReply(coordinator, reply));
		}

		private void OnSyncReply(IdentityContext coordinator, Message reply)
		{
			syncPending = false;
			if (coordinator != localConnection || reply.D() != 0 || reply.Arguments().Count < 1) return;
			string epoch = reply.Arguments()[0];
			ApplySyncId(epoch);
			pendingSyncId = epoch;
			ReplayCommands();
			try { localConnection.Send(NewMessage("ready", epoch)); } catch (SocketException) { }
		}

		/// <summary>
		/// Once every peer that is up is ready (or after CommitWaitMs), the commands are resequenced
		/// and the epoch committed on every node.
		/// </summary>
		private void TryCommit()
		{
			if (!isCoordinator || epochCommitted) return;
			bool allReady = peers.Values.All(p => p.Session == null || p.State == 2);
			if (!allReady && (DateTime.Now - epochStarted).TotalMilliseconds < CommitWaitMs) return;
			if (selfPeer.State != 2) return;
			ResequenceCommands();
			epochCommitted = true;
			foreach (IdentityContext peer in peers.Values)
				if (peer.Session != null && peer.State == 2) SendCommit(peer);
			Reschedule();
		}

		private void SendCommit(IdentityContext peer)
		{
			try { peer.Send(NewMessage("commit", coordinatorEpoch)); } catch (SocketException) { }
		}

		// ---- groups ----

		private LocalGroupState GetGroup(string name)
		{
			LocalGroupState group;
			if (!localGroups.TryGetValue(name, out group)) localGroups[name] = group = new LocalGroupState(name);
			return group;
		}

		private static string MemberList(GroupState group) => string.Join(",", group.Members.Values.Select(m => m.Name + "/" + (m.IsMember ? (m.IsJoining ? "1" : "0") : "x")));

		private static string CoordinatorOf(GroupState group) => group.Members.Values.Where(m => m.IsCoordinator).Select(m => m.Name).FirstOrDefault() ?? "";

		private string[] GroupReply(GroupState group) => new[] { group.Name, group.NewSyncId ?? "", MemberList(group), CoordinatorOf(group), clusterId.ToString() };

		/// <summary>
		/// The coordinator's view of each group: the nodes that are up and have a member, in the
		/// order of the node list; its coordinator stays while it is a member. A change goes to
		/// every node with a new sync id.
		/// </summary>
		private void UpdateGroups()
		{
			HashSet<string> names = new HashSet<string>(announced.Keys);
			foreach (IdentityContext peer in peers.Values)
				if (peer.Session != null) names.UnionWith(peer.Groups);
			foreach (string name in names)
			{
				List<string> members = nodes.Select(n => n.Name).Where(n => peers.ContainsKey(n) && peers[n].Session != null && peers[n].Groups.Contains(name)).ToList();
				string previous;
				announced.TryGetValue(name, out previous);
				string oldCoordinator = previous == null ? "" : previous.Substring(previous.LastIndexOf('|') + 1);
				string coordinator = members.Contains(oldCoordinator) ? oldCoordinator : members.FirstOrDefault() ?? "";
				string list = string.Join(",", members.Select(m => m + "/0"));
				string state = list + "|" + coordinator;
				if (state == previous) continue;
				announced[name] = state;
				Message group = announcements[name] = NewMessage("group", name, Guid.NewGuid().ToString("N").Substring(0, 12), list, coordinator);
				foreach (IdentityContext peer in peers.Values)
					if (peer.Session != null) try { peer.Send(group); } catch (SocketException) { }
			}
		}

		/// <summary>
		/// A new membership of a group: the relay queue is rewritten for it, and the local member
		/// hears of it.
		/// </summary>
		private void ApplyGroup(string name, string syncId, string memberList, string coordinator)
		{
			LocalGroupState group = GetGroup(name);
			if (group.NewSyncId == syncId) return;
			Dictionary<string, GroupMember> members = ParseMembership("current", memberList, coordinator, false);
			group.PreviousMembers = group.Members;
			group.OldSyncId = group.NewSyncId;
			group.Members = members;
			group.NewSyncId = syncId;
			A(6086, "Group {0}: members {1}, coordinator {2}", new object[] { name, string.Join(",", members.Keys), coordinator });
			Dictionary<Guid, ClientRequest> rerouted = new Dictionary<Guid, ClientRequest>();
			IdentityContext coordinatorPeer;
			if (isCoordinator && !string.IsNullOrEmpty(coordinator) && peers.TryGetValue(coordinator, out coordinatorPeer)) RerouteRelays(group, coordinatorPeer, rerouted);
			UpdateRelayQueue(group, rerouted);
			foreach (Command command in AllCommands())
				if (command.Message.Arguments()[0] == name)
					foreach (CommandTarget target in command.Targets()) RefreshTargetState(command, target);
			if (group.Binding != null)
			{
				Message notice = new Message();
				notice.A("members");
				notice.Arguments().AddRange(GroupReply(group));
				try { group.Binding.Session.Send(notice); } catch (SocketException) { }
			}
			Reschedule();
		}

		private void HandleJoinGroup(ClientRequest request)
		{
			if (request.bbp.d().Count < 1) { request.A(1, "join-group takes a group name"); return; }
			LocalGroupState group = GetGroup(request.bbp.d()[0]);
			if (group.Binding != null)
			{
				if (group.Binding.Session == request.bbo) request.A(0, GroupReply(group));
				else request.A(1, string.Format("Group {0} already has a member on node {1}", group.Name, localNodeId));
				return;
			}
			IdentityContext coordinator;
			if (coordinatorName == null || !peers.TryGetValue(coordinatorName, out coordinator) || coordinator.Session == null) { request.A(1, "No cluster coordinator is reachable"); return; }
			selfPeer.Groups.Add(group.Name);
			joinRequests[request.bbp.G()] = request;
			ConnectionQueueHandler handler = new ConnectionQueueHandler { Controller = this, NodeSession = request };
			ClientRequest join = new ClientRequest(NewMessage("join-group", localNodeId, group.Name));
			join.SetResponseHandler(handler.OnConnected);
			try { coordinator.Submit(join); } catch (SocketException) { request.A(1, "No cluster coordinator is reachable"); }
		}

		/// <summary>
		/// Binds the sessions whose join-group the coordinator answered.
		/// </summary>
		private void ProcessBindings()
		{
			while (yj.Count > 0)
			{
				ConnectionBinding binding = yj.Dequeue();
				ClientRequest request;
				if (!joinRequests.Remove(binding.Id, out request)) continue;
				LocalGroupState group = GetGroup(request.bbp.d()[0]);
				group.Binding = binding;
				A(6087, "{0} is the member of group {1} on this node", new object[] { binding.Session.Name, group.Name });
				try { request.A(0, GroupReply(group)); } catch (SocketException) { }
			}
		}

		private void Unbind(LocalGroupState group)
		{
			ConnectionBinding binding = group.Binding;
			group.Binding = null;
			selfPeer.Groups.Remove(group.Name);
			foreach (ClientRequest delivery in binding.Queue.ToList())
				delivery.Fail(RemovalCode, "The group member left");
			IdentityContext coordinator;
			if (coordinatorName != null && peers.TryGetValue(coordinatorName, out coordinator) && coordinator.Session != null)
				SendRequest(coordinator, NewMessage("leave-group", localNodeId, group.Name), reply => { });
		}

		// ---- origin role ----

		private IEnumerable<Command> AllCommands()
		{
			List<Command> list = new List<Command>();
			for (Command command = commands.First; command != null; command = command.Next) list.Add(command);
			return list;
		}

		/// <summary>
		/// relay group source destination flags sequence sync_id command args...: the command goes
		/// to the coordinator, which hands it to each target's member; their responses come back.
		/// </summary>
		private void HandleClientRelay(ClientRequest request)
		{
			Message message = request.bbp;
			List<string> args = message.Arguments();
			if (args.Count < 7) { request.A(1, "relay takes group, source, destination, flags, sequence, sync id and a command"); return; }
			if (message.G() == Guid.Empty) message.A(Guid.NewGuid());
			if (commandsById.ContainsKey(message.G())) { request.A(1, "Command " + message.G() + " is already running"); return; }
			LocalGroupState group = GetGroup(args[0]);
			if (args[1] == "") args[1] = localNodeId;
			if (args[2] == "") args[2] = "*";
			args[4] = "0";
			if (args[5] == "") args[5] = group.NewSyncId ?? "";
			Command command = new Command(message) { Origin = request, IsLocalOrigin = true, Source = localNodeId };
			commands.Add(command);
			commandsById[command.Id] = command;
			BuildTargets(command);
			LogDebug("Relay {0} from {1}: {2}", new object[] { command.Id, request.bbo == null ? "" : request.bbo.Name, message });
			if (isReady && localConnection != null) SendCommand(command);
		}

		/// <summary>
		/// Any other command of a client goes to the coordinator of group app; non-final responses
		/// lose the sequence number the relay adds.
		/// </summary>
		private void HandleAdminCommand(ClientRequest request)
		{
			Message relay = new Message();
			relay.A("relay");
			relay.A(request.bbp.G() == Guid.Empty ? Guid.NewGuid() : request.bbp.G());
			relay.Arguments().AddRange(new[] { "app", localNodeId, ".COORD", "", "0", "", request.bbp.c() });
			relay.Arguments().AddRange(request.bbp.d());
			relay.SetBlobs(request.bbp.Blobs());
			ClientRequest wrapper = new ClientRequest(relay);
			wrapper.bbo = request.bbo;
			wrapper.SetResponseHandler((w, response) =>
			{
				Message reply = response.Clone();
				if (!reply.IsFinal() && reply.Arguments().Count > 0) reply.Arguments().RemoveAt(reply.Arguments().Count - 1);
				request.Respond(reply);
			});
			HandleClientRelay(wrapper);
		}

		/// <summary>
		/// The targets of a command from its destination: "*" the members, ".COORD" the group's
		/// coordinator, else a list of node names.
		/// </summary>
		private void BuildTargets(Command command)
		{
			if (command.TargetsByName == null) command.TargetsByName = new Dictionary<string, CommandTarget>();
			LocalGroupState group = GetGroup(command.Message.Arguments()[0]);
			Dictionary<string, GroupMember> members = command.UsesPreviousMembers ? group.PreviousMembers : group.Members;
			string destination = command.Message.Arguments()[2];
			IEnumerable<string> names;
			if (destination == "*") names = members.Values.Where(m => m.IsMember).Select(m => m.Name);
			else if (destination == ".COORD") names = members.Values.Where(m => m.IsCoordinator).Select(m => m.Name);
			else if (destination.StartsWith(".")) names = new string[0];
			else names = destination.Split(',');
			foreach (string name in names)
			{
				CommandTarget target;
				if (!command.TargetsByName.TryGetValue(name, out target))
				{
					command.TargetsByName[name] = target = new CommandTarget(name);
					target.IsMember = IsTargetMember(command, name);
				}
				if (name == localNodeId) command.LocalTarget = target;
			}
		}

		private bool IsTargetMember(Command command, string name)
		{
			LocalGroupState group;
			if (!localGroups.TryGetValue(command.Message.Arguments()[0], out group)) return false;
			GroupMember member;
			return (command.UsesPreviousMembers ? group.PreviousMembers : group.Members).TryGetValue(name, out member) && member.IsMember;
		}

		private static GroupMember FindCoordinator(IEnumerable<GroupMember> members) => members.FirstOrDefault(m => m.IsCoordinator);

		private static CommandTarget FindTarget(Command command, string name)
		{
			CommandTarget target;
			return command.TargetsByName != null && command.TargetsByName.TryGetValue(name, out target) ? target : null;
		}

		private static void SetStarted(Command command, CommandTarget target, bool terminal)
		{
			bool wasPending = target.IsPending();
			target.IsStarted = true;
			if (terminal) target.IsTerminal = true;
			if (!wasPending && target.IsPending()) command.ActiveTargetCount++;
		}

		/// <summary>
		/// A response as the origin or the coordinator gets it. isLocal: the response of this
		/// node's own member, already recorded when the member gave it, is looked up by its
		/// sequence. Otherwise a response at or below Sent was seen before (null).
		/// </summary>
		private CommandDelivery RecordDelivery(Command command, CommandTarget target, Message response, bool isLocal)
		{
			List<string> args = response.Arguments();
			int sequence;
			bool numbered = !response.IsFinal() && args.Count > 0 && int.TryParse(args[args.Count - 1], out sequence);
			if (!numbered) sequence = response.IsFinal() ? target.Sent + 1 : -1;
			else sequence = int.Parse(args[args.Count - 1]);
			if (isLocal)
			{
				if (target.Deliveries == null) return null;
				CommandDelivery stored = response.IsFinal() ? target.Deliveries.LastOrDefault(d => d.IsFinal) : target.Deliveries.FirstOrDefault(d => d.Sequence == sequence);
				return stored == null ? null : new CommandDelivery { Command = command, Target = target, Message = response, Sequence = stored.Sequence, IsFinal = stored.IsFinal, Stored = stored };
			}
			if (sequence < 0) sequence = target.Sent + 1;
			if (sequence <= target.Sent) return null;
			target.Sent = sequence;
			if (command.IsLocalOrigin) target.ReceivedAck = sequence;
			if (response.IsFinal()) target.IsComplete = true;
			return new CommandDelivery { Command = command, Target = target, Message = response, Sequence = sequence, IsFinal = response.IsFinal() };
		}

		/// <summary>
		/// Towards the origin's requester, once for each delivery.
		/// </summary>
		private static bool AcceptDelivery(CommandDelivery delivery)
		{
			CommandDelivery stored = delivery.Stored ?? delivery;
			if (stored.Forwarded) return false;
			stored.Forwarded = true;
			delivery.Command.UnsentAcks++;
			return true;
		}

		/// <summary>
		/// Towards the coordinator, once for each delivery (a command this node originated).
		/// </summary>
		private static bool AcceptLocalDelivery(CommandDelivery delivery)
		{
			CommandDelivery stored = delivery.Stored ?? delivery;
			if (stored.Reported) return false;
			stored.Reported = true;
			return true;
		}

		// ---- coordinator role ----

		/// <summary>
		/// A relay from an origin node (or this node's own, through the loopback). A node that is
		/// not the coordinator gets a relay only when the coordinator moved a group coordinator's
		/// command to it: the local member takes it over.
		/// </summary>
		private void HandleRelayAtCoordinator(IdentityContext from, ClientRequest incoming)
		{
			Message message = incoming.bbp;
			List<string> args = message.Arguments();
			Command command;
			if (!isCoordinator)
			{
				LocalGroupState adopter;
				if (from == localConnection && args.Count >= 7 && localGroups.TryGetValue(args[0], out adopter) && adopter.Binding != null)
				{
					from.Session.Expect(incoming);
					try { adopter.Binding.Session.Forward(incoming); } catch (SocketException) { }
				}
				else incoming.A(1, "Not the coordinator");
				return;
			}
			if (args.Count < 7) { incoming.A(1, "Malformed relay"); return; }
			if (commandsById.TryGetValue(message.G(), out command))
			{
				if (from == selfPeer && command.IsLocalOrigin) command.Context = incoming;
				// This node, synced as its own coordinator, replays a command another node relayed to it (it holds that node's request as its Origin): the command stays that node's.
				else if (from == selfPeer) return;
				else
				{
					if (command.Origin != null && command.Origin != incoming) try { command.Origin.Fail(ReassignmentCode, "Command resubmitted"); } catch (SocketException) { }
					command.Origin = incoming;
					command.Source = from.Name;
				}
			}
			else
			{
				if (from == selfPeer) { incoming.A(1, "Unknown command"); return; }
				command = new Command(message.Clone()) { Origin = incoming, Source = from.Name };
				commands.Add(command);
				commandsById[command.Id] = command;
			}
			ulong sequence;
			ulong.TryParse(args[4], out sequence);
			if (sequence > sequenceCounter) sequenceCounter = sequence;
			if (isSyncing && epochCommitted) { if (command.CommittedSequence == 0) command.CommittedSequence = ++sequenceCounter; }
			else command.Sequence = sequence > 0 ? sequence : ++sequenceCounter;
			BuildTargets(command);
			string flags = args[3];
			CommandTarget origin = FindTarget(command, from.Name);
			if (origin != null && (flags.EndsWith("t") || flags.EndsWith("T"))) SetStarted(command, origin, flags.EndsWith("T"));
			ScheduleCommand(command);
		}

		/// <summary>
		/// A target that has a command running tells a new coordinator (after a replay).
		/// </summary>
		private void HandleIHave(IdentityContext from, Message message)
		{
			if (!isCoordinator || message.Arguments().Count < 7) return;
			Command command;
			if (!commandsById.TryGetValue(message.G(), out command))
			{
				Message relay = message.Clone();
				relay.A("relay");
				relay.A(false);
				command = new Command(relay);
				commands.Add(command);
				commandsById[command.Id] = command;
				ulong sequence;
				ulong.TryParse(message.Arguments()[4], out sequence);
				command.Sequence = sequence > 0 ? sequence : ++sequenceCounter;
				BuildTargets(command);
			}
			CommandTarget target = FindTarget(command, from.Name);
			if (target == null) command.TargetsByName[from.Name] = target = new CommandTarget(from.Name) { IsMember = IsTargetMember(command, from.Name) };
			SetStarted(command, target, message.Arguments()[3].EndsWith("T"));
			ScheduleCommand(command);
		}

		private readonly HashSet<Command> scheduled = new HashSet<Command>();

		private void ScheduleCommand(Command command)
		{
			if (!command.IsDisposed) scheduled.Add(command);
		}

		private void Reschedule()
		{
			for (Command command = commands.First; command != null; command = command.Next) scheduled.Add(command);
		}

		/// <summary>
		/// Settles the scheduled commands in the order of the list.
		/// </summary>
		private void ProcessScheduled()
		{
			while (scheduled.Count > 0)
			{
				List<Command> list = AllCommands().Where(scheduled.Contains).ToList();
				scheduled.Clear();
				foreach (Command command in list)
					if (!command.IsDisposed) Settle(command);
			}
		}

		/// <summary>
		/// Drops removed targets; on the coordinator, once the epoch is committed, hands the
		/// command to each member target not yet given it, and finishes it when all are complete.
		/// </summary>
		private void Settle(Command command)
		{
			foreach (CommandTarget target in command.Targets())
			{
				if (!target.IsRemoved) continue;
				if (target.IsPending()) command.ActiveTargetCount--;
				if (target.IsAssigned()) command.AssignedTargetCount--;
				target.QueueEntry = null;
				target.IsMember = false;
				command.TargetsByName.Remove(target.Name);
				if (target == command.LocalTarget)
				{
					DropLocalEntry(command);
					command.LocalTarget = null;
					command.Subscriber = null;
				}
			}
			if (isCoordinator && epochCommitted && !(command.IsLocalOrigin && command.Context == null))
			{
				foreach (CommandTarget target in command.Targets())
				{
					IdentityContext peer;
					if (!target.IsMember || target.IsComplete || target.QueueEntry != null || !peers.TryGetValue(target.Name, out peer) || peer.Session == null) continue;
					Message deliver = command.Message.Clone();
					deliver.A("deliver");
					deliver.A(false);
					deliver.a(false);
					deliver.Arguments()[4] = (isSyncing ? command.CommittedSequence : command.Sequence).ToString();
					ClientRequest request = new ClientRequest(deliver);
					CommandTarget to = target;
					request.SetResponseHandler((r, response) => OnTargetResponse(command, to, r, response));
					target.QueueEntry = request;
					command.AssignedTargetCount++;
					SetStarted(command, target, false);
					try { peer.Submit(request); }
					catch (SocketException) { target.QueueEntry = null; command.AssignedTargetCount--; }
				}
				// Complete here means its final response came back to this role (on this node's own
				// target the target role marks it complete before that).
				if ((command.Origin != null || command.Context != null) && command.Targets().All(t => !t.IsMember || (t.IsComplete && t.QueueEntry == null))) FinishCommand(command);
			}
			command.IsSettled = true;
			if (command.CanDispose()) DisposeCommand(command);
		}

		/// <summary>
		/// A target's response on the coordinator: recorded, then on to the origin (a multicast
		/// response names its responder and sequence, and a target's final one is not final there).
		/// </summary>
		private void OnTargetResponse(Command command, CommandTarget target, ClientRequest request, Message response)
		{
			lock (syncLock)
			{
				if (command.IsDisposed || target.QueueEntry != request || !isCoordinator) return;
				bool isLocal = target == command.LocalTarget;
				bool final = response.IsFinal();
				int sequence;
				if (command.IsLocalOrigin && !isLocal)
				{
					List<string> args = response.Arguments();
					sequence = final || args.Count == 0 || !int.TryParse(args[args.Count - 1], out sequence) ? target.Sent + 1 : sequence;
				}
				else
				{
					CommandDelivery delivery = RecordDelivery(command, target, response, isLocal);
					if (delivery == null) return;
					sequence = delivery.Sequence;
				}
				Message forward = response;
				if (command.IsMulticast)
				{
					forward = response.Clone();
					if (final)
					{
						forward.a(false);
						forward.Arguments().Add(target.Name);
						forward.Arguments().Add(sequence.ToString());
					}
					else forward.Arguments().Insert(forward.Arguments().Count - 1, target.Name);
				}
				SendUpstream(command, forward);
				if (final)
				{
					target.IsComplete = true;
					SetStarted(command, target, true);
					target.QueueEntry = null;
					command.AssignedTargetCount--;
				}
				ScheduleCommand(command);
				ProcessScheduled();
			}
		}

		private void SendUpstream(Command command, Message message)
		{
			if (command.IsLocalOrigin)
			{
				if (command.Origin != null) ProcessCoordinatorResponse(command.Outstanding, message, command);
				return;
			}
			if (command.Origin == null) return;
			try { command.Origin.Respond(message); } catch (SocketException) { }
			if (message.IsFinal()) command.Origin = null;
		}

		/// <summary>
		/// Every target is complete: a multicast gets its final response; the loopback request of a
		/// command this node originated ends, and its targets get their final ack.
		/// </summary>
		private void FinishCommand(Command command)
		{
			if (command.IsMulticast || !command.Targets().Any(t => t.IsMember))
			{
				Message final = command.Message.B(true);
				if (!command.Targets().Any(t => t.IsMember) && !command.IsMulticast)
				{
					final.A(RemovalCode);
					final.Arguments().Add(string.Format("No member of group {0} to take the command", command.Message.Arguments()[0]));
				}
				SendUpstream(command, final);
			}
			if (command.IsLocalOrigin)
			{
				ClientRequest loop = command.Context as ClientRequest;
				command.Context = null;
				if (loop != null) try { loop.SendResponse(0); } catch (SocketException) { }
				if (command.RequiresAck)
				{
					Message ack = CreateAck(command.Id);
					foreach (CommandTarget target in command.Targets())
					{
						IdentityContext peer;
						if (target.Name != localNodeId && peers.TryGetValue(target.Name, out peer) && peer.Session != null) try { peer.Send(ack); } catch (SocketException) { }
					}
				}
			}
		}

		/// <summary>
		/// This node's own acks (it is origin and coordinator) go on to the targets.
		/// </summary>
		private void RelayOwnAck(Command command, Message message)
		{
			foreach (string entry in message.Arguments())
			{
				IdentityContext peer;
				string name = entry.Split(',')[0];
				if (name == localNodeId || !peers.TryGetValue(name, out peer) || peer.Session == null) continue;
				Message ack = CreateAck(command.Id);
				ack.Arguments().Add(entry);
				try { peer.Send(ack); } catch (SocketException) { }
			}
		}

		// ---- target role ----

		/// <summary>
		/// The coordinator hands a command to this node: the local member of the group gets it. A
		/// command already running here (a new coordinator) gets its responses again, renumbered.
		/// </summary>
		private void HandleDeliver(IdentityContext from, ClientRequest incoming)
		{
			Message message = incoming.bbp;
			if (message.Arguments().Count < 7) { incoming.A(1, "Malformed deliver"); return; }
			Command command;
			if (!commandsById.TryGetValue(message.G(), out command))
			{
				Message relay = message.Clone();
				relay.A("relay");
				command = new Command(relay);
				commands.Add(command);
				commandsById[command.Id] = command;
			}
			ulong sequence;
			ulong.TryParse(message.Arguments()[4], out sequence);
			if (isSyncing) command.CommittedSequence = sequence; else command.Sequence = sequence;
			if (command.TargetsByName == null) command.TargetsByName = new Dictionary<string, CommandTarget>();
			CommandTarget target = FindTarget(command, localNodeId);
			if (target == null) command.TargetsByName[localNodeId] = target = new CommandTarget(localNodeId) { IsMember = IsTargetMember(command, localNodeId) };
			command.LocalTarget = target;
			command.Subscriber = incoming;
			if (!target.Delivered)
			{
				DeliverLocal(command);
				return;
			}
			target.Sent = 0;
			foreach (CommandDelivery delivery in (target.Deliveries ?? new List<CommandDelivery>()).ToList())
			{
				delivery.Sequence = ++target.Sent;
				if (!command.IsLocalOrigin) delivery.Forwarded = false;
				delivery.Reported = false;
				if (delivery.IsFinal) target.IsComplete = true;
				HandleDelivery(delivery);
			}
		}

		private void DeliverLocal(Command command)
		{
			CommandTarget target = command.LocalTarget;
			target.Delivered = true;
			SetStarted(command, target, false);
			LocalGroupState group;
			localGroups.TryGetValue(command.Message.Arguments()[0], out group);
			Message deliver = command.Message.Clone();
			deliver.A("deliver");
			deliver.A(false);
			deliver.a(false);
			deliver.Type = Policy.LogLevel.Command;
			ClientRequest request = new ClientRequest(deliver);
			request.SetResponseHandler((r, response) => OnLocalResponse(command, r, response));
			target.LocalEntry = request;
			if (group == null || group.Binding == null)
			{
				request.Fail(RemovalCode, string.Format("No member of group {0} on node {1}", command.Message.Arguments()[0], localNodeId));
				return;
			}
			group.Binding.Queue.Add(request);
			try { group.Binding.Session.Submit(request); }
			catch (SocketException) { request.Fail(RemovalCode, "The group member disconnected"); }
		}

		/// <summary>
		/// A response of the local member: numbered, kept until acknowledged, and sent to the
		/// coordinator.
		/// </summary>
		private void OnLocalResponse(Command command, ClientRequest request, Message response)
		{
			lock (syncLock)
			{
				CommandTarget target = command.LocalTarget;
				if (command.IsDisposed || target == null || target.LocalEntry != request) return;
				CommandDelivery delivery = new CommandDelivery { Command = command, Target = target, Message = response, Sequence = ++target.Sent, IsFinal = response.IsFinal() };
				if (target.Deliveries == null) target.Deliveries = new List<CommandDelivery>();
				target.Deliveries.Add(delivery);
				if (delivery.IsFinal)
				{
					target.IsComplete = true;
					SetStarted(command, target, true);
					DropLocalEntry(command);
				}
				HandleDelivery(delivery);
				if (command.CanDispose()) DisposeCommand(command);
			}
		}

		private void DropLocalEntry(Command command)
		{
			CommandTarget target = command.LocalTarget;
			if (target == null || target.LocalEntry == null) return;
			LocalGroupState group;
			if (localGroups.TryGetValue(command.Message.Arguments()[0], out group) && group.Binding != null) group.Binding.Queue.Remove(target.LocalEntry);
			target.LocalEntry = null;
		}

		/// <summary>
		/// Drops a local delivery that was not yet handed to the member.
		/// </summary>
		private void CancelLocal(Command command)
		{
			CommandTarget target = command.LocalTarget;
			if (target != null && target.LocalEntry != null && !target.Delivered) DropLocalEntry(command);
		}
	}
}
