using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Xml;
using Cluster;
using Policy;

namespace ClusterManagement
{
	/// <summary>
	/// The nested types the seven ClusterManager files name but no file held, and the short names
	/// ClusterManager.2.cs calls for members the other files name.
	/// </summary>
	public partial class ClusterManager : AuthenticatorEntry
	{
		public AccessList Acl { get => Loader; set => Loader = value; }
		public void SetAccessControl(AccessList v) => Loader = v;

		/// <summary>The sections of the file, each with its own access list.</summary>
		public enum Slot { Slot0, Slot1, Slot2, Slot3, Slot4, Slot5, Slot6, Slot7, Slot8, Slot9, Slot10, Slot11, Slot12, Slot13 }

		/// <summary>A vhost node is a plain node (Partial) or another vhost (Complete).</summary>
		public enum ObjectKind { Partial = 0, a = 0, Node = 0, Simple = 0, Host = 0, Complete = 1, B = 1, Subgroup = 1, VirtualHost = 1, Vhost = 1, Group = 1 }

		public enum AuthenticatorKind { None, Basic, Full, B = Full }

		public interface IConfigItem
		{
			bool Resolve(ClusterManager manager);
			void Write(ConfigWriter writer);
		}

		/// <summary>A section node that holds only an access list.</summary>
		public class DefaultResource : AuthenticatorEntry
		{
			public AccessList Acl { get; set; }
			public void SetAccessControl(AccessList v) => Acl = v;
		}

		public class ApplicationInfo
		{
			public delegate bool ReadHandler(XmlReader reader, VirtualHost host, out Resource resource);
			public readonly Type Type;
			public readonly string ElementName;
			public readonly string Label;
			public readonly UnitState Mode;
			public readonly ReadHandler Handler;

			public ApplicationInfo(Type type, string elementName, string code, UnitState mode, ReadHandler handler)
			{
				Type = type;
				ElementName = elementName;
				Label = code;
				Mode = mode;
				Handler = handler;
			}
		}

		/// <summary>Calls a resource type's static TryParse(XmlReader, VirtualHost, out T).</summary>
		public class ParserBinding
		{
			public MethodInfo Method;

			public bool Read(XmlReader reader, VirtualHost host, out Resource resource)
			{
				object[] args = { reader, host, null };
				bool ok = (bool)Method.Invoke(null, args);
				resource = (Resource)args[2];
				return ok;
			}
		}

		public class CounterInfo
		{
			public readonly string Name;
			public readonly bool Required;
			public readonly UnitState Mode;

			public CounterInfo(string name, bool required, UnitState mode)
			{
				Name = name;
				Required = required;
				Mode = mode;
			}
		}

		public class EntryProjector
		{
			public static readonly EntryProjector Instance = new EntryProjector();
			public (string, string, bool, UnitState) Project(KeyValuePair<string, CounterInfo> e) => (e.Key, e.Value.Name, e.Value.Required, e.Value.Mode);
			public (string, string, bool, UnitState) ProjectValue(KeyValuePair<string, CounterInfo> e) => (e.Key, e.Value.Name, e.Value.Required, e.Value.Mode);
		}

		/// <summary>
		/// Yields the name of each child element of the element the reader is on, with the reader
		/// on that child; the caller consumes the child. Ends past the parent's end tag.
		/// </summary>
		public class ChildElementReader : IEnumerable<string>
		{
			private readonly XmlReader reader;

			public ChildElementReader(XmlReader reader) { this.reader = reader; }

			public IEnumerator<string> GetEnumerator()
			{
				if (reader.IsEmptyElement)
				{
					reader.Read();
					yield break;
				}
				ReadNode(reader);
				while (true)
				{
					if (reader.NodeType == XmlNodeType.Element)
						yield return reader.Name;
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						reader.Read();
						yield break;
					}
					else
						ReadNode(reader);
				}
			}

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		public struct ConfigSection
		{
			public AuthenticatorEntry Owner;
			public AccessFlags Primary;
			public AccessFlags Secondary;
		}

		public partial class AclRule
		{
			public string Value;
			public bool IsValid;
			public string[] Parts;
		}

		public class InvalidAclPathException : Exception
		{
			public InvalidAclPathException() : base("Invalid ACL path") { }
		}
		/// <summary>
		/// A tunnel: destination node and address, the origins that listen for it, and the clients
		/// and groups given a listener of their own. Enabled is status 1, disabled 3.
		/// </summary>
		public partial class Tunnel : AuthenticatorEntry, IConfigItem
		{
			public string Name;
			public VirtualHost Group;
			public EventKind State = EventKind.a;
			public string DestNode;
			public string DestAddress;
			public List<TunnelEntry> Origins = new List<TunnelEntry>();
			public List<Tuple<UserEntry, IPEndPoint>> Users = new List<Tuple<UserEntry, IPEndPoint>>();
			public List<Tuple<GroupEntry, IPEndPoint>> Groups = new List<Tuple<GroupEntry, IPEndPoint>>();
			private string groupName;
			private List<Tuple<string, bool, IPEndPoint>> members = new List<Tuple<string, bool, IPEndPoint>>();

			public string bth { get => Name; set => Name = value; }
			public ref VirtualHost bti => ref Group;
			public EventKind btj { get => State; set => State = value; }
			public string btk { get => DestNode; set => DestNode = value; }
			public string B { get => DestAddress; set => DestAddress = value; }
			public List<TunnelEntry> btl { get => Origins; set => Origins = value; }
			public AccessList Acl { get; set; }

			public static bool ReadTunnel(XmlReader reader, out Tunnel tunnel)
			{
				string name = reader.GetAttribute("name");
				if (string.IsNullOrEmpty(name))
				{
					reader.Skip();
					tunnel = null;
					return false;
				}
				Tunnel t = new Tunnel { Name = name.ToUpper(), State = ParseStatus(reader.GetAttribute("status")), groupName = reader.GetAttribute("group") };
				foreach (string child in ReadChildNames(reader))
				{
					IPEndPoint endPoint;
					switch (child)
					{
					case "acl":
						AccessList.A(reader, t);
						break;
					case "dest":
						t.DestNode = reader.GetAttribute("node")?.ToUpper();
						t.DestAddress = reader.GetAttribute("addr");
						reader.Skip();
						break;
					case "origin":
						if (reader.GetAttribute("node") != null && IPEndPoint.TryParse(reader.GetAttribute("addr") ?? "", out endPoint))
							t.Origins.Add(new TunnelEntry(reader.GetAttribute("node").ToUpper(), endPoint, reader.GetAttribute("filter")));
						reader.Skip();
						break;
					case "client":
						string user = reader.GetAttribute("user"), group = reader.GetAttribute("group");
						if ((user != null || group != null) && IPEndPoint.TryParse(reader.GetAttribute("defaultlisten") ?? "", out endPoint))
							t.members.Add(Tuple.Create(user ?? group, user == null, endPoint));
						reader.Skip();
						break;
					default:
						reader.Skip();
						break;
					}
				}
				tunnel = t;
				return true;
			}

			/// <summary>A tunnel naming a vhost that is not there is dropped; unknown clients are left out.</summary>
			public bool Resolve(ClusterManager manager)
			{
				if (!string.IsNullOrEmpty(groupName) && !manager.TryGetEntity(groupName, out Group))
					return false;
				foreach (var member in members)
					if (!member.Item2 && manager.TryGetOption(member.Item1, out UserEntry user))
						Users.Add(Tuple.Create(user, member.Item3));
					else if (member.Item2 && manager.TryGetTag(member.Item1, out GroupEntry group))
						Groups.Add(Tuple.Create(group, member.Item3));
				return true;
			}

			public void Write(ConfigWriter writer)
			{
				if (writer.CheckAccess(this, AccessFlags.a))
				{
					XmlWriter xw = writer.Writer;
					xw.WriteStartElement("tunnel");
					xw.WriteAttributeString("name", Name);
					bool details = writer.AllowsPrivileges(AccessFlags.a);
					if (details)
					{
						xw.WriteAttributeString("status", FormatStatus(State));
						if (Group != null)
							xw.WriteAttributeString("group", ((Item)Group).Name);
					}
					writer.WritePrivileges();
					if (details)
					{
						WriteAcl(xw, this);
						xw.WriteStartElement("dest");
						xw.WriteAttributeString("node", DestNode);
						xw.WriteAttributeString("addr", DestAddress);
						xw.WriteEndElement();
						foreach (TunnelEntry origin in Origins)
						{
							xw.WriteStartElement("origin");
							xw.WriteAttributeString("node", origin.Address);
							xw.WriteAttributeString("addr", origin.EndPoint.ToString());
							if (!string.IsNullOrEmpty(origin.VirtualHostName))
								xw.WriteAttributeString("filter", origin.VirtualHostName);
							xw.WriteEndElement();
						}
						foreach (var user in Users)
						{
							xw.WriteStartElement("client");
							xw.WriteAttributeString("user", user.Item1.Name);
							xw.WriteAttributeString("defaultlisten", user.Item2.ToString());
							xw.WriteEndElement();
						}
						foreach (var group in Groups)
						{
							xw.WriteStartElement("client");
							xw.WriteAttributeString("group", group.Item1.Name);
							xw.WriteAttributeString("defaultlisten", group.Item2.ToString());
							xw.WriteEndElement();
						}
					}
					xw.WriteEndElement();
				}
				writer.PopNode();
			}
		}

		public partial class TunnelEntry
		{
			/// <summary>Reads "node/address:port[/filter]"; throws on anything else.</summary>
			public static TunnelEntry A(string text)
			{
				string[] parts = text.Split('/');
				if (parts.Length < 2 || parts.Length > 3 || parts[0].Length == 0)
					throw new FormatException("Invalid tunnel origin " + text);
				return new TunnelEntry(parts[0].ToUpper(), IPEndPoint.Parse(parts[1]), parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null);
			}
		}

		/// <summary>A remote client: user name, password verifier text, session limit.</summary>
		public partial class UserEntry : AuthenticatorEntry, IConfigItem
		{
			public string Name;
			public string Password;
			public string Description;
			public int MaxSessions = -1;
			public EventKind State;

			public string NormalizedUser => Name.ToLower();
			public AccessList Acl { get; set; }

			public static bool ReadClient(XmlReader reader, out UserEntry user)
			{
				string name = reader.GetAttribute("user");
				user = string.IsNullOrEmpty(name) ? null : new UserEntry { Name = name, Password = reader.GetAttribute("pass"), Description = reader.GetAttribute("desc"), State = ParseStatus(reader.GetAttribute("status")) };
				if (user != null && int.TryParse(reader.GetAttribute("max-sessions"), out int max))
					user.MaxSessions = max;
				foreach (string child in ReadChildNames(reader))
					if (child == "acl" && user != null)
						AccessList.A(reader, user);
					else
						reader.Skip();
				return user != null;
			}

			public bool Resolve(ClusterManager manager) => true;

			public void Write(ConfigWriter writer)
			{
				if (writer.CheckAccess(this, AccessFlags.a))
				{
					XmlWriter xw = writer.Writer;
					xw.WriteStartElement("client");
					xw.WriteAttributeString("user", Name);
					if (writer.AllowsPrivileges(AccessFlags.a))
					{
						if (Password != null)
							xw.WriteAttributeString("pass", writer.AllowsPrivileges(AccessFlags.B) ? Password : "");
						if (Description != null)
							xw.WriteAttributeString("desc", Description);
						if (MaxSessions >= 0)
							xw.WriteAttributeString("max-sessions", MaxSessions.ToString());
						if (State != EventKind.a)
							xw.WriteAttributeString("status", FormatStatus(State));
					}
					writer.WritePrivileges();
					if (writer.AllowsPrivileges(AccessFlags.a))
						WriteAcl(xw, this);
					xw.WriteEndElement();
				}
				writer.PopNode();
			}
		}

		/// <summary>A group of remote clients; its members element lists user names.</summary>
		public partial class GroupEntry : AuthenticatorEntry, IConfigItem
		{
			public string Name;
			public string Description;
			public List<UserEntry> Members = new List<UserEntry>();
			private string[] memberNames = new string[0];

			public AccessList Acl { get; set; }

			public static bool ReadGroup(XmlReader reader, out GroupEntry group)
			{
				string name = reader.GetAttribute("name");
				group = string.IsNullOrEmpty(name) ? null : new GroupEntry { Name = name.ToUpper(), Description = reader.GetAttribute("desc") };
				foreach (string child in ReadChildNames(reader))
					if (group != null && child == "acl")
						AccessList.A(reader, group);
					else if (group != null && child == "members")
						group.memberNames = ReadTextContent(reader).Split(',');
					else
						reader.Skip();
				return group != null;
			}

			/// <summary>Members that are not clients are left out.</summary>
			public bool Resolve(ClusterManager manager)
			{
				foreach (string name in memberNames)
					if (manager.TryGetOption(name.Trim(), out UserEntry user) && !Members.Contains(user))
						Members.Add(user);
				return true;
			}

			public void Write(ConfigWriter writer)
			{
				if (writer.CheckAccess(this, AccessFlags.a))
				{
					XmlWriter xw = writer.Writer;
					xw.WriteStartElement("group");
					xw.WriteAttributeString("name", Name);
					if (Description != null && writer.AllowsPrivileges(AccessFlags.a))
						xw.WriteAttributeString("desc", Description);
					writer.WritePrivileges();
					if (writer.AllowsPrivileges(AccessFlags.a))
					{
						WriteAcl(xw, this);
						xw.WriteElementString("members", string.Join(",", Members.ConvertAll(m => m.Name)));
					}
					xw.WriteEndElement();
				}
				writer.PopNode();
			}
		}

		/// <summary>A boosted SQL availability group, kept as the element it was read from.</summary>
		public class SqlAgConfig : AuthenticatorEntry, IConfigItem
		{
			public string Name;
			private XmlElement element;

			public AccessList Acl { get; set; }

			public static bool ReadSqlAg(XmlReader reader, out SqlAgConfig sqlag)
			{
				XmlElement element = (XmlElement)new XmlDocument().ReadNode(reader);
				sqlag = string.IsNullOrEmpty(element.GetAttribute("name")) ? null : new SqlAgConfig { Name = element.GetAttribute("name").ToUpper(), element = element };
				XmlElement aclElement = element["acl"];
				if (sqlag != null && aclElement != null)
				{
					using (XmlReader aclReader = new XmlNodeReader(aclElement))
					{
						aclReader.MoveToContent();
						AccessList.A(aclReader, sqlag);
					}
					element.RemoveChild(aclElement);
				}
				return sqlag != null;
			}

			public bool Resolve(ClusterManager manager) => true;

			public void Write(ConfigWriter writer)
			{
				if (writer.CheckAccess(this, AccessFlags.a))
				{
					XmlWriter xw = writer.Writer;
					xw.WriteStartElement("sqlag");
					xw.WriteAttributeString("name", Name);
					bool details = writer.AllowsPrivileges(AccessFlags.a);
					if (details)
						foreach (XmlAttribute attribute in element.Attributes)
							if (attribute.Name != "name" && attribute.Name != "privs")
								xw.WriteAttributeString(attribute.Name, attribute.Value);
					writer.WritePrivileges();
					if (details)
					{
						WriteAcl(xw, this);
						foreach (XmlNode node in element.ChildNodes)
							node.WriteTo(xw);
					}
					xw.WriteEndElement();
				}
				writer.PopNode();
			}
		}
	}
}
