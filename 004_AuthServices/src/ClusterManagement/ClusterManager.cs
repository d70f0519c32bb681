/*
 * Holds the state of a partial ClusterManager, which is itself a Policy.AuthenticatorEntry: static
 * lookup tables shared by every instance, and per-instance dictionaries and settings.
 */
using Cluster;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ClusterManagement
{
	public partial class ClusterManager : Policy.AuthenticatorEntry
	{
		/// <summary>
		/// Being static readonly, the array reference can be set only in a static initializer or
		/// static constructor, but its elements stay writable.
		/// </summary>
		internal static readonly ConfigSetting[] DefaultConverters;

		private static readonly Dictionary<Type, Slot> TypeHandlers;

		/// <summary>
		/// Not readonly, so any code in the class can replace this shared value at any time.
		/// </summary>
		private static DefaultResource DefaultContext;

		private static readonly char[] SpecialChars;

		private Dictionary<string, VirtualHost> MemberCache;

		private Dictionary<string, Contact> FactoryRegistry;

		private Dictionary<PolicyKey, ResourceFilter> CreatorCache;

		private Dictionary<string, AuthenticatorConfig> AliasMap;

		public Dictionary<string, int> Intervals;

		public Dictionary<string, string> NameMappings;

		private Dictionary<string, Tunnel> ValidatorMap;

		private Dictionary<string, Policy.AddressFilter> ResolverMap;

		private Dictionary<string, UserEntry> ConstructorMap;

		private Dictionary<string, GroupEntry> ParserMap;

		public List<WitnessConfig> Entries;

		public C.ConnectionFactory Connector;

		public SerializationContext Context;

		private Dictionary<string, SqlAgConfig> WriterMap;

		private Policy.AuthenticatorEntry[] Slots;

		public ulong Revision;

		/// <summary>
		/// The debugger hides this field from its variable windows; code can still read it.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Policy.AccessList accessList;

		/// <summary>
		/// Each rule is a tuple of two strings, a flag and a UnitState.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly IEnumerable<(string, string, bool, UnitState)> MappingRules;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly IEnumerable<(string, string, bool, UnitState)> ExtraRules;

		/// <summary>
		/// These static tables are not readonly, so any of them can be swapped out whole.
		/// </summary>
		private static Dictionary<string, ApplicationInfo> TypeByName;

		private static Dictionary<string, ApplicationInfo> TypeByAlias;

		private static Dictionary<UnitState, ApplicationInfo> TypeByKind;

		private static Dictionary<Type, ApplicationInfo> TypeByClrType;

		private static Dictionary<string, CounterInfo> SettingsByName;

		private static Dictionary<string, CounterInfo> SettingsByAlias;
	}
}
