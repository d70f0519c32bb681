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
        public bool GetOutcome(CommandContext context, ref AccessFlags selfGranted, ref AccessFlags selfPending, ref AccessFlags treeGranted, ref AccessFlags treePending) => CollectPrivileges(context, ref selfGranted, ref selfPending, ref treeGranted, ref treePending);
    }

    /// <summary>
    /// The names 004 calls on one access rule of 002 code5.cs (there AccessRule).
    /// </summary>
    public partial class AccessEntry
    {
        public static string a(AccessFlags privileges) => GetPrivilegeString(privileges);
        public static string Format(AccessFlags privileges) => GetPrivilegeString(privileges);
    }
}
