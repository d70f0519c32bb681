/*
 * Reads and writes the cluster configuration as XML. VirtualHost.Parse builds a host from its
 * element and hands any child element it does not know to the parser that TypeByName registers for
 * that name, such as ServiceInstance.TryParse or FileShare2.TryParse. Resolve then links hosts to
 * their parent hosts and lets each resource load data from the ClusterManager. On output,
 * Resource.Write asks ConfigWriter to keep a stack of privilege levels worked out from access
 * lists, and every push onto that stack must be matched by a PopNode. Item, Resource and the
 * concrete classes hide inherited members with `new` members of other types and meanings, so the
 * field a name reaches depends on the static type at the call site. Defining TRACE keeps the
 * Trace.Assert checks compiled in.
 */
#define TRACE

namespace ClusterManagement
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Net;
	using System.Xml;
	using C;
	using Cluster;
	using Policy;

	public partial class ClusterManager : AuthenticatorEntry
	{
		public partial class ConfigWriter
		{
			/// <summary>
			/// With no CommandContext, Rules stays null and every privilege query answers All, so
			/// nothing is filtered, and Levels is not allocated here. Otherwise the root level is
			/// seeded from the Loader outcome: Primary gets the master privileges, and Secondary
			/// gets the aggregate ones that children inherit. With no Loader both stay None.
			/// </summary>
			public ConfigWriter(XmlWriter writer, ClusterManager conf, CommandContext ac)
			{
				Writer = writer;
				Owner = conf;
				if (ac != null)
				{
					Rules = ac;
					// Four slots: the root at index 0 plus at most three nested PushNode levels.
					Levels = new ConfigSection[4];
					AccessFlags master_priv = AccessFlags.None;
					AccessFlags master_unspec = AccessFlags.All;
					AccessFlags aggregate_priv = AccessFlags.None;
					AccessFlags aggregate_unspec = AccessFlags.All;
					if (conf.Loader != null)
						conf.Loader.GetOutcome(ac, ref master_priv, ref master_unspec, ref aggregate_priv, ref aggregate_unspec);
					Levels[0].Owner = conf;
					Levels[0].Primary = master_priv;
					Levels[0].Secondary = aggregate_priv;
				}
			}

			/// <summary>
			/// Pushes one level for ac and returns its effective privileges. The caller must call
			/// PopNode afterwards, even when access is denied. Inheritance uses the parent's
			/// Secondary, not its Primary, so an ACL can grant a node something without passing it
			/// down. With no Rules nothing is pushed and All is returned.
			/// </summary>
			public AccessFlags PushNode(AuthenticatorEntry ac)
			{
				if (Rules != null)
				{
					int p = ++depth;
					Levels[p].Owner = ac;
					AccessFlags master_priv = Levels[p - 1].Secondary;
					// A node without an ACL takes over what its parent passes down, both for
					// itself and for its children.
					if (ac == null || ac.Acl == null)
					{
						Levels[p].Owner = null;
						Levels[p].Primary = master_priv;
						Levels[p].Secondary = master_priv;
						return master_priv;
					}
					else
					{
						AccessFlags priv = AccessFlags.None;
						AccessFlags unspec = AccessFlags.All;
						AccessFlags aggregate_priv = AccessFlags.None;
						AccessFlags aggregate_unspec = AccessFlags.All;
						ac.Acl.GetOutcome(Rules, ref priv, ref unspec, ref aggregate_priv, ref aggregate_unspec);
						// Inherited flags count only where this ACL left them unspecified.
						// Example: the parent passes Read. If the ACL says nothing about Read,
						// unspec still holds Read and priv gains it. If the ACL decides Read
						// either way, Read is missing from unspec and the parent's grant is
						// ignored.
						priv |= master_priv & unspec;
						Levels[p].Primary = priv;
						// Children inherit by the same rule applied to the aggregate outcome.
						// Since & binds tighter than |, this is aggregate_priv | (master_priv &
						// aggregate_unspec).
						Levels[p].Secondary = aggregate_priv | master_priv & aggregate_unspec;
						return priv;
					}
				}
				else
					return AccessFlags.All;
			}

			/// <summary>
			/// Pushes the ACL holder stored at this index of the owner's Slots; the caller must pop
			/// afterwards.
			/// </summary>
			public AccessFlags PrivilegesOf(Slot slot)
			{
				return PushNode(Owner.Slots[(int)slot]);
			}

			/// <summary>
			/// True only if every flag in must is present at the newly pushed level; the level
			/// stays pushed for the caller to pop.
			/// </summary>
			public bool HasPrivileges(AuthenticatorEntry ac, AccessFlags must)
			{
				return (PushNode(ac) & must) == must;
			}

			public bool CheckAccess(AuthenticatorEntry ac, AccessFlags must = AccessFlags.Read)
			{
				// This runs before HasPrivileges pushes, so it tests the parent level. The
				// non-short-circuit | makes the push happen every time, which keeps pushes and
				// pops balanced. Access is granted if either the parent level or the node's own
				// level holds the flags.
				bool ret = AllowsPrivileges(must);
				return HasPrivileges(ac, must) | ret;
			}

			public bool HasPrivilegeFor(Slot slot, AccessFlags must = AccessFlags.Read)
			{
				return (PrivilegesOf(slot) & must) == must;
			}

			public void PopNode()
			{
				if (Rules != null)
				{
					// With Rules set, depth must not drop below the root; the assert catches a pop
					// that has no matching push.
					int p = --depth;
					Trace.Assert(p >= 0);
				}
			}

			public AccessFlags CurrentPrivileges()
			{
				return Rules != null ? Levels[depth].Primary : AccessFlags.All;
			}

			public bool AllowsPrivileges(AccessFlags priv)
			{
				// Tests the current top level; with no Rules everything is allowed.
				return Rules == null || (Levels[depth].Primary & priv) == priv;
			}

			public bool PrivilegesChanged()
			{
				// The root never counts as changed; a deeper level reports a change when its
				// Primary differs from the level below it.
				return depth > 0 && !(Levels[depth].Primary == Levels[depth - 1].Primary);
			}

			public void WritePrivileges()
			{
				// Writes privs only where the effective privileges differ from the parent's, so
				// unchanged levels inherit silently. This writes an attribute, so it must run
				// while the element's start tag is still open, before any child content.
				if (depth > 0 && !(Levels[depth].Primary == Levels[depth - 1].Primary))
					Writer.WriteAttributeString("privs", AccessEntry.Format(Levels[depth].Primary));
			}

			public void AssertRoot()
			{
				// Checks that every push has been popped by the end of a write.
				Trace.Assert(depth == 0);
			}
		}

		public abstract partial class Item : AuthenticatorEntry, IConfigItem
		{
			private string itemName;
			private EventKind state;
			/// <summary>
			/// Four slots in fixed order: prestart, poststart, prestop, poststop, reached through
			/// the matching properties.
			/// </summary>
			private ScriptBlock[] scripts;
			private AccessList permissions;

			public abstract bool Resolve(ClusterManager manager);
			public abstract void Write(ConfigWriter ndrcfg);

			public string Name { get { return itemName; } }
			public EventKind State { get { return state; } set { state = value; } }
			public bool IsActive { get { return state == EventKind.Active; } }
			public AccessList Acl { get { return permissions; } set { permissions = value; } }

			public ScriptBlock PreStartScript { get { return scripts[0]; } set { scripts[0] = value; } }
			public ScriptBlock PostStartScript { get { return scripts[1]; } set { scripts[1] = value; } }
			public ScriptBlock PreStopScript { get { return scripts[2]; } set { scripts[2] = value; } }
			public ScriptBlock PostStopScript { get { return scripts[3]; } set { scripts[3] = value; } }

			/// <summary>
			/// An item starts in Default state with all four script slots empty.
			/// </summary>
			protected Item(string name) { itemName = name; state = EventKind.Default; scripts = new ScriptBlock[4]; }

			/// <summary>
			/// Reads one script element. The name attribute picks the slot. Content is preferred,
			/// and filename is read only when content is absent. Unknown or missing slot names, and
			/// elements with neither content nor filename, are ignored. A slot that is already
			/// filled keeps its first script. Skip runs in every case, so the reader always ends
			/// past the element.
			/// </summary>
			protected void ReadScript(XmlReader xr)
			{
				string check_name = xr.GetAttribute("name");
				if (!string.IsNullOrEmpty(check_name))
				{
					ScriptBlock script = new ScriptBlock();
					script.Name = xr.GetAttribute("extension");
					script.Label = xr.GetAttribute("content");
					if (script.Label == null)
						script.Value = xr.GetAttribute("filename");
					if (script.Label != null || script.Value != null)
					{
						switch (check_name)
						{
						case "prestart": if (PreStartScript == null) PreStartScript = script; break;
						case "poststart": if (PostStartScript == null) PostStartScript = script; break;
						case "prestop": if (PreStopScript == null) PreStopScript = script; break;
						case "poststop": if (PostStopScript == null) PostStopScript = script; break;
						}
					}
				}
				xr.Skip();
			}

			/// <summary>
			/// Mirrors ReadScript. It writes nothing for a missing script or one whose content and
			/// filename are both empty, and it writes content rather than filename when both are
			/// set.
			/// </summary>
			protected static void WriteScript(XmlWriter xw, ScriptBlock script, string name)
			{
				if (script != null && (!string.IsNullOrEmpty(script.Label) || !string.IsNullOrEmpty(script.Value)))
				{
					xw.WriteStartElement("script");
					xw.WriteAttributeString("name", name);
					if (!string.IsNullOrEmpty(script.Label))
						xw.WriteAttributeString("content", script.Label);
					else if (!string.IsNullOrEmpty(script.Value))
						xw.WriteAttributeString("filename", script.Value);
					if (!string.IsNullOrEmpty(script.Name))
						xw.WriteAttributeString("extension", script.Name);
					xw.WriteEndElement();
				}
			}

			protected void WriteScripts(XmlWriter xw)
			{
				WriteScript(xw, PreStartScript, "prestart");
				WriteScript(xw, PostStartScript, "poststart");
				WriteScript(xw, PreStopScript, "prestop");
				WriteScript(xw, PostStopScript, "poststop");
			}

			public void SetName(string v)
			{
				itemName = v;
			}

		}

		public abstract partial class Resource : Item
		{
			private UnitState kind;
			private string key;
			private string[] dependencies;
			private string description;

			public abstract bool LoadInto(ClusterManager manager, VirtualHost host);

			/// <summary>
			/// These `new` members reuse Item's names for other data. Name gives the kind, State
			/// the components key, IsActive the owning host's key, SetName sets that key,
			/// PreStartScript returns the dependencies and PostStartScript the description. Item's
			/// own name, state and scripts are reached through base. or a cast to Item.
			/// </summary>
			public new UnitState Name { get { return kind; } }
			/// <summary>
			/// This is the key VirtualHost.AddComponent stores the resource under: the kind code, a
			/// colon, then the item name.
			/// </summary>
			public new string State { get { return GetKindCode(kind) + ":" + base.Name; } }
			public new string IsActive { get { return key; } }
			public new void SetName(string v) { key = v; }
			public new string[] PreStartScript { get { return dependencies; } }
			public string[] Dependencies { set { dependencies = value; } }
			public new string PostStartScript { get { return description; } }
			public string Description { set { description = value; } }

			/// <summary>
			/// name becomes Item's name; key names the host that owns the resource, and Resolve
			/// looks it up.
			/// </summary>
			protected Resource(UnitState kind, string name, string key) : base(name)
			{
				this.kind = kind;
				this.key = key;
			}

			/// <summary>
			/// Reads status, description and the comma-separated depends list. Each dependency is
			/// XML-name-decoded, and tokens that fail to decode are dropped. A missing or empty
			/// depends list gives an empty array, not null. Subclasses chain to this method and add
			/// their own attributes.
			/// </summary>
			protected virtual bool ReadAttributes(XmlReader xr)
			{
				base.State = ParseStatus(xr.GetAttribute("status"));
				Description = xr.GetAttribute("description");
				string dep = xr.GetAttribute("depends");
				if (!string.IsNullOrEmpty(dep))
				{
					List<string> conf = new List<string>();
					foreach (var tok in dep.Split(','))
					{
						try
						{
							conf.Add(System.Xml.XmlConvert.DecodeName(tok));
						}
						catch
						{
						}
					}
					Dependencies = conf.ToArray();
				}
				else
					Dependencies = new string[0];
				return true;
			}

			/// <summary>
			/// Handles acl and script children and skips everything else, so every branch consumes
			/// the current element. Subclasses check their own element names first and fall back
			/// here.
			/// </summary>
			protected virtual bool ReadChild(XmlReader xr)
			{
				Trace.Assert(xr.NodeType == XmlNodeType.Element);
				switch (xr.Name)
				{
				case "acl":
					AccessList.ParseAcl(xr, this);
					break;
				case "script":
					// base. is needed because Resource hides ReadScript with its element reader
					// below.
					base.ReadScript(xr);
					break;
				default:
					xr.Skip();
					break;
				}
				return true;
			}

			/// <summary>
			/// Reads a whole resource element: attributes first, then each child through the
			/// virtual ReadChild. After a child handler returns false, the remaining children are
			/// skipped instead of parsed, and false is returned.
			/// </summary>
			protected new bool ReadScript(XmlReader xr)
			{
				if (!ReadAttributes(xr))
				{
					xr.Skip();
					return false;
				}
				bool apply = true;
				foreach (var _ in ReadChildNames(xr))
					if (apply)
						apply &= ReadChild(xr);
					else
						xr.Skip();
				return apply;
			}

			/// <summary>
			/// IsActive is the host key here, so a resource whose host the manager does not know
			/// fails to resolve; otherwise LoadInto finishes the setup.
			/// </summary>
			public override bool Resolve(ClusterManager manager)
			{
				VirtualHost host;
				if (!manager.TryGetEntity(IsActive, out host))
					return false;
				return LoadInto(manager, host);
			}

			/// <summary>
			/// Dependencies are XML-name-encoded before they are joined. A dependency containing a
			/// comma, such as a,b, becomes a_x002C_b, so ReadAttributes does not split it when
			/// reading it back.
			/// </summary>
			protected virtual void WriteAttributes(ConfigWriter ndrcfg)
			{
				ndrcfg.Writer.WriteAttributeString("status", FormatStatus(base.State));
				if (PreStartScript != null && PreStartScript.Length > 0)
				{
					List<string> enc = new List<string>();
					foreach (string key in PreStartScript)
						enc.Add(System.Xml.XmlConvert.EncodeName(key));
					ndrcfg.Writer.WriteAttributeString("depends", string.Join(",", enc));
				}
				if (!string.IsNullOrEmpty(PostStartScript))
					ndrcfg.Writer.WriteAttributeString("description", PostStartScript);
			}

			protected virtual void WriteChildren(ConfigWriter ndrcfg)
			{
				XmlWriter xw = ndrcfg.Writer;
				ClusterManager.WriteAcl(xw, this);
				base.WriteScripts(xw);
			}

			/// <summary>
			/// CheckAccess pushes a level, and PopNode removes it whether or not anything was
			/// written. The element and its name appear when either the parent level or the
			/// resource's own level grants Read. Attributes and children appear only when the
			/// resource's own level grants Read. WritePrivileges sits between them because
			/// attributes must come before child elements.
			/// </summary>
			public override void Write(ConfigWriter ndrcfg)
			{
				if (ndrcfg.CheckAccess(this, AccessFlags.Read))
				{
					ndrcfg.Writer.WriteStartElement(GetKindLabel(Name));
					ndrcfg.Writer.WriteAttributeString("name", base.Name);
					bool is_on = ndrcfg.AllowsPrivileges(AccessFlags.Read);
					if (is_on)
						WriteAttributes(ndrcfg);
					ndrcfg.WritePrivileges();
					if (is_on)
						WriteChildren(ndrcfg);
					ndrcfg.Writer.WriteEndElement();
				}
				ndrcfg.PopNode();
			}
		}

		public partial class ServiceInstance : Resource
		{
			/// <summary>
			/// Per-tag integers that LoadInto fills from matching filters; VirtualHost.SetName
			/// takes the largest value across its database services.
			/// </summary>
			private Dictionary<string, int> valueTable;
			private ResourceLimits scope;
			private string version;
			private string dataRoot;
			private string logRoot;
			private int tcpPort;
			private CredentialRecord credentials;
			private string sqlLogin;
			private string sqlPass;

			/// <summary>
			/// More remapped names: Name gives the scope, State the version, SetName sets the
			/// version, IsActive gives the data root, Description sets the data root,
			/// PreStartScript gives the log root, PostStartScript the TCP port and PreStopScript
			/// the credentials. Resource's code still binds to its own Description, so the
			/// description attribute does not land in dataRoot.
			/// </summary>
			public new ResourceLimits Name { get { return scope; } }
			public ResourceLimits Scope { set { scope = value; } }
			public new string State { get { return version; } }
			public new void SetName(string v) { version = v; }
			public new string IsActive { get { return dataRoot; } }
			public new string Description { set { dataRoot = value; } }
			public new string PreStartScript { get { return logRoot; } }
			public string LogRoot { set { logRoot = value; } }
			public new int PostStartScript { get { return tcpPort; } }
			public int TcpPort { set { tcpPort = value; } }
			public new CredentialRecord PreStopScript { get { return credentials; } }
			public CredentialRecord Credentials { set { credentials = value; } }

			public ServiceInstance(string name, string key) : base(UnitState.Database, name, key)
			{
				valueTable = new Dictionary<string, int>();
			}

			/// <summary>
			/// Returns 0 for an unknown tag, which is also where VirtualHost.SetName starts its
			/// maximum.
			/// </summary>
			public int GetValue(string tag)
			{
				if (valueTable.ContainsKey(tag))
					return valueTable[tag];

				return 0;
			}

			/// <summary>
			/// Replaces any earlier value for the tag instead of throwing on a duplicate key.
			/// </summary>
			public void SetValue(string tag, int port)
			{
				if (valueTable.ContainsKey(tag))
					valueTable.Remove(tag);

				valueTable.Add(tag, port);
			}

			protected override bool ReadAttributes(XmlReader xr)
			{
				if (!base.ReadAttributes(xr))
					return false;
				// This resolves to this class's SetName, so the version attribute lands in the
				// version field.
				SetName(xr.GetAttribute("version"));
				return true;
			}

			protected override bool ReadChild(XmlReader xr)
			{
				string text;
				switch (xr.Name)
				{
				case "dataroot": Description = ReadTextContent(xr); return true;
				case "logroot": LogRoot = ReadTextContent(xr); return true;
				case "tcpport":
					text = ReadTextContent(xr);
					int port;
					// A missing, non-numeric or invalid port leaves the previous value, which is 0
					// if no port has been read.
					if (!string.IsNullOrEmpty(text) && int.TryParse(text, out port) && ArgumentParser.IsValidPort(port))
						TcpPort = port;
					return true;
				case "sqllogin":
					text = ReadTextContent(xr);
					// Keeps the first non-null login; later sqllogin elements are read and then
					// discarded. sqlpass follows the same rule.
					if (sqlLogin == null)
						sqlLogin = text;
					return true;
				case "sqlpass":
					text = ReadTextContent(xr);
					if (sqlPass == null)
						sqlPass = text;
					return true;
				default: return base.ReadChild(xr);
				}
			}

			/// <summary>
			/// Builds a service from its element and upper-cases the name. The cast to Item is
			/// needed because VirtualHost.Name is the auto-failback flag, not the host name. Fails,
			/// leaving app null, when the name is missing or reading the element fails.
			/// </summary>
			public static bool TryParse(XmlReader xr, VirtualHost vh, out ServiceInstance app)
			{
				Trace.Assert(xr.NodeType == XmlNodeType.Element);

				var xml_name = xr.GetAttribute("name");
				if (!string.IsNullOrEmpty(xml_name))
				{
					xml_name = xml_name.ToUpper();
					ServiceInstance a = new ServiceInstance(xml_name, ((Item)vh).Name);
					if (a.ReadScript(xr))
					{
						app = a;
						return true;
					}
				}
				app = null;
				return false;
			}

			/// <summary>
			/// Turns the login and password read from the XML into a credential record through the
			/// manager. It then finds the first enabled filter whose StatusKey equals this
			/// service's components key and stores that filter's MaxQos under its PerfName. Always
			/// succeeds, so VirtualHost.Resolve never drops a service.
			/// </summary>
			public override bool LoadInto(ClusterManager manager, VirtualHost host)
			{
				Credentials = manager.GetCredential(sqlLogin, sqlPass);
				string key = base.State;
				foreach (ResourceFilter filter in manager.Metrics())
					if (filter.Enabled() && filter.StatusKey() == key)
					{
						SetValue(filter.PerfName(), filter.MaxQos());
						break;
					}
				return true;
			}

			protected override void WriteAttributes(ConfigWriter ndrcfg)
			{
				base.WriteAttributes(ndrcfg);
				if (!string.IsNullOrEmpty(State))
					ndrcfg.Writer.WriteAttributeString("version", State);
			}

			protected override void WriteChildren(ConfigWriter ndrcfg)
			{
				base.WriteChildren(ndrcfg);
				if (!string.IsNullOrEmpty(IsActive))
					ndrcfg.Writer.WriteElementString("dataroot", IsActive);
				if (!string.IsNullOrEmpty(PreStartScript))
					ndrcfg.Writer.WriteElementString("logroot", PreStartScript);
				// The port is written even when it is 0, unlike the optional data and log roots.
				ndrcfg.Writer.WriteElementString("tcpport", PostStartScript.ToString());
				string login, password;
				// Login and password are written only when the owner's TryReadCredentials succeeds
				// for these credentials under the writer's rules.
				if (ndrcfg.Owner.TryReadCredentials(PreStopScript, this, ndrcfg.Rules, out login, out password))
				{
					ndrcfg.Writer.WriteElementString("sqllogin", login);
					ndrcfg.Writer.WriteElementString("sqlpass", password);
				}
			}
		}

		public partial class FileShare2 : Resource
		{
			private string path;
			private string comment;
			private bool allowMaximum;
			private bool writable;
			private int maximumAllowed;
			private string cache;
			private string[] grants;

			/// <summary>
			/// Remapped names: Name is the path, State the comment, IsActive allowmaximum,
			/// PreStartScript the maximum count, PostStartScript the cache, PreStopScript writable
			/// and PostStopScript the grants. Dependencies here sets grants, while
			/// Resource.ReadAttributes still fills the real dependency list.
			/// </summary>
			public new string Name { get { return path; } }
			public new void SetName(string v) { path = v; }
			public new string State { get { return comment; } }
			public new string Description { set { comment = value; } }
			public new bool IsActive { get { return allowMaximum; } }
			public bool AllowMaximum { set { allowMaximum = value; } }
			public new int PreStartScript { get { return maximumAllowed; } }
			public int MaximumAllowed { set { maximumAllowed = value; } }
			public new string PostStartScript { get { return cache; } }
			public string Cache { set { cache = value; } }
			public new bool PreStopScript { get { return writable; } }
			public bool Writable { set { writable = value; } }
			public new string[] PostStopScript { get { return grants; } }
			public new string[] Dependencies { set { grants = value; } }

			/// <summary>
			/// Takes the host key first, then the share name, and passes them to Resource in its
			/// name, key order.
			/// </summary>
			public FileShare2(string key, string name) : base(UnitState.FileShare, name, key)
			{
			}

			/// <summary>
			/// Booleans default to false when absent; an unparsable maximumallowed leaves the count
			/// unchanged.
			/// </summary>
			protected override bool ReadAttributes(XmlReader xr)
			{
				if (!base.ReadAttributes(xr))
					return false;
				SetName(xr.GetAttribute("path"));
				Description = xr.GetAttribute("comment");
				string tok = xr.GetAttribute("allowmaximum");
				AllowMaximum = tok != null && ArgumentParser.ParseBool(tok);
				tok = xr.GetAttribute("maximumallowed");
				int value;
				if (tok != null && int.TryParse(tok, out value))
					MaximumAllowed = value;
				Cache = xr.GetAttribute("cache");
				tok = xr.GetAttribute("writable");
				Writable = tok != null && ArgumentParser.ParseBool(tok);
				return true;
			}

			protected override bool ReadChild(XmlReader xr)
			{
				switch (xr.Name)
				{
				case "grants":
					// Only the first grants element is read, even an empty one, because grants is
					// non-null afterwards; later grants elements are skipped. Empty grant texts
					// and unknown children are dropped.
					if (grants != null)
					{
						xr.Skip();
						return true;
					}
					List<string> found = new List<string>();
					foreach (var tok in ReadChildNames(xr))
						switch (tok)
						{
						case "grant":
							string grant = ReadTextContent(xr);
							if (!string.IsNullOrEmpty(grant))
								found.Add(grant);
							break;
						default:
							xr.Skip();
							break;
						}
					grants = found.ToArray();
					return true;
				default:
					return base.ReadChild(xr);
				}
			}

			/// <summary>
			/// Same pattern as ServiceInstance.TryParse, with the host name passed first as this
			/// constructor expects.
			/// </summary>
			public static bool TryParse(XmlReader xr, VirtualHost vh, out FileShare2 app)
			{
				Trace.Assert(xr.NodeType == XmlNodeType.Element);

				var xml_name = xr.GetAttribute("name");
				if (!string.IsNullOrEmpty(xml_name))
				{
					xml_name = xml_name.ToUpper();
					FileShare2 d = new FileShare2(((Item)vh).Name, xml_name);
					if (d.ReadScript(xr))
					{
						app = d;
						return true;
					}
				}
				app = null;
				return false;
			}

			/// <summary>
			/// A share needs nothing from the manager, so resolving always succeeds.
			/// </summary>
			public override bool LoadInto(ClusterManager manager, VirtualHost host)
			{
				return true;
			}

			protected override void WriteAttributes(ConfigWriter ndrcfg)
			{
				base.WriteAttributes(ndrcfg);
				ndrcfg.Writer.WriteAttributeString("path", Name);
				ndrcfg.Writer.WriteAttributeString("comment", State);
				ndrcfg.Writer.WriteAttributeString("allowmaximum", IsActive ? "true" : "false");
				ndrcfg.Writer.WriteAttributeString("maximumallowed", PreStartScript.ToString());
				ndrcfg.Writer.WriteAttributeString("cache", PostStartScript);
				// writable is written only when true; the reader treats a missing attribute as
				// false.
				if (PreStopScript)
					ndrcfg.Writer.WriteAttributeString("writable", "true");
			}

			protected override void WriteChildren(ConfigWriter ndrcfg)
			{
				base.WriteChildren(ndrcfg);
				if (PostStopScript != null && PostStopScript.Length > 0)
				{
					ndrcfg.Writer.WriteStartElement("grants");
					foreach (var grant in PostStopScript)
						ndrcfg.Writer.WriteElementString("grant", grant);
					ndrcfg.Writer.WriteEndElement();
				}
			}
		}

		public partial struct VirtualIp
		{
			/// <summary>
			/// An address with an allow flag; Permitted false is written with a leading asterisk.
			/// </summary>
			public IPAddress Address;
			public bool Permitted;

			public VirtualIp(IPAddress address, bool allow)
			{
				Address = address;
				Permitted = allow;
			}

			/// <summary>
			/// Compares two VirtualIp values through ==; any other object falls back to the
			/// value-type default, which is false for other types and for null.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is VirtualIp)
				{
					var that = (VirtualIp)obj;
					return this == that;
				}
				return base.Equals(obj);
			}

			public static bool operator ==(VirtualIp a, VirtualIp b)
			{
				return a.Address.Equals(b.Address) && a.Permitted == b.Permitted;
			}

			public static bool operator !=(VirtualIp a, VirtualIp b)
			{
				return !a.Address.Equals(b.Address) || a.Permitted != b.Permitted;
			}

			public override int GetHashCode()
			{
				// Consistent with ==, because equal values have equal address hashes and equal
				// flags.
				return Address.GetHashCode() + Permitted.GetHashCode();
			}

			/// <summary>
			/// Splits on both | and comma, trims each entry and strips one leading asterisk to mark
			/// a denied address. Entries that are not IP addresses, empty ones included, are
			/// silently dropped. Example: "A, *B|junk" yields A allowed and B denied.
			/// </summary>
			public static List<VirtualIp> Parse(string spec)
			{
				List<VirtualIp> networks = new List<VirtualIp>();
				foreach (string n in spec.Split(new char[] { '|', ',' }))
				{
					string addr = n.Trim();
					bool allow = true;
					if (addr.Length > 0 && addr[0] == '*')
					{
						allow = false;
						addr = addr.Substring(1);
					}
					IPAddress address;
					if (IPAddress.TryParse(addr, out address))
					{
						var obj = new VirtualIp(address, allow);
						networks.Add(obj);
					}
				}
				return networks;
			}

			/// <summary>
			/// Always joins with commas, so a list read with | separators is written back with
			/// commas but parses to the same entries.
			/// </summary>
			public static string Format(IEnumerable<VirtualIp> spec)
			{
				List<string> strings = new List<string>();
				foreach (var obj in spec)
					strings.Add((obj.Permitted ? "" : "*") + obj.Address.ToString());
				return string.Join(",", strings);
			}

			/// <summary>
			/// Compares distinct entries. Each entry of spec2 must still be in the set built from
			/// spec1 and is removed once matched, and nothing may be left over. Duplicates in spec1
			/// collapse, but a duplicate in spec2 fails: spec1 [A, A] against spec2 [A] is true,
			/// while [A] against [A, A] is false.
			/// </summary>
			public static bool SameAddresses(IEnumerable<VirtualIp> spec1, IEnumerable<VirtualIp> spec2)
			{
				HashSet<VirtualIp> s1 = new HashSet<VirtualIp>(spec1);
				foreach (VirtualIp addr in spec2)
				{
					if (!s1.Contains(addr))
						return false;
					s1.Remove(addr);
				}
				return !s1.Any();
			}
		}

		public partial class VirtualHost : Item
		{
			private bool autoFailback;
			internal List<VirtualIp> virtualIps;
			internal IPAddress activeAddress;
			internal List<int> ilbPorts;
			private bool hasVip;
			/// <summary>
			/// Resources keyed by their State, which is the kind code plus the name.
			/// </summary>
			private Dictionary<string, Resource> components;
			private List<HostEntry> nodeList;
			/// <summary>
			/// Indexes nodeList by node Key; AddNode and RemoveNode keep the two in step.
			/// </summary>
			private Dictionary<string, HostEntry> nodeIndex;
			private HostEntry primaryNode;
			private int priority;
			private ResourceLimits owner;
			private List<VirtualHost> parents;
			public string Kind;

			/// <summary>
			/// Remapped names: Name is the auto-failback flag, State the virtual IPs, IsActive the
			/// active address, PreStartScript the ILB ports, PostStartScript the components,
			/// PreStopScript whether any Complete node is present and PostStopScript the node list.
			/// The host's own name is reached through a cast to Item.
			/// </summary>
			public new bool Name { get { return autoFailback; } }
			public bool AutoFailback { set { autoFailback = value; } }
			public new List<VirtualIp> State { get { return virtualIps; } }
			public new IPAddress IsActive { get { return activeAddress; } }
			public new List<int> PreStartScript { get { return ilbPorts; } }
			public new IReadOnlyDictionary<string, Resource> PostStartScript { get { return components; } }
			public new bool PreStopScript { get { return hasVip; } }
			public new IReadOnlyList<HostEntry> PostStopScript { get { return nodeList; } }
			public IReadOnlyDictionary<string, HostEntry> NodesByName { get { return nodeIndex; } }
			public HostEntry PrimaryNode { get { return primaryNode; } set { primaryNode = value; } }
			public int Priority { get { return priority; } set { priority = value; } }
			public ResourceLimits Owner { get { return owner; } set { owner = value; } }
			/// <summary>
			/// Never null: a host with no parents yields an empty array.
			/// </summary>
			public IEnumerable<VirtualHost> Parents { get { if (parents != null) return parents; else return new VirtualHost[0]; } }

			public VirtualHost(string name) : base(name.ToUpper())
			{
				autoFailback = false;
				virtualIps = new List<VirtualIp>();
				ilbPorts = new List<int>();
				components = new Dictionary<string, Resource>();
				nodeList = new List<HostEntry>();
				nodeIndex = new Dictionary<string, HostEntry>();
				primaryNode = null;
				priority = 0;
			}

			/// <summary>
			/// Returns the largest value stored under the tag net across this host's database
			/// services, or 0 when none is positive.
			/// </summary>
			public new int SetName(string net)
			{
				int iless = 0;
				foreach (Resource s in components.Values)
				{
					if (s.Name != UnitState.Database)
						continue;
					ServiceInstance a = (ServiceInstance)s;
					int c = a.GetValue(net);
					if (c > iless)
						iless = c;
				}
				return iless;
			}

			/// <summary>
			/// Resets the list, the index and the primary together so they stay consistent.
			/// </summary>
			internal void ClearNodes()
			{
				nodeList.Clear();
				nodeIndex.Clear();
				primaryNode = null;
			}

			/// <summary>
			/// The Key must be new, because Dictionary.Add throws on a duplicate. The first Active
			/// or Pending node becomes primary, and any later Active or Pending node added here is
			/// demoted to Default.
			/// </summary>
			public void AddNode(HostEntry node)
			{
				nodeList.Add(node);
				nodeIndex.Add(node.Key, node);
				if (node.Kind() == ObjectKind.Complete)
					hasVip = true;
				if (node.Status() == EventKind.Active || node.Status() == EventKind.Pending)
				{
					if (primaryNode == null)
						primaryNode = node;
					else
						node.Status(EventKind.Default);
				}
			}

			/// <summary>
			/// Removes by key using the stored instance, which may differ from the one passed in.
			/// Clears the primary if it was that node, and when a Complete node goes, hasVip is
			/// recomputed from the remaining nodes.
			/// </summary>
			public void RemoveNode(HostEntry node)
			{
				HostEntry already;
				if (nodeIndex.TryGetValue(node.Key, out already))
				{
					nodeIndex.Remove(already.Key);
					nodeList.Remove(already);
					if (primaryNode != null && primaryNode.Key == already.Key)
						primaryNode = null;
					if (already.Kind() == ObjectKind.Complete)
					{
						hasVip = false;
						foreach (var other in nodeList)
							if (other.Kind() == ObjectKind.Complete)
							{
								hasVip = true;
								break;
							}
					}
				}
			}

			/// <summary>
			/// Adds each parent once; the list is created on first use.
			/// </summary>
			public void AddParent(VirtualHost vh)
			{
				if (parents == null)
					parents = new List<VirtualHost>();
				if (!parents.Contains(vh))
					parents.Add(vh);
			}

			public void RemoveParent(VirtualHost vh)
			{
				if (parents != null && parents.Contains(vh))
					parents.Remove(vh);
			}

			/// <summary>
			/// Names are matched upper-cased; a null or empty name finds nothing.
			/// </summary>
			public bool TryFindNode(string name, out HostEntry node)
			{
				if (!string.IsNullOrEmpty(name))
					return nodeIndex.TryGetValue(name.ToUpper(), out node);
				node = null;
				return false;
			}

			/// <summary>
			/// Succeeds only for a Partial node; a Complete match resets node to null.
			/// </summary>
			public bool TryGetPlainNode(string name, out HostEntry node)
			{
				if (TryFindNode(name.ToUpper(), out node) && node.Kind() == ObjectKind.Partial)
					return true;
				node = null;
				return false;
			}

			public bool TryGetVhost(string name, out HostEntry node)
			{
				return TryFindNode("VHOST:" + name.ToUpper(), out node);
			}

			/// <summary>
			/// Builds the key as the kind's label, a colon and the upper-cased name; a kind with no
			/// registered entry finds nothing.
			/// </summary>
			public bool TryGetComponent(UnitState type, string name, out Resource svc)
			{
				ApplicationInfo section;
				if (TypeByKind.TryGetValue(type, out section))
					return components.TryGetValue(section.Label + ":" + name.ToUpper(), out svc);
				svc = null;
				return false;
			}

			/// <summary>
			/// Maps the CLR type to its registered label, looks up the label plus the upper-cased
			/// name, and also checks that the stored resource really is an ExpType.
			/// </summary>
			public bool TryFindService<ExpType>(string name, out ExpType r) where ExpType : Resource
			{
				Trace.Assert(typeof(ExpType) != typeof(Resource));

				ApplicationInfo section;
				Resource svc;
				if (TypeByClrType.TryGetValue(typeof(ExpType), out section)
					&& components.TryGetValue(section.Label + ":" + name.ToUpper(), out svc)
					&& svc is ExpType)
				{
					r = (ExpType)(object)svc;
					return true;
				}
				r = null;
				return false;
			}

			/// <summary>
			/// Same lookup as TryFindService, but it returns null on any miss, including a stored
			/// resource of another type.
			/// </summary>
			public ExpType GetComponent<ExpType>(string name) where ExpType : Resource
			{
				Trace.Assert(typeof(ExpType) != typeof(Resource));

				ApplicationInfo section;
				Resource svc;
				if (!TypeByClrType.TryGetValue(typeof(ExpType), out section))
					return null;
				if (!components.TryGetValue(section.Label + ":" + name.ToUpper(), out svc))
					return null;
				return svc as ExpType;
			}

			public void AddComponent(Resource svc)
			{
				// Keyed by svc.State. Dictionary.Add throws if the key already exists, so Parse
				// checks with TryGetComponent first.
				components.Add(svc.State, svc);
			}

			public void RemoveComponent(Resource svc)
			{
				components.Remove(svc.State);
			}

			/// <summary>
			/// Builds a host from its element. A missing name or an empty element is skipped and
			/// reported as failure. Otherwise the result is true, even if some children could not
			/// be used. Children this method knows are read in place; any other element name is
			/// looked up in TypeByName and parsed by that type's handler.
			/// </summary>
			public static bool Parse(XmlReader xr, out VirtualHost vh)
			{
				string name = xr.GetAttribute("name");
				if (name == null || xr.IsEmptyElement)
				{
					xr.Skip();
					vh = null;
					return false;
				}

				name = name.ToUpper();
				VirtualHost host = new VirtualHost(name);
				((Item)host).State = ParseStatus(xr.GetAttribute("status"));
				host.Kind = xr.GetAttribute("type");
				string tok = xr.GetAttribute("autofailback");
				host.AutoFailback = tok != null && ArgumentParser.ParseBool(tok);
				tok = xr.GetAttribute("priority");
				int value;
				if (tok != null && int.TryParse(tok, out value))
					host.Priority = value;

				tok = xr.GetAttribute("vip_active");
				IPAddress active;
				if (tok != null && IPAddress.TryParse(tok, out active))
					host.activeAddress = active;

				foreach (var xml_obj in ReadChildNames(xr))
				{
					switch (xml_obj)
					{
					case "acl": AccessList.ParseAcl(xr, host); break;
					case "script": host.ReadScript(xr); break;
					case "vip":
						try
						{
							// Any exception leaves the previous list; a successful parse replaces
							// it, so the last readable vip element wins.
							host.virtualIps = VirtualIp.Parse(ReadTextContent(xr));
						}
						catch
						{
						}
						break;
					case "ilbport":
						// Comma-separated integers. Blank or unparsable entries are dropped, and a
						// later ilbport element replaces the earlier list.
						tok = ReadTextContent(xr);
						if (tok != null)
						{
							List<int> ports = new List<int>();
							string[] portsStrs = tok.Split(',');
							for (int i = 0; i < portsStrs.Length; i++)
							{
								string portStr = portsStrs[i];
								if (!string.IsNullOrWhiteSpace(portStr) && ArgumentParser.TryParseInt(portStr, out value))
									ports.Add(value);
							}
							host.ilbPorts = ports;
						}
						break;
					case "nodes":
						foreach (var node_tag in ReadChildNames(xr))
						{
							switch (node_tag)
							{
							case "node":
								var node_name = xr.GetAttribute("name");
								if (string.IsNullOrEmpty(node_name))
								{
									xr.Skip();
									break;
								}
								node_name = node_name.ToUpper();
								HostEntry node;
								// A VHOST: prefix marks a node that is another virtual host. Such
								// a node becomes Complete with the six-character prefix stripped,
								// and Resolve later links it. Any other name becomes a Partial
								// node.
								if (node_name.StartsWith("VHOST:"))
									node = new HostEntry(node_name.Substring(6), ObjectKind.Complete);
								else
									node = new HostEntry(node_name, ObjectKind.Partial);
								node.Status(ParseStatus(xr.GetAttribute("status")));
								host.AddNode(node);
								// The node element's contents are not read; Skip moves past it
								// once its attributes have been taken.
								xr.Skip();
								break;
							default: xr.Skip(); break;
							}
						}
						break;
					default:
						ApplicationInfo section;
						if (!TypeByName.TryGetValue(xr.Name, out section))
						{
							xr.Skip();
							// continue moves on to the next child, because Skip has already
							// consumed this one.
							continue;
						}

						ApplicationInfo.ReadHandler parser = section.Handler;
						Resource svc;
						if (parser(xr, host, out svc))
						{
							Resource already;
							// The first resource with a given kind and name wins; a later
							// duplicate is discarded so that AddComponent does not throw.
							if (!host.TryGetComponent(svc.Name, ((Item)svc).Name, out already))
								host.AddComponent(svc);
						}
						break;
					}
				}

				vh = host;
				return true;
			}

			/// <summary>
			/// Registers this host as a parent of each host that a Complete node names, and drops
			/// nodes that name no known host. Then it lets each resource load from the manager and
			/// drops those that fail. Both loops walk copies because they remove entries from the
			/// collections they come from.
			/// </summary>
			public override bool Resolve(ClusterManager manager)
			{
				VirtualHost vh;
				foreach (HostEntry node in PostStopScript.ToArray())
					if (node.Kind() == ObjectKind.Complete)
					{
						if (manager.TryGetEntity(node.Name(), out vh))
							vh.AddParent(this);
						else
						{
							nodeList.Remove(node);
							nodeIndex.Remove(node.Key);
						}
					}
				foreach (Resource svc in PostStartScript.Values.ToArray())
					if (!svc.LoadInto(manager, this))
						components.Remove(svc.State);
				return true;
			}
		}
	}
}
