/*
 * Runs cluster commands that edit vhost records in an XML configuration file and bind or unbind
 * virtual IP addresses on local network adapters. Each [Command] method checks its argument count,
 * copies arguments into instance fields through the properties, and calls a public method of the
 * same name. That method loads the file into an XmlDocument inside a ConfigFile using block, calls
 * LoadConfiguration, edits the vhost and node elements, and writes the document back before the
 * block ends. Applications found under a vhost are loaded into a VhostHandle and notified before
 * or after the write, depending on the operation. The fields vips, nodeNames, ilbPorts and
 * startNodeName are shared between steps, so they must be set before the operation that reads
 * them. BindAddresses and UnbindAddresses act on whatever vips holds at the moment of the call,
 * which is why several methods reload Vips from the document first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Net;
using System.Threading;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Kerberos.Interop;
using Platform.Services;
using c;
using D;
using VirtualAddress = ClusterManagement.ClusterManager.VirtualIp;

namespace ClusterManagement
{
	/// <summary>
	/// One instance keeps per-command state in its fields. Every operation resets isBusy to false
	/// on entry and sets it to true in its finally block.
	/// </summary>
	public class VhostWorker : VhostWorkerBase
	{
		/// <summary>
		/// Comma-separated node list. SplitNodeNames upper-cases it and splits it without trimming,
		/// so empty entries remain.
		/// </summary>
		private string nodeNames;
		/// <summary>
		/// Filled only through the Vips setter, which replaces the whole list. BindAddresses,
		/// UnbindAddresses and the loopback checks iterate this list.
		/// </summary>
		private List<VirtualAddress> vips;
		/// <summary>
		/// Kept as parsed integers. The IlbPorts getter turns the list back into the text written
		/// to the ilbport element.
		/// </summary>
		private List<int> ilbPorts;
		public string NodeNames { get { return this.nodeNames; } set { this.nodeNames = value; } }

		/// <summary>
		/// Both directions go through the VirtualAddress.A overloads. Reading Vips therefore
		/// re-serializes the current list, and that text is what AddVhost and UpdateVhostVips store
		/// in the vip element.
		/// </summary>
		public string Vips { get { return VirtualAddress.A(this.vips); } set { this.vips = VirtualAddress.A(value); } }

		public string IlbPorts
		{
			get
			{
				// A null or empty list yields "", which callers read as "no ilbport element should
				// exist".
				if (this.ilbPorts == null || this.ilbPorts.Count == 0) return "";
				return string.Join(",", this.ilbPorts);
			}
			set
			{
				var ports = new List<int>();

				// Blank parts are skipped, so "80,,443," gives [80, 443]. A null value throws on
				// Split before the field is touched.
				foreach (var part in value.Split(','))
					if (!string.IsNullOrWhiteSpace(part))
					{
						int port;
						// Only integers from 1 to 65535 pass. For example "8080" is kept, while
						// "0", "-1", "70000" or "http" throw and abort the whole assignment.
						if (!(int.TryParse(part, out port) && port > 0) || port > 65535) throw new Exception("Invalid ILB port specified");
						ports.Add(port);
					}

				// The field is replaced only after every part has passed, so a bad entry leaves
				// the previous list in place.
				this.ilbPorts = ports;
			}
		}

		private string startNodeName = string.Empty;
		/// <summary>
		/// Non-empty values are upper-cased to match the upper-case node names the editing methods
		/// write. Null or empty values are stored unchanged.
		/// </summary>
		public string StartNodeName { set { this.startNodeName = string.IsNullOrEmpty(value) ? value : value.ToUpper(); } }

		private int priority = 0;
		public int Priority { get { return this.priority; } set { this.priority = value; } }

		/// <summary>
		/// Default values that LoadSettings can override. startNodeDelay also sets the retry count
		/// in DetectDuplicateAddresses: 4.0 gives 8 passes. stopNodeDelay is the number of seconds
		/// StopNode sleeps after removing addresses: 2.0 gives 2000 ms.
		/// </summary>
		private double startNodeDelay = 4.0;
		private double stopNodeDelay = 2.0;
		/// <summary>
		/// When false, BindAddresses skips the gratuitous ARP loop and the one-second wait that
		/// follows it.
		/// </summary>
		private bool garpEnabled = true;

		private bool autoFailback = false;
		public bool AutoFailback { get { return this.autoFailback; } set { this.autoFailback = value; } }

		private bool isBusy = false;
		public bool IsBusy { get { return this.isBusy; } }

		public VhostWorker() : base("VH", "vhost", ComponentType.vHost, false, false)
		{
		}

		private static bool IsLoopback(IPAddress address) { return (address.Equals(IPAddress.Loopback) || address.Equals(IPAddress.IPv6Loopback)); }

		[Command("add-vhost")]
		internal void AddVhostCommand(IList<string> args)
		{
			base.A(args, 3);
			base.C(args[0]);
			this.Vips = args[1];
			this.NodeNames = args[2];
			// Any fourth argument other than "autofailback" (compared case-insensitively) turns
			// failback off instead of leaving the default.
			if (args.Count > 3) this.AutoFailback = args[3].Equals("autofailback", StringComparison.OrdinalIgnoreCase);
			// Convert.ToInt32 throws on non-numeric text. This happens before AddVhost runs, so no
			// file is touched.
			if (args.Count > 4) this.Priority = Convert.ToInt32(args[4]);
			// Goes through the IlbPorts setter, so an invalid port aborts the command at this
			// point.
			if (args.Count > 5) this.IlbPorts = args[5];
			this.AddVhost();

			this.a(base.l(), new string[] { string.Format("AddVhost completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Creates one new vhost element. Any failure inside the try block is logged, sets bhj to 1
		/// and is reported through this.a(1, ...) instead of being thrown.
		/// </summary>
		public void AddVhost()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4101, "[{0}] Starting add-vhost", this.bhc);
			try
			{
				// At least one non-empty name is required. Input such as "" or "," splits into
				// empty entries only and is rejected.
				var nodes = this.SplitNodeNames(this.nodeNames);
				bool hasNode = false;
				foreach (var node in nodes)
					if (!string.IsNullOrEmpty(node))
						hasNode = true;
				if (!hasNode) throw new Exception("Invalid parameters");

				// Loopback addresses are rejected only when the VIP entry's bgv flag is set.
				// Entries without that flag are not checked here.
				foreach (var vip in this.vips)
					if (vip.bgv && IsLoopback(vip.bgu))
						throw new Exception("Invalid parameters");

				// If any listed node equals HostUtilities.a() case-insensitively, base.a(null, 0)
				// is consulted. A false result returns quietly, skipping the file edit, but the
				// finally block still runs.
				foreach (var node in nodes)
					if (node.Equals(HostUtilities.a(), StringComparison.OrdinalIgnoreCase))
						if (!base.a(null, 0))
							return;

				this.A("Updating DxVhost file", 15, 300);
				// The second constructor argument is true here and in RenameVhost only. When
				// file.A() reports true, a skeleton document is written first so the vhosts
				// element exists for the load below.
				using (var file = new ConfigFile(this.bhd, true, 30000))
				{
					if (file.A())
						this.WriteEmptyConfig(file);

					var doc = new XmlDocument();
					file.A(doc);

					// For a new vhost, the lookup by bhc normally finds nothing, so
					// LoadConfiguration passes null elements on.
					this.LoadConfiguration(doc);

					// Vhost names are stored upper-case, so lookups upper-case the input.
					var existing = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + this.bhc.ToUpper() + "\"]");
					if (existing != null)
						throw new CommandException(4156, string.Format("[{0}] already exists.", this.bhc.ToUpper()));

					// Disabled nodes are collected from every vhost in the file. A node disabled
					// anywhere is created Disabled in the new vhost as well: if N2 is Disabled in
					// WEB, adding DB with "N1,N2" gives N2 status "Disabled" and N1 status "".
					HashSet<string> disabledNodes = new HashSet<string>();
					foreach (XmlElement disabled in doc.DocumentElement.SelectNodes("vhosts/vhost/nodes/node[@status = \"Disabled\"]"))
					{
						string name = disabled.GetAttribute("name").ToUpper();
						if (!disabledNodes.Contains(name))
							disabledNodes.Add(name);
					}

					var vhosts = doc.DocumentElement.SelectSingleNode("vhosts");
					if (vhosts == null) Console.WriteLine("vhosts is NULL");

					// The status attribute copies bhe, or "" when bhe is null. autofailback is
					// written as bool.ToString(), so it is "True" or "False".
					var vhost = doc.CreateElement("vhost");
					vhost.SetAttribute("name", this.bhc.ToUpper());
					vhost.SetAttribute("type", "");
					vhost.SetAttribute("priority", this.priority.ToString());
					vhost.SetAttribute("status", this.bhe != null ? this.bhe : "");
					vhost.SetAttribute("autofailback", autoFailback.ToString());

					var vipElement = doc.CreateElement("vip");
					vipElement.InnerText = this.Vips;
					vhost.AppendChild(vipElement);

					// The ilbport element is written only when ports were given, matching
					// SetVhostIlbPorts, which removes the element when the list is empty.
					var ports = this.IlbPorts;
					if (!string.IsNullOrEmpty(ports))
					{
						var portElement = doc.CreateElement("ilbport");
						portElement.InnerText = ports;
						vhost.AppendChild(portElement);
					}

					var nodesElement = doc.CreateElement("nodes");
					// Every split entry becomes a node element in the order given, upper-cased.
					// UpdateVhost and AddNode later rely on this child order when reordering.
					foreach (var node in nodes)
					{
						bool isDisabled = disabledNodes.Contains(node.ToUpper());

						var nodeElement = doc.CreateElement("node");
						nodeElement.SetAttribute("name", node.ToUpper());
						nodeElement.SetAttribute("status", isDisabled ? "Disabled" : "");
						nodesElement.AppendChild(nodeElement);
					}

					vhost.AppendChild(nodesElement);
					vhosts.AppendChild(vhost);
					// The document is written while the ConfigFile is still open. Every editing
					// method follows this load, edit and write sequence inside one using block.
					this.A(file, doc, true);
				}

				this.A(4102, "[{0}] Add vhost complete", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				// bhj is set to 1 only on this failure path. AddNode reads it after calling
				// applications to decide whether to stop early.
				this.bhj = 1;
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		[Command("remove-vhost")]
		internal void RemoveVhostCommand(IList<string> args)
		{
			base.A(args, 1);
			base.C(args[0]);

			this.RemoveVhost();

			this.a(base.l(), new string[] { string.Format("RemoveVhost completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Removes the first vhost element whose name matches bhc case-insensitively. When none
		/// matches, the unchanged document is still written and the completion is logged.
		/// </summary>
		public void RemoveVhost()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4103, "[{0}] Starting remove-vhost", this.bhc);
			try
			{
				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhosts = doc.GetElementsByTagName("vhost");
					// GetElementsByTagName returns a live list. Breaking immediately after
					// RemoveChild avoids continuing to enumerate a list that has just changed.
					foreach (XmlNode vhost in vhosts)
					{
						if (vhost.Attributes["name"].InnerText.Equals(this.bhc, StringComparison.OrdinalIgnoreCase))
						{
							vhost.ParentNode.RemoveChild(vhost);
							break;
						}
					}
					this.A(file, doc, true);
				}

				this.A(4104, "[{0}] Remove vhost complete", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.bhj = 1;
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		/// <summary>
		/// Renames a vhost and rewrites every "VHOST:&lt;old&gt;" node reference in other vhosts.
		/// There is no catch block: exceptions propagate to the caller after the finally block
		/// disposes the handles, and the status line at the end is then skipped.
		/// </summary>
		[Command("rename-vhost")]
		internal void RenameVhostCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			// this.bhg is used below as the new vhost name.
			base.D(args[1]);

			base.a(this.bhc);

			// The optional third argument is parsed with HostUtilities.C. If it is missing or
			// empty, continueOnError is false and the first application error aborts the command.
			var continueOnError = (args.Count > 2 && !string.IsNullOrEmpty(args[2]) ? HostUtilities.C(args[2]) : false);
			// Declared outside the try block so the finally block can dispose whatever was loaded,
			// even if the write fails.
			VhostHandle renamed = null;
			var dependents = new List<VhostHandle>();

			try
			{
				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, true, 30000))
				{
					if (file.A())
						this.WriteEmptyConfig(file);

					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhosts = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts");
					XmlElement vhost = null;
					if (vhosts != null)
						vhost = (XmlElement)vhosts.SelectSingleNode("vhost[@name = \"" + this.bhc.ToUpper() + "\"]");
					// A missing vhosts container also ends up here, because vhost stays null in
					// that case.
					if (vhost == null)
						throw new CommandException(4156, string.Format("[{0}] does not exist.", this.bhc.ToUpper()));

					// The new name must be free. The check is made against the upper-cased name
					// because names are stored upper-case.
					XmlElement existing = (XmlElement)vhosts.SelectSingleNode("vhost[@name = \"" + this.bhg.ToUpper() + "\"]");
					if (existing != null)
						throw new CommandException(4156, string.Format("[{0}] already exists.", this.bhg.ToUpper()));

					// Any Frozen node blocks the rename before any application is loaded.
					var frozen = vhost.SelectSingleNode("nodes/node[@status = \"Frozen\"]");
					if (frozen != null)
						throw new Exception("Vhost " + this.bhc + " is frozen");

					renamed = new VhostHandle(vhost);
					// All applications of the vhost are loaded, not only active ones. Each
					// receives base.M() and its element before the file is written.
					this.LoadApplications(renamed, false, (application, element) =>
					{
						application.D(base.M());
						application.A(element, continueOnError);
					});

					// Other vhosts can use this vhost as a failover target through a node named
					// "VHOST:<NAME>". Renaming WEB to APP, for example, turns a node "VHOST:WEB"
					// in DB into "VHOST:APP".
					string oldTarget = string.Format("VHOST:{0}", this.bhc.ToUpper());
					string newTarget = string.Format("VHOST:{0}", this.bhg.ToUpper());

					var targetNodes = new List<XmlElement>();

					foreach (XmlNode child in vhosts.ChildNodes)
					{
						var other = child as XmlElement;
						if (other == null || other.Name != "vhost" || !other.HasAttribute("name"))
							continue;

						// Skips the vhost being renamed so that its own nodes are not treated as
						// references.
						var otherName = other.GetAttribute("name").ToUpper();
						if (otherName == this.bhc.ToUpper())
							continue;

						var otherNodes = (XmlElement)other.SelectSingleNode("nodes");
						if (otherNodes == null)
							continue;

						XmlElement targetNode = null, activeNode = null;
						foreach (XmlNode nodeChild in otherNodes.ChildNodes)
						{
							var node = nodeChild as XmlElement;
							if (node == null || node.Name != "node" || !node.HasAttribute("name"))
								continue;

							// Both sides are upper-case, so "vhost:web" written by hand still
							// matches "VHOST:WEB".
							if (node.GetAttribute("name").ToUpper().Equals(oldTarget))
								targetNode = node;

							// activeNode ends up as the last child node whose status is Active or
							// Frozen, and stays null if there is none. The default branch only
							// continues the inner loop.
							switch (node.GetAttribute("status").ToUpper())
							{
								case "ACTIVE":
								case "FROZEN":
									activeNode = node;
									break;
								default:
									continue;
							}
						}

						// Vhosts that do not reference the renamed one are neither loaded nor
						// changed.
						if (targetNode == null)
							continue;

						var dependent = new VhostHandle(other, activeNode);
						// Dependent applications receive the old and new names so they can adjust
						// their own elements before the single write below.
						this.LoadApplications(dependent, false, (application, element) =>
						{
							application.A(element, this.bhc, this.bhg, continueOnError);
						});

						dependents.Add(dependent);
						targetNodes.Add(targetNode);
					}

					// Names are changed only after all lookups are done, because the XPath queries
					// above search by the old name.
					vhost.SetAttribute("name", this.bhg.ToUpper());
					foreach (var node in targetNodes)
						node.SetAttribute("name", newTarget);

					this.A(file, doc, true);
				}

				// This block runs only after the write has succeeded, so the file already carries
				// the new name here.
				base.h((string)null);
				base.a(base.M());
				if (this.bhl)
					base.H((string)null);

				// Applications of the renamed vhost run first, then the dependents. An error is
				// rethrown unless continueOnError is set; a rethrow also skips every dependent
				// that has not yet been processed.
				if (renamed != null)
					foreach (var application in renamed.Applications)
						using (application)
						{
							try { application.c(); }
							catch (Exception ex) { if (!continueOnError) throw; this.LogError(ex); }
						}

				foreach (var dependent in dependents)
					foreach (var application in dependent.Applications)
						using (application)
						{
							try { application.A(this.bhc, this.bhg); }
							catch (Exception ex) { if (!continueOnError) throw; this.LogError(ex); }
						}
			}
			finally
			{
				if (renamed != null)
					renamed.Dispose();

				foreach (var dependent in dependents)
					dependent.Dispose();
			}

			this.a(base.l(), new string[] { string.Format("RenameVhost completed with status {0}", base.l()) });
		}

		[Command("update-vhost")]
		internal void UpdateVhostCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			this.NodeNames = args[1];
			this.UpdateVhost();

			this.a(base.l(), new string[] { string.Format("UpdateVhost completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Rewrites the child order of the nodes element to match nodeNames. Names that are left
		/// out are removed: with nodes A,B,C and input "C,A", the result is C,A and B is gone.
		/// </summary>
		public void UpdateVhost()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4105, "[{0}] Starting update-vhost", this.bhc);
			try
			{
				var nodes = this.SplitNodeNames(this.nodeNames);

				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhost = doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + this.bhc.ToUpper() + "\"]");
					if (vhost != null)
					{
						// Split always returns at least one entry, so this guard does not stop the
						// "" case. An empty name then fails the lookup below.
						if (nodes.Any())
						{
							var nodesElement = vhost.SelectSingleNode("nodes");
							if (nodesElement == null)
							{
								// A missing nodes container is placed after ilbport, otherwise
								// after vip, otherwise as the first child, which is the child
								// order AddVhost writes.
								nodesElement = doc.CreateElement("nodes");
								var previous = vhost.SelectSingleNode("ilbport");
								if (previous == null) previous = vhost.SelectSingleNode("vip");
								if (previous != null) vhost.InsertAfter(nodesElement, previous); else vhost.PrependChild(nodesElement);
							}

							var ordered = new List<XmlElement>();
							foreach (var node in nodes)
							{
								XmlElement nodeElement = null;

								// Every requested name must already exist. An unknown name throws
								// before RemoveAll, so the file keeps its old order.
								nodeElement = (XmlElement)nodesElement.SelectSingleNode("node[@name = \"" + node.ToUpper() + "\"]");
								if (nodeElement == null)
									throw new System.Exception("Vhost " + this.bhc + " does not have existing record for node " + node.ToUpper());

								ordered.Add(nodeElement);
							}

							// RemoveAll detaches all children, and the saved element references
							// are then re-appended in the requested order.
							nodesElement.RemoveAll();
							foreach (var nodeElement in ordered)
								nodesElement.AppendChild(nodeElement);
						}

						this.A(file, doc, true);
						this.A(4106, "[{0}] Update vhost complete", this.bhc);
					}
					else
						throw new Exception("Vhost " + this.bhc + " does not exist");
				}
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.bhj = 1;
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		[Command("update-vhost-vips")]
		internal void UpdateVhostVipsCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			this.Vips = args[1];

			this.UpdateVhostVips();

			this.a(base.l(), new string[] { string.Format("UpdateVhostVips completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Replaces the vip list of one vhost after checking that none of its virtual addresses are
		/// used by another vhost.
		/// </summary>
		public void UpdateVhostVips()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4149, "[{0}] Starting update-vhost-vips", this.bhc);
			try
			{
				var virtualVips = new List<VirtualAddress>();

				// Only entries with bgv set are collected for the conflict check. Non-virtual
				// addresses may be shared between vhosts.
				foreach (var vip in this.vips)
					if (vip.bgv)
					{
						if (IsLoopback(vip.bgu)) throw new Exception("Invalid parameters");
						virtualVips.Add(vip);
					}

				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhosts = doc.DocumentElement.GetElementsByTagName("vhost");
					foreach (XmlElement other in vhosts)
					{
						if (!other.GetAttribute("name").Equals(this.bhc, StringComparison.OrdinalIgnoreCase))
						{
							var otherVip = (XmlElement)other.SelectSingleNode("vip");
							if (otherVip != null)
							{
								var otherVips = VirtualAddress.A(otherVip.InnerText);
								// Intersect uses VirtualAddress equality. Any overlap with another
								// vhost's vip list aborts the update before the file is changed.
								var shared = otherVips.Intersect(virtualVips).ToList();

								if (shared.Any())
									throw new Exception("VIPs already in use by " + other.GetAttribute("name"));
							}
						}
					}

					var vhost = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + this.bhc.ToUpper() + "\"]");
					// The existence check comes after the conflict scan, so an unknown vhost can
					// still fail first with a conflict message.
					if (vhost == null) throw new Exception("Unknown vhost");

					var vipElement = (XmlElement)vhost.SelectSingleNode("vip");
					if (vipElement == null)
					{
						vipElement = doc.CreateElement("vip");
						// A missing vip element is inserted as the first child, the position
						// AddVhost uses.
						vhost.PrependChild(vipElement);
					}

					vipElement.InnerText = this.Vips;

					this.A(file, doc, true);
					this.A(4150, "[{0}] Update vhost VIPs complete", this.bhc);
				}
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.bhj = 1;
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		[Command("set-vhost-priority")]
		internal void SetVhostPriorityCommand(IList<string> args)
		{
			base.A(args, 2);
			int value;
			// The priority is parsed before base.C, so invalid text throws a CommandException
			// without starting the operation.
			if (!int.TryParse(args[1], out value))
				throw new CommandException("Invalid priority");
			base.C(args[0]);
			this.Priority = value;

			this.SetVhostPriority();

			this.a(base.l(), new string[] { string.Format("DxHostWorker completed with status {0}", base.l()) });
		}
		public void SetVhostPriority()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4107, "[{0}] Starting set-vhost-priority", this.bhc);
			try
			{
				this.A("Updating DxVhost file", 15, 300);

				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhost = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + this.bhc.ToUpper() + "\"]");
					if (vhost == null)
						throw new Exception("Vhost " + this.bhc + " was not found in the configuration");

					string current = vhost.GetAttribute("priority");

					// Compares text forms: a stored "5" and a new value of 5 need no write, so the
					// file is left untouched.
					if (current != this.priority.ToString())
					{
						vhost.SetAttribute("priority", this.priority.ToString());

						this.A(file, doc, true);
					}
				}

				this.A(4106, "[{0}] Failover priority is updated", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		[Command("set-failback")]
		internal void SetFailbackCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			this.AutoFailback = HostUtilities.C(args[1]);

			this.SetFailback();

			this.a(base.l(), new string[] { string.Format("DxHostWorker completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Sets or creates the autofailback attribute ("True" or "False") on the first vhost whose
		/// name matches case-insensitively. The document is written even when no vhost matched.
		/// </summary>
		public void SetFailback()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4109, "[{0}] Starting set-failback", this.bhc);
			try
			{
				this.A("Updating DxVhost file", 15, 300);

				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhosts = doc.GetElementsByTagName("vhost");
					foreach (XmlNode vhost in vhosts)
					{
						if (vhost.Attributes["name"].InnerText.Equals(this.bhc, StringComparison.OrdinalIgnoreCase))
						{
							var attribute = vhost.Attributes["autofailback"];
							if (attribute != null)
							{
								vhost.Attributes["autofailback"].InnerText = this.autoFailback.ToString();
							}
							else
							{
								var created = doc.CreateAttribute("autofailback");
								created.InnerText = this.autoFailback.ToString();
								vhost.Attributes.Append(created);
							}
							break;
						}
					}

					this.A(file, doc, true);
				}

				this.A(4110, "[{0}] Autofailback policy is updated", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		[Command("set-vhost-ilbports")]
		internal void SetVhostIlbPortsCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			this.IlbPorts = args[1];

			this.SetVhostIlbPorts();

			this.a(base.l(), new string[] { string.Format("DxHostWorker completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Adds, changes or removes the ilbport element so that it matches ilbPorts, and writes
		/// only when something differs.
		/// </summary>
		public void SetVhostIlbPorts()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4109, "[{0}] Starting set-vhost-ilbports", this.bhc);
			try
			{
				this.A("Updating DxVhost file", 15, 300);

				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var changed = false;
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);
					var vhost = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name=\"" + this.bhc.ToUpper() + "\"]");

					if (vhost != null)
					{
						var portElement = (XmlElement)vhost.SelectSingleNode("ilbport");
						var ports = this.IlbPorts;

						if (string.IsNullOrEmpty(ports))
						{
							if (portElement != null)
							{
								vhost.RemoveChild(portElement);
								changed = true;
							}
						}
						else
						{
							if (portElement == null)
							{
								portElement = doc.CreateElement("ilbport");
								var vipElement = (XmlElement)vhost.SelectSingleNode("vip");
								// A new ilbport goes directly after vip when that element exists,
								// otherwise at the end.
								if (vipElement != null) vhost.InsertAfter(portElement, vipElement); else vhost.AppendChild(portElement);
								changed = true;
							}

							// This also covers a freshly created element, whose empty text differs
							// from any non-empty port list.
							if (ports != portElement.InnerText)
							{
								portElement.InnerText = ports;
								changed = true;
							}
						}
					}
					else
						throw new Exception("Vhost " + this.bhc + " was not found in the configuration");

					if (changed)
						this.A(file, doc, true);
				}

				this.A(4110, "[{0}] ilbport is updated", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		[Command("add-node")]
		internal void AddNodeCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			this.NodeNames = args[1];

			this.AddNode();

			this.a(base.l(), new string[] { string.Format("AddNode completed with status {0}", base.l()) });
		}

		/// <summary>
		/// Appends new failover nodes to a vhost. When the given list names every existing node,
		/// the existing ones are instead moved to the end in the given order, which reorders the
		/// list.
		/// </summary>
		public void AddNode()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4111, "[{0}] Starting add-node: {1}", this.bhc, this.nodeNames);

			VhostHandle handle = null;
			bool addsLocalNode = false;

			try
			{
				var nodes = this.SplitNodeNames(this.nodeNames);

				// Same local-host check as in AddVhost: a false answer from base.a(null, 0)
				// returns before the file is opened.
				foreach (var node in nodes)
					if (node.Equals(HostUtilities.a(), StringComparison.OrdinalIgnoreCase))
						if (!base.a(null, 0))
							return;

				var doc = new XmlDocument();

				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var addedNodes = new HashSet<string>();

					file.A(doc);

					this.LoadConfiguration(doc);

					// Names disabled in any vhost are carried over as Disabled, as in AddVhost.
					HashSet<string> disabledNodes = new HashSet<string>();
					foreach (XmlElement disabled in doc.DocumentElement.SelectNodes("vhosts/vhost/nodes/node[@status = \"Disabled\"]"))
					{
						string name = disabled.GetAttribute("name").ToUpper();
						if (!disabledNodes.Contains(name))
							disabledNodes.Add(name);
					}

					var vhost = doc.DocumentElement.SelectSingleNode(string.Format("vhosts/vhost[@name=\"{0}\"]", this.bhc.ToUpper())) as XmlElement;
					if (vhost == null)
						throw new CommandException("Vhost does not exist");

					var nodesElement = vhost.SelectSingleNode("nodes");
					if (nodesElement == null)
						throw new CommandException("Invalid configuration, nodes container missing from vhost");

					bool reorder = false;

					// remaining holds the existing node names that the request does not mention.
					// If it ends up empty, the request covers them all and reorder mode starts.
					HashSet<string> remaining = new HashSet<string>();
					foreach (XmlNode child in nodesElement.ChildNodes)
					{
						XmlElement element = child as XmlElement;
						if (!(element != null && !(element.Name != "node") && element.HasAttribute("name")))
							continue;
						remaining.Add(element.GetAttribute("name").ToUpper());
					}

					foreach (string node in nodes)
						remaining.Remove(node.ToUpper());

					if (remaining.Count == 0)
						reorder = true;

					// Example: with A,B and input "B,A", reorder mode moves B to the end (A,B) and
					// then A (B,A). With A,B and input "B,C", B is logged as already present and C
					// is appended, giving A,B,C.
					foreach (var node in nodes)
					{
						var existing = nodesElement.SelectSingleNode("node[@name = \"" + node.ToUpper() + "\"]");
						if (existing != null)
						{
							if (!reorder)
							{
								this.a(4112, "[{0}] Failover target {1} already exists.  Add-node is ignored", new object[] { this.bhc, node });
							}
							else
							{
								nodesElement.RemoveChild(existing);
								nodesElement.AppendChild(existing);
							}
						}
						else
						{
							bool isDisabled = disabledNodes.Contains(node.ToUpper());
							XmlElement nodeElement = doc.CreateElement("node");
							nodeElement.SetAttribute("name", node.ToUpper());
							nodeElement.SetAttribute("status", isDisabled ? "Disabled" : "");
							nodesElement.AppendChild(nodeElement);
							// Only newly created names are recorded. Applications and the
							// local-node flag below see additions only, not reordered nodes.
							addedNodes.Add(node.ToUpper());
						}
					}

					addsLocalNode = addedNodes.Contains(HostUtilities.a().ToUpper());

					handle = new VhostHandle(vhost);
					// Applications are given the added names while the document is still open,
					// before it is written.
					this.LoadApplications(handle, false, (application, element) =>
					{
						application.A(element, addedNodes);
					});

					this.A(file, doc, true);
				}

				this.w();
				if (handle != null)
					foreach (var application in handle.Applications)
						using (application)
						{
							// Called after the write. A non-zero bhj stops the loop and returns
							// through the finally block, which skips the completion message.
							application.b(addsLocalNode);

							if (this.bhj != 0) return;
						}

				this.A(4113, "[{0}] Adding of failover target(s) {1} complete", this.bhc, this.nodeNames);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
				if (handle != null) handle.Dispose();
			}
		}

		[Command("remove-node")]
		internal void RemoveNodeCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			this.NodeNames = args[1];

			this.RemoveNode();

			this.a(base.l(), new string[] { string.Format("RemoveNode completed with status {0}", base.l()) });
		}

		/// <summary>
		/// Removes named nodes from a vhost. Applications are told before the edit and called again
		/// after the write; their errors are only logged.
		/// </summary>
		public void RemoveNode()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4114, "[{0}] Starting remove-node: {1}", this.bhc, this.nodeNames);

			VhostHandle handle = null;
			try
			{
				bool removesLocalNode = false;
				var nodes = this.SplitNodeNames(this.nodeNames);
				foreach (var node in nodes)
					if (node.Equals(HostUtilities.a(), StringComparison.OrdinalIgnoreCase))
					{
						removesLocalNode = true;
						break;
					}

				bool removedActive = false;
				var doc = new XmlDocument();

				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhost = doc.DocumentElement.SelectSingleNode(string.Format("vhosts/vhost[@name=\"{0}\"]", this.bhc.ToUpper())) as XmlElement;
					if (vhost == null)
						throw new CommandException("Vhost does not exist");

					// Loads the vhost's vip text into vips so that UnbindAddresses below acts on
					// this vhost's addresses.
					this.Vips = vhost.SelectSingleNode("vip").InnerText;

					handle = new VhostHandle(vhost);
					this.LoadApplications(handle, false, (application, element) =>
					{
						application.A(element, nodes, removesLocalNode);
					});

					var nodesElement = vhost.SelectSingleNode("nodes");
					foreach (var node in nodes)
						foreach (XmlNode child in nodesElement.ChildNodes)
						{
							XmlElement element = child as XmlElement;
							// Only node elements whose name matches case-insensitively and that
							// have a status attribute are considered. A matching node without
							// status stays in the file.
							if (!(element != null && !(element.Name != "node") && element.HasAttribute("name") && element.GetAttribute("name").Equals(node, StringComparison.OrdinalIgnoreCase)) || !element.HasAttribute("status"))
								continue;

							string status = element.GetAttribute("status");
							// A Frozen node aborts the whole removal before the document is
							// written.
							if (status.Equals("frozen", StringComparison.OrdinalIgnoreCase))
								throw new Exception("Node " + node + " is frozen");

							if (status.Equals("Active", StringComparison.OrdinalIgnoreCase))
							{
								// The active node can only be removed while no application element
								// of the vhost reports Active status.
								if (this.HasActiveApplications(vhost))
									throw new Exception("Refusing to remove active node of vhost with active applications");

								removedActive = true;
							}

							nodesElement.RemoveChild(element);
						}

					this.A(file, doc, true);
				}

				// The addresses are released only when the removed node was the active one.
				if (removedActive)
				{
					base.h((string)null);
					this.UnbindAddresses();
				}

				if (handle != null)
					foreach (var application in handle.Applications)
						using (application)
						{
							try { application.A(nodes, removesLocalNode); }
							catch (Exception ex) { this.LogError(ex); }
						}

				this.A(4115, "[{0}] Removal of failover target(s) {1} complete", this.bhc, this.nodeNames);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
				if (handle != null) handle.Dispose();
			}
		}

		[Command("start-node")]
		internal void StartNodeCommand(IList<string> args)
		{
			base.A(args, 2);
			base.C(args[0]);
			this.StartNodeName = args[1];

			this.StartNode();

			this.a(base.l(), new string[] { string.Format("StartNode completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Marks startNodeName as the vhost's single Active node, writes the file, and, when bhl is
		/// set, binds the addresses and starts the applications; otherwise it releases the
		/// addresses.
		/// </summary>
		public void StartNode()
		{
			base.a(this.bhc);
			this.isBusy = false;

			bool started = false;
			this.A(4116, "[{0}] Starting start-node {1}", this.bhc, this.startNodeName);

			VhostHandle handle = null;
			try
			{
				// Unlike AddVhost, this method does not create the file: a missing file fails at
				// once.
				if (!File.Exists(this.bhd))
					throw new FileNotFoundException(this.bhd + " is not found.");

				XmlDocument doc = new XmlDocument();
				XmlNode activeVhost = null;

				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					file.A(doc);

					this.LoadConfiguration(doc);

					bool changed = false;

					var vhost = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + this.bhc.ToUpper() + "\"]");
					if (vhost == null)
						throw new CommandException("Vhost does not exist");

					// Reloaded from the file so that BindAddresses or UnbindAddresses below act on
					// this vhost's addresses.
					this.Vips = vhost.SelectSingleNode("vip").InnerText;

					base.B(vhost);

					XmlNode node = vhost.SelectSingleNode(".//node[@status = \"Frozen\"]");
					if (node != null)
						throw new Exception("Vhost " + this.bhc + " is frozen");

					// Any currently Active node is cleared first, so at most one node is Active
					// after the write. Its name is logged when it is not the node being started.
					node = vhost.SelectSingleNode(".//node[@status = \"Active\"]");
					if (node != null)
					{
						string previous = node.Attributes["name"].InnerText;
						if (previous != this.startNodeName)
						{
							this.B(4117, "[{0}] previous active failover target found: {1}", this.bhc, previous);
						}

						node.Attributes["status"].InnerText = "";
					}

					// The target node must belong to this vhost. startNodeName is already
					// upper-case, as node names are stored.
					node = vhost.SelectSingleNode(".//node[@name = \"" + this.startNodeName.ToUpper() + "\"]");
					if (node == null)
						throw new Exception("Node " + this.startNodeName.ToUpper() + " is not part of vhost " + this.bhc.ToUpper());

					var status = node.Attributes["status"].Value.ToUpper();
					if (status.Equals("disabled", StringComparison.OrdinalIgnoreCase))
						throw new Exception("Node " + this.startNodeName.ToUpper() + " is disabled for vhost " + this.bhc.ToUpper());

					// The node status is always set here, so changed is true and the write below
					// happens on every path that reaches it.
					node.Attributes["status"].InnerText = "Active";
					activeVhost = vhost;
					changed = true;

					// The vhost status attribute follows bhe. It is set when bhe is non-empty and
					// removed when bhe is empty.
					if (!string.IsNullOrEmpty(this.bhe))
					{
						if (!vhost.HasAttribute("status") || vhost.GetAttribute("status") != this.bhe)
						{
							vhost.SetAttribute("status", this.bhe);
							changed = true;
						}
					}
					else if (vhost != null && vhost.HasAttribute("status"))
					{
						vhost.RemoveAttribute("status");
						changed = true;
					}

					handle = new VhostHandle(vhost);
					this.LoadApplications(handle, false, (application, element) =>
					{
						application.A(doc, element, vhost);
					});

					if (changed)
					{
						var operation = ConfigOperations.Edit;
						var componentType = ComponentType.vNodes;
						string nodeName = string.IsNullOrEmpty(this.startNodeName) ? "" : this.startNodeName;
						var nodeStatus = NodeStatus.Active;
						string vhostName = string.IsNullOrEmpty(this.bhc) ? "" : this.bhc;

						// The extra strings are, in order, the integer forms of
						// ConfigOperations.Edit and ComponentType.vNodes, the node name, the
						// integer form of NodeStatus.Active, and the vhost name. StopNode,
						// EnableNode and DisableNode pass the same layout.
						this.A(file, doc, false, new string[] { ((int)operation).ToString(), ((int)componentType).ToString(), nodeName, ((int)nodeStatus).ToString(), vhostName });
						base.B(vhost);
					}
				}

				if (this.bhl && activeVhost != null)
				{
					// A false result from biz(null) returns before anything is bound. started
					// stays false, so the finally block does not call base.H.
					if (!this.biz(null))
						return;
					started = true;

					this.T();
					// Passing true rolls back addresses bound in this call if a later step throws.
					this.BindAddresses(true);

					if (handle != null)
						foreach (var application in handle.Applications)
							using (application)
							{
								// Application start errors are logged so that one failing
								// application does not stop the others.
								try { application.H(); }
								catch (Exception ex) { base.A(ex); }
							}

					t();
					base.d("Task: " + this.bhc + " is started.");
				}
				else
				{
					base.h((string)null);
					this.UnbindAddresses();
				}

				this.A(4118, "[{0}] Vhost is started", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.bhj = 1;
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
				if (handle != null) handle.Dispose();
				// base.H is called only when the start path got past biz. The finally block calls
				// it even when a later step threw.
				if (started) base.H((string)null);
			}
		}

		[Command("stop-node")]
		internal void StopNodeCommand(IList<string> args)
		{
			base.A(args, 1);
			base.C(args[0]);
			if (args.Count > 2)
				base.c(args[2]);

			this.StopNode();

			this.a(base.l(), new string[] { string.Format("StopNode completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Clears the Active node, writes the file, stops applications and removes this vhost's
		/// addresses, plus those of vhosts that use this one as a frozen failover target.
		/// </summary>
		public void StopNode()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4119, "[{0}] Starting stop-node", this.bhc);

			VhostHandle handle = null;
			try
			{
				if (!File.Exists(this.bhd))
					throw new FileNotFoundException(this.bhd + " is not found.");

				XmlDocument doc = new XmlDocument();
				XmlElement vhost = null;
				XmlElement activeNode = null;
				var frozenDependents = new Dictionary<string, string>();

				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					file.A(doc);
					// bhe is saved before LoadConfiguration and restored afterwards, so the status
					// set by the command survives whatever the load writes into it.
					string status = this.bhe;

					this.LoadConfiguration(doc);

					this.bhe = status;

					vhost = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + this.bhc.ToUpper() + "\"]");
					if (vhost == null)
						throw new CommandException("Vhost does not exist");

					base.B(vhost);

					bool changed = false;

					activeNode = (XmlElement)vhost.SelectSingleNode(".//node[@status = \"Frozen\"]");
					if (activeNode != null)
						throw new Exception("Vhost " + this.bhc.ToUpper() + " is frozen");

					activeNode = (XmlElement)vhost.SelectSingleNode(".//node[@status = \"Active\"]");
					if (activeNode != null)
					{
						// Stopping is refused while any application element of the vhost reports
						// Active.
						if (this.HasActiveApplications(vhost))
							throw new Exception("Refusing to stop vhost with active applications");

						activeNode.Attributes["status"].InnerText = "";
						changed = true;
						// Records the previously active node so that the change record below names
						// it.
						this.startNodeName = activeNode.Attributes["name"].InnerText.ToString();
					}

					if (!string.IsNullOrEmpty(vhost.GetAttribute("vip_active")))
					{
						vhost.SetAttribute("vip_active", "");
						changed = true;
					}

					if (this.bhe != null && vhost.GetAttribute("status") != this.bhe)
					{
						vhost.SetAttribute("status", this.bhe);
						changed = true;
					}

					// Collects sibling vhosts whose "VHOST:<this>" node is Frozen, keyed by name
					// with their vip text. Their addresses are removed at the end when bhl is set.
					foreach (XmlNode child in vhost.ParentNode.ChildNodes)
					{
						var other = child as XmlElement;
						if (other == null || other.Name != "vhost" || !other.HasAttribute("name"))
							continue;

						var targetNode = (XmlElement)other.SelectSingleNode("nodes/node[@name = \"VHOST:" + this.bhc.ToUpper() + "\"]");
						if (targetNode == null || !targetNode.HasAttribute("status"))
							continue;

						string targetStatus = targetNode.GetAttribute("status");
						if (!targetStatus.Equals("frozen", StringComparison.OrdinalIgnoreCase))
							continue;

						var otherVip = (XmlElement)other.SelectSingleNode("vip");
						if (otherVip != null)
							frozenDependents.Add(other.GetAttribute("name"), otherVip.InnerText);
					}

					handle = new VhostHandle(vhost);
					this.LoadApplications(handle, false, (application, element) =>
					{
						application.A(doc, element, vhost);
					});

					if (changed)
					{
						var componentType = ComponentType.vNodes;
						var nodeStatus = NodeStatus.NoService;
						ConfigOperations operation = ConfigOperations.Edit;
						string nodeName = string.IsNullOrEmpty(this.startNodeName) ? "" : this.startNodeName;
						string vhostName = string.IsNullOrEmpty(this.bhc) ? "" : this.bhc;

						// Same five-field layout as in StartNode, with NodeStatus.NoService as the
						// status.
						this.A(file, doc, false, new string[] { ((int)operation).ToString(), ((int)componentType).ToString(), nodeName, ((int)nodeStatus).ToString(), vhostName });
					}
				}

				base.h((string)null);

				if (vhost != null)
				{
					if (this.bhl)
						this.U();

					if (handle != null)
						foreach (var application in handle.Applications)
							using (application)
							{
								try { application.A(this.bhe); }
								catch (Exception ex) { base.A(ex); }
							}

					// Read from the in-memory document, which still holds this vhost's vip
					// element.
					this.Vips = vhost.SelectSingleNode("vip").InnerText;
					bool removed = this.UnbindAddresses();

					if (activeNode != null && this.bhl)
						base.d("Task: " + this.bhc + " is stopped.");

					// Sleeps only when at least one address was removed. The default stopNodeDelay
					// of 2.0 gives a 2000 ms pause.
					if (removed)
					{
						this.w();
						Thread.Sleep((int)(this.stopNodeDelay * 1000.0));
					}

					if (this.bhl)
					{
						this.u();

						// Each dependent's vip text replaces vips in turn. After this loop, vips
						// holds the last dependent's addresses.
						foreach (var dependent in frozenDependents)
						{
							this.Vips = dependent.Value;
							this.UnbindAddresses();
						}
					}
				}

				this.w();
				this.A(4120, "[{0}] Vhost stopped", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.bhj = 1;
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				// Runs in the finally block, so the ARP cache is flushed even when stopping
				// failed.
				this.A("Flushing ARP cache", 15, 300);
				this.FlushArpCache();
				this.w();
				this.isBusy = true;
				if (handle != null) handle.Dispose();
			}
		}

		[Command("add-ip")]
		internal void AddIpCommand(IList<string> args)
		{
			base.A(args, 1);
			this.Vips = args[0];

			this.AddIp();

			this.a(base.l(), new string[] { string.Format("AddIP completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Binds the addresses in Vips without rollback. The configuration load is best effort: its
		/// exceptions are swallowed. Exceptions from BindAddresses are not caught here and reach
		/// the command caller.
		/// </summary>
		public void AddIp()
		{
			this.isBusy = false;

			this.A(4121, "Starting add-ip: {0}", this.Vips);

			if (File.Exists(this.bhd))
			{
				try
				{
					var doc = ConfigFile.A(this.bhd, 30000);
					this.LoadConfiguration(doc);
				}
				catch { }
			}

			this.BindAddresses(false);
			this.w();
			this.isBusy = true;
		}

		[Command("remove-ip")]
		internal void RemoveIpCommand(IList<string> args)
		{
			base.A(args, 1);
			this.Vips = args[0];

			this.RemoveIp();

			this.a(base.l(), new string[] { string.Format("RemoveIP completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Removes the addresses in Vips from local adapters after a best-effort configuration
		/// load. Only virtual, non-loopback entries are touched.
		/// </summary>
		public void RemoveIp()
		{
			this.isBusy = false;

			this.A(4122, "Starting remove-ip: {0}", this.Vips);

			if (File.Exists(this.bhd))
			{
				try
				{
					var doc = ConfigFile.A(this.bhd, 30000);
					this.LoadConfiguration(doc);
				}
				catch { }
			}

			this.UnbindAddresses();
			this.w();
			this.isBusy = true;
		}

		[Command("enable-node")]
		internal void EnableNodeCommand(IList<string> args)
		{
			base.A(args, 1);
			this.StartNodeName = args[0];

			this.EnableNode();

			this.a(base.l(), new string[] { string.Format("EnableNode completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Clears the Disabled status of startNodeName in every vhost that lists it, writes one
		/// change record, then calls C(isLocalNode) on the applications of each vhost that changed.
		/// </summary>
		public void EnableNode()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4123, "Starting enable-node: {0}", this.startNodeName);

			var handles = new List<VhostHandle>();
			var isLocalNode = this.startNodeName.Equals(HostUtilities.a(), StringComparison.OrdinalIgnoreCase);
			try
			{
				if (File.Exists(this.bhd))
				{
					this.A("Updating DxVhost file", 15, 300);

					using (var file = new ConfigFile(this.bhd, false, 30000))
					{
						XmlDocument doc = new XmlDocument();
						file.A(doc);

						this.LoadConfiguration(doc);

						bool changed = false;
						var vhosts = doc.DocumentElement.SelectSingleNode("vhosts") as XmlElement;
						if (vhosts != null)
						{
							foreach (XmlNode child in vhosts.ChildNodes)
							{
								var vhost = child as XmlElement;
								if (vhost == null || vhost.Name != "vhost")
									continue;

								var node = (XmlElement)vhost.SelectSingleNode(".//node[@name = \"" + this.startNodeName.ToUpper() + "\"]");
								if (node != null && node.HasAttribute("status"))
								{
									string status = node.GetAttribute("status");
									// A Frozen entry in any vhost throws out of the using block
									// before the write, so no vhost is enabled.
									if (status.Equals("frozen", StringComparison.OrdinalIgnoreCase))
										throw new Exception("Node " + this.startNodeName + " is frozen");
									if (status.Equals("disabled", StringComparison.OrdinalIgnoreCase))
									{
										node.Attributes["status"].InnerText = "";
										changed = true;

										// A handle is kept only for vhosts whose node actually
										// changed. Those are the vhosts whose applications are
										// notified after the write.
										var handle = new VhostHandle(vhost);
										this.LoadApplications(handle, false, (application, element) =>
										{
											application.A(doc, element, vhost);
										});
										handles.Add(handle);
									}
								}
							}
						}

						if (changed)
						{
							var componentType = ComponentType.cNodes;
							var nodeStatus = NodeStatus.Inactive;
							var operation = ConfigOperations.Edit;
							string nodeName = string.IsNullOrEmpty(this.startNodeName) ? "" : this.startNodeName;
							string vhostName = string.IsNullOrEmpty(this.bhc) ? "" : this.bhc;

							// Uses ComponentType.cNodes with NodeStatus.Inactive in the same
							// five-field layout.
							this.A(file, doc, true, new string[] { ((int)operation).ToString(), ((int)componentType).ToString(), nodeName, ((int)nodeStatus).ToString(), vhostName });
						}
					}
				}

				foreach (VhostHandle handle in handles)
					foreach (VhostWorkerBase application in handle.Applications)
						using (application)
						{
							try { application.C(isLocalNode); } catch (Exception ex) { base.A(ex); }
						}

				this.A(4124, "Node: {0} is enabled.", this.startNodeName);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				foreach (var handle in handles)
					handle.Dispose();

				this.isBusy = true;
			}
		}

		[Command("disable-node")]
		internal void DisableNodeCommand(IList<string> args)
		{
			base.A(args, 1);
			this.StartNodeName = args[0];

			this.DisableNode();

			this.a(base.l(), new string[] { string.Format("DisableNode completed with status {0}", base.l()) });
		}
		/// <summary>
		/// Marks startNodeName Disabled in every vhost that lists it. Nodes already Disabled are
		/// skipped, and nodes without a status attribute are disabled too.
		/// </summary>
		public void DisableNode()
		{
			this.isBusy = false;
			this.A(4125, "Starting disable-node: {0}", this.startNodeName);

			var handles = new List<VhostHandle>();
			var isLocalNode = this.startNodeName.Equals(HostUtilities.a(), StringComparison.OrdinalIgnoreCase);
			try
			{
				if (File.Exists(this.bhd))
				{
					this.A("Updating DxVhost file", 15, 300);

					using (var file = new ConfigFile(this.bhd, false, 30000))
					{
						XmlDocument doc = new XmlDocument();
						file.A(doc);

						this.LoadConfiguration(doc);
						var changed = false;
						var vhosts = doc.DocumentElement.SelectSingleNode("vhosts") as XmlElement;
						if (vhosts != null)
						{
							foreach (XmlNode child in vhosts.ChildNodes)
							{
								var vhost = child as XmlElement;
								if (vhost == null || vhost.Name != "vhost")
									continue;

								var node = (XmlElement)vhost.SelectSingleNode(".//node[@name = \"" + this.startNodeName.ToUpper() + "\"]");
								if (node != null)
								{
									if (node.HasAttribute("status"))
									{
										if (node.GetAttribute("status").Equals("disabled", StringComparison.OrdinalIgnoreCase))
											continue;
										if (node.GetAttribute("status").Equals("frozen", StringComparison.OrdinalIgnoreCase))
											throw new Exception("Node " + this.startNodeName + " is frozen");
									}

									node.SetAttribute("status", "Disabled");
									changed = true;

									var handle = new VhostHandle(vhost);
									this.LoadApplications(handle, false, (application, element) =>
									{
										application.A(doc, element, vhost);
									});
									handles.Add(handle);
								}
							}
						}

						if (changed)
						{
							var componentType = ComponentType.cNodes;
							var nodeStatus = NodeStatus.Disabled;
							var operation = ConfigOperations.Edit;
							string nodeName = string.IsNullOrEmpty(this.startNodeName) ? "" : this.startNodeName;
							string vhostName = string.IsNullOrEmpty(this.bhc) ? "" : this.bhc;

							// Uses ComponentType.cNodes with NodeStatus.Disabled in the same
							// five-field layout.
							this.A(file, doc, true, new string[] { ((int)operation).ToString(), ((int)componentType).ToString(), nodeName, ((int)nodeStatus).ToString(), vhostName });
						}
					}
				}

				foreach (VhostHandle handle in handles)
					foreach (VhostWorkerBase application in handle.Applications)
						using (application)
						{
							try { application.c(isLocalNode); } catch (Exception ex) { base.A(ex); }
						}

				this.A(4126, "Node: {0} is disabled.", this.startNodeName);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				foreach (var handle in handles)
					handle.Dispose();

				this.isBusy = true;
			}
		}

		[Command("freeze-node")]
		internal void FreezeNodeCommand(IList<string> args)
		{
			base.A(args, 1);
			this.StartNodeName = args[0];

			this.FreezeNode();
			this.a(base.l(), new string[] { string.Format("FreezeNode completed with status {0}", base.l()) });
		}

		/// <summary>
		/// Freezes every vhost whose Active node is startNodeName, directly or through a "VHOST:"
		/// target that runs on that node. The file is written first, then the applications are
		/// frozen. When the file is missing, nothing changes and the completion is still logged.
		/// </summary>
		public void FreezeNode()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4127, "Starting freeze-node: {0}", this.startNodeName);

			var isLocalNode = this.startNodeName.Equals(HostUtilities.a(), StringComparison.OrdinalIgnoreCase);
			var handles = new List<VhostHandle>();
			try
			{
				if (File.Exists(this.bhd))
				{
					this.A("Updating DxVhost file", 15, 300);

					using (var file = new ConfigFile(this.bhd, false, 30000))
					{
						XmlDocument doc = new XmlDocument();
						file.A(doc);

						this.LoadConfiguration(doc);

						foreach (XmlNode child in doc.DocumentElement.SelectNodes("vhosts/vhost"))
						{
							var vhost = child as XmlElement;
							if (vhost == null)
								continue;

							var handle = this.FindVhostHandle(vhost, false, this.startNodeName);
							if (handle == null)
								continue;

							handles.Add(handle);
							// StatusNode is the vhost's Active node element found by
							// FindVhostHandle, which is not necessarily a node named startNodeName
							// in the "VHOST:" case.
							handle.StatusNode.SetAttribute("status", "Frozen");
						}

						foreach (var handle in handles)
							this.LoadApplications(handle, true, (application, element) =>
							{
								application.a(element, isLocalNode);
							});

						this.A(file, doc, true);
					}

					// Puts handles with IsVhostTarget first, because true compares greater than
					// false. Vhosts that depend on another vhost are frozen before the vhosts they
					// run on.
					handles.Sort((x, y) => y.IsVhostTarget.CompareTo(x.IsVhostTarget));
					var errors = new List<Exception>();
					foreach (var handle in handles)
					{
						var failures = this.FreezeApplications(handle, isLocalNode);
						if (failures != null)
							errors.AddRange(failures);
					}

					if (errors.Count > 0)
					{
						List<string> messages = new List<string>();
						foreach (var error in errors)
							messages.Add(ErrorFormatter.A(error));

						// All application failures are joined into one status message instead of
						// stopping at the first one.
						this.a(1, new string[] { string.Join(", ", messages) });
					}
				}

				this.A(4128, "Node: {0} is frozen.", this.startNodeName);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
				foreach (var handle in handles)
					handle.Dispose();
			}
		}

		[Command("unfreeze-node")]
		internal void UnfreezeNodeCommand(IList<string> args)
		{
			base.A(args, 1);
			this.StartNodeName = args[0];

			this.UnfreezeNode();
			this.a(base.l(), new string[] { string.Format("UnfreezeNode completed with status {0}", base.l()) });
		}

		/// <summary>
		/// Reverses FreezeNode: the Frozen node of each matching vhost becomes Active again, and
		/// the applications are unfrozen.
		/// </summary>
		public void UnfreezeNode()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4129, "Starting unfreeze-node: {0}", this.startNodeName);

			var handles = new List<VhostHandle>();
			var isLocalNode = this.startNodeName.Equals(HostUtilities.a(), StringComparison.OrdinalIgnoreCase);
			try
			{
				if (File.Exists(this.bhd))
				{
					this.A("Updating DxVhost file", 15, 300);

					List<Exception> errors;
					using (var file = new ConfigFile(this.bhd, false, 30000))
					{
						XmlDocument doc = new XmlDocument();
						file.A(doc);

						this.LoadConfiguration(doc);

						foreach (XmlNode child in doc.DocumentElement.SelectNodes("vhosts/vhost"))
						{
							var vhost = child as XmlElement;
							if (vhost == null)
								continue;

							var handle = this.FindVhostHandle(vhost, true, this.startNodeName);
							if (handle == null)
								continue;

							handles.Add(handle);
							handle.StatusNode.SetAttribute("status", "Active");
						}

						foreach (var handle in handles)
							this.LoadApplications(handle, true, (application, element) =>
							{
								application.B(element, isLocalNode);
							});

						this.A(file, doc, true);
					}

					// The ascending sort puts IsVhostTarget handles last, so vhosts running
					// directly on the node resume before the vhosts that depend on them.
					handles.Sort((x, y) => x.IsVhostTarget.CompareTo(y.IsVhostTarget));
					errors = new List<Exception>();
					foreach (var handle in handles)
					{
						var failures = this.UnfreezeApplications(handle, isLocalNode);
						if (failures != null)
							errors.AddRange(failures);
					}

					if (errors.Count > 0)
					{
						List<string> messages = new List<string>();
						foreach (var error in errors)
							messages.Add(ErrorFormatter.A(error));

						this.a(1, new string[] { string.Join(", ", messages) });
					}
				}

				this.A(4130, "Node: {0} is unfrozen.", this.startNodeName);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
			}
		}

		[Command("freeze-vhost")]
		internal void FreezeVhostCommand(IList<string> args)
		{
			base.A(args, 1);
			base.C(args[0]);

			this.FreezeVhost();
			this.a(base.l(), new string[] { string.Format("FreezeVhost completed with status {0}", base.l()) });
		}

		/// <summary>
		/// Changes the Active node of one vhost to Frozen and freezes its active applications. If
		/// the vhost is already frozen, it logs a message and returns without writing.
		/// </summary>
		public void FreezeVhost()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4131, "[{0}] Starting freeze-vhost", this.bhc);

			VhostHandle handle = null;
			bool isLocalHost = false;

			try
			{
				this.A("Updating DxVhost file", 15, 300);

				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					var vhost = doc.DocumentElement.SelectSingleNode(string.Format("vhosts/vhost[@name=\"{0}\"]", this.bhc.ToUpper())) as XmlElement;
					if (vhost == null)
						throw new Exception("Vhost " + this.bhc + " does not exist");

					var node = (XmlElement)vhost.SelectSingleNode("nodes/node[@status = \"Active\"]");
					if (node == null || !node.HasAttribute("name"))
					{
						node = (XmlElement)vhost.SelectSingleNode("nodes/node[@status = \"Frozen\"]");
						if (node != null)
						{
							this.a(4132, "[{0}] Vhost is already frozen", new object[] { this.bhc });
							// The return still runs the finally block. The file is not written.
							return;
						}
						throw new Exception("Vhost " + this.bhc + " must be active before it can be frozen");
					}

					node.SetAttribute("status", "Frozen");
					this.startNodeName = node.GetAttribute("name");
					// isLocalHost is true when the frozen node's name equals base.O()
					// case-insensitively. It is passed on to the applications and to
					// FreezeApplications.
					if (this.startNodeName.Equals(base.O(), StringComparison.OrdinalIgnoreCase))
						isLocalHost = true;

					handle = new VhostHandle(vhost, node);
					this.LoadApplications(handle, true, (application, element) =>
					{
						application.a(element, isLocalHost);
					});

					this.A(file, doc, true);
				}

				if (handle != null)
				{
					var failures = this.FreezeApplications(handle, isLocalHost);
					if (failures != null)
					{
						List<string> messages = new List<string>();
						foreach (var error in failures)
							messages.Add(ErrorFormatter.A(error));

						this.a(1, new string[] { string.Join(", ", messages) });
					}
				}

				this.A(4133, "[{0}] Vhost freeze complete", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
				if (handle != null) handle.Dispose();
			}
		}

		[Command("unfreeze-vhost")]
		internal void UnfreezeVhostCommand(IList<string> args)
		{
			base.A(args, 1);
			base.C(args[0]);

			this.UnfreezeVhost();
			this.a(base.l(), new string[] { string.Format("UnfreezeVhost completed with status {0}", base.l()) });
		}

		/// <summary>
		/// Changes the Frozen node of one vhost back to Active, rebinding addresses first when that
		/// node equals base.O().
		/// </summary>
		public void UnfreezeVhost()
		{
			base.a(this.bhc);
			this.isBusy = false;

			this.A(4134, "[{0}] Starting unfreeze-vhost", this.bhc);

			VhostHandle handle = null;
			bool isLocalHost = false;

			try
			{
				this.A("Updating DxVhost file", 15, 300);
				using (var file = new ConfigFile(this.bhd, false, 30000))
				{
					var doc = new XmlDocument();
					file.A(doc);

					this.LoadConfiguration(doc);

					XmlElement vhost = null;
					string name = null;
					foreach (XmlElement candidate in doc.DocumentElement.SelectNodes("vhosts/vhost"))
					{
						name = candidate.GetAttribute("name");
						if (!name.Equals(this.bhc, StringComparison.OrdinalIgnoreCase))
							continue;

						vhost = candidate;
						break;
					}

					if (vhost == null)
						throw new Exception("Vhost " + this.bhc + " does not exist");

					XmlElement node = (XmlElement)vhost.SelectSingleNode("nodes/node[@status = \"Frozen\"]");
					if (node == null || !node.HasAttribute("name"))
					{
						throw new Exception("Vhost " + this.bhc + " is not frozen");
					}

					node.SetAttribute("status", "Active");
					this.startNodeName = node.GetAttribute("name");
					if (this.startNodeName.Equals(base.O(), StringComparison.OrdinalIgnoreCase))
						isLocalHost = true;

					handle = new VhostHandle(vhost, node);
					this.LoadApplications(handle, true, (application, element) =>
					{
						application.B(element, isLocalHost);
					});

					this.A(file, doc, true);
				}

				if (handle != null)
				{
					var failures = this.UnfreezeApplications(handle, isLocalHost);
					if (failures != null)
					{
						List<string> messages = new List<string>();
						foreach (var error in failures)
							messages.Add(ErrorFormatter.A(error));

						this.a(1, new string[] { string.Join(", ", messages) });
					}
				}

				this.A(4136, "[{0}] Vhost unfreeze complete", this.bhc);
			}
			catch (Exception ex)
			{
				base.A(ex);
				this.a(1, new string[] { ex.Message });
			}
			finally
			{
				this.w();
				this.isBusy = true;
				if (handle != null) handle.Dispose();
			}
		}

		/// <summary>
		/// Looks up the vhost named by bhc (upper-cased) and passes it twice to this.A together
		/// with the document. When bhc is empty or no vhost matches, null is passed.
		/// </summary>
		private void LoadConfiguration(XmlDocument doc)
		{
			XmlElement vhost = null;

			if (!string.IsNullOrEmpty(this.bhc))
				vhost = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + this.bhc.ToUpper() + "\"]");

			this.A(doc, vhost, vhost);
		}

		/// <summary>
		/// Settings are read after the base settings. Because double.TryParse writes 0 to its out
		/// argument on failure, a present but unparsable delay sets that delay to 0.
		/// </summary>
		protected override void LoadSettings()
		{
			base.LoadSettings();

			string value;
			if (this.A("delay.startnode", out value))
				double.TryParse(value, out this.startNodeDelay);

			if (this.A("delay.stopnode", out value))
				double.TryParse(value, out this.stopNodeDelay);

			if (this.A("garp.enable", out value))
				this.garpEnabled = HostUtilities.C(value);
		}

		protected override void OnConfigLoaded(XmlElement element)
		{
		}

		/// <summary>
		/// Returns true at the first child element for which VhostWorkerBase.b(element.Name)
		/// returns a non-null result with bjc set and whose status is "Active" case-insensitively.
		/// Otherwise it returns false.
		/// </summary>
		private bool HasActiveApplications(XmlElement vhost)
		{
			foreach (XmlNode child in vhost.ChildNodes)
			{
				if (!(child is XmlElement))
					continue;

				var element = (XmlElement)child;
				var info = VhostWorkerBase.b(element.Name);
				if (info != null && info.bjc)
					if (element.HasAttribute("status") && element.GetAttribute("status").Equals("Active", StringComparison.OrdinalIgnoreCase))
						return true;
			}

			return false;
		}

		/// <summary>
		/// Returns a handle for a vhost whose node with the wanted status (Active, or Frozen when
		/// frozen is true) is nodeName. A "VHOST:X" node also matches when vhost X has nodeName in
		/// Active or Frozen status; that handle is flagged IsVhostTarget.
		/// </summary>
		private VhostHandle FindVhostHandle(XmlElement vhost, bool frozen, string nodeName)
		{
			string status = (frozen ? "Frozen" : "Active");
			XmlElement statusNode = (XmlElement)vhost.SelectSingleNode("nodes/node[@status = \"" + status + "\"]");
			if (statusNode == null || !statusNode.HasAttribute("name"))
				return null;

			string targetName = statusNode.GetAttribute("name").ToUpper();
			if (targetName.StartsWith("VHOST:"))
			{
				// Substring(6) drops the six characters of "VHOST:", so "VHOST:WEB" looks up the
				// sibling vhost WEB.
				XmlElement target = (XmlElement)vhost.ParentNode.SelectSingleNode("vhost[@name = \"" + targetName.Substring(6) + "\"]");
				if (target == null)
					return null;

				var targetNodes = (XmlElement)target.SelectSingleNode("nodes");
				if (targetNodes != null)
				{
					foreach (XmlNode child in targetNodes.ChildNodes)
					{
						var node = child as XmlElement;
						// In the "VHOST:" case an empty nodeName never matches. In the direct case
						// below, an empty nodeName accepts any vhost that has a node with the
						// wanted status.
						if ((!string.IsNullOrEmpty(nodeName) && node != null && !(node.Name != "node") && node.HasAttribute("name") && node.HasAttribute("status")) && node.GetAttribute("name").Equals(nodeName, StringComparison.OrdinalIgnoreCase))
						{
							string nodeStatus = node.GetAttribute("status");
							if (!nodeStatus.Equals("active", StringComparison.OrdinalIgnoreCase) && !nodeStatus.Equals("frozen", StringComparison.OrdinalIgnoreCase))
								continue;

							var handle = new VhostHandle(vhost, statusNode);
							handle.IsVhostTarget = true;
							return handle;
						}
					}
				}
			}
			else if (string.IsNullOrEmpty(nodeName) || targetName.Equals(nodeName, StringComparison.OrdinalIgnoreCase))
			{
				var handle = new VhostHandle(vhost, statusNode);
				return handle;
			}

			return null;
		}
		/// <summary>
		/// Rebuilds handle.Applications from the vhost's child elements. Elements without both a
		/// name and a status attribute, such as vip, ilbport and nodes as written here, are
		/// skipped. With activeOnly, only children whose status is "active" (any case) are kept.
		/// </summary>
		private void LoadApplications(VhostHandle handle, bool activeOnly, NodeAction action = null)
		{
			handle.Applications = new List<VhostWorkerBase>();
			foreach (XmlNode child in handle.Node.ChildNodes)
			{
				var element = child as XmlElement;
				if (!(element != null && element.HasAttribute("name") && element.HasAttribute("status")) || (activeOnly && !element.GetAttribute("status").Equals("active", StringComparison.OrdinalIgnoreCase)))
					continue;

				// Children for which this.A returns null are skipped, so they are neither kept nor
				// passed to the action.
				var application = this.A(child, handle.Node);
				if (application != null)
				{
					this.A(application, true);
					handle.Applications.Add(application);
					if (action != null)
						action(application, element);
				}
			}
		}

		/// <summary>
		/// Calls a(isLocal) on each application and disposes it whatever the outcome. Returns null
		/// when nothing failed, which callers test before reporting errors.
		/// </summary>
		private IEnumerable<Exception> FreezeApplications(VhostHandle handle, bool isLocal)
		{
			List<Exception> errors = null;
			foreach (VhostWorkerBase application in handle.Applications)
			{
				try { application.a(isLocal); }
				catch (Exception ex)
				{
					base.A(ex);
					if (errors == null)
						errors = new List<Exception>();
					errors.Add(new Exception(string.Format("Failed to freeze application {0}", application.J()), ex));
				}

				application.Dispose();
			}

			// The "VH:<name>" call runs after all applications, and only for the local node.
			if (isLocal)
			{
				try { base.h("VH:" + handle.VhostName); }
				catch (Exception ex)
				{
					base.A(ex);
					if (errors == null)
						errors = new List<Exception>();
					errors.Add(new Exception("Failed to disable VIP health monitor", ex));
				}
			}

			return errors;
		}

		/// <summary>
		/// For the local node, rebinds the vhost's vip text and calls base.H("VH:&lt;name&gt;")
		/// before unfreezing the applications, the reverse of the order FreezeApplications uses.
		/// Returns null when nothing failed.
		/// </summary>
		private IEnumerable<Exception> UnfreezeApplications(VhostHandle handle, bool isLocal)
		{
			List<Exception> errors = null;
			if (isLocal)
			{
				if (!string.IsNullOrWhiteSpace(handle.VipAddress))
				{
					try
					{
						// Replaces vips with the handle's vip text. BindAddresses(false) leaves
						// any partly bound addresses in place when it fails.
						this.Vips = handle.VipAddress;
						this.BindAddresses(false);
					}
					catch (Exception ex)
					{
						this.LogError(ex);
						if (errors == null)
							errors = new List<Exception>();
						errors.Add(new Exception("Failed to re-bind IP addresses", ex));
					}
				}

				try { base.H("VH:" + handle.VhostName); }
				catch (Exception ex)
				{
					base.A(ex);
					if (errors == null)
						errors = new List<Exception>();
					errors.Add(new Exception("Failed to re-enable VIP health monitor", ex));
				}
			}

			foreach (VhostWorkerBase application in handle.Applications)
			{
				try { application.B(isLocal); }
				catch (Exception ex)
				{
					base.A(ex);
					if (errors == null)
						errors = new List<Exception>();
					errors.Add(new Exception(string.Format("Failed to unfreeze application {0}", application.J()), ex));
				}

				application.Dispose();
			}

			return errors;
		}

		/// <summary>
		/// Makes each address in vips usable on a local adapter. Addresses already present are
		/// checked for duplicates, free addresses are probed by ping, bound via the adapter API or
		/// /sbin/ip, and announced by gratuitous ARP. With rollbackOnFailure set, addresses bound
		/// in this call are removed again if a later step throws.
		/// </summary>
		private void BindAddresses(bool rollbackOnFailure)
		{
			const int pingAttempts = 8;

			var bound = new List<Tuple<VirtualAddress, int>>();
			var newlyBound = new List<Tuple<VirtualAddress, int>>();

			try
			{
				var toBind = new List<Tuple<VirtualAddress, int>>();
				var alreadyBound = new List<Tuple<VirtualAddress, int>>();

				foreach (var vip in this.vips)
				{
					IPAddress address = vip.bgu;
					if (vip.bgv && IsLoopback(vip.bgu))
						continue;

					try
					{
						this.A("Finding NIC for address: " + address.ToString(), 15, 300);

						// HostUtilities.A(address, true) returns an interface index of 0 or more
						// when the address is already present. Otherwise only virtual entries go
						// on to look up an adapter with false.
						int ifIndex = HostUtilities.A(address, true);
						if (ifIndex >= 0)
						{
							alreadyBound.Add(new Tuple<VirtualAddress, int>(vip, ifIndex));
						}
						else
						{
							if (!vip.bgv)
								continue;

							ifIndex = HostUtilities.A(address, false);
							if (ifIndex < 0)
								throw new Exception("Could not find suitable adapter to bind address " + address.ToString() + " for [" + this.bhc + "]");

							toBind.Add(new Tuple<VirtualAddress, int>(vip, ifIndex));
						}
					}
					catch (FatalException) { throw; }
					catch (Exception ex) { base.A(ex); }

					this.w();
				}

				if (alreadyBound.Count > 0)
				{
					var addresses = new List<IPAddress>();
					foreach (var entry in alreadyBound)
						addresses.Add(entry.Item1.bgu);

					// Already present addresses in the returned list are removed and queued for a
					// fresh bind when virtual. A static address in that list is only logged and
					// left as it is.
					var unusable = this.DetectDuplicateAddresses(addresses);
					foreach (var entry in alreadyBound)
					{
						var vip = entry.Item1;
						var ifIndex = entry.Item2;

						var address = vip.bgu;
						if (unusable == null || !unusable.Contains(address))
						{
							bound.Add(entry);
							continue;
						}

						try
						{
							if (!vip.bgv)
								throw new Exception(string.Format("Static address {0} is bound but in unusable state, skipping", address.ToString()));
							this.A("Unbinding address (API): " + address.ToString(), 15, 300);
							NetworkAdapter.A(address, ifIndex);
							toBind.Add(new Tuple<VirtualAddress, int>(vip, ifIndex));
						}
						catch (Exception ex) { base.A(ex); }
					}

					this.w();
				}

				if (toBind.Count > 0)
				{
					// PingCompleted handlers run on other threads, so pending is read and changed
					// only under syncRoot.
					var syncRoot = new object();
					var pending = new HashSet<IPAddress>();
					foreach (var entry in toBind)
						if (!pending.Contains(entry.Item1.bgu))
							pending.Add(entry.Item1.bgu);

					// Up to 8 rounds, each sending a 250 ms ping to every address that has not
					// answered yet and then sleeping 250 ms. The loop ends early once every
					// address has answered.
					for (int attempt = 0; attempt < pingAttempts; ++attempt)
					{
						var pings = new List<IDisposable>();
						try
						{
							List<IPAddress> snapshot;
							lock (syncRoot)
								snapshot = new List<IPAddress>(pending);
							foreach (var address in snapshot)
							{
								Ping ping = new Ping();
								pings.Add(ping);
								ping.PingCompleted += (sender, e) =>
								{
									if (e == null)
										return;
									if (e.Reply != null)
										lock (syncRoot)
											pending.Remove(e.Reply.Address);
								};
								ping.SendAsync(address, 250, address);
							}
							Thread.Sleep(250);
							lock (syncRoot)
							{
								if (pending.Count == 0)
									break;
							}
						}
						finally
						{
							foreach (IDisposable ping in pings)
								ping.Dispose();
						}
					}

					var free = new List<Tuple<VirtualAddress, int>>();
					var duplicates = new List<IPAddress>();
					foreach (var entry in toBind)
					{
						VirtualAddress vip = entry.Item1;
						if (!pending.Contains(vip.bgu))
							duplicates.Add(vip.bgu);
						else
							free.Add(entry);
						if (duplicates.Count > 0)
							this.B(4154, "[{0}] Duplicate address(es) detected: {1}", this.bhc, string.Join(", ", duplicates));
					}
					foreach (var entry in free)
					{
						VirtualAddress vip = entry.Item1;
						int ifIndex = entry.Item2;
						IPAddress address = vip.bgu;
						IPAddress mask = HostUtilities.D(address);

						try
						{
							try
							{
								this.A(4138, "[{0}] Attempting to bind {1} via API", this.bhc, address.ToString());
								this.A("Binding address (API): " + address.ToString(), 15, 300);
								// The adapter API is tried first. Any failure other than
								// FatalException falls back to /sbin/ip, and a non-zero exit code
								// there throws.
								NetworkAdapter.A(address, mask, ifIndex);
							}
							catch (FatalException) { throw; }
							catch (Exception ex)
							{
								this.B(4139, "[{0}] Could not bind {1}. API error: {2}", this.bhc, address.ToString(), ex.Message);
								this.A(4140, "[{0}] Attempting to bind {1} via netsh/ip", this.bhc, address.ToString());
								this.A("Binding address (netsh): " + address.ToString(), 15, 300);
								int result = this.BindAddressWithCommand(address, mask, ifIndex.ToString());
								if (result != 0)
								{
									this.B(4141, "[{0}] Could not bind {1}. Netsh/ip error: {2}", this.bhc, address.ToString(), result.ToString());
									throw new Exception(string.Format("[{0}] Could not bind {1}. Netsh/ip error: {2}", this.bhc, address.ToString(), result.ToString()));
								}
							}
							// newlyBound lists only addresses this call added. Rollback removes
							// these and leaves already present ones alone.
							bound.Add(entry);
							newlyBound.Add(entry);
							this.A(4142, "[{0}] IP: {1}/{2} is added, ifindex: {3}", this.bhc, address.ToString(), mask.ToString(), ifIndex);
						}
						catch (FatalException) { throw; }
						catch (Exception ex) { base.A(ex); }

						this.w();
					}
				}

				// When vips is non-empty, binding fails unless at least one address ended up
				// bound.
				if (this.vips.Count > 0)
				{
					if (!bound.Any())
						throw new Exception("Could not bind to any virtual IP addresses");

					var boundAddresses = new List<IPAddress>();
					foreach (var entry in bound)
						boundAddresses.Add(entry.Item1.bgu);
					// DetectDuplicateAddresses also returns a list when its retry limit runs out,
					// so that case fails the bind as well.
					if (this.DetectDuplicateAddresses(boundAddresses) != null)
						throw new Exception("Duplicate IP address detected, bind failed");

					if (this.garpEnabled)
					{
						int arpWaitSeconds = 1;
						foreach (var entry in bound)
						{
							var address = entry.Item1.bgu;
							int ifIndex = entry.Item2;

							this.A("Sending gratuitous ARP for address: " + address.ToString(), 10, 15);

							try
							{
								NetworkAdapter.a(address, ifIndex);
							}
							catch (Exception ex)
							{
								base.A(new Exception(string.Format("Failed to send gratuitous ARP for address {0}: {1}", address, ErrorFormatter.A(ex)), ex));
							}
						}
						// A single one-second wait follows all ARP announcements.
						Thread.Sleep(arpWaitSeconds * 1000);
					}
				}
			}
			catch (FatalException) { throw; }
			catch
			{
				this.w();

				if (rollbackOnFailure)
				{
					foreach (var entry in newlyBound)
					{
						try
						{
							var address = entry.Item1.bgu;
							int ifIndex = entry.Item2;
							this.A("Unbinding address (API): " + address.ToString(), 15, 300);
							NetworkAdapter.A(address, ifIndex);
						}
						catch (FatalException) { throw; }
						catch (Exception ex) { base.A(ex); }
					}

					this.w();
				}

				throw;
			}
		}

		/// <summary>
		/// Removes each virtual, non-loopback address in vips from the adapter that holds it.
		/// Returns true when at least one address was found on an adapter; the result is true even
		/// if the /sbin/ip fallback returned non-zero. Errors other than FatalException are logged
		/// per address.
		/// </summary>
		private bool UnbindAddresses()
		{
			bool removed = false;

			foreach (var vip in this.vips)
			{
				if (!vip.bgv || IsLoopback(vip.bgu))
					continue;

				try
				{
					var address = vip.bgu;
					this.A("Finding NIC for address: " + address.ToString(), 15, 300);

					int ifIndex = HostUtilities.A(address, true);
					if (ifIndex >= 0)
					{
						try
						{
							this.A(4143, "[{0}] Attempting to remove {1} via API", this.bhc, address.ToString());
							this.A("Unbinding address (API): " + address.ToString(), 15, 300);
							NetworkAdapter.A(address, ifIndex);
						}
						catch (FatalException) { throw; }
						catch (Exception ex)
						{
							this.B(4144, "[{0}] Could not remove {1}. API error: {2}", this.bhc, address.ToString(), ex.Message);
							this.A(4145, "[{0}] Attempting to remove {1} via netsh/ip", this.bhc, address.ToString());
							this.A("Unbinding address (netsh): " + address.ToString(), 15, 300);
							int result = this.UnbindAddressWithCommand(address, ifIndex.ToString());
							if (result != 0)
							{
								this.B(4146, "[{0}] Could not remove {1}. Netsh/ip error: {2}", this.bhc, address.ToString(), result.ToString());
							}
						}

						this.A(4147, "[{0}] IP: {1} is removed. ifindex: {2}", this.bhc, address.ToString(), ifIndex);
						removed = true;
					}
					else
					{
						this.A(4148, "[{0}] IP: {1} is not bound to any local adapters and was not removed", this.bhc, address.ToString());
					}

					this.w();
				}
				catch (FatalException) { throw; }
				catch (Exception ex) { base.A(ex); }
			}
			return removed;
		}

		private void LogError(Exception error)
		{
			base.A(error);
		}

		/// <summary>
		/// Writes a skeleton document, &lt;rss version="2.0"&gt; containing an empty
		/// &lt;vhosts/&gt;, so later XPath lookups for "vhosts" find a container.
		/// </summary>
		private void WriteEmptyConfig(ConfigFile file)
		{
			using (var writer = file.a())
			{
				writer.WriteStartElement("rss");
				writer.WriteAttributeString("version", "2.0");

				writer.WriteStartElement("vhosts");
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Polls adapter leases for the given addresses every 500 ms. Returns null once all are
		/// present and none are in lease state B or a. Returns the duplicates plus the missing
		/// addresses if any address is absent. Returns the duplicates, or all addresses, when the
		/// retries run out.
		/// </summary>
		private List<IPAddress> DetectDuplicateAddresses(List<IPAddress> addresses)
		{
			// With startNodeDelay 4.0 this gives 8 passes, with 7 sleeps of 500 ms between them.
			int retries = (int)(this.startNodeDelay * 2.0);

			var expected = new HashSet<IPAddress>(addresses);
			if (expected.Count == 0)
				return null;

			while (true)
			{
				this.A("Checking for duplicate addresses", 15, 300);

				var found = new HashSet<IPAddress>();
				var duplicates = new List<IPAddress>();
				int count = 0;

				foreach (var adapter in NetworkAdapter.a())
				{
					foreach (var lease in adapter.f())
					{
						var address = HostUtilities.A(lease.A);
						if (!expected.Contains(address))
							continue;

						found.Add(address);

						// State B counts as a duplicate and keeps the loop going. State a only
						// keeps it going. State C is accepted. State b drops the address from
						// found, which makes it report as missing.
						switch (lease.aye)
						{
							case AddressBinding.LeaseState.B:
								duplicates.Add(address);
								count++;
								break;
							case AddressBinding.LeaseState.C:
								break;
							case AddressBinding.LeaseState.a:
								count++;
								break;
							case AddressBinding.LeaseState.b:
								this.B(4151, "[{0}] Address {1} lease expired", this.bhc, address);
								found.Remove(address);
								break;
							default:
								this.B(4152, "[{0}] Address {1} duplicate address state is {2}", this.bhc, address, AddressBinding.A(lease.aye));
								break;
						}
					}
				}

				// A missing or dropped address ends detection at once, without further retries.
				if (!expected.SetEquals(found))
				{
					var missing = new List<IPAddress>(duplicates);
					foreach (var address in expected)
						if (!found.Contains(address))
							missing.Add(address);

					this.B(4153, "[{0}] Address(es) unexpectedly unbound: {1}", this.bhc, string.Join(", ", missing));
					return missing;
				}

				if (count == 0)
					return null;

				if (--retries <= 0)
				{
					if (duplicates.Any())
					{
						this.B(4154, "[{0}] Duplicate address(es) detected: {1}", this.bhc, string.Join(", ", duplicates));
						return duplicates;
					}

					this.B(4155, "[{0}] Duplicate address detection exceeded retry limit, skipping", this.bhc);
					return new List<IPAddress>(expected);
				}

				this.w();
				Thread.Sleep(500);
			}
		}
		/// <summary>
		/// No trimming is done: "a, b" gives "A" and " B", and the leading space remains part of
		/// the second name.
		/// </summary>
		private string[] SplitNodeNames(string names)
		{
			return names.ToUpper().Split(',');
		}
		/// <summary>
		/// Calls B() on every adapter for which A() is true and that has at least one IPv4 address.
		/// Each failure is logged so that the other adapters are still processed.
		/// </summary>
		private void FlushArpCache()
		{
			foreach (var adapter in NetworkAdapter.a())
			{
				if (!adapter.A())
					continue;

				bool hasIPv4 = false;
				var addresses = adapter.e();
				foreach (var address in addresses)
				{
					if (address.AddressFamily != AddressFamily.InterNetwork)
						continue;

					hasIPv4 = true;
					break;
				}

				if (!hasIPv4)
					continue;

				try
				{
					adapter.B();
				}
				catch (Exception ex) { base.A(ex); }
			}
		}

		/// <summary>
		/// Builds "addr add &lt;address&gt;/&lt;n&gt; dev &lt;name&gt;", where n is the byte
		/// HostUtilities.c returns for the mask and name comes from the adapter found for the
		/// address. Any exception is logged and reported as exit code 33, which callers treat as
		/// failure.
		/// </summary>
		private int BindAddressWithCommand(IPAddress address, IPAddress mask, string ifIndex)
		{
			try
			{
				var command = "/sbin/ip";
				string arguments;
				byte prefixLength = HostUtilities.c(mask);

				var adapter = NetworkAdapter.a(address);

				arguments = string.Format("addr add {0}/{1} dev {2}", address, Convert.ToInt32(prefixLength), adapter.C());

				this.A(1004, "Execute: {0} {1}", command, arguments);
				return HostUtilities.A(command, arguments, -1, (HostUtilities.OutputLineHandler)null, (HostUtilities.OutputLineHandler)null, null, null);
			}
			catch (Exception ex)
			{
				base.A(ex);
				return 33;
			}
		}
		private int UnbindAddressWithCommand(IPAddress address, string ifIndex)
		{
			try
			{
				string command = "/sbin/ip";
				string arguments;

				// The mask comes from HostUtilities.D(address), the same call BindAddresses uses,
				// so the del command names the same prefix that the add command used.
				IPAddress mask = HostUtilities.D(address);
				byte prefixLength = HostUtilities.c(mask);

				var adapter = NetworkAdapter.a(address);

				arguments = string.Format("addr del {0}/{1} dev {2}", address, Convert.ToInt32(prefixLength), adapter.C());

				this.A(1004, "Execute: {0} {1}", command, arguments);
				return HostUtilities.A(command, arguments, -1, (HostUtilities.OutputLineHandler)null, (HostUtilities.OutputLineHandler)null, null, null);
			}
			catch (Exception ex)
			{
				base.A(ex);
				return 33;
			}
		}
		/// <summary>
		/// Groups one vhost element with its loaded applications. VhostName and VipAddress are
		/// copied when the handle is created, so later edits to the element are not reflected in
		/// them.
		/// </summary>
		private class VhostHandle : IDisposable
		{
			public System.Xml.XmlElement Node;
			/// <summary>
			/// The node element that FreezeNode and UnfreezeNode change to Frozen or Active. It is
			/// null when the single-argument constructor is used.
			/// </summary>
			public System.Xml.XmlElement StatusNode;
			public string VhostName;
			public string VipAddress;
			/// <summary>
			/// Used only for sorting: true marks a vhost reached through a "VHOST:" node.
			/// </summary>
			public bool IsVhostTarget;
			public List<VhostWorkerBase> Applications;
			public VhostHandle(System.Xml.XmlElement vhost, System.Xml.XmlElement statusNode = null)
			{
				this.Node = vhost;
				this.StatusNode = statusNode;
				this.VhostName = vhost.GetAttribute("name");
				var vip = vhost.SelectSingleNode("vip") as System.Xml.XmlElement;
				if (vip != null) this.VipAddress = vip.InnerText;
			}
			/// <summary>
			/// Disposes each application and clears the list, so a second Dispose call does
			/// nothing.
			/// </summary>
			public void Dispose()
			{
				if (this.Applications != null)
				{
					foreach (var application in this.Applications)
						application.Dispose();

					this.Applications = null;
				}
			}
		}

		/// <summary>
		/// Callback that LoadApplications invokes with each created application and its XML
		/// element, letting each operation apply its own step while the document is open.
		/// </summary>
		private delegate void NodeAction(VhostWorkerBase application, XmlElement element);
	}
}
