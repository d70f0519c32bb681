using System.Xml;

namespace Policy
{
    /// <summary>
    /// The names 004 calls on the access list of 002 code5.cs (there AccessRuleSet).
    /// </summary>
    public partial class AccessList
    {
        public static bool TryRead(XmlReader reader, out AccessList set) => TryParseXmlReader(reader, out set);
        public static void A(XmlReader reader, AuthenticatorEntry target) => ApplyFromXmlReader(reader, target);
        public static void ParseAcl(XmlReader reader, AuthenticatorEntry target) => ApplyFromXmlReader(reader, target);
        public void A(XmlWriter writer) => WriteXml(writer);
        public bool Evaluate(CommandContext context, bool inherited, ref AccessFlags granted, ref AccessFlags requested) => CollectGrants(context, inherited, ref granted, ref requested);
        public AccessEntry[] wo => Rules;
        public static bool A(string text, out AccessList set) => TryParse(text, out set);
        public bool A(XmlElement parent) => SyncXml(parent);
        public bool GetOutcome(CommandContext context, ref AccessFlags selfGranted, ref AccessFlags selfPending, ref AccessFlags treeGranted, ref AccessFlags treePending) => CollectPrivileges(context, ref selfGranted, ref selfPending, ref treeGranted, ref treePending);
    }

    /// <summary>
    /// The names 004 calls on one access rule of 002 code5.cs (there AccessRule).
    /// </summary>
    public partial class AccessEntry
    {
        public static string a(AccessFlags privileges) => GetPrivilegeString(privileges);
        public static string Format(AccessFlags privileges) => GetPrivilegeString(privileges);
        public static bool A(string privileges, out AccessFlags flags) => TryParsePrivileges(privileges, out flags);
        public string wg => PrincipalName;
        public bool wi => IsGroup;
        public AccessFlags wh => Privileges;
        public bool wj => IsDeny;
        public bool wk => AppliesToSelf;
        public bool b => Inherits;
        public bool A(string principal, bool isGroup) => MatchesPrincipal(principal, isGroup);
    }
}
