/*
 * Runs a group of cluster commands: changing vhost membership, adding nodes, start and stop,
 * freeze, validating priority lists, preparing node removal, and license and status reports
 * gathered from every node. It also sends and forwards requests, handles refresh messages, and
 * broadcasts member state, quorum and service flags. Most handlers build Jobs and chain them
 * through issuer.AddCommand, where each job waits on the list it is given. Agent Before/After
 * hooks run around each job and may fill hookJobs, which then replace that dependency list.
 * syncLock guards the shared state these methods touch, including localNode, localSettings,
 * previousNodeNames and clusterId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using AuthServices;
using ClusterManagement;
using Hashing;
using Policy;

namespace Cluster
{
	public sealed partial class ClusterCommandProcessor : IDisposable
	{
		/// <summary>
		/// Issues jobs in a chain: the virtual-IP jobs (or hook jobs), then an add-node job for the
		/// new members, then an update-vhost job with the full order when no current member is
		/// dropped.
		/// </summary>
		private void RunVhostUpdate(CommandGroup group, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, DependentCommandIssuer issuer)
		{
			AddContext context=new AddContext();
			context.Owner=this;
			ClusterCommand command=group.Connection;
			context.ParentName=vhost.GetName();
			// Argument 0 names the vhost and argument 1 is its comma-separated member list.
			Trace.Assert(command.Message.GetArguments().Count>=2 && vhost!=null);
			// The list is uppercased before it is split, because the removal check below matches
			// these names against the vhost's current member names.
			string members=command.Message.GetArguments()[1].ToUpper();
			string[] updated;
			UpdateVhostMembers(manager, vhost, members.Split(','), group, out updated, out context.NodeName);
			// When UpdateVhostMembers returns a new list, it is written back into the request
			// argument, so the entries parsed next and the request-based job both use it.
			if (updated!=null) command.Message.GetArguments()[1]=members=string.Join(",", updated);
			List<ClusterManager.HostEntry> entries=ClusterManager.HostEntry.ParseList(command.Message.GetArguments()[1]);
			List<Job> jobs=new List<Job>();
			List<Job> hookJobs=new List<Job>();
			// Only top-level vhosts that are not being removed register context.Persist to run
			// once the issuer has finished.
			if (vhost.GetParent()==null && vhost.GetState()!=EventKind.Removed) issuer.AddCompleted(new DependentCommandIssuer.CompletedCallback(context.Persist));
			IEnumerable<Job> vipJobs=CreateVirtualIpJobs(issuer, vhost.GetVirtualIps(), entries, manager, vhost, null);
			if (vipJobs!=null) jobs.AddRange(vipJobs);
			agents.Dispatch<ActionKind>(ActionKind.BeforeVhostUpdate, new object[] {manager, vhost, entries, issuer, jobs, hookJobs});
			// When a hook adds jobs to hookJobs, those jobs become the dependency list instead of
			// the virtual-IP jobs, and a fresh list is kept for the After hook.
			if (hookJobs.Count>0)
			{
				jobs=hookJobs;
				hookJobs=new List<Job>();
			}
			Job job=CreateCommandFromRequest(group);
			// The nodes' update-vhost only orders the members they have: the new ones come with
			// add-node, and the update after it puts them in order.
			job.Message.SetName("add-node");
			// context.NodeName was filled in by UpdateVhostMembers, and the child selector expands
			// it into the nodes that receive the command.
			job.Message.GetArguments()[1]=context.NodeName;
			job.ChildSelector=new Job.ChildSelectorFunc(context.ExpandNodeList);
			issuer.AddCommand(job, jobs);
			// From here on the dependency list holds only add-node, so the update-vhost job runs
			// after it.
			jobs=new List<Job> {job};
			// removed ends up as the current members missing from the new list. With members A,B,C
			// and a request of C,A,B,D it is empty, so update-vhost is issued. With a request of
			// A,C,D it holds B, so no update-vhost is issued.
			HashSet<string> removed=new HashSet<string>();
			foreach (ClusterManager.HostEntry entry in vhost.GetMembers()) removed.Add(entry.GetName());
			foreach (string name in members.Split(',')) removed.Remove(name);
			if (removed.Count==0)
			{
				CommandMessage message=new CommandMessage();
				message.SetName("update-vhost");
				message.GetArguments().Add(vhost.GetName());
				message.GetArguments().Add(members);
				Job update=CreateCommand(message, true, null);
				issuer.AddCommand(update, jobs);
				jobs=new List<Job> {update};
			}
			// The After hook receives the last job issued, which is either update-vhost or
			// add-node.
			agents.Dispatch<ActionKind>(ActionKind.AfterVhostUpdate, new object[] {manager, vhost, entries, issuer, jobs, hookJobs});
		}

		/// <summary>
		/// Failover targets are removed first. If the vhost's parent is one of the entries being
		/// added, the vhost is relocated before the add-node job, and the loop stops at the first
		/// match.
		/// </summary>
		private void RunNodeAdd(CommandGroup group, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, DependentCommandIssuer issuer)
		{
			ClusterCommand command=group.Connection;
			RemoveFailoverTargets(group.Connection, manager);
			List<ClusterManager.HostEntry> entries=ClusterManager.HostEntry.ParseList(command.Message.GetArguments()[1]);
			List<Job> jobs=new List<Job>();
			List<Job> hookJobs=new List<Job>();
			Job job;
			if (vhost.GetParent()!=null)
			{
				foreach (ClusterManager.HostEntry entry in entries)
				{
					if (vhost.GetParent().GetName()==entry.GetName())
					{
						// The list that RelocateVHost returns becomes the dependency list, so the
						// hooks and the add-node job wait for the relocation.
						jobs=RelocateVHost(manager, vhost, issuer, null, false, false, jobs, false, false, true, true);
						issuer.AddCompleted(new DependentCommandIssuer.CompletedCallback(FinishRelocation));
						break;
					}
				}
			}
			agents.Dispatch<ActionKind>(ActionKind.BeforeNodeAdd, new object[] {manager, vhost, entries, issuer, jobs, hookJobs});
			if (hookJobs.Count>0)
			{
				jobs=hookJobs;
				hookJobs=new List<Job>();
			}
			job=CreateCommandFromRequest(group);
			issuer.AddCommand(job, jobs);
			jobs=new List<Job> {job};
			agents.Dispatch<ActionKind>(ActionKind.AfterNodeAdd, new object[] {manager, vhost, entries, issuer, jobs, hookJobs});
		}

		/// <summary>
		/// Argument 1 must parse as a host entry. Otherwise CommandException is thrown before any
		/// job is issued, though the start job and its completion handler already exist.
		/// </summary>
		private void RunStartCommand(CommandGroup group, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, DependentCommandIssuer issuer)
		{
			Job job=CreateCommandFromRequest(group);
			// SetVipActiveAttribute runs when the start job completes.
			job.AddCompleted(new Job.CompletedHandler(SetVipActiveAttribute));
			List<Job> jobs=new List<Job>();
			List<Job> hookJobs=new List<Job>();
			ClusterManager.HostEntry target;
			if (!ClusterManager.HostEntry.TryParse(group.Connection.Message.GetArguments()[1], out target)) throw new CommandException("Invalid start target");
			agents.Dispatch<ActionKind>(ActionKind.BeforeStart, new object[] {manager, vhost, issuer, target, false, jobs, hookJobs});
			if (hookJobs.Count>0)
			{
				jobs=hookJobs;
				hookJobs=new List<Job>();
			}
			issuer.AddCommand(job, jobs);
			jobs=new List<Job> {job};
			agents.Dispatch<ActionKind>(ActionKind.AfterStart, new object[] {manager, vhost, issuer, target, false, jobs, hookJobs});
			// The vhost named in argument 0 is refreshed after the jobs are queued, not after they
			// finish.
			RefreshVhost(group.Connection.Message.GetArguments()[0]);
		}

		/// <summary>
		/// Marks the stop job as handled, then refreshes the vhost both before the hooks run and
		/// after the job is queued. The hook pattern is the same one RunVhostUpdate uses.
		/// </summary>
		private void RunStopCommand(CommandGroup group, ClusterManager manager, ClusterManager.VirtualHost vhost, ClusterManager.Resource resource, DependentCommandIssuer issuer)
		{
			Job job=CreateCommandFromRequest(group);
			job.IsHandled=true;
			RefreshVhost(group.Connection.Message.GetArguments()[0]);
			List<Job> jobs=new List<Job>();
			List<Job> hookJobs=new List<Job>();
			agents.Dispatch<ActionKind>(ActionKind.BeforeStop, new object[] {manager, vhost, issuer, true, false, false, jobs, hookJobs});
			if (hookJobs.Count>0)
			{
				jobs=hookJobs;
				hookJobs=new List<Job>();
			}
			issuer.AddCommand(job, jobs);
			jobs=new List<Job> {job};
			agents.Dispatch<ActionKind>(ActionKind.AfterStop, new object[] {manager, vhost, issuer, true, false, false, jobs, hookJobs});
			RefreshVhost(group.Connection.Message.GetArguments()[0]);
		}

		/// <summary>
		/// True only when the child's parent entry is a vhost entry that targets parent by name and
		/// is Online. A child with no parent gives false.
		/// </summary>
		private bool MatchesVhostParent(ClusterManager.VirtualHost parent, ClusterManager.VirtualHost child)
		{
			return child.GetParent()!=null && child.GetParent().GetKind()==ClusterManager.ObjectKind.VirtualHost && child.GetParent().GetTarget()==parent.GetName() && child.GetParent().GetState()==EventKind.Online;
		}

		/// <summary>
		/// Requests with no arguments reach ExecuteAction with a default PluginInfo. The node
		/// variants add the ApplyVhostScope start step. The vhost variants set the uppercased name
		/// and require Admin. Any other name with arguments gets only the RunFreezeCommand finish
		/// step.
		/// </summary>
		private void DispatchVhostCommand(CommandGroup group)
		{
			CommandMessage message=group.Connection.Message;
			PluginInfo info=new PluginInfo();
			if (message.GetArguments().Count>0)
			{
				info.AssemblyVersion=new Version(14, 0);
				info.IsBuiltIn=true;
				switch (message.GetName())
				{
					case "freeze-node":
					case "unfreeze-node":
						info.OnStarted=new Action<CommandGroup, PluginInfo, ClusterManager>(ApplyVhostScope);
						break;
					case "freeze-vhost":
					case "unfreeze-vhost":
						info.Name=message.GetArguments()[0].ToUpper();
						info.InputFormat=AccessFlags.Admin;
						break;
				}
				info.OnFinished=new Action<CommandGroup, ClusterManager, ClusterManager.VirtualHost, ClusterManager.Resource, DependentCommandIssuer>(RunFreezeCommand);
			}
			ExecuteAction(group, info, false);
		}

		/// <summary>
		/// An empty list returns the current member order with changed=false. Otherwise every item,
		/// after uppercasing, must name a member exactly once, and all members must appear. The
		/// caller's string is returned as it was given. With members A,B,C, the list "C,A,B"
		/// returns changed=true and "A,B,C" returns changed=false.
		/// </summary>
		private string ResolvePriorityList(ClusterManager.VirtualHost vhost, string priorities, out bool changed)
		{
			List<string> names=new List<string>();
			foreach (ClusterManager.HostEntry entry in vhost.GetMembers()) names.Add(entry.GetName());
			string current=string.Join(",", names);
			if (string.IsNullOrEmpty(priorities))
			{
				changed=false;
				return current;
			}

			List<string> listed=new List<string>();
			List<string> unknown=new List<string>();
			List<string> omitted=new List<string>();
			HashSet<string> duplicated=new HashSet<string>();
			foreach (string item in priorities.Split(','))
			{
				string name=item.ToUpper();
				ClusterManager.HostEntry member;
				// Empty items, such as the middle one in "A,,B", count as unrecognized.
				if (string.IsNullOrEmpty(name) || !vhost.TryGetMember(name, out member)) unknown.Add(name);
				else if (listed.Contains(name)) duplicated.Add(name);
				else listed.Add(name);
			}
			// Omitted members are only worked out when there are fewer distinct valid names than
			// members.
			if (listed.Count<vhost.GetMembers().Count)
			{
				HashSet<string> missing=new HashSet<string>(names);
				missing.ExceptWith(listed);
				omitted.AddRange(missing);
			}
			// The checks run in a fixed order (unknown, then omitted, then duplicated), so only
			// the first kind of error found is reported.
			if (unknown.Count>0) throw new CommandException("Unrecognized vhost member(s) specified in priority list: {0}", string.Join(", ", unknown));
			if (omitted.Count>0) throw new CommandException("Vhost member(s) omitted from priority list: {0}", string.Join(", ", omitted));
			if (duplicated.Count>0) throw new CommandException("Vhost member(s) duplicated in priority list: {0}", string.Join(", ", duplicated));
			changed=current!=priorities;
			return priorities;
		}

		private void StartVhostUpdate(CommandGroup group)
		{
			CommandMessage message=group.Connection.Message;
			PluginInfo info=new PluginInfo();
			if (message.GetArguments().Count>0)
			{
				info.Name=message.GetArguments()[0].ToUpper();
				info.IsBuiltIn=true;
				info.InputFormat=AccessFlags.Operator;
				// Only update-vhost with a member list gets the ApplyVhostMembers start step.
				// Every request that has a name requires Operator access.
				if (message.GetName()=="update-vhost" && message.GetArguments().Count>1) info.OnStarted=new Action<CommandGroup, PluginInfo, ClusterManager>(ApplyVhostMembers);
			}
			ExecuteAction(group, info, false);
		}

		/// <summary>
		/// Attaches an alert to a running command group. The group's context SyncRoot keeps the
		/// cancel check, the monitor attachment and the post together.
		/// </summary>
		private void EnqueueAlert(CommandGroup cmddisp, AlertMessage alert)
		{
			AlertContext context=new AlertContext();
			context.Owner=this;
			context.Message=cmddisp;

			#region Validate parameters

			// context.Message is cmddisp itself, so the exception reports that parameter.
			if (context.Message==null) throw new ArgumentNullException("cmddisp");
			if (alert==null) throw new ArgumentNullException("alert");

			#endregion

			lock (context.Message.Context.SyncRoot)
			{
				// Alerts for cancelled or aborted groups are dropped silently.
				if (context.Message.IsCancelled || context.Message.IsAborted) return;
				// The first alert attaches context.Forward as a monitor and marks the group
				// closed, so later alerts skip this step. If the monitor cannot be attached, the
				// alert is dropped.
				if (!context.Message.IsClosedGroup)
				{
					if (!context.Message.Connection.TryAddMonitor(new ClusterCommand.MonitorCallback(context.Forward))) return;
					context.Message.IsClosedGroup=true;
				}
				GetConfig().Post(alert, context.Message);
			}
		}

		/// <summary>
		/// Turns a comma-separated node list into remove-node or remove-vhost commands for every
		/// affected vhost, queues them, waits for them, and then replies to the client.
		/// </summary>
		private void PrepareNodeRemoval(CommandGroup group)
		{
			ClusterCommand command=group.Connection;
			ValidateRequest(group);
			if (command.Message.GetArguments().Count<1) throw new CommandException("Invalid parameters");
			HashSet<string> nodes=new HashSet<string>(command.Message.GetArguments()[0].ToUpper().Split(','));
			List<CommandGroup> groups=new List<CommandGroup>();
			group.Context.Reason="cluster node is being removed";
			group.Context.Initiator="user";
			lock (syncLock)
			{
				if (!isReady) throw new CancelledException();
				ClusterManager manager=GetClusterManager();
				ForwardToQueuedCommands(manager, null);
				HashSet<string> removedVhosts=new HashSet<string>();
				Queue<ClusterManager.VirtualHost> pending=new Queue<ClusterManager.VirtualHost>(manager.GetVirtualHosts());
				HashSet<string> processed=new HashSet<string>();
				// Bounds the total number of times a vhost can be sent back to the queue: with 3
				// nodes, 9 requeues are allowed across the whole loop.
				int retries=manager.GetNodeCount()*manager.GetNodeCount();
				while (pending.Count>0)
				{
					ClusterManager.VirtualHost vhost=pending.Dequeue();
					List<string> members=new List<string>();
					bool removeAll=true;
					bool deferred=false;
					// Members on the listed nodes, and members that are vhosts already being
					// removed, are collected. Any other member means the vhost keeps at least one
					// member.
					foreach (ClusterManager.HostEntry entry in vhost.GetMembers())
					{
						switch (entry.GetKind())
						{
							case ClusterManager.ObjectKind.Node:
								if (!nodes.Contains(entry.GetTarget())) removeAll=false;
								else members.Add(entry.GetName());
								break;
							case ClusterManager.ObjectKind.VirtualHost:
								// A member that points at a vhost not yet processed sends this
								// vhost back to the queue. Once retries reach zero, such members
								// count as kept unless their vhost is being removed.
								if (retries>0 && !processed.Contains(entry.GetTarget())) deferred=true;
								else if (removedVhosts.Contains(entry.GetTarget())) members.Add(entry.GetName());
								else removeAll=false;
								break;
						}
					}
					if (deferred && retries>0)
					{
						retries--;
						pending.Enqueue(vhost);
					}
					else
					{
						processed.Add(vhost.GetName());
						// A vhost with no affected members is still marked processed, so vhosts
						// that contain it can go ahead, but it gets no command.
						if (members.Count==0) continue;
						CommandMessage message=new CommandMessage();
						// If some members stay, only the affected ones are removed. If all go, the
						// whole vhost is removed and recorded, so vhosts that contain it treat it
						// as removable.
						if (!removeAll)
						{
							message.SetName("remove-node");
							message.GetArguments().Add(vhost.GetName());
							message.GetArguments().Add(string.Join(",", members));
						}
						else
						{
							message.SetName("remove-vhost");
							message.GetArguments().Add(vhost.GetName());
							removedVhosts.Add(vhost.GetName());
						}
						ClusterCommand request=new ClusterCommand(message);
						CommandGroup item=new CommandGroup(request, group.Context);
						groups.Add(item);
					}
				}
				// Groups are queued in reverse order of creation, so a vhost built after the
				// vhosts it contains is queued ahead of them.
				for (int i=groups.Count-1; i>=0; i--)
				{
					CommandGroup item=groups[i];
					EnqueueCommand(item, null, null);
					commandDispatcher.Enqueue(item.Connection, item, null, Array.Empty<Condition>());
				}
			}
			StartRequest(group);
			// Responses are checked only when WaitForCommands returns a positive count, and the
			// first failing command throws.
			if (WaitForCommands(groups)>0)
			{
				foreach (CommandGroup item in groups) ThrowOnResponseError(item.Connection, "Failed to remove nodes");
			}
			command.SendResponse(0, new string[] {"Node(s) prepared for removal"});
		}

		/// <summary>
		/// Maps the three permission flags. A missing admin or operate permission yields Read, and
		/// a missing write permission adds nothing. For example, operate alone gives Read|Operator.
		/// It returns false with None when the permissions cannot be read.
		/// </summary>
		private bool TryGetConnectionFlags(ClusterCommand command, out AccessFlags flags)
		{
			bool admin, operate, write;
			if (ClusterConnection.TryGetPermissions(command, out admin, out operate, out write))
			{
				flags=(admin ? AccessFlags.Admin : AccessFlags.Read) | (operate ? AccessFlags.Operator : AccessFlags.Read) | (write ? AccessFlags.Write : AccessFlags.None);
				return true;
			}
			flags=AccessFlags.None;
			return false;
		}

		public bool SendClusterRequest(ClusterCommand command, CommandContext context)
		{
			AccessFlags flags;
			// Without readable permissions this returns false and skips the access check.
			if (!TryGetConnectionFlags(command, out flags)) return false;
			CheckAccess("cluster", command, context, flags, null);
			return true;
		}

		public bool SendRequest(ClusterCommand command, CommandContext context, bool wait=false)
		{
			if (!SendClusterRequest(command, context)) return false;
			// When wait is set, 10000 is passed to WaitForSync before the command runs.
			if (wait) connection.WaitForSync(10000);
			connection.Execute(command);
			return true;
		}

		/// <summary>
		/// Sends over the connection without the access check that SendRequest makes.
		/// </summary>
		public void Submit(ClusterCommand command, CommandMessage message=null, bool wait=false)
		{
			if (wait) connection.WaitForSync(10000);
			connection.Send(command, message);
		}

		/// <summary>
		/// Requires Admin. With a client command, the coordinator response is relayed through a
		/// channel. Without one, this blocks until the request completes and throws on an error
		/// response.
		/// </summary>
		public void SetCoordinator(string name, CommandContext context=null, ClusterCommand command=null)
		{
			CheckAccess("", command, context, AccessFlags.Admin, null);
			ClusterCommand request=connection.RequestCoordinator(name);
			if (command!=null)
			{
				MessageChannel channel=new MessageChannel(command, null, true, null);
				channel.Attach(request, null);
				channel.Run(0);
			}
			else
			{
				request.Wait(-1);
				ThrowOnResponseError(request, "Failed to set coordinator");
			}
		}

		/// <summary>
		/// The arguments go in front of any existing ones. The command is posted before it is
		/// returned, so the caller can wait on it.
		/// </summary>
		public ClusterCommand CreateRequest(string name, params string[] args)
		{
			CommandMessage message=new CommandMessage();
			message.SetName(name);
			message.GetArguments().InsertRange(0, args);
			ClusterCommand command=new ClusterCommand(message);
			connection.Post(command);
			return command;
		}

		public void Forward(ClusterCommand command)
		{
			connection.Post(command);
		}

		/// <summary>
		/// Maps each member to a reachable node: node members through their target, and vhost
		/// members through the referenced vhost's parent when that parent is a node. Other members
		/// are skipped, and duplicates are collapsed.
		/// </summary>
		private List<PluginManifest> ResolveTargetNodes(CommandGroup group, ClusterManager manager, ClusterManager.VirtualHost vhost)
		{
			List<PluginManifest> available=GetReachableNodes(group.Context);
			List<PluginManifest> targets=new List<PluginManifest>();
			foreach (ClusterManager.HostEntry entry in vhost.GetMembers())
			{
				string nodeName;
				switch (entry.GetKind())
				{
					case ClusterManager.ObjectKind.Node:
						nodeName=entry.GetTarget();
						break;
					case ClusterManager.ObjectKind.VirtualHost:
						ClusterManager.VirtualHost parent;
						if (!manager.TryGetVirtualHost(entry.GetTarget(), out parent) || parent.GetParent()==null || parent.GetParent().GetKind()!=ClusterManager.ObjectKind.Node) continue;
						nodeName=parent.GetParent().GetTarget();
						break;
					default:
						continue;
				}
				PluginManifest node=null;
				foreach (PluginManifest item in available)
				{
					if (item.Name==nodeName)
					{
						node=item;
						break;
					}
				}
				// A member whose node is not reachable fails the whole lookup with error code 3.
				if (node==null) throw new CommandException(3, new string[] {"Not all vhost member nodes are available"});
				if (!targets.Contains(node)) targets.Add(node);
			}
			if (!targets.Any()) throw new CommandException("Virtual host has no associated nodes");
			return targets;
		}

		/// <summary>
		/// Queries every node with get-license and returns &lt;nodes&gt;&lt;node name
		/// valid&gt;…&lt;/node&gt;&lt;/nodes&gt; as a single XML string.
		/// </summary>
		private void ReportLicense(CommandGroup group)
		{
			ClusterCommand command=group.Connection;
			CommandJob job=null;
			StartRequest(group);
			ClusterManager manager=GetClusterManager();
			CheckAccess("", group, AccessFlags.Read, manager);
			try
			{
				CommandMessage request=new CommandMessage();
				request.SetName("get-license");
				job=CreateRequest(request, -1, group.Context);
				SendRequest(job);
				job.Wait(-1);
				StringBuilder xml=new StringBuilder();
				using (XmlWriter writer=XmlWriter.Create(xml))
				{
					writer.WriteStartElement("nodes");
					foreach (KeyValuePair<string, CommandMessage> pair in job.Responses)
					{
						string name=pair.Key;
						CommandMessage response=pair.Value;
						// Statuses 0 and 2 are accepted. A null response or any other status
						// throws, with the message taken from argument 0.
						if (response==null || response.GetStatus()!=0 && response.GetStatus()!=2) throw new CommandException("Failed to query licensing information on {0}: {1}", name, response==null ? "Member removed" : response.GetArguments()[0]);
						// valid needs status 0 and argument 2 equal to "valid" in any case. For
						// example, status 0 with arguments X,Y,VALID gives valid=true and writes
						// both child elements.
						bool valid=response.GetStatus()==0 && response.GetArguments().Count>2 && response.GetArguments()[2].Equals("valid", StringComparison.OrdinalIgnoreCase);
						writer.WriteStartElement("node");
						writer.WriteAttributeString("name", name);
						writer.WriteAttributeString("valid", valid ? "true" : "false");
						if (response.GetStatus()==0)
						{
							if (response.GetArguments().Count>1 && !string.IsNullOrEmpty(response.GetArguments()[0]))
							{
								writer.WriteStartElement("license-code");
								writer.WriteString(response.GetArguments()[0]);
								writer.WriteEndElement();
							}
							if (response.GetArguments().Count>2 && !string.IsNullOrEmpty(response.GetArguments()[1]))
							{
								writer.WriteStartElement("license");
								writer.WriteString(response.GetArguments()[1]);
								writer.WriteEndElement();
							}
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				command.SendResponse(0, new string[] {xml.ToString()});
			}
			catch
			{
				// On failure, the outstanding job is waited on before the exception is rethrown.
				if (job!=null) job.Wait(-1);
				throw;
			}
		}

		/// <summary>
		/// Relays the client's command to every node under a derived id and returns each node's
		/// reply as attributes of a node element.
		/// </summary>
		private void ReportNodeStatus(CommandGroup group)
		{
			ClusterCommand command=group.Connection;
			CommandJob job=null;
			StartRequest(group);
			try
			{
				CommandMessage request=group.Connection.Message.Clone();
				// The nodes' request is a command of its own: it must not share the client's id.
				request.SetId(GuidFormatter.Derive(request.GetId()));
				request.SetName(GuidFormatter.Format(request.GetCode()));
				// Strips the 8-character "cluster-" prefix, so "cluster-status" is sent as
				// "status".
				if (request.GetName().StartsWith("cluster-")) request.SetName(request.GetName().Substring(8));
				job=CreateRequest(request, -1, group.Context);
				SendRequest(job);
				job.Wait(-1);
				StringBuilder xml=new StringBuilder();
				using (XmlWriter writer=XmlWriter.Create(xml))
				{
					writer.WriteStartElement("nodes");
					foreach (KeyValuePair<string, CommandMessage> pair in job.Responses)
					{
						string name=pair.Key;
						CommandMessage response=pair.Value;
						// Nodes that returned no response are left out of the report, while
						// ReportLicense treats a missing response as an error.
						if (response==null) continue;
						writer.WriteStartElement("node");
						writer.WriteAttributeString("name", name);
						writer.WriteAttributeString("status", response.GetStatus().ToString());
						writer.WriteAttributeString("response", response.GetArguments()[0]);
						// Extra arguments become response1, response2 and so on after the response
						// attribute.
						for (int i=1; i<response.GetArguments().Count; i++) writer.WriteAttributeString(string.Format("response{0}", i), response.GetArguments()[i]);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				command.SendResponse(0, new string[] {xml.ToString()});
			}
			catch
			{
				if (job!=null) job.Wait(-1);
				throw;
			}
		}

		/// <summary>
		/// A null version skips the check. Otherwise every node that needs an update is named in
		/// one CommandException.
		/// </summary>
		private void CheckVersionCompatibility(IEnumerable<PluginManifest> nodes, Version version, string message=null)
		{
			if (version!=null)
			{
				List<string> outdated=new List<string>();
				foreach (PluginManifest node in nodes) if (node.NeedsUpdate(version)) outdated.Add(node.Name);
				if (outdated.Any())
				{
					if (message==null) message="Cluster contains down-rev members";
					throw new CommandException("{0}: {1}", message, string.Join(", ", outdated));
				}
			}
		}

		/// <summary>
		/// Requires Admin, then relays the client command through a channel to a control command
		/// built from "!" and the session id, and closes the channel once Run returns.
		/// </summary>
		private void RunLocalShell(CommandGroup group)
		{
			StartRequest(group);
			CheckAccess("", group, AccessFlags.Admin, GetClusterManager());
			MessageChannel channel=MessageChannel.Create(group.Connection, null);
			channel.Attach(connection.SendControl("!" + GetSessionId()), null);
			channel.Run(0);
			channel.Close();
		}

		/// <summary>
		/// Unions node names from vhost members that are neither Removed nor Offline, enabled
		/// SYSTEM filters, and tunnel endpoints not starting with ".". A tunnel with an empty
		/// source is skipped along with its entries.
		/// </summary>
		private HashSet<string> CollectActiveNodes(ClusterManager manager)
		{
			HashSet<string> nodes=new HashSet<string>();
			foreach (ClusterManager.VirtualHost vhost in manager.GetVirtualHosts())
			{
				foreach (ClusterManager.HostEntry entry in vhost.GetMembers())
				{
					if (entry.GetKind()==ClusterManager.ObjectKind.Node && entry.GetState()!=EventKind.Removed && entry.GetState()!=EventKind.Offline) nodes.Add(entry.GetTarget());
				}
			}
			foreach (ClusterManager.ResourceFilter filter in manager.GetResourceFilters())
			{
				if (filter.GetCategory()=="SYSTEM" && filter.IsEnabled()) nodes.Add(filter.GetTarget());
			}
			foreach (ClusterManager.Tunnel tunnel in manager.GetTunnels())
			{
				if (string.IsNullOrEmpty(tunnel.Source)) continue;
				if (!tunnel.Source.StartsWith(".")) nodes.Add(tunnel.Source);
				foreach (ClusterManager.TunnelEntry entry in tunnel.Entries)
				{
					if (!string.IsNullOrEmpty(entry.Target) && !entry.Target.StartsWith(".")) nodes.Add(entry.Target);
				}
			}
			return nodes;
		}

		/// <summary>
		/// A new cluster id resets state, and fewer nodes than minNodeCount adjusts the quorum.
		/// Each allowed setting marked "dxcluster" is then copied from the cluster view into
		/// localSettings by removing, adding or overwriting it.
		/// </summary>
		private void SyncSettings()
		{
			bool changed=false;
			ClusterMembers members=connection.GetMembers();
			lock (syncLock)
			{
				if (members.Id!=clusterId)
				{
					clusterId=members.Id;
					ResetState(false, null, true, false);
				}
				if (members.Nodes.Count<minNodeCount) AdjustQuorum(members.Nodes.Count, maxQuorum);
				foreach (KeyValuePair<string, string> setting in allowedSettings)
				{
					if (setting.Value!="dxcluster") continue;
					string key=setting.Key;
					string localValue, clusterValue;
					bool hasLocal=localSettings.TryGetValue(key, out localValue);
					bool hasCluster=members.Settings.TryGetValue(key, out clusterValue);
					if (hasLocal!=hasCluster || hasLocal && hasCluster && localValue!=clusterValue)
					{
						changed=true;
						if (hasLocal && !hasCluster) localSettings.Remove(key);
						else if (!hasLocal && hasCluster) localSettings.Add(key, clusterValue);
						else localSettings[key]=clusterValue;
					}
				}
			}
			// The refresh is broadcast only when a setting changed, and only after the lock has
			// been released.
			if (changed) NotifyRefresh("dxvhost", "globalsettings");
		}

		/// <summary>
		/// Argument 0 selects a scope and argument 1 a section, and an empty or missing value
		/// selects everything. Exceptions are logged and not rethrown, and the Refresh hook runs on
		/// every successful pass.
		/// </summary>
		private void ExecuteCommand(CommandMessage message, ClusterManager manager=null, object owner=null)
		{
			try
			{
				if (!(message.GetArguments().Count>=1 && !string.IsNullOrEmpty(message.GetArguments()[0])) || message.GetArguments()[0].Equals("dxcluster", StringComparison.OrdinalIgnoreCase))
				{
					SyncSettings();
				}
				if (!(message.GetArguments().Count>=1 && !string.IsNullOrEmpty(message.GetArguments()[0])) || message.GetArguments()[0].Equals("dxvhost", StringComparison.OrdinalIgnoreCase))
				{
					if (manager==null) manager=GetClusterManager();
					bool notify;
					// The active node set is recomputed when the section is missing, empty,
					// "vhosts" or "tunnels".
					if (!(message.GetArguments().Count>=2 && !string.IsNullOrEmpty(message.GetArguments()[1]) && !message.GetArguments()[1].Equals("vhosts", StringComparison.OrdinalIgnoreCase)) || message.GetArguments()[1].Equals("tunnels", StringComparison.OrdinalIgnoreCase))
					{
						HashSet<string> nodes=CollectActiveNodes(manager);
						lock (syncLock)
						{
							if (!(previousNodeNames!=null && nodes!=null) || !nodes.Equals(previousNodeNames))
							{
								previousNodeNames=nodes;
								RefreshRequiredNodes();
							}
						}
					}
					notify=false;
					// Global settings apply the config. Both they and witness changes lead to
					// UpdateWitnesses.
					if (!(message.GetArguments().Count>=2 && !string.IsNullOrEmpty(message.GetArguments()[1])) || message.GetArguments()[1].Equals("globalsettings", StringComparison.OrdinalIgnoreCase))
					{
						ApplyConfig(manager);
						notify=true;
					}
					if (!(message.GetArguments().Count>=2 && !string.IsNullOrEmpty(message.GetArguments()[1])) || message.GetArguments()[1].Equals("witnesses", StringComparison.OrdinalIgnoreCase)) notify=true;
					if (notify) UpdateWitnesses(manager);
				}
				agents.Dispatch<ActionKind>(ActionKind.Refresh, new object[] {message, manager, owner});
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		/// <summary>
		/// nodes is the set of missing nodes. Newly missing nodes get a level-3 alert and nodes no
		/// longer missing get a level-0 alert. For example, with a previous set of {A} and a new
		/// set of {B}, B is reported inaccessible and A accessible.
		/// </summary>
		private void UpdateAccessibility(HashSet<string> nodes)
		{
			foreach (string node in nodes)
			{
				if (!accessibleNodes.Contains(node)) GetConfig().Post(new AlertMessage(GetSessionId(), "SYSTEM", node, 3, "Node is inaccessible"), syncLock);
			}
			foreach (string node in accessibleNodes)
			{
				if (!nodes.Contains(node)) GetConfig().Post(new AlertMessage(GetSessionId(), "SYSTEM", node, 0, "Node is accessible"), syncLock);
			}
			accessibleNodes=nodes;
		}

		/// <summary>
		/// Clears the posted alerts and the stored set, so the next update alerts every missing
		/// node again.
		/// </summary>
		private void ResetAccessibility()
		{
			GetConfig().Clear(syncLock);
			accessibleNodes.Clear();
		}

		/// <summary>
		/// Runs only once the group is synchronized and a required set exists, and reports the
		/// required names that have no entry in nodesByName.
		/// </summary>
		private void RefreshRequiredNodes()
		{
			if (isGroupSynchronized && previousNodeNames!=null)
			{
				HashSet<string> missing=new HashSet<string>();
				foreach (string name in previousNodeNames)
				{
					if (previousNodeNames.Contains(name) && !nodesByName.ContainsKey(name)) missing.Add(name);
				}
				UpdateAccessibility(missing);
			}
		}

		private void NotifyRefresh(string scope, string section)
		{
			CommandMessage message=new CommandMessage(LogLevel.Verbose);
			message.SetName("refresh");
			message.GetArguments().Add(scope);
			message.GetArguments().Add(section);
			SendAndNotify(message, false);
		}

		private void DispatchCommand(CommandMessage message, bool local, ClusterConnection source)
		{
			// Refresh messages are applied locally before agents and node handlers see them, and
			// incoming messages reach the handlers with notify set to true.
			if (message.GetName()=="refresh") ExecuteCommand(message, null, null);
			agents.TryExecuteRaw(message);
			if (nodeHandlers!=null) nodeHandlers.Invoke(message, true, local);
		}

		/// <summary>
		/// Broadcast failures are swallowed, so SendAndNotify still invokes the local handlers.
		/// </summary>
		private void TrySend(CommandMessage message)
		{
			try
			{
				connection.Broadcast(message);
			}
			catch
			{
			}
		}

		private void SendAndNotify(CommandMessage message, bool notify)
		{
			try
			{
				TrySend(message);
				if (nodeHandlers!=null) nodeHandlers.Invoke(message, notify, false);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		/// <summary>
		/// Does nothing without a coordinator. Arguments are sent as name,group pairs, either to
		/// target alone or to every locked node other than the local one. Socket errors while
		/// sending are ignored.
		/// </summary>
		private void SetMemberState(IEnumerable<PluginManifest> members, PluginManifest target=null)
		{
			if (connection.GetCoordinator()==null) return;
			CommandMessage message=new CommandMessage();
			message.SetName("set-memberstate");
			List<PluginManifest> recipients;
			foreach (PluginManifest member in members)
			{
				message.GetArguments().Add(member.Name);
				message.GetArguments().Add(member.Group);
			}
			recipients=new List<PluginManifest>();
			if (target!=null) recipients.Add(target);
			else
			{
				foreach (PluginManifest node in nodesByName.Values)
				{
					if ((object)node!=(object)localNode && node.IsLocked) recipients.Add(node);
				}
			}
			if (recipients.Any())
			{
				CommandJob job=CreateRequest(message, 0, recipients, null);
				try
				{
					SendRequest(job);
				}
				catch (SocketException)
				{
				}
			}
		}

		/// <summary>
		/// The log line is always written, but the "1" or "0" message is sent only when there is a
		/// coordinator and some locked remote node.
		/// </summary>
		private void SetQuorum(bool enabled)
		{
			LogMessage("Cluster quorum {0} ({1} members, {2} needed)", enabled ? "acquired" : "lost", nodesByName.Count, minNodeCount);
			if (connection.GetCoordinator()==null) return;
			CommandMessage message=new CommandMessage();
			message.SetName("set-quorum");
			message.GetArguments().Add(enabled ? "1" : "0");
			List<PluginManifest> recipients=new List<PluginManifest>();
			foreach (PluginManifest node in nodesByName.Values)
			{
				if ((object)node!=(object)localNode && node.IsLocked) recipients.Add(node);
			}
			if (recipients.Any())
			{
				CommandJob job=CreateRequest(message, 0, recipients, null);
				try
				{
					SendRequest(job);
				}
				catch (SocketException)
				{
				}
			}
		}

		/// <summary>
		/// The control message is sent only when the flag actually changes, and send failures are
		/// ignored.
		/// </summary>
		public void SetFlag(ServiceFlags flag, bool enabled)
		{
			lock (syncLock)
			{
				if (localNode==null) return;
				bool changed=false;
				if (enabled && !localNode.Source.HasFlag(flag))
				{
					localNode.Source|=flag;
					changed=true;
				}
				if (!enabled && localNode.Source.HasFlag(flag))
				{
					localNode.Source&=~flag;
					changed=true;
				}
				if (changed)
				{
					try
					{
						connection.SendControl(GetSessionId());
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Replaces the whole flag set and sends the control message only when it differs.
		/// </summary>
		private void SetFlags(ServiceFlags flags)
		{
			lock (syncLock)
			{
				if (localNode==null) return;
				if (localNode.Source!=flags)
				{
					localNode.Source=flags;
					try
					{
						connection.SendControl(GetSessionId());
					}
					catch
					{
					}
				}
			}
		}
	}
}
