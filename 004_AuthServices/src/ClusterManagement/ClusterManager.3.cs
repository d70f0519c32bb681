/*
 * Resolves slash-separated access paths to configuration nodes (FindNode) or to lists of AclRule
 * values (ParsePath), and computes a caller's rights by walking from a node up through GetParent.
 * At each step it evaluates that node's Acl until one decides. Top-level sections live in the
 * Slots array: LoadSection fills each slot at most once, and GetSection falls back to
 * DefaultContext for empty slots. Resource-kind helpers read the TypeByName, TypeByAlias and
 * TypeByKind registries that RegisterApplicationType fills. Other helpers build alert texts, check
 * counter values and create managers from XML sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Cluster;
using Policy;

namespace ClusterManagement
{
	public partial class ClusterManager : AuthenticatorEntry
	{
		/// <summary>
		/// A slot that already holds a section is kept and the reader is not consumed. If the
		/// access list cannot be read, the slot stays null, so GetSection keeps returning
		/// DefaultContext for it.
		/// </summary>
		private void LoadSection(XmlReader reader, Slot slot)
		{
			if (Slots[(int)slot] != null)
				return;
			AccessList acl;
			if (AccessList.TryRead(reader, out acl))
			{
				DefaultResource section = new DefaultResource();
				section.SetAccessControl(acl);
				Slots[(int)slot] = section;
			}
		}

		/// <summary>
		/// Slot lookup for both path resolution and parent walking; an unloaded slot is replaced by
		/// DefaultContext.
		/// </summary>
		private AuthenticatorEntry GetSection(Slot slot)
		{
			AuthenticatorEntry section = Slots[(int)slot];
			if (section != null)
				return section;
			else
				return DefaultContext;
		}

		/// <summary>
		/// Defines the inheritance chain for GetPermissions. A Resource goes to the VirtualHost
		/// that TryGetEntity finds, else to the Slot1 section. A Tunnel goes to its Group, else to
		/// the Slot9 section. A CredentialRecord goes to Connector. Other types are mapped to a
		/// slot through TypeHandlers. Returning null ends the walk.
		/// </summary>
		private AuthenticatorEntry GetParent(object obj)
		{
			if (obj is Resource resource)
			{
				AuthenticatorEntry parent;
				if (!this.TryGetEntity(resource.IsActive, out VirtualHost vhost))
					parent = this.GetSection(Slot.Slot1);
				else
				{
					var owner = vhost;
					parent = owner;
				}
				return parent;
			}
			else if (obj is Tunnel tunnel)
			{
				if (tunnel.Group != null)
					return tunnel.Group;
				else
					return this.GetSection(Slot.Slot9);
			}
			else if (obj is global::C.CredentialRecord)
				return Connector;
			else if (TypeHandlers.TryGetValue(obj.GetType(), out var slot))
				return this.GetSection(slot);
			else
				return null;
		}

		/// <summary>
		/// Splits at the first character from SpecialChars only, so parts[1] keeps any further
		/// separator characters. A segment with no separator throws InvalidAclPathException.
		/// </summary>
		private static string[] SplitKeyValue(string segment)
		{
			string[] parts = segment.Split(SpecialChars, 2);
			if (parts.Length != 2)
				throw new InvalidAclPathException();
			return parts;
		}

		/// <summary>
		/// The first segment picks a section case-insensitively; later segments are key/value
		/// pairs. Wrong segment counts or unknown keys throw whatever strict is. A well-formed path
		/// whose named item is missing reaches the end, where non-strict returns the deepest node
		/// found and strict throws. An unknown first segment also reaches the end with node null.
		/// </summary>
		public AuthenticatorEntry FindNode(string path, bool strict)
		{
			// "/vhosts" splits into "" and "vhosts"; the empty leading entry is dropped, leaving
			// one segment.
			List<string> segments = new List<string>(path.Split('/'));
			if (segments.Count > 0 && segments[0].Length == 0)
				segments.RemoveAt(0);
			// "" leaves no segments, and "/" leaves one empty segment; both resolve to the manager
			// itself.
			if (segments.Count == 0 || segments.Count == 1 && segments[0].Length == 0)
				return this;
			AuthenticatorEntry node = null;
			string[] parts;
			switch (segments[0].ToLower())
			{
				case "vhosts":
					node = this.GetSection(Slot.Slot1);
					if (segments.Count == 1)
						return node;
					parts = SplitKeyValue(segments[1]);
					VirtualHost vhost;
					bool found;
					switch (parts[0].ToLower())
					{
						case "vhost":
							found = this.TryGetEntity(parts[1], out vhost);
							if (!found)
								break;
							node = vhost;
							if (segments.Count == 2)
								return node;
							break;
						default:
							throw new InvalidAclPathException();
					}
					// Vhost not found: node is still the vhosts section, which a non-strict lookup
					// returns.
					if (!found)
						break;
					// Only one level below a vhost is allowed; a key known to GetKindByCode
					// selects a component of that kind, while other keys must be "app" or
					// "tunnel". If the item is not found, node stays the vhost.
					if (segments.Count == 3)
					{
						parts = SplitKeyValue(segments[2]);
						UnitState kind = GetKindByCode(parts[0].ToLower());
						if (kind != UnitState.DX_APPTYPE_SCRIPT)
						{
							if (vhost.TryGetComponent(kind, parts[1], out Resource component))
								return component;
						}
						else
						{
							switch (parts[0].ToLower())
							{
								case "app":
									if (vhost.PostStartScript.TryGetValue(parts[1].ToUpper(), out Resource app))
										return app;
									break;
								case "tunnel":
									// The tunnel must also belong to this vhost by reference; a
									// tunnel of another vhost is not returned here.
									if (this.TryGetInstance(parts[1].ToUpper(), out Tunnel tunnel) && ReferenceEquals(tunnel.Group, vhost))
										return tunnel;
									break;
								default:
									throw new InvalidAclPathException();
							}
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "contacts":
					node = this.GetSection(Slot.Slot2);
					if (segments.Count == 1)
						return node;
					else
						throw new InvalidAclPathException();
				case "policies":
					node = this.GetSection(Slot.Slot3);
					if (segments.Count == 1)
						return node;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						switch (parts[0].ToLower())
						{
							case "policy":
								ResourceFilter policy = this.FindMetricByName(parts[1]);
								if (policy != null)
									return policy;
								break;
							default:
								throw new InvalidAclPathException();
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "witnesses":
					node = this.GetSection(Slot.Slot4);
					if (segments.Count == 1)
						return node;
					else
						throw new InvalidAclPathException();
				case "authenticators":
					node = this.GetSection(Slot.Slot5);
					if (segments.Count == 1)
						return node;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						switch (parts[0].ToLower())
						{
							case "auth":
							case "authenticator":
								AuthenticatorConfig authenticator;
								if (this.FindAuthenticator(parts[1], out authenticator))
									return authenticator;
								break;
							default:
								throw new InvalidAclPathException();
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "smtp":
					// The smtp node is Context when set. Otherwise the end is reached with node
					// set to the manager, so non-strict returns the manager and strict throws.
					node = this;
					if (segments.Count != 1)
						throw new InvalidAclPathException();
					if (Context != null)
						return Context;
					break;
				case "credentials":
					// Credentials hang off Connector rather than a slot, matching GetParent, which
					// returns Connector for a CredentialRecord.
					node = Connector;
					if (segments.Count == 1)
						return node;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						switch (parts[0].ToLower())
						{
							case "credential":
							case "cred":
								// Credential and tunnel names are upper-cased before lookup;
								// vhost, policy, authenticator, client, group and sqlag names are
								// passed as given.
								global::C.CredentialRecord credential = Connector.CredentialByName(parts[1].ToUpper());
								if (credential != null)
									return credential;
								break;
							default:
								throw new InvalidAclPathException();
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "clients":
					node = this.GetSection(Slot.Slot8);
					if (segments.Count == 1)
						return node;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						switch (parts[0].ToLower())
						{
							case "client":
								UserEntry client;
								if (this.TryGetOption(parts[1], out client))
									return client;
								break;
							case "group":
								GroupEntry group;
								if (this.TryGetTag(parts[1], out group))
									return group;
								break;
							default:
								throw new InvalidAclPathException();
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "tunnels":
					node = this.GetSection(Slot.Slot9);
					if (segments.Count == 1)
						return node;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						switch (parts[0].ToLower())
						{
							case "tunnel":
								Tunnel namedTunnel;
								if (this.TryGetInstance(parts[1].ToUpper(), out namedTunnel))
									return namedTunnel;
								break;
							default:
								throw new InvalidAclPathException();
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "addressfilters":
					node = this.GetSection(Slot.Slot10);
					if (segments.Count == 1)
						return node;
					else
						throw new InvalidAclPathException();
				case "sqlags":
					node = this.GetSection(Slot.Slot11);
					if (segments.Count == 1)
						return node;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						switch (parts[0].ToLower())
						{
							case "sqlag":
								SqlAgConfig sqlag;
								if (this.FindSqlag(parts[1], out sqlag))
									return sqlag;
								break;
							default:
								throw new InvalidAclPathException();
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "globalsettings":
					node = this.GetSection(Slot.Slot6);
					if (segments.Count == 1)
						return node;
					else
						throw new InvalidAclPathException();
				case "cluster":
					node = this.GetSection(Slot.Slot12);
					if (segments.Count == 1)
						return node;
					else
						throw new InvalidAclPathException();
				case "storage":
					node = this.GetSection(Slot.Slot13);
					if (segments.Count == 1)
						return node;
					else
						throw new InvalidAclPathException();
			}
			// Reached when a named item was not found or the first segment matched no case.
			if (!strict)
				return node;
			else
				throw new InvalidAclPathException();
		}

		/// <summary>
		/// Builds rules from the text alone, without looking anything up. The first rule is the
		/// lower-cased section name with IsValid set, followed by at most two item rules whose
		/// Parts hold key/value pairs. Unlike FindNode, an unknown first segment throws here. An
		/// empty path gives an empty array.
		/// </summary>
		public static AclRule[] ParsePath(string path)
		{
			List<AclRule> rules = new List<AclRule>();
			List<string> segments = new List<string>(path.Split('/'));
			if (segments.Count > 0 && segments[0].Length == 0)
				segments.RemoveAt(0);
			if (segments.Count == 0 || segments.Count == 1 && segments[0].Length == 0)
				return new AclRule[0];
			rules.Add(new AclRule { Value = segments[0].ToLower(), IsValid = true });
			string[] parts;
			switch (segments[0].ToLower())
			{
				case "vhosts":
					if (segments.Count == 1)
						break;
					parts = SplitKeyValue(segments[1]);
					switch (parts[0].ToLower())
					{
						case "vhost":
							rules.Add(new AclRule { Value = "vhost", Parts = new[] { "name", parts[1].ToUpper() } });
							break;
						default:
							throw new InvalidAclPathException();
					}
					if (segments.Count == 2)
						break;
					if (segments.Count == 3)
					{
						parts = SplitKeyValue(segments[2]);
						UnitState kind = GetKindByCode(parts[0].ToLower());
						if (kind != UnitState.DX_APPTYPE_SCRIPT)
						{
							// A known kind code becomes the element label from GetKindLabel, so
							// "vhosts/vhost.../x" yields three rules: section, vhost, component.
							rules.Add(new AclRule { Value = GetKindLabel(kind), Parts = new[] { "name", parts[1].ToUpper() } });
						}
						else
						{
							switch (parts[0].ToLower())
							{
								case "app":
									// For "app" the kind comes from the name itself. It needs a
									// registered three-character alias followed by ':' at index 3;
									// any other name throws.
									kind = GetResourceKind(parts[1]);
									if (kind == UnitState.DX_APPTYPE_SCRIPT)
										throw new InvalidAclPathException();
									rules.Add(new AclRule { Value = GetKindLabel(kind), Parts = new[] { "name", parts[1].ToUpper() } });
									break;
								case "tunnel":
									// A vhost-scoped tunnel is rewritten to the same two rules as
									// a top-level "tunnels" path. The vhost is dropped.
									rules.Clear();
									rules.Add(new AclRule { Value = "tunnels", IsValid = true });
									rules.Add(new AclRule { Value = "tunnel", Parts = new[] { "name", parts[1].ToUpper() } });
									break;
								default:
									throw new InvalidAclPathException();
							}
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "contacts":
					if (segments.Count == 1)
						break;
					else
						throw new InvalidAclPathException();
				case "policies":
					if (segments.Count == 1)
						break;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						if (parts[0].ToLower() == "policy")
						{
							string key = parts[1].ToUpper();
							string[] keyParts = key.Split(new[] { ':' }, 2);
							if (keyParts.Length == 2)
							{
								// Example: value "perf:cpu" becomes key "PERF:CPU", which gives
								// Parts ["type","PERF","id","CPU"].
								rules.Add(new AclRule { Value = "policy", Parts = new[] { "type", keyParts[0].ToUpper(), "id", keyParts[1].ToUpper() } });
								break;
							}
						}
					}
					// Reached by a two-segment policies path whose key is not "policy" or whose
					// value lacks ':', and by any longer path.
					throw new InvalidAclPathException();
				case "witnesses":
					if (segments.Count == 1)
						break;
					else
						throw new InvalidAclPathException();
				case "authenticators":
					if (segments.Count == 1)
						break;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						if (parts[0].ToLower() == "auth" || parts[0].ToLower() == "authenticator")
						{
							rules.Add(new AclRule { Value = "authenticator", Parts = new[] { "name", parts[1].ToUpper() } });
							break;
						}
					}
					throw new InvalidAclPathException();
				case "smtp":
					if (segments.Count == 1)
						break;
					else
						throw new InvalidAclPathException();
				case "credentials":
					if (segments.Count == 1)
						break;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						if (parts[0].ToLower() == "credential" || parts[0].ToLower() == "cred")
						{
							rules.Add(new AclRule { Value = "credential", Parts = new[] { "name", parts[1].ToUpper() } });
							break;
						}
					}
					throw new InvalidAclPathException();
				case "clients":
					if (segments.Count == 1)
						break;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						switch (parts[0].ToLower())
						{
							case "client":
								// Client names keep their case; every other name here is
								// upper-cased.
								rules.Add(new AclRule { Value = "client", Parts = new[] { "name", parts[1] } });
								break;
							case "group":
								rules.Add(new AclRule { Value = "group", Parts = new[] { "name", parts[1].ToUpper() } });
								break;
							default:
								throw new InvalidAclPathException();
						}
					}
					else
						throw new InvalidAclPathException();
					break;
				case "tunnels":
					if (segments.Count == 1)
						break;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						if (parts[0].ToLower() == "tunnel")
						{
							rules.Add(new AclRule { Value = "tunnel", Parts = new[] { "name", parts[1].ToUpper() } });
							break;
						}
					}
					throw new InvalidAclPathException();
				case "addressfilters":
					if (segments.Count == 1)
						break;
					else
						throw new InvalidAclPathException();
				case "sqlags":
					if (segments.Count == 1)
						break;
					else if (segments.Count == 2)
					{
						parts = SplitKeyValue(segments[1]);
						if (parts[0].ToLower() == "sqlag")
						{
							rules.Add(new AclRule { Value = "sqlag", Parts = new[] { "name", parts[1].ToUpper() } });
							break;
						}
					}
					throw new InvalidAclPathException();
				case "globalsettings":
					if (segments.Count == 1)
						break;
					else
						throw new InvalidAclPathException();
				case "cluster":
					if (segments.Count == 1)
						break;
					else
						throw new InvalidAclPathException();
				case "storage":
					if (segments.Count == 1)
						break;
					else
						throw new InvalidAclPathException();
				default:
					throw new InvalidAclPathException();
			}
			return rules.ToArray();
		}

		/// <summary>
		/// A null context returns the requested mask unchanged. Otherwise granted starts at None,
		/// and each node from obj upward that has an Acl updates granted and requested by
		/// reference. The walk stops when Evaluate returns true or no parent remains, so granted
		/// can stay None. The last parameter is not read.
		/// </summary>
		public AccessFlags GetPermissions(AuthenticatorEntry obj, CommandContext context, AccessFlags requested = AccessFlags.Read, bool unused = false)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));
			if (context == null)
				return requested;
			AccessFlags granted = AccessFlags.None;
			bool isTarget = true;
			while (obj != null)
			{
				// The second argument is false only for obj itself and true for every ancestor.
				if (obj.Acl != null && obj.Acl.Evaluate(context, !isTarget, ref granted, ref requested))
					break;
				obj = this.GetParent(obj);
				isTarget = false;
			}
			return granted;
		}

		/// <summary>
		/// Compares against the caller's original mask, since GetPermissions gets its own copy of
		/// requested. Example: requesting two flags when only one is granted returns false.
		/// </summary>
		public bool HasPermissions(AuthenticatorEntry obj, CommandContext context, AccessFlags requested)
		{
			AccessFlags granted = this.GetPermissions(obj, context, requested, false);
			return (requested & granted) == requested;
		}

		/// <summary>
		/// Checks rights on the parent rather than on obj. Throws when obj is null or GetParent
		/// finds no parent, for example for a type missing from TypeHandlers.
		/// </summary>
		public bool HasParentPermissions(AuthenticatorEntry obj, CommandContext context, AccessFlags requested)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));
			var parent = this.GetParent(obj);
			if (parent == null)
				throw new ArgumentException("Object has no parent");
			var granted = this.GetPermissions(parent, context, requested, false);
			return (requested & granted) == requested;
		}

		public AccessFlags GetSectionPermissions(Slot slot, CommandContext context, AccessFlags requested = AccessFlags.Read)
		{
			return this.GetPermissions(this.GetSection(slot), context, requested, false);
		}

		/// <summary>
		/// The null-context shortcut gives the same answer as HasPermissions would, without
		/// resolving the section.
		/// </summary>
		public bool HasSectionPermissions(Slot slot, CommandContext context, AccessFlags requested)
		{
			if (context == null)
				return true;
			return this.HasPermissions(this.GetSection(slot), context, requested);
		}

		/// <summary>
		/// Context is checked before FindNode, so with no context even a malformed path does not
		/// throw. Lookups are non-strict: a missing item is judged by the nearest existing node. An
		/// unknown first segment yields null, which GetPermissions rejects with
		/// ArgumentNullException.
		/// </summary>
		public AccessFlags GetPathPermissions(string path, CommandContext context, AccessFlags requested = AccessFlags.Read)
		{
			if (context == null)
				return requested;
			return this.GetPermissions(this.FindNode(path, false), context, requested, false);
		}

		public bool HasPathPermissions(string path, CommandContext context, AccessFlags requested)
		{
			if (context == null)
				return true;
			return this.HasPermissions(this.FindNode(path, false), context, requested);
		}

		public AccessList Loader
		{
			get
			{
				return this.accessList;
			}
			set
			{
				this.accessList = value;
			}
		}

		/// <summary>
		/// The suffix drops the first four characters, the alias and ':'. Example: "ABC:X1" gives
		/// "X1" once ABC is a registered alias. Unrecognised names are shown whole after
		/// "Application ".
		/// </summary>
		public static string DescribeResource(string name)
		{
			UnitState kind = GetResourceKind(name);
			string suffix = name.Length > 4 ? name.Substring(4) : name;
			switch (kind)
			{
				case UnitState.DX_APPTYPE_SQL:
					return $"SQL instance {suffix}";
				case UnitState.DX_APPTYPE_SERVICE:
					return $"Service {suffix}";
				case UnitState.DX_APPTYPE_SHARE:
					return $"Share {suffix}";
				case UnitState.DX_APPTYPE_SYSTEM:
					return $"System {suffix}";
				case UnitState.DX_APPTYPE_DOCKER:
					return $"Docker {suffix}";
				case UnitState.DX_APPTYPE_AVAILABILITYGROUP:
					return $"Availability Group {suffix}";
				default:
					return "Application " + name;
			}
		}

		public static UnitState GetResourceKind(string name)
		{
			// Needs more than four characters, ':' at index 3, and an upper-cased alias registered
			// by RegisterApplicationType. Example: "abc:" has only four characters and falls back
			// to DX_APPTYPE_SCRIPT.
			if (name.Length > 4 && name[3] == ':' && TypeByAlias.TryGetValue(name.Substring(0, 3).ToUpper(), out ApplicationInfo info))
				return info.Mode;
			else
				return UnitState.DX_APPTYPE_SCRIPT;
		}

		/// <summary>
		/// The category is matched case-insensitively. PERF looks counters up by name and ALLOC by
		/// alias, both lower-cased; anything else gives DX_APPTYPE_SCRIPT.
		/// </summary>
		public static UnitState GetCounterKind(string category, string counter)
		{
			CounterInfo info;
			switch (category.ToUpper())
			{
				case "PERF":
					if (SettingsByName.TryGetValue(counter.ToLower(), out info))
						return info.Mode;
					break;
				case "ALLOC":
					if (SettingsByAlias.TryGetValue(counter.ToLower(), out info))
						return info.Mode;
					break;
			}
			return UnitState.DX_APPTYPE_SCRIPT;
		}

		/// <summary>
		/// Unknown categories and counters are accepted. Known counters are checked by info.Name.
		/// Processor needs a number followed by '%', so "50%" passes and "50" fails. Memory takes a
		/// percent or an unsigned integer. Disk and network need an unsigned integer, so "-1"
		/// fails. Other names pass.
		/// </summary>
		public static bool IsCounterValueValid(string category, string counter, string value)
		{
			CounterInfo info;
			switch (category.ToUpper())
			{
				case "PERF":
					if (!SettingsByName.TryGetValue(counter.ToLower(), out info))
						return true;
					break;
				case "ALLOC":
					if (!SettingsByAlias.TryGetValue(counter.ToLower(), out info))
						return true;
					break;
				default:
					return true;
			}
			double percent;
			ulong amount;
			switch (info.Name)
			{
				case "processor":
					if (!value.EndsWith("%") || !double.TryParse(value.Substring(0, value.Length - 1), out percent))
						return false;
					break;
				case "memory":
					if (value.EndsWith("%"))
					{
						if (!double.TryParse(value.Substring(0, value.Length - 1), out percent))
							return false;
					}
					else
					{
						if (!ulong.TryParse(value, out amount))
							return false;
					}
					break;
				case "disk":
				case "network":
					if (!ulong.TryParse(value, out amount))
						return false;
					break;
			}
			return true;
		}

		public string DescribeAlert(PolicyKey key)
		{
			// This default text remains for unlisted types, for PERF or ALLOC when ReadValue is
			// empty, and for an APPENV id that does not split into exactly two parts.
			string description = $"{key.Type} alert {key.Id}";
			string target;
			switch (key.Type)
			{
				case "PERF":
					target = this.ReadValue(key);
					if (!string.IsNullOrEmpty(target))
						description = $"Performance alert for {target}";
					break;
				case "ALLOC":
					target = this.ReadValue(key);
					if (!string.IsNullOrEmpty(target))
						description = $"Resource allocation alert for {target}";
					break;
				case "SYSTEM":
					description = $"Availability alert for system {key.Id}";
					break;
				case "APP":
					// An id of exactly four characters such as "ABC:" still reaches
					// DescribeResource. There it is described as "Application ABC:" because
					// GetResourceKind needs a longer name.
					if (key.Id.Length >= 4 && key.Id[3] == ':')
						description = $"Availability alert for {DescribeResource(key.Id)}";
					else
						description = $"Availability alert for SQL Instance {key.Id}";
					break;
				case "APPGROUP":
					description = "Service monitor communication alert";
					break;
				case "APPSTARTUP":
					description = $"Starting application {key.Id}";
					break;
				case "APPWATCHDOG":
					description = $"Start/stop action alert for {key.Id}";
					break;
				case "APPENV":
					// Example: "NODE1.VH1" gives "Hostability alert for vhost VH1 on NODE1".
					string[] hostParts = key.Id.Split('.');
					if (hostParts.Length == 2)
						description = $"Hostability alert for vhost {hostParts[1]} on {hostParts[0]}";
					break;
				case "VHOSTFAILOVER":
					description = $"Availability alert for vhost {key.Id}";
					break;
				case "GROUP":
					description = "Cluster communication alert";
					break;
				case "LICENSE":
					description = "Product licensing alert";
					break;
				case "STORAGE":
					description = $"Storage availability alert on system {key.Id}";
					break;
				case "CLUSTERMONITOR":
					description = "Cluster monitor alert";
					break;
				case "DISKGROUPFENCE":
					// Removes the six-character "VHOST:" prefix, so "VHOST:VH1" names vhost VH1.
					if (key.Id.StartsWith("VHOST:"))
						description = $"Storage fencing alert for vhost {key.Id.Substring(6)}";
					else
						description = $"Storage fencing alert";
					break;
				case "VOLUMEFORMAT":
					description = $"Volume {key.Id} is being formatted";
					break;
				case "VOLUMEREBUILD":
					description = $"Volume {key.Id} is being rebuilt";
					break;
			}
			return description;
		}

		/// <summary>
		/// Returns the registered Label; an unregistered SYSTEM kind still maps to "SYS", and any
		/// other unregistered kind maps to null.
		/// </summary>
		public static string GetKindCode(UnitState kind)
		{
			if (!TypeByKind.TryGetValue(kind, out ApplicationInfo info))
			{
				if (kind == UnitState.DX_APPTYPE_SYSTEM)
					return "SYS";
				else
					return null;
			}
			else
				return info.Label;
		}

		public static string GetKindLabel(UnitState kind)
		{
			if (!TypeByKind.TryGetValue(kind, out ApplicationInfo info))
				return null;
			else
				return info.ElementName;
		}

		/// <summary>
		/// Looks in TypeByName, which RegisterApplicationType keys by name rather than code.
		/// FindNode and ParsePath pass lower-cased keys. Unknown keys give DX_APPTYPE_SCRIPT, which
		/// callers treat as "not a component kind".
		/// </summary>
		public static UnitState GetKindByCode(string code)
		{
			if (!TypeByName.TryGetValue(code, out ApplicationInfo info))
				return UnitState.DX_APPTYPE_SCRIPT;
			else
				return info.Mode;
		}

		/// <summary>
		/// Accepts 1 to 32 characters, a first character other than a space, and no ':'. ':' is the
		/// separator in resource names and policy keys here. A 33-character name is rejected.
		/// </summary>
		public static bool IsValidName(string name)
		{
			if (!string.IsNullOrEmpty(name) && name[0] != ' ' && name.Length <= 32 && !name.Contains(':'))
				return true;
			else
				return false;
		}

		public static ClusterManager FromXmlDocument(XmlDocument document)
		{
			ClusterManager manager = new ClusterManager(true);
			manager.Load(document);
			return manager;
		}

		public static ClusterManager FromXmlReader(XmlReader reader)
		{
			ClusterManager manager = new ClusterManager(true);
			manager.ReadConfig(reader);
			return manager;
		}

		/// <summary>
		/// Both readers are disposed once ReadConfig returns, so the XML must be fully read inside
		/// that call.
		/// </summary>
		public static ClusterManager FromXmlString(string xml)
		{
			ClusterManager manager = new ClusterManager(true);
			using (StringReader stringReader = new StringReader(xml))
			{
				using (XmlReader reader = XmlReader.Create(stringReader))
				{
					manager.ReadConfig(reader);
				}
			}
			return manager;
		}

		/// <summary>
		/// Waits for a file lock with a limit of 30000 before reading the config file. A missing or
		/// unloadable file yields a manager from the parameterless constructor instead of the one
		/// used for loaded configs. Other exceptions propagate.
		/// </summary>
		public static ClusterManager LoadDefault()
		{
			try
			{
				string path = Path.Combine(ArgumentParser.ConfigDirectory(), "DxVhost.xml");
				using (XmlReader reader = global::E.LockedFile.OpenReadSync(path, 30000))
				{
					ClusterManager manager = new ClusterManager(true);
					manager.ReadConfig(reader);
					return manager;
				}
			}
			catch (FileNotFoundException)
			{
			}
			catch (FileLoadException)
			{
			}
			return new ClusterManager();
		}

		public static IEnumerable<(string name, string shortName, bool system, UnitState type)> KnownApplicationTypes
		{
			get
			{
				return MappingRules;
			}
		}

		public static IEnumerable<(string name, string shortName, bool system, UnitState type)> ExtraApplicationTypes
		{
			get
			{
				return ExtraRules;
			}
		}

		/// <summary>
		/// The type must derive strictly from Resource, so Resource itself is rejected. Its public
		/// TryParse(XmlReader, VirtualHost, ref type) becomes the read handler. The four Add calls
		/// run in order and throw on a duplicate name, code, kind or type. A duplicate in a later
		/// dictionary leaves the earlier ones already updated.
		/// </summary>
		public static void RegisterApplicationType(Type type, string name, string code, UnitState kind)
		{
			ParserBinding binding = new ParserBinding();
			if (!type.IsSubclassOf(typeof(Resource)))
				throw new ArgumentException("Application configuration type must derive from ApplicationRecord");
			binding.Method = type.GetMethod("TryParse", new[] { typeof(XmlReader), typeof(VirtualHost), type.MakeByRefType() });
			ApplicationInfo.ReadHandler handler = new ApplicationInfo.ReadHandler(binding.Read);
			ApplicationInfo info = new ApplicationInfo(type, name, code, kind, handler);
			TypeByName.Add(name, info);
			TypeByAlias.Add(code, info);
			TypeByKind.Add(kind, info);
			TypeByClrType.Add(type, info);
		}
	}
}
