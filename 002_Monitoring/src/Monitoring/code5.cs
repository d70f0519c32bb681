/*********************************************************************************/

using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Linq;
using N = Policy.AuthenticatorEntry;
using AccessRule = Policy.AccessEntry;
using AccessRuleSet = Policy.AccessList;
using Principal = Monitoring.Principal;

namespace Policy
{
	public partial class AccessEntry
	{
		/// <summary>
		/// Computed once in the constructor; this is possible because every field that feeds the
		/// hash is readonly.
		/// </summary>
		private int cachedHash;

		public readonly string PrincipalName;				// id of user or group
		public readonly L Privileges;				// permissions allowed or denied
		public readonly bool IsGroup;		// false - user id, true - group name
		public readonly bool IsDeny;			// false - allow, true - deny
		public readonly bool AppliesToSelf;				// false - subtree only, true - applies to the node itself
		public readonly bool Inherits;			// node type - false - single node, true - node and tree below
		
		private static string[] privilegeNames;		// Lookup of all possible privilege strings

		/// <summary>
		/// An entry counts only if it names a principal or is a user entry (a nameless group entry
		/// never counts), applies to the node or the subtree, and has privileges other than L.A;
		/// AccessList drops all other entries.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public bool IsEffective() {
			return (!String.IsNullOrEmpty(this.PrincipalName) || !this.IsGroup) && (!!this.Inherits || this.AppliesToSelf) && 
				(L.A != this.Privileges);
		}

		/// <summary>
		/// The constructor turns an empty name into null, so a user entry built with "" matches
		/// every user name.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public bool IsWildcard() {
			return this.PrincipalName == null;
		}

		#region Constructors
		/// <summary>
		/// Both constructors end here, so cachedHash is always set from the final field values.
		/// </summary>
		public AccessEntry(string principalName,bool isGroup,L privileges,bool isDeny,bool appliesToSelf,bool inherits) {
			// convert empty name to null
			this.PrincipalName = String.IsNullOrEmpty(principalName) ? null : principalName;
			this.IsGroup = isGroup;
			this.Privileges = privileges;
			this.IsDeny = isDeny;
			this.AppliesToSelf = appliesToSelf;
			this.Inherits = inherits;
			this.cachedHash = this.ComputeHashCode();
		}

		/// <summary>
		/// Unknown privilege words in privs are ignored silently by ParsePrivileges instead of
		/// failing construction.
		/// </summary>
		public AccessEntry(string principalName,bool isGroup,string privs,bool deny,bool appliesToSelf,bool inherits) :
			this(principalName,isGroup,AccessRule.ParsePrivileges(privs),deny,appliesToSelf,inherits) {}
	#endregion

	#region Instance Methods

		/// <summary>
		/// All six fields must match; PrincipalName uses the string == operator, which is
		/// case-sensitive, whereas MatchesPrincipal compares names ignoring case.
		/// </summary>
		public override bool Equals(object obj)
		{
			AccessRule other = obj as AccessRule;
			if (other==null || other.PrincipalName!=PrincipalName || other.Privileges!=Privileges || other.IsGroup!=IsGroup || other.IsDeny!=IsDeny || other.AppliesToSelf!=AppliesToSelf || other.Inherits!=Inherits)
				return false;
			return true;
		}

		public override int GetHashCode()
		{
			return cachedHash;
		}

		/// <summary>
		/// A plain sum of the field contributions, so equal entries always get equal hashes, while
		/// unequal entries may collide.
		/// </summary>
		private int ComputeHashCode() {
			return (this.PrincipalName == null ? 0 : this.PrincipalName.GetHashCode()) +
				(int)this.Privileges +
			(this.IsGroup ? 4242 : 0) +
			(this.IsDeny ? 3344 : 0) +
					(this.AppliesToSelf ? 6654 : 0) +
				(this.Inherits ? 1356 : 0);
		}

		/// <summary>
		/// Case-insensitive: "allow" or "a" gives deny false, "deny" or "d" gives deny true; any
		/// other text returns false with deny false, and a null string throws on ToLower.
		/// </summary>
		public static bool TryParseAccess(string privs,out bool deny)
		{
			switch (privs.ToLower())
			{
			case "allow":
			case "a":
				deny = false;
				return true;
			case "deny":
			case "d":
				deny = true;
				return true;
			}
			deny = false;
			return false;
		}

		/// <summary>
		/// "t" or "subtreeonly" means subtree only; "i", "inherit", "y", "yes" and "" mean node
		/// plus subtree; "n", "no" and any unrecognised value mean node only.
		/// </summary>
		public static void ParseInheritFlags(string value,out bool inherits,out bool appliesToSelf)
		{
			switch (value.ToLower())
			{
			case "t":
			case "subtreeonly":
				inherits = true;
				appliesToSelf = false;
				break;
			case "i":
			case "inherit":
			case "y":
			case "yes":
			case "":
				// N.B. Empty "" is for legacy permissions --- default is INHERIT.
				inherits = true;
				appliesToSelf = true;
				break;
			case "n":
			case "no":
			default:
				inherits = false;
				appliesToSelf = true;
				break;
			}
		}

		/// <summary>
		/// Splits on commas without trimming, so "r, w" sets only the read flag because " w"
		/// matches no case; unknown words are skipped, and "" yields a result with no flags set.
		/// </summary>
		public static L ParsePrivileges(string privs)
		{
			L result = 0;

			string[] parts = privs.ToLower().Split(',');
			foreach (string part in parts)
			{
				switch (part)
				{
				case "r":
				case "read":
					result = result | L.a;
					break;
				case "s":
				case "readsensitive":
					result = result | L.B;
					break;
				case "c":
				case "control":
					result = result | L.b;
					break;
				case "e":
				case "edit":
					result = result | L.C;
					break;
				case "w":
				case "write":
					result = result | L.D;
					break;
				case "f":
				case "full":
					result = result | L.c;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Unlike ParsePrivileges, any unknown word, including the empty part in "r,,w" or a plain
		/// "", makes parsing fail and sets ps to L.A.
		/// </summary>
		public static bool TryParsePrivileges(string privs,out L ps)
		{
			L result = 0;

			string[] parts = privs.ToLower().Split(',');
			foreach (string part in parts)
				switch (part)
				{
				case "r":
				case "read":
					result = result | L.a;
					break;
				case "s":
				case "readsensitive":
					result = result | L.B;
					break;
				case "c":
				case "control":
					result = result | L.b;
					break;
				case "e":
				case "edit":
					result = result | L.C;
					break;
				case "w":
				case "write":
					result = result | L.D;
					break;
				case "f":
				case "full":
					result = result | L.c;
					break;
				default:
					ps = L.A;
					return false;
				}
			ps = result;
			return true;
		}

		/// <summary>
		/// Adds the name only when all bits of flag are still in remaining, then clears them, so a
		/// flag whose bits an earlier call already consumed is not listed again.
		/// </summary>
		static private void AppendPrivilege(L flag,string name,List<string> names,ref L remaining)
		{
			if ((remaining & flag) == flag)
			{
				names.Add(name);
				remaining &= ~flag;
			}
		}
	
		// Obtain string display of permissions bits.
		// Need to combine diplay in a useful way when more than one (or none) bit is set.
		static private string BuildPrivilegeString(L privileges)
		{
			// Example: a value holding L.D and L.a gives "w,r", since "w" is checked before "r".
			List<string> names = new List<string>();

			// Defined order of privilege display is F,W,R,S,C,E.
			AppendPrivilege(L.c,"f",names,ref privileges);
			AppendPrivilege(L.D,"w",names,ref privileges);
			AppendPrivilege(L.a,"r",names,ref privileges);
			AppendPrivilege(L.B,"s",names,ref privileges);
			AppendPrivilege(L.b,"c",names,ref privileges);
			AppendPrivilege(L.C,"e",names,ref privileges);

			return String.Join(",",names);
		}

		/// <summary>
		/// Precomputes display strings for the 16 values 0 to 15, so GetPrivilegeString only
		/// indexes an array.
		/// </summary>
		static AccessEntry()
		{
			privilegeNames = new string[16];
			for (int i = 0; i <= 15; ++i)
				privilegeNames[i] = BuildPrivilegeString((L)i);
		}

		/// <summary>
		/// Values outside 0 to 15 give "" rather than a partial list.
		/// </summary>
		public static string GetPrivilegeString(L privileges)
		{
			if ((int)privileges >= 0 && (int)privileges <= 15)
				return privilegeNames[(int)privileges];
			return "";
		}

		/// <summary>
		/// Expects access:type:id:privs with an optional fifth inherit part, where id and privs
		/// must be non-empty; "d:g:ops:w:n" yields a deny entry for group ops with write privileges
		/// that applies to the node only. Any parts after the fifth are ignored.
		/// </summary>
		public static bool TryParse(string text,out AccessRule rule)
		{
			string[] parts = text.Split(':');
			if (parts.Length < 4 ||
				String.IsNullOrEmpty(parts[2]) ||
				String.IsNullOrEmpty(parts[3]))
			{
				rule = null;
				return false;
			}

			bool deny;
			bool inherits = true;					// default for inherit is yes
			bool appliesToSelf = true;
			
			string id = parts[2];

			if (!AccessRule.TryParseAccess(parts[0],out deny))
			{
				rule = null;
				return false;
			}

			bool isGroup;
			switch (parts[1].ToLower())
			{
			case "user":
			case "u":
				isGroup = false;
				break;
			case "group":
			case "g":
				isGroup = true;
				break;
			default:
				rule = null;
				return false;
			}

			// Without a fifth part the entry keeps the defaults, inheriting and applying to the
			// node itself.
			if (parts.Length > 4)
				AccessRule.ParseInheritFlags(parts[4],out inherits,out appliesToSelf);

			rule = new AccessRule(id,isGroup,parts[3],deny,appliesToSelf,inherits);
			return true;
		}
		#endregion

		/// <summary>
		/// Produces the colon format read by TryParse: the suffix is empty for node-plus-subtree,
		/// ":t" for subtree only and ":n" for node only, so a deny of L.D for group ops on the
		/// subtree only prints "d:g:ops:w:t".
		/// </summary>
		public override string ToString() {
			return String.Format("{0}:{1}:{2}:{3}{4}",
				this.IsDeny ? "d":"a",
				this.IsGroup ? "g" : "u",
				this.PrincipalName == null ? "" : this.PrincipalName,
				AccessRule.GetPrivilegeString(this.Privileges),
				this.Inherits ? (this.AppliesToSelf ? "" : ":t") : ":n");
		}

		#region Permission Check Methods
		/// <summary>
		/// Exact lookup: the kind must match, a null id matches only the wildcard entry, and other
		/// ids compare ignoring case.
		/// </summary>
		public bool MatchesPrincipal(string id,bool isGroup)
		{
			if (isGroup != this.IsGroup)
				return false;
			
			if (id == null)
				return this.IsWildcard();

			return id.Equals(this.PrincipalName,StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Looser than MatchesPrincipal: a wildcard entry of the same kind matches any id, null
		/// included.
		/// </summary>
		public bool MatchesWithWildcard(string id,bool grp)
		{
			if (grp != IsGroup)
				return false;
			if (IsWildcard() || (id != null && id.Equals(this.PrincipalName,StringComparison.OrdinalIgnoreCase)))
				return true;
			return false;
		}

		/// <summary>
		/// User entries match the wildcard or the principal's name ignoring case; group entries
		/// need the principal to have groups at all.
		/// </summary>
		public bool AppliesTo(Principal principal)
		{
			if (IsGroup)
			{
				if (principal.GroupNames == null)
					return false;
				// GroupLookup holds lowercased names, so the entry name is lowercased before the
				// lookup to make the test case-insensitive.
				return principal.GroupLookup.Contains(this.PrincipalName.ToLower());
			}

			return IsWildcard() || this.PrincipalName.Equals(principal.Name,StringComparison.OrdinalIgnoreCase);
		}
		#endregion
	}

	public partial class AccessList
	{
		/// <summary>
		/// Order-independent sum of rule hashes, used only as a quick first check in Equals.
		/// </summary>
		private int hash;
		public readonly AccessRule[] Rules;

		/// <summary>
		/// Only effective entries are kept; with sorted true all denies come before all allows,
		/// each group keeping its input order, and a null rules argument gives an empty array, so
		/// Rules is never null afterwards.
		/// </summary>
		public AccessList(IEnumerable<AccessRule> rules,bool sorted = true) {
			if (rules!=null)
			{
				List<AccessRule> effective = new List<AccessRule>();
				if (sorted) //sorted, denies first
				{
					foreach (AccessRule deny in rules)
						if (deny.IsDeny && deny.IsEffective())
							effective.Add(deny);
					foreach (AccessRule allow in rules)
						if (!allow.IsDeny && allow.IsEffective())
							effective.Add(allow);
				}
				else //unsorted
				{
					foreach (AccessRule rule in rules) 
						if (rule.IsEffective())
							effective.Add(rule);
				}
				this.Rules = effective.ToArray();
			}
			else
				this.Rules = new AccessRule[0] {};

			// Example: rules hashing to 3 and 5 give 8 in either order.
			int hashCode = 0;
			foreach (AccessRule rule in this.Rules)
				hashCode += rule.GetHashCode();
			this.hash = hashCode;
		}

		/// <summary>
		/// Lists with the same rules in a different order share the summed hash but still compare
		/// unequal, because the rules are then compared position by position.
		/// </summary>
		public override bool Equals(object obj) {
			AccessRuleSet other = obj as AccessRuleSet;
			if (other != null && other.hash == this.hash &&
				(((other.Rules != null) || (this.Rules == null)) && ((other.Rules == null) || (this.Rules != null && this.Rules.Length == other.Rules.Length))))
			{
				if (this.Rules != null)
				{
					for (int i = 0; i < this.Rules.Length; ++i)
						if ((this.Rules[i] == null && other.Rules[i] != null) ||
							(this.Rules[i] != null && !this.Rules[i].Equals(other.Rules[i])))
							return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Order-dependent shift-and-add: hashes 3 then 5 give (0&lt;&lt;1)+3 = 3 and then
		/// (3&lt;&lt;1)+5 = 11.
		/// </summary>
		public override int GetHashCode() {
			int result = 0;
			if (this.Rules != null)
			{
				foreach (AccessRule rule in this.Rules)
					result = (result << 1) + rule.GetHashCode();
			}
			return result;
		}

			/// <summary>
			/// Joins the rule strings with '|', the separator TryParse splits on; an empty list
			/// gives "".
			/// </summary>
			public override string ToString() {
				StringBuilder text = new StringBuilder();
				bool first = true;
				foreach (AccessRule rule in this.Rules) {
					if (!first)
						text.Append('|');
					text.Append(rule.ToString());
					first = false;
				}
				return text.ToString();
			}

		/// <summary>
		/// Null or empty text gives an empty list and true; a single malformed part, including an
		/// empty one from "||", fails the whole parse with a null set.
		/// </summary>
		public static bool TryParse(string text,out AccessRuleSet set) {
			List<AccessRule> rules = new List<AccessRule>();
			if (!String.IsNullOrEmpty(text)) {
				string[] parts = text.Split('|');
				foreach (string part in parts) {
					AccessRule rule;
					if (!AccessRule.TryParse(part,out rule)) {
						set = null;
						return false;
					}
					rules.Add(rule);
				}
			}

			// sorted is false so the written order is kept, although non-effective entries are
			// still dropped.
			set = new AccessRuleSet(rules,false);
			return true;
		}

		/// <summary>
		/// Children that are not elements, or whose names are not allow/deny (case-insensitive),
		/// are skipped without failing, and this method always returns true.
		/// </summary>
		public static bool TryParseXmlElement(XmlElement parent,out AccessRuleSet set) {
			List<AccessRule> rules = new List<AccessRule>();
			foreach (XmlNode node in parent.ChildNodes) {
				XmlElement element = node as XmlElement;
				if (element == null)
					continue;

				bool deny;
				if (!AccessRule.TryParseAccess(element.Name,out deny))
					continue;

				string privs = element.GetAttribute("privs");

				bool appliesToSelf = true;
				bool inherits = true;					// default for inherit is yes

				if (element.HasAttribute("inherit"))
					AccessRule.ParseInheritFlags(element.GetAttribute("inherit").ToLower(),out inherits,out appliesToSelf);

				// An id attribute makes a user entry even when empty, which becomes the wildcard;
				// a group attribute counts only when non-empty, and id wins when both are present.
				if (element.HasAttribute("id"))
				{
					rules.Add(new AccessRule(element.GetAttribute("id"),false,privs,deny,appliesToSelf,inherits));
				}
				else if (element.HasAttribute("group") &&
					!String.IsNullOrEmpty(element.GetAttribute("group")))
				{
					rules.Add(new AccessRule(element.GetAttribute("group"),true,privs,deny,appliesToSelf,inherits));
				}
				else
				{
					continue;
				}
			}

			// No usable children gives a null set with true, so callers must treat a null set as
			// no list rather than as an error.
			if (rules.Count == 0)
			{
				set = null;
				return true;
			}

			AccessRuleSet result = new AccessRuleSet(rules.ToArray(),false);
			set = result;
			return true;
		}

		/// <summary>
		/// Consumes the whole element the reader sits on, children included, and leaves the reader
		/// on the node that follows it; it applies the same attribute rules as TryParseXmlElement.
		/// </summary>
		public static bool TryParseXmlReader(XmlReader reader,out AccessRuleSet set) {
			List<AccessRule> rules = new List<AccessRule>();
			
			if (reader.NodeType != XmlNodeType.Element)
				throw new ArgumentException("XmlReader not positioned on an Element");

			// For an empty element there are no children, and the final Read alone steps past it.
			if (!reader.IsEmptyElement)	// <obj />
			{
				// current position is start element, doesn't matter
				int depth = reader.Depth+1;
				// Children sit one level deeper; the loop ends on this element's own end tag.
				reader.Read();	//move to next element after start element
				
				while (reader.NodeType != XmlNodeType.EndElement)
				{
					Trace.Assert(reader.Depth == depth);
					// Whitespace, comments and other non-element nodes are stepped over one at a
					// time.
					if (reader.NodeType != XmlNodeType.Element)
					{
						reader.Read();
						continue;
					}

					bool deny;
					if (AccessRule.TryParseAccess(reader.Name,out deny))
					{
						string privs = reader.GetAttribute("privs");

						bool appliesToSelf = true;
						bool inherits = true;					// default for inherit is yes

						string value = reader.GetAttribute("inherit");
						if (value != null)
							AccessRule.ParseInheritFlags(value.ToLower(),out inherits,out appliesToSelf);

						value = reader.GetAttribute("id");
						if (value != null)
							rules.Add(new AccessRule(value,false,privs,deny,appliesToSelf,inherits));
						else
						{
							value = reader.GetAttribute("group");
							if (!String.IsNullOrEmpty(value))
								rules.Add(new AccessRule(value,true,privs,deny,appliesToSelf,inherits));
						}
					}
					// Skip moves past the element and any subtree it has, so the next pass starts
					// at the next sibling or the end tag.
					reader.Skip();   // skip any child nodes of the current element
				}
			}
			// Runs in both cases, so the reader never stays on this element.
			reader.Read();   // move past this final end element to whatever is next

			if (rules.Count == 0)
			{
				set = null;
				return true;
			}

			AccessRuleSet result = new AccessRuleSet(rules.ToArray(),false);
			set = result;
			return true;
		}

		/// <summary>
		/// Writes the XML shape the two TryParseXml methods read back: a nameless group gets no
		/// name attribute, and inherit is omitted for the default node-plus-subtree case.
		/// </summary>
		public void WriteXml(XmlWriter writer) {
			foreach (AccessRule rule in this.Rules) {
				writer.WriteStartElement(rule.IsDeny ? "deny" : "allow");
				if (!rule.IsGroup || !String.IsNullOrEmpty(rule.PrincipalName))
					writer.WriteAttributeString(rule.IsGroup ? "group" : "id",rule.PrincipalName);
				writer.WriteAttributeString("privs",AccessRule.GetPrivilegeString(rule.Privileges));
				if (!rule.Inherits || !rule.AppliesToSelf)
					writer.WriteAttributeString("inherit",rule.Inherits ? (rule.AppliesToSelf ? "" : "t") : "n");
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Rewrites the children of parent only when they differ from Rules, and returns whether it
		/// did.
		/// </summary>
		public bool SyncXml(XmlElement parent) {
			int index = 0;
			bool changed = false;
			foreach (XmlNode node in parent.ChildNodes) {
				XmlElement element = node as XmlElement;
				bool deny;
				bool entryIsGrp = false;
				// Only allow/deny elements with a privs attribute and either an id or a non-empty
				// group take part in the comparison; all other children are ignored here.
				if (element == null || !AccessRule.TryParseAccess(element.Name,out deny) || !element.HasAttribute("privs"))
					continue;

				string id;
				if (element.HasAttribute("id")) {
					if (String.IsNullOrEmpty(id = element.GetAttribute("id")))
						id = null;
				}
				else if (element.HasAttribute("group") && !String.IsNullOrEmpty(id = element.GetAttribute("group")))
					entryIsGrp = true;
				else
					continue;

				L privileges = AccessRule.ParsePrivileges(element.GetAttribute("privs"));
				// More matching XML elements than rules counts as a change.
				if (this.Rules.Length <= index) {
					changed = true;
					break;
				}

				AccessRule rule = this.Rules[index++];
				// The comparison covers the deny flag, the privileges and the principal only.
				if (rule.IsDeny != deny || rule.Privileges != privileges || !rule.MatchesPrincipal(id,entryIsGrp)) {
					changed = true;
					break;
				}
			}
			// Fewer XML elements than rules also counts as a change.
			if (index != this.Rules.Length)
				changed = true;

			if (changed) {
				// A rewrite removes every child, including ignored ones such as comments, and then
				// writes the rules in list order.
				while (parent.HasChildNodes)
					parent.RemoveChild(parent.FirstChild);
				foreach (AccessRule rule in this.Rules) {
					XmlElement child = parent.OwnerDocument.CreateElement(rule.IsDeny ? "deny" : "allow");
					if (!rule.IsGroup || !String.IsNullOrEmpty(rule.PrincipalName))
						child.SetAttribute(rule.IsGroup ? "group" : "id",rule.PrincipalName);
					child.SetAttribute("privs",AccessRule.GetPrivilegeString(rule.Privileges));
					if (!rule.Inherits || !rule.AppliesToSelf)
						child.SetAttribute("inherit",rule.Inherits ? (rule.AppliesToSelf ? "" : "t") : "n");
					parent.AppendChild(child);
				}
			}
			
			return changed;
		}

		/// <summary>
		/// Parses only when target.A() returns null, and then passes the result, which may be null,
		/// to target.A.
		/// </summary>
		public static void ApplyFromXmlElement(XmlElement element,N target) {
			AccessRuleSet parsed;
			if (target.A() == null && AccessRuleSet.TryParseXmlElement(element,out parsed))
				target.A(parsed);
		}

		/// <summary>
		/// Parses first, unlike ApplyFromXmlElement, because TryParseXmlReader must always consume
		/// the element to move the reader past it.
		/// </summary>
		public static void ApplyFromXmlReader(XmlReader reader,N target) {
			AccessRuleSet parsed;
			if (AccessRuleSet.TryParseXmlReader(reader,out parsed) && target.A() == null)
				target.A(parsed);
		}

		// Determine allowable permissions.
		public bool CollectGrants(Principal principal,bool inherited,ref L granted,ref L remaining) {
			
			// Rules are checked in list order, so the first rule to reach a privilege decides it:
			// an allow adds it to granted, a deny only removes it from remaining. With inherited
			// true the rule must inherit, otherwise it must apply to the node itself. Example:
			// remaining L.a|L.D, a deny of L.D leaves L.a with nothing granted; a later allow of
			// L.a|L.D then grants L.a, remaining drops to L.A, and the method returns true. It
			// returns false when the rules run out with privileges still undecided.
			foreach (AccessRule rule in this.Rules) {
				/* Apply rules that inherit */
				L matched = rule.Privileges & remaining;
				if ((!(inherited ? rule.Inherits : rule.AppliesToSelf) || matched == L.A) ||
					!rule.AppliesTo(principal))
					continue;
				/* Grant (immediately) all allow permissions, revoke all seen denies */
				if (!rule.IsDeny)
					granted |= matched;
				remaining = remaining & ~matched;
				/* If no more privs to check, either they were all allows (return true) or at least
						 one was denied (return false) */
				if (remaining == L.A)
					return true;
			}
			return false;
		}
			
		/// <summary>
		/// Same first-match rule as CollectGrants, but in one pass it decides the node's privileges
		/// and the subtree's separately, so one rule may decide different subsets of each; returns
		/// true only when both pending sets are exhausted.
		/// </summary>
		public bool CollectPrivileges(Principal principal,ref L selfGranted,ref L selfPending,ref L treeGranted,ref L treePending) {

			foreach (AccessRule rule in this.Rules) {

				L selfMatched = rule.Privileges & selfPending;
				L treeMatched = rule.Privileges & treePending;
				bool forSelf = rule.AppliesToSelf && selfMatched != L.A;
				bool forTree = rule.Inherits && treeMatched != L.A;

				if (!(forSelf || forTree) || !rule.AppliesTo(principal))
					continue;

				/* Apply rules for the node itself */
				if (forSelf)
				{
					if (!rule.IsDeny) 
						selfGranted |= selfMatched;
					selfPending &= ~selfMatched;
				}

				/* Apply rules for the tree below */
				if (forTree)
				{
					if (!rule.IsDeny)
						treeGranted |= treeMatched;
					treePending &= ~treeMatched;
				}
				if (treePending == 0 && selfPending == L.A)
					return true;
			}
			return false;
		}

	#region Permission Check Methods

		/// <summary>
		/// Returns the first entry in enumeration order that matches, wildcards included, or null
		/// when none matches.
		/// </summary>
		public static AccessRule FindEntry(string id,bool isGroup,IEnumerable<AccessRule> acl) {
			foreach (AccessRule rule in acl)
				if (rule.MatchesWithWildcard(id,isGroup))
					return rule;
			return null;
		}

		/// <summary>
		/// With a sorted list, denies are searched before allows.
		/// </summary>
		public AccessRule FindEntryByName(string id,bool isGroup)
		{
			return AccessRuleSet.FindEntry(id,isGroup,this.Rules);
		}

	#endregion
	}
}
namespace Monitoring
{
	/// <summary>
	/// Holds a principal's lowercased name and its deduplicated group names, both used by
	/// AccessEntry.AppliesTo.
	/// </summary>
	public class Principal
	{
		public readonly string Name;			// ID string, lowercased

		// empty array never stored as GroupNames
		public readonly string[] GroupNames;								// original group names
		public readonly HashSet<string> GroupLookup;														// set of GroupNames, lowercased

		/// <summary>
		/// A null id throws; null or empty group strings are skipped, and groups are compared
		/// ignoring case, with the first spelling kept in GroupNames.
		/// </summary>
		public Principal(string id,IEnumerable<string> groups) {
			if (id == null)
				throw new ArgumentNullException("id");

			this.Name = id.ToLower();
			// groups is enumerated twice, once by Any and once by the loop.
			if (groups != null && groups.Any()) {
				List<string> names = new List<string>();
				HashSet<string> lookup = new HashSet<string>();
				foreach (string group in groups)
					if (!String.IsNullOrEmpty(group))
					{
						if (lookup.Add(group.ToLower()))
							names.Add(group);
					}
				// If no usable group remains, GroupNames and GroupLookup both stay null.
				if (lookup.Count > 0)
				{
					this.GroupNames = names.ToArray();
					this.GroupLookup = lookup;
				}
			}
		}

		public override string ToString() {
			return this.Name;
		}

		/// <summary>
		/// Splits at the first colon only, so "g:ops:x" yields group "ops:x"; text without a colon,
		/// even "", is a user name. Only the exact prefixes "g" and "group" followed by a non-empty
		/// name are accepted; any other prefix fails.
		/// </summary>
		public static bool TryParseGroup(string text,out string name,out bool isGroup) {
			string[] parts = text.Split(new char[] {':'},2);
			if (parts.Length == 1) {
				name = text;
				isGroup = false;
				return true;
			}
			if (parts.Length == 2) {
				switch (parts[0])
				{
				case "g":
				case "group":
					if (String.IsNullOrEmpty(parts[1]))
						break;
					name = parts[1];
					isGroup = true;
					return true;
				}
			}
			name = null;
			isGroup = false;
			return false;
		}
	}
}
