using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using Cluster;
using Policy;

namespace ClusterManagement
{
	/// <summary>
	/// The names ClusterClientHandler calls the remote clients, their groups and the tunnels'
	/// client listeners by.
	/// </summary>
	public partial class ClusterManager : AuthenticatorEntry
	{
		public bool A(string name, out UserEntry user) => TryGetOption(name, out user);
		public bool A(string name, out GroupEntry group) => TryGetTag(name, out group);
		public IEnumerable<GroupEntry> J() => Tags();
		/// <summary>The remote clients configured.</summary>
		public int i() => Options().Count();
		public static bool c(string name) => IsValidName(name);
		public void E(XmlWriter writer, CommandContext context) => SaveClients(writer, context);

		public partial class UserEntry
		{
			public bool a() => State != EventKind.Disabled;
			public string b => NormalizedUser;
			public string btp => Name;
			public string btq => Password;
			public int btr => MaxSessions;
		}

		public partial class GroupEntry
		{
			public string btt { get => Name; set => Name = value; }
			public List<UserEntry> btu => Members;
		}

		public partial class Tunnel
		{
			public bool a() => State != EventKind.Disabled;
			public List<Tuple<UserEntry, IPEndPoint>> btm => Users;
			public List<Tuple<GroupEntry, IPEndPoint>> btn => Groups;
		}
	}
}
