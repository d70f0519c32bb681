/*
 * Loads a cluster configuration from XML into keyed in-memory collections and writes it back out,
 * section by section, limited by what each caller may see. ReadConfig walks the root's child
 * sections once each and builds items through their own reader methods. It keeps the first item
 * per name, mostly upper-cased, and afterwards asks each kept item to resolve itself against this
 * manager, removing those that fail. The Save methods create a fresh ConfigWriter for one caller
 * and emit either the whole tree through WriteServer or a single section or item. They end with
 * AssertRoot, so each privilege check made while writing is balanced by a PopNode. Nested types
 * carry policy data: PolicyKey identifies a policy, ResourceFilter holds one policy with its
 * actions, extra attributes and filters, and NameValue holds one action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace ClusterManagement
{
    /// <summary>主ログモニタページコンフィグデータを保持する</summary>
    public partial class ClusterManager : Policy.AuthenticatorEntry
    {
        /// <summary>認証器を取得する</summary>
        public bool FindAuthenticator(string name, out AuthenticatorConfig authenticator)
        {
            // Authenticators are added under their upper-cased name, so upper-casing the query
            // makes the lookup ignore case; "ldap" finds an entry read as "Ldap". A null name
            // throws before the lookup.
            return AliasMap.TryGetValue(name.ToUpper(), out authenticator);
        }

        /// <summary>SQLAGを列挙する</summary>
        public IEnumerable<SqlAgConfig> SqlagEntries()
        {
            return WriterMap.Values;
        }

        /// <summary>SQLAGの個数</summary>
        public int SqlagCount()
        {
            return WriterMap.Count;
        }

        /// <summary>SQLAGを取得する</summary>
        public bool FindSqlag(string name, out SqlAgConfig sqlag)
        {
            // Same rule as FindAuthenticator: ReadConfig adds entries under sqlag.Name.ToUpper(),
            // so "ag1" and "AG1" name the same entry.
            return WriterMap.TryGetValue(name.ToUpper(), out sqlag);
        }

        /// <summary>コンテナ状態から識別値に変換する</summary>
        private static Cluster.EventKind ParseStatus(string text)
        {
            // Null or empty text maps to EventKind.a, while any other unknown text falls through
            // to EventKind.A, so a missing state and an unrecognised one stay distinguishable.
            if (string.IsNullOrEmpty(text))
                return Cluster.EventKind.a;
            // Matching runs on the lower-cased text, so "DOWN", "Down" and "down" all give
            // EventKind.c.
            switch (text.ToLower())
            {
            case "active":
                return Cluster.EventKind.B;
            case "disabled":
                return Cluster.EventKind.b;
            case "down":
                return Cluster.EventKind.c;
            case "frozen":
                return Cluster.EventKind.C;
            default:
                return Cluster.EventKind.A;
            }
        }

        /// <summary>コンテナ状態から文字列に変換する</summary>
        private static string FormatStatus(Cluster.EventKind kind)
        {
            // Only the four kinds that ParseStatus produces for known words get text back.
            // ParseStatus("Frozen") gives C and FormatStatus(C) gives "Frozen" again, while
            // ParseStatus("paused") gives A, which formats as "".
            switch (kind)
            {
            case Cluster.EventKind.B:
                return "Active";
            case Cluster.EventKind.b:
                return "Disabled";
            case Cluster.EventKind.c:
                return "Down";
            case Cluster.EventKind.C:
                return "Frozen";
            }
            // EventKind.a, EventKind.A and any other value end up here as an empty string.
            return "";
        }

        /// <summary>資格情報を取得する</summary>
        public C.CredentialRecord GetCredential(string name, string key)
        {
            // The two credential getters differ only in the boolean handed to Connector.A: false
            // here, true in GetCredentialIgnoringCase.
            return Connector.A(name, key, false);
        }

        /// <summary>資格情報を取得する</summary>
        public C.CredentialRecord GetCredentialIgnoringCase(string name, string key)
        {
            return Connector.A(name, key, true);
        }

        /// <summary>XMLタグの内容を取得する</summary>
        private static string ReadTextContent(XmlReader reader)
        {
            // The caller must leave the reader on a start tag. On return the reader sits on the
            // node after the matching end tag, which lets the loops over ReadChildNames move
            // straight on to the next sibling.
            if (reader.NodeType != XmlNodeType.Element)
                throw new ArgumentException("XmlReader must be on an element");
            // A self-closing element such as <seq/> has no end tag, so one Read moves past it and
            // the result is empty.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return "";
            }

            string text = "";
            // Steps past the start tag. Running out of input here or inside the loop raises an
            // XmlException through ReadNode, so the loop cannot keep spinning at end of input.
            ClusterManager.ReadNode(reader);
            while (true)
            {
                switch (reader.NodeType)
                {
                // Nested elements are skipped together with their content, so
                // <seq>12<x>9</x>3</seq> yields "123".
                case XmlNodeType.Element:
                    reader.Skip();
                    continue;
                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                    // ReadContentAsString joins adjacent text, whitespace and CDATA and stops at
                    // the next element or end tag, so the loop goes on without an extra Read.
                    text += reader.ReadContentAsString();
                    continue;
                case XmlNodeType.EndElement:
                    // Consumes the closing tag itself before returning the collected text.
                    reader.Read();
                    return text;
                }
                // Comments, processing instructions, whitespace nodes and any other node types are
                // stepped over and add nothing to the text.
                ClusterManager.ReadNode(reader);
            }
        }

        /// <summary>XMLデータを読み込む</summary>
        public void Load(XmlDocument document)
        {
            InitializeState();
            // XmlNodeReader lets the streaming ReadConfig parse an already loaded DOM. The using
            // block releases the reader whether parsing ends normally or throws.
            using (XmlReader reader = new XmlNodeReader(document))
                ReadConfig(reader);
        }

        /// <summary>次に継続する</summary>
        private static void ReadNode(XmlReader reader)
        {
            // Read returns false only at end of input. Turning that into an XmlException stops the
            // reading loops from spinning on a reader that can no longer move.
            if (!reader.Read())
                throw new XmlException("Unexpected end of file");
        }

        /// <summary>要素内の要素で反復する</summary>
        private static ChildElementReader ReadChildNames(XmlReader reader)
        {
            // Each loop over these names in this document either calls Skip or hands the reader to
            // a method that reads the current child before asking for the next name.
            return new ChildElementReader(reader);
        }

        /// <summary>サービス認証情報を作成する</summary>
        private static C.CredentialRecord CreateCredential(string name, string key)
        {
            // Builds a record from only a name and a key, passed as a two-element string array
            // with a null first argument.
            return global::C.CredentialRecord.A(null, new string[]{name, key});
        }

        /// <summary>他の資格情報を解決する</summary>
        private C.CredentialRecord ResolveCredential(C.CredentialRecord record)
        {
            // The assertions demand a record of that bare shape: akl null, akm None and exactly
            // two strings in akn. The two strings are then looked up as name and key through
            // GetCredential, so the caller gets the record the Connector holds for that pair.
            Trace.Assert(record.akl == null);
            Trace.Assert(record.akm == Policy.ListenMode.None);
            Trace.Assert(record.akn.Length == 2);
            return GetCredential(record.akn[0], record.akn[1]);
        }

        /// <summary>解決できない項目を取り除く</summary>
        private void PruneDictionary<TKey, TValue>(IDictionary<TKey, TValue> items) where TValue : IConfigItem
        {
            // A null collection is accepted and left alone, which lets ReadConfig pass Entries
            // when no witnesses section created it.
            if (items != null)
            {
                // Keys are gathered first and removed afterwards, because removing from a
                // dictionary while enumerating it throws InvalidOperationException.
                List<TKey> invalid = new List<TKey>();
                foreach (KeyValuePair<TKey, TValue> entry in items)
                {
                    // Resolve runs on every entry, including ones removed afterwards, and may
                    // change the entry itself, as ResourceFilter.Resolve does.
                    if (!entry.Value.Resolve(this))
                        invalid.Add(entry.Key);
                }

                foreach (TKey key in invalid)
                    items.Remove(key);
            }
        }

        /// <summary>解決できない項目を取り除く</summary>
        private void PruneList<T>(List<T> items) where T : IConfigItem
        {
            if (items != null)
            {
                // Same two-pass removal as PruneDictionary. List.Remove deletes the first equal
                // element, so an item listed twice that fails twice is removed both times.
                List<T> invalid = new List<T>();
                foreach (T item in items)
                {
                    if (!item.Resolve(this))
                        invalid.Add(item);
                }

                foreach (T item in invalid)
                    items.Remove(item);
            }
        }

        /// <summary>XMLデータを読み込む</summary>
        public void ReadConfig(XmlReader reader)
        {
            ClusterManager manager = this;
            manager.InitializeState();

            // Credentials are guarded by this flag, witnesses by Entries being non-null, and the
            // other list sections by the loaded set. A top-level acl element has no guard and is
            // read each time it appears.
            bool credentialsRead = false;
            // Default intervals. A globalsettings entry named "interval.<name>" can override only
            // these four names: name "interval.disk" with value "60" sets disk to 60, while
            // "interval.gpu" changes nothing here.
            Intervals.Add("processor", 120);
            Intervals.Add("disk", 120);
            Intervals.Add("memory", 1);
            Intervals.Add("network", 120);
            // Moves past the XML declaration, comments and whitespace to the root element; the
            // root's own name is not checked.
            while (reader.NodeType != XmlNodeType.Element)
                reader.Read();
            // Records which list sections were already read, so a second element with the same
            // section name is skipped whole and the first one wins.
            HashSet<Slot> loaded = new HashSet<Slot>();
            // The enumerator is taken by hand rather than through foreach and released in the
            // finally block, so it is disposed even when a section reader throws.
            IEnumerator<string> sections = ClusterManager.ReadChildNames(reader).GetEnumerator();
            try
            {
                while (sections.MoveNext())
                {
                    string section = sections.Current;
                    bool addHost;
                    bool addContact;
                    bool addPolicy;
                    bool addAuthenticator;
                    bool addSetting;
                    bool addClient;
                    bool addGroup;
                    bool addTunnel;
                    bool addFilter;
                    bool addSqlag;
                    // Section names are matched case-sensitively. An unknown name, or a known one
                    // in other case, is skipped together with its content.
                    switch (section)
                    {
                    case "acl":
                        Policy.AccessList.A(reader, this);
                        break;
                    case "vhosts":
                        if (!loaded.Add(Slot.Slot1))
                        {
                            reader.Skip();
                            break;
                        }
                        // Within a section, an acl child is loaded into that section's slot, known
                        // items are parsed, and any other child is skipped.
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot1);
                                break;
                            case "vhost":
                                VirtualHost host;
                                // A host that fails to parse is dropped. A parsed host is added
                                // only when no host of that name exists yet, so the first
                                // definition wins.
                                if (VirtualHost.A(reader, out host))
                                {
                                    VirtualHost existingHost;
                                    addHost = !TryGetEntity(((Item)host).Name, out existingHost);
                                }
                                else
                                {
                                    addHost = false;
                                }

                                // MemberCache is keyed by the host's Name as returned, without the
                                // upper-casing most other sections apply.
                                if (addHost)
                                    MemberCache.Add(((Item)host).Name, host);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "contacts":
                        if (!loaded.Add(Slot.Slot2))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot2);
                                break;
                            case "contact":
                                Contact contact;
                                if (Contact.TryRead(reader, out contact))
                                {
                                    Contact existingContact;
                                    addContact = !TryGetService(contact.Email, out existingContact);
                                }
                                else
                                {
                                    addContact = false;
                                }

                                // Contacts are stored under the upper-cased email address.
                                if (addContact)
                                    FactoryRegistry.Add(contact.Email.ToUpper(), contact);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "policies":
                        if (!loaded.Add(Slot.Slot3))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot3);
                                break;
                            case "policy":
                                ResourceFilter policy;
                                if (ResourceFilter.TryRead(reader, out policy))
                                {
                                    ResourceFilter existingPolicy;
                                    addPolicy = !TryGetMetric(policy.Key(), out existingPolicy);
                                }
                                else
                                {
                                    addPolicy = false;
                                }

                                // The stored key upper-cases both Type and Id, so a policy read as
                                // type "perf" and id "Cpu1" is kept under PERF / CPU1.
                                if (addPolicy)
                                    CreatorCache.Add(new PolicyKey(policy.Key().Type.ToUpper(), policy.Key().Id.ToUpper()), policy);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "witnesses":
                        // Once Entries is non-null, any further witnesses section is skipped, so
                        // only the first one is read.
                        if (Entries != null)
                        {
                            reader.Skip();
                            break;
                        }
                        Entries = new List<WitnessConfig>();
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot4);
                                break;
                            case "witness":
                                WitnessConfig witness;
                                // Witnesses go into a list rather than a keyed map, so there is no
                                // duplicate check and every parsed witness is kept in document
                                // order.
                                if (WitnessConfig.TryRead(reader, out witness))
                                    Entries.Add(witness);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "authenticators":
                        if (!loaded.Add(Slot.Slot5))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot5);
                                break;
                            case "authenticator":
                                AuthenticatorConfig authenticator;
                                if (AuthenticatorConfig.TryRead(reader, out authenticator))
                                {
                                    AuthenticatorConfig existingAuthenticator;
                                    addAuthenticator = !FindAuthenticator(authenticator.Name, out existingAuthenticator);
                                }
                                else
                                {
                                    addAuthenticator = false;
                                }

                                // First authenticator per name wins; entries are keyed by the
                                // upper-cased name, which FindAuthenticator relies on.
                                if (addAuthenticator)
                                    AliasMap.Add(authenticator.Name.ToUpper(), authenticator);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "smtp":
                        // Every smtp element is read, and the last one that parses to a non-null
                        // object replaces Context.
                        if (SerializationContext.TryRead(reader, out var smtp) && smtp != null)
                            Context = smtp;
                        break;
                    case "credentials":
                        // Only the first credentials element is handed to Connector.A; later ones
                        // are skipped.
                        if (credentialsRead)
                            reader.Skip();
                        else
                        {
                            credentialsRead = true;
                            Connector.A(reader);
                        }

                        break;
                    case "globalsettings":
                        if (!loaded.Add(Slot.Slot6))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot6);
                                break;
                            case "setting":
                                {
                                    // A setting needs a non-empty name and a value attribute,
                                    // though the value may be empty. The first setting with a
                                    // given name is kept, and the name is stored exactly as
                                    // written.
                                    string name = reader.GetAttribute("name");
                                    string value = reader.GetAttribute("value");
                                    if (!string.IsNullOrEmpty(name) && value != null)
                                    {
                                        addSetting = !NameMappings.ContainsKey(name);
                                    }
                                    else
                                    {
                                        addSetting = false;
                                    }

                                    if (addSetting)
                                        NameMappings.Add(name, value);
                                    // The interval check runs whether or not the setting was
                                    // stored. A repeated "interval.disk" setting therefore still
                                    // updates the interval, even though NameMappings keeps the
                                    // first value.
                                    if (!string.IsNullOrEmpty(name) && name.StartsWith("interval."))
                                    {
                                        // "interval." is nine characters long, so Substring(9)
                                        // leaves just the interval name.
                                        string intervalName = name.Substring(9);
                                        // A value that does not parse as an int leaves the default
                                        // or earlier value in place.
                                        if (Intervals.ContainsKey(intervalName) && int.TryParse(value, out var interval))
                                            Intervals[intervalName] = interval;
                                    }

                                    // The setting's attributes are all that is used; Skip moves
                                    // past the element and any content.
                                    reader.Skip();
                                    break;
                                }
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "clients":
                        if (!loaded.Add(Slot.Slot8))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot8);
                                break;
                            case "client":
                                UserEntry client;
                                if (UserEntry.ReadClient(reader, out client))
                                {
                                    UserEntry existingClient;
                                    addClient = !TryGetOption(client.NormalizedUser, out existingClient);
                                }
                                else
                                {
                                    addClient = false;
                                }

                                // Clients are keyed by NormalizedUser as it stands; groups below
                                // are keyed by their upper-cased name.
                                if (addClient)
                                    ConstructorMap.Add(client.NormalizedUser, client);
                                break;
                            case "group":
                                GroupEntry group;
                                if (GroupEntry.ReadGroup(reader, out group))
                                {
                                    GroupEntry existingGroup;
                                    addGroup = !TryGetTag(group.Name, out existingGroup);
                                }
                                else
                                {
                                    addGroup = false;
                                }

                                if (addGroup)
                                    ParserMap.Add(group.Name.ToUpper(), group);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "tunnels":
                        if (!loaded.Add(Slot.Slot9))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot9);
                                break;
                            case "tunnel":
                                Tunnel tunnel;
                                if (Tunnel.ReadTunnel(reader, out tunnel))
                                {
                                    Tunnel existingTunnel;
                                    addTunnel = !TryGetInstance(tunnel.Name, out existingTunnel);
                                }
                                else
                                {
                                    addTunnel = false;
                                }

                                // First tunnel per name wins, keyed by the upper-cased name.
                                if (addTunnel)
                                    ValidatorMap.Add(tunnel.Name.ToUpper(), tunnel);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "addressfilters":
                        if (!loaded.Add(Slot.Slot10))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot10);
                                break;
                            case "filter":
                                Policy.AddressFilter filter;
                                if (Policy.AddressFilter.A(reader, out filter))
                                {
                                    Policy.AddressFilter existingFilter;
                                    addFilter = !TryGetSettingRecord(filter.aft, out existingFilter);
                                }
                                else
                                {
                                    addFilter = false;
                                }

                                // Address filters are keyed by the upper-cased aft value; the
                                // first filter for a value wins.
                                if (addFilter)
                                    ResolverMap.Add(filter.aft.ToUpper(), filter);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "sqlags":
                        if (!loaded.Add(Slot.Slot11))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot11);
                                break;
                            case "sqlag":
                                SqlAgConfig sqlag;
                                if (SqlAgConfig.ReadSqlAg(reader, out sqlag))
                                {
                                    SqlAgConfig existingSqlag;
                                    addSqlag = !FindSqlag(sqlag.Name, out existingSqlag);
                                }
                                else
                                {
                                    addSqlag = false;
                                }

                                // First SQLAG per name wins; FindSqlag and SqlagCount read this
                                // same map.
                                if (addSqlag)
                                    WriterMap.Add(sqlag.Name.ToUpper(), sqlag);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    // The cluster and storage sections carry only an acl; any other child is
                    // skipped.
                    case "cluster":
                        if (!loaded.Add(Slot.Slot12))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot12);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "storage":
                        if (!loaded.Add(Slot.Slot13))
                        {
                            reader.Skip();
                            break;
                        }
                        foreach (string child in ClusterManager.ReadChildNames(reader))
                        {
                            switch (child)
                            {
                            case "acl":
                                LoadSection(reader, Slot.Slot13);
                                break;
                            default:
                                reader.Skip();
                                break;
                            }
                        }

                        break;
                    case "seq":
                        {
                            // ReadTextContent leaves the reader past </seq>, so no Skip is needed.
                            // Revision is taken only while it still equals ulong.MaxValue, so once
                            // one seq value is stored, later ones are read and ignored. Text that
                            // is not an unsigned integer is ignored too.
                            string text = ClusterManager.ReadTextContent(reader);
                            if (Revision == ulong.MaxValue && ulong.TryParse(text, out var revision))
                                Revision = revision;
                            break;
                        }
                    default:
                        reader.Skip();
                        break;
                    }
                }
            }
            finally
            {
                if (sections != null)
                    sections.Dispose();
            }
            // After all sections are read, items that fail Resolve are removed, one collection at
            // a time in this fixed order.
            PruneDictionary(MemberCache);
            PruneDictionary(FactoryRegistry);
            PruneDictionary(CreatorCache);
            PruneList(Entries);
            PruneDictionary(AliasMap);
            // Context is resolved, but unlike the collections it is not removed here, whatever
            // Resolve reports.
            if (Context != null)
                Context.Resolve(this);
            PruneDictionary(ConstructorMap);
            PruneDictionary(ParserMap);
            PruneDictionary(ValidatorMap);
            PruneDictionary(WriterMap);
        }

        /// <summary>アクセス制御情報を書き出す</summary>
        private static void WriteAcl(XmlWriter writer, Policy.AuthenticatorEntry item)
        {
            // An item without an access list produces no acl element at all, rather than an empty
            // one.
            if (item != null && item.A() != null)
            {
                writer.WriteStartElement("acl");
                item.A().A(writer);
                writer.WriteEndElement();
            }
        }

        /// <summary>アクセス制御情報を書き出す</summary>
        private void WriteAcl(XmlWriter writer, Slot slot)
        {
            // The slot's enum value is used directly as the index into Slots.
            WriteAcl(writer, Slots[(int)slot]);
        }

        /// <summary>資格情報を取得する</summary>
        private bool TryReadCredentials(C.CredentialRecord record, Policy.AuthenticatorEntry item, Policy.CommandContext context, out string name, out string value)
        {
            // When both an item and a context are given, the caller needs AccessFlags.B on the
            // item. A null item or context skips that check. With no record or no permission, both
            // outputs are empty and the result is false.
            if (record == null || (item != null && context != null && !HasPermissions(item, context, Policy.AccessFlags.B)))
            {
                name = "";
                value = "";
                return false;
            }

            name = record.a();
            value = record.B();
            // True when either part is non-empty; name "" with value "abc" still returns true.
            return !string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(value);
        }

        /// <summary>指定した要素内でオブジェクトを書き出す</summary>
        private void WriteSection(ConfigWriter writer, Slot slot, string elementName, IEnumerable<IConfigItem> items, Policy.AccessFlags flags = Policy.AccessFlags.a)
        {
            // This overload is chosen only when flags is passed explicitly, as WriteContacts and
            // the witnesses section do. Calls with four arguments bind to the overload below,
            // because C# prefers the candidate that needs no default values.
            bool allowed = writer.HasPrivilegeFor(slot, flags);

            writer.Writer.WriteStartElement(elementName);
            writer.WritePrivileges();
            // The acl is written when flags is AccessFlags.a or the writer allows a, even if the
            // items below are withheld.
            if (flags == Policy.AccessFlags.a || writer.AllowsPrivileges(Policy.AccessFlags.a))
                WriteAcl(writer.Writer, slot);
            // Items are written only when the slot check passed; otherwise the section holds just
            // its privileges and acl.
            if (allowed && items != null)
            {
                foreach (IConfigItem item in items)
                    item.Write(writer);
            }

            writer.Writer.WriteEndElement();
            // Balances the slot check above; the Save methods later call AssertRoot, which expects
            // the writer back at its root.
            writer.PopNode();
        }

        /// <summary>
        /// Unlike the overload above, the slot check here gates only the acl. All items are
        /// written, and each item's own Write decides what it shows, as ResourceFilter.Write does
        /// through CheckAccess.
        /// </summary>
        private void WriteSection(ConfigWriter writer, Slot slot, string elementName, IEnumerable<IConfigItem> items)
        {
            bool allowed = writer.HasPrivilegeFor(slot, Policy.AccessFlags.a);
            writer.Writer.WriteStartElement(elementName);
            writer.WritePrivileges();
            if (allowed)
                WriteAcl(writer.Writer, slot);
            if (items != null)
            {
                foreach (IConfigItem item in items)
                    item.Write(writer);
            }

            writer.Writer.WriteEndElement();
            writer.PopNode();
        }

        private void WriteContacts(ConfigWriter writer)
        {
            // The explicit flag selects the first overload, so contacts are withheld entirely when
            // the slot check fails.
            WriteSection(writer, Slot.Slot2, "contacts", FactoryRegistry.Values, Policy.AccessFlags.a);
        }

        private void WritePolicies(ConfigWriter writer)
        {
            WriteSection(writer, Slot.Slot3, "policies", CreatorCache.Values);
        }

        private void WriteAuthenticators(ConfigWriter writer)
        {
            WriteSection(writer, Slot.Slot5, "authenticators", AliasMap.Values);
        }

        private void WriteTunnels(ConfigWriter writer)
        {
            WriteSection(writer, Slot.Slot9, "tunnels", ValidatorMap.Values);
        }

        private void WriteCredentials(ConfigWriter writer)
        {
            // The credential store is checked as a whole for its acl, and each record is then
            // checked on its own.
            bool allowed = writer.HasPrivileges(Connector, Policy.AccessFlags.a);

            writer.Writer.WriteStartElement("credentials");
            writer.WritePrivileges();
            if (allowed)
                WriteAcl(writer.Writer, Connector);
            foreach (C.CredentialRecord record in Connector.a())
            {
                // The record receives the writer's current privileges and whether they changed,
                // and decides from these what to emit.
                if (writer.CheckAccess(record, Policy.AccessFlags.a))
                    record.A(writer.Writer, writer.CurrentPrivileges(), writer.PrivilegesChanged());
                // PopNode runs for every record, allowed or not, balancing that record's
                // CheckAccess.
                writer.PopNode();
            }

            writer.Writer.WriteEndElement();
            writer.PopNode();
        }

        private void WriteClients(ConfigWriter writer)
        {
            // As with the second WriteSection overload, clients and then groups are always
            // enumerated; the slot check only gates the acl.
            bool allowed = writer.HasPrivilegeFor(Slot.Slot8, Policy.AccessFlags.a);

            writer.Writer.WriteStartElement("clients");
            writer.WritePrivileges();
            if (allowed)
                WriteAcl(writer.Writer, Slot.Slot8);
            foreach (IConfigItem client in ConstructorMap.Values)
                client.Write(writer);
            foreach (IConfigItem group in ParserMap.Values)
                group.Write(writer);
            writer.Writer.WriteEndElement();
            writer.PopNode();
        }

        private void WriteAddressFilters(ConfigWriter writer)
        {
            bool allowed = writer.HasPrivilegeFor(Slot.Slot10, Policy.AccessFlags.a);

            writer.Writer.WriteStartElement("addressfilters");
            writer.WritePrivileges();
            // Here, without the slot privilege, neither the acl nor any filter is written. Each
            // filter then writes straight to the XmlWriter with no per-item check.
            if (allowed)
            {
                WriteAcl(writer.Writer, Slot.Slot10);
                foreach (Policy.AddressFilter filter in ResolverMap.Values)
                    filter.A(writer.Writer);
            }

            writer.Writer.WriteEndElement();
            writer.PopNode();
        }

        private void WriteSqlags(ConfigWriter writer)
        {
            WriteSection(writer, Slot.Slot11, "sqlags", WriterMap.Values);
        }

        /// <summary>設定値を書き出せるか調べる</summary>
        public bool IsWitnessAllowed(string name, Policy.CommandContext context)
        {
            // A null or empty name needs no permission.
            if (string.IsNullOrEmpty(name))
                return true;
            // Names starting with "witness." in any case, such as "Witness.Path", are shown only
            // to callers holding AccessFlags.B on the witnesses slot; every other setting passes.
            if (name.ToLower().StartsWith("witness."))
                return HasSectionPermissions(Slot.Slot4, context, Policy.AccessFlags.B);
            return true;
        }

        private void WriteGlobalSettings(ConfigWriter writer)
        {
            // This element is opened before the slot check, unlike the other sections. Nothing is
            // written between the two calls, so the output is the same either way.
            writer.Writer.WriteStartElement("globalsettings");
            bool allowed = writer.HasPrivilegeFor(Slot.Slot6, Policy.AccessFlags.a);
            writer.WritePrivileges();
            if (allowed)
            {
                WriteAcl(writer.Writer, Slot.Slot6);
                foreach (KeyValuePair<string, string> setting in NameMappings)
                {
                    // Settings are written in NameMappings enumeration order, with witness-related
                    // ones filtered for this caller.
                    if (!IsWitnessAllowed(setting.Key, writer.Rules))
                        continue;
                    writer.Writer.WriteStartElement("setting");
                    writer.Writer.WriteAttributeString("name", setting.Key);
                    writer.Writer.WriteAttributeString("value", setting.Value);
                    writer.Writer.WriteEndElement();
                }
            }

            writer.Writer.WriteEndElement();
            writer.PopNode();
        }

        private void WriteServer(ConfigWriter writer)
        {
            // Root element. The privs attribute is left out when the writer's privileges equal
            // AccessFlags.c.
            writer.Writer.WriteStartElement("rss");
            Policy.AccessFlags privileges = writer.CurrentPrivileges();
            if (privileges != Policy.AccessFlags.c)
                writer.Writer.WriteAttributeString("privs", Policy.AccessEntry.a(privileges));
            WriteAcl(writer.Writer, this);
            // vhosts is always written. Most later sections appear only when they hold items or
            // their slot exists, and the order of calls here fixes the order of the output.
            WriteSection(writer, Slot.Slot1, "vhosts", Entities());
            if (ServiceCount() > 0 || HasSlot(Slot.Slot2))
                WriteContacts(writer);
            if (MetricCount() > 0 || HasSlot(Slot.Slot3))
                WritePolicies(writer);
            // The witnesses section uses the flags overload with AccessFlags.B, the same flag
            // IsWitnessAllowed requires for witness settings.
            if (Entries != null && Entries.Count > 0 || HasSlot(Slot.Slot4))
                WriteSection(writer, Slot.Slot4, "witnesses", Entries, Policy.AccessFlags.B);
            if (AlertCount() > 0 || HasSlot(Slot.Slot5))
                WriteAuthenticators(writer);
            if (Context != null)
                Context.Write(writer);
            // Credentials appear when Connector exists and either B() is positive or A() is
            // non-null.
            if (Connector != null && (Connector.B() > 0 || Connector.A() != null))
                WriteCredentials(writer);
            if (OptionCount() > 0 || TagCount() > 0 || HasSlot(Slot.Slot8))
                WriteClients(writer);
            if (InstanceCount() > 0 || HasSlot(Slot.Slot9))
                WriteTunnels(writer);
            if (SettingRecordCount() > 0 || HasSlot(Slot.Slot10))
                WriteAddressFilters(writer);
            if (SqlagCount() > 0 || HasSlot(Slot.Slot11))
                WriteSqlags(writer);
            if (NameMappings.Count > 0 || HasSlot(Slot.Slot6))
                WriteGlobalSettings(writer);
            // seq is written only once Revision differs from ulong.MaxValue; ReadConfig's seq case
            // reads it back.
            if (Revision != ulong.MaxValue)
                writer.Writer.WriteElementString("seq", Revision.ToString());
            // cluster and storage are written with no items, only their privileges and acl.
            if (HasSlot(Slot.Slot12))
                WriteSection(writer, Slot.Slot12, "cluster", null);
            if (HasSlot(Slot.Slot13))
                WriteSection(writer, Slot.Slot13, "storage", null);

            writer.Writer.WriteEndElement();
        }

        /// <summary>XML書き出し用のコンテキストを作成する</summary>
        private ConfigWriter CreateContext(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = new ConfigWriter(writer, this, context);
            return configWriter;
        }

        /// <summary>全データを書き出す</summary>
        public void Save(XmlWriter writer, Policy.CommandContext context)
        {
            // Each Save builds a fresh writer for the given caller, so privilege state never
            // carries over between calls; AssertRoot then checks that the writer is back at its
            // root.
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteServer(configWriter);
            configWriter.AssertRoot();
        }

        /// <summary>VHOSTを書き出す</summary>
        public void SaveVhost(XmlWriter writer, VirtualHost host, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            // Enters the vhosts slot so the host is judged under that slot's privileges; the
            // PopNode after the write leaves it again.
            configWriter.PrivilegesOf(Slot.Slot1);
            host.Write(configWriter);
            configWriter.PopNode();
            configWriter.AssertRoot();
        }

        /// <summary>SERVICEを書き出す</summary>
        public void SaveApplication(XmlWriter writer, Resource application, Policy.CommandContext context)
        {
            VirtualHost host;
            // The application's IsActive value is used as the host name for the lookup. An unknown
            // host raises ArgumentException before anything is written.
            if (!TryGetEntity(application.IsActive, out host))
                throw new ArgumentException("missing vhost for application");
            ConfigWriter configWriter = CreateContext(writer, context);
            configWriter.PrivilegesOf(Slot.Slot1);
            // The host is pushed inside the vhosts slot, so the application is judged within its
            // host. The two PopNode calls undo both steps in reverse order.
            configWriter.PushNode(host);
            ((Item)application).Write(configWriter);
            configWriter.PopNode();
            configWriter.PopNode();
            configWriter.AssertRoot();
        }

        /// <summary>CONTACTを書き出す</summary>
        public void SaveContacts(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteContacts(configWriter);
            configWriter.AssertRoot();
        }

        public void SavePolicies(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WritePolicies(configWriter);
            configWriter.AssertRoot();
        }

        public void SaveAuthenticators(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteAuthenticators(configWriter);
            configWriter.AssertRoot();
        }

        public void SavePolicy(XmlWriter writer, ResourceFilter policy, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            configWriter.PrivilegesOf(Slot.Slot3);
            policy.Write(configWriter);
            configWriter.PopNode();
            configWriter.AssertRoot();
        }

        public void SaveSmtp(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            // When Context is null, nothing is written and only the root check runs.
            if (Context != null)
                Context.Write(configWriter);
            configWriter.AssertRoot();
        }

        public void SaveCredentials(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteCredentials(configWriter);
            configWriter.AssertRoot();
        }

        public void SaveTunnels(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteTunnels(configWriter);
            configWriter.AssertRoot();
        }

        public void SaveClients(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteClients(configWriter);
            configWriter.AssertRoot();
        }

        public void SaveAddressFilters(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteAddressFilters(configWriter);
            configWriter.AssertRoot();
        }

        public void SaveSqlags(XmlWriter writer, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            WriteSqlags(configWriter);
            configWriter.AssertRoot();
        }

        public void SaveSqlag(XmlWriter writer, SqlAgConfig sqlag, Policy.CommandContext context)
        {
            ConfigWriter configWriter = CreateContext(writer, context);
            // Same pattern as SaveVhost, but under the sqlags slot.
            configWriter.PrivilegesOf(Slot.Slot11);
            sqlag.Write(configWriter);
            configWriter.PopNode();
            configWriter.AssertRoot();
        }

        /// <summary>アクション情報を保持する</summary>
        public partial class NameValue
        {
            /// <summary>アクションのタイプ</summary>
            private string name;
            /// <summary>アクションの値</summary>
            private string value;

            /// <summary>タイプを返す</summary>
            public string Name()
            {
                return name;
            }

            /// <summary>値を返す</summary>
            public string Value()
            {
                return value;
            }

            /// <summary>コンストラクタ</summary>
            public NameValue(string name, string value)
            {
                // ResourceFilter.TryRead passes the lower-cased action type as the name, and the
                // same string is the key in the policy's actions dictionary.
                this.name = name;
                this.value = value;
            }
        }

        /// <summary>ポリシー識別情報を保持する</summary>
        public struct PolicyKey
        {
            /// <summary>ポリシー対象タイプ</summary>
            public string Type;
            /// <summary>ポリシー対象ID</summary>
            public string Id;

            /// <summary>コンストラクタ</summary>
            public PolicyKey(string type, string id)
            {
                // Stores both parts as given; ReadConfig passes upper-cased values when it files a
                // policy in CreatorCache.
                Type = type;
                Id = id;
            }

            public PolicyKey(XmlNode node)
            {
                // Only Type is upper-cased; Id keeps its case. A missing type or id attribute
                // makes GetNamedItem return null, and reading its Value throws.
                Type = node.Attributes.GetNamedItem("type").Value.ToUpper();
                Id = node.Attributes.GetNamedItem("id").Value;
            }

            public PolicyKey(XmlReader reader)
            {
                // A missing type attribute throws NullReferenceException at ToUpper, and a missing
                // id throws the XmlException here.
                Type = reader.GetAttribute("type").ToUpper();
                Id = reader.GetAttribute("id") ?? throw new XmlException("A policy needs an id");
            }

            /// <summary>比較メソッド</summary>
            public override bool Equals(object obj)
            {
                // Values of any other type, and null, compare unequal.
                if (!(obj is PolicyKey))
                    return false;
                PolicyKey other = (PolicyKey)obj;
                return this == other;
            }

            /// <summary>比較メソッド</summary>
            public static bool operator ==(PolicyKey left, PolicyKey right)
            {
                // Ordinal, case-sensitive comparison, so PERF/cpu and PERF/CPU are different keys.
                return left.Type == right.Type && left.Id == right.Id;
            }

            /// <summary>比較メソッド</summary>
            public static bool operator !=(PolicyKey left, PolicyKey right)
            {
                return left.Type != right.Type || left.Id != right.Id;
            }

            /// <summary>ハッシュ値を取得する</summary>
            public override int GetHashCode()
            {
                // Adding the two hashes keeps equal keys at equal hashes. Keys with swapped parts,
                // such as ("A","B") and ("B","A"), share a hash but still compare unequal.
                return ((Type != null) ? Type.GetHashCode() : 0) + ((Id != null) ? Id.GetHashCode() : 0);
            }
        }

        /// <summary>モニタポリシー情報を保持する</summary>
        public partial class ResourceFilter : Policy.AuthenticatorEntry, IConfigItem
        {
            /// <summary>ポリシー識別情報</summary>
            private PolicyKey objectKey;
            /// <summary>測定対象カウンタ</summary>
            private string counter;
            /// <summary>測定対象オブジェクト名</summary>
            private string objectName;
            /// <summary>対象VHOST名</summary>
            private string vhostName;
            /// <summary>有効状態フラグ</summary>
            private bool enabled;
            /// <summary>パフォーマンス名</summary>
            internal string perfName;
            /// <summary>測定対象の種別</summary>
            private Cluster.UnitState action;
            /// <summary>システム範囲のカウンタ</summary>
            internal bool isBuiltIn = false;
            /// <summary>ポリシーが実行するアクションを保持する</summary>
            internal Dictionary<string, NameValue> actions;
            /// <summary>未知のオプション設定を持つ</summary>
            private Dictionary<string, string> attributes;
            /// <summary>ポリシーが適用されるフィルタ</summary>
            private List<string> filters;
            /// <summary>内部使用の状態情報</summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private Policy.AccessList acl;

            /// <summary>識別タイプを返す</summary>
            public string Type()
            {
                return objectKey.Type;
            }

            /// <summary>識別IDを返す</summary>
            public string Id()
            {
                return objectKey.Id;
            }

            /// <summary>識別情報を返す</summary>
            public PolicyKey Key()
            {
                return objectKey;
            }

            /// <summary>測定対象カウンタを返す</summary>
            public string Counter()
            {
                return counter;
            }

            /// <summary>測定対象の種別を返す</summary>
            public Cluster.UnitState Action()
            {
                return action;
            }

            /// <summary>測定対象オブジェクト名を返す</summary>
            public string ObjectName()
            {
                return objectName;
            }

            /// <summary>種別とオブジェクト名から成るキーを返す</summary>
            public string StatusKey()
            {
                // The kind code for the current action, a colon, and the object name; after
                // Resolve resets action to UnitState.A, the prefix changes to that kind's code.
                return ClusterManager.GetKindCode(action) + ":" + objectName;
            }

            /// <summary>対象VHOST名を返す</summary>
            public string VhostName()
            {
                return vhostName;
            }

            /// <summary>ポリシーの有効状態を知る</summary>
            public bool Enabled()
            {
                return enabled;
            }

            /// <summary>有効状態を設定する</summary>
            public void Enabled(bool value)
            {
                enabled = value;
            }

            /// <summary>パフォーマンス名を返す</summary>
            public string PerfName()
            {
                return perfName;
            }

            /// <summary>システム範囲を調べる</summary>
            public bool IsBuiltIn()
            {
                return isBuiltIn;
            }

            /// <summary>ポリシーが実行するアクションを返す</summary>
            public Dictionary<string, NameValue> Actions()
            {
                return actions;
            }

            /// <summary>ポリシーのオプション設定を返す</summary>
            public Dictionary<string, string> Attributes()
            {
                return attributes;
            }

            /// <summary>ポリシーが適用されるフィルタを返す</summary>
            public List<string> Filters()
            {
                return filters;
            }

            /// <summary>内部使用の状態情報を参照する</summary>
            public Policy.AccessList Acl() => acl;
            /// <summary>内部使用の状態情報を設定する</summary>
            public void Acl(Policy.AccessList value) => acl = value;
            /// <summary>
            /// The public Acl methods and this explicit interface property read and write the same
            /// acl field.
            /// </summary>
            Policy.AccessList Policy.AuthenticatorEntry.Acl { get => acl; set => acl = value; }

            /// <summary>コンストラクタ</summary>
            public ResourceFilter(PolicyKey key, string counter, Cluster.UnitState action, string objectName, string vhostName, bool enabled)
            {
                objectKey = key;
                this.counter = counter;
                this.action = action;
                this.objectName = objectName;
                this.vhostName = vhostName;
                this.enabled = enabled;
                // Attributes, actions and filters start empty so TryRead and Write can use them
                // without null checks.
                attributes = new Dictionary<string, string>();
                actions = new Dictionary<string, NameValue>();
                filters = new List<string>();
            }

            /// <summary>qosアクションの最大値を取得する</summary>
            public int MaxQos()
            {
                // Only the "qos" action counts, and since actions are keyed by type there is at
                // most one. Values Convert.ToInt32 rejects, such as "high" or an out-of-range
                // number, are ignored. The result never drops below 0: qos "5" gives 5, qos "-3"
                // gives 0, no qos action gives 0.
                int max = 0;
                foreach (NameValue item in Actions().Values)
                {
                    if (item.Name() == "qos")
                    {
                        try
                        {
                            int qos = Convert.ToInt32(item.Value());
                            if (qos > max)
                                max = qos;
                        }
                        catch
                        {
                        }
                    }
                }

                return max;
            }

            /// <summary>XMLをもとにオブジェクトを照合する</summary>
            public static bool TryRead(XmlReader reader, out ResourceFilter filter)
            {
                PolicyKey key;
                ResourceFilter result;
                CounterInfo info = null;
                try
                {
                    // A missing type or id attribute throws here. The catch below then drops the
                    // whole policy.
                    key = new PolicyKey(reader);
                    // objectname is upper-cased and counter lower-cased, so later lookups and
                    // output use these forms; a missing enabled attribute counts as enabled.
                    string objectNameText = reader.GetAttribute("objectname")?.ToUpper();
                    string counterName = reader.GetAttribute("counter")?.ToLower();
                    string enabledText = reader.GetAttribute("enabled");
                    bool isEnabled = enabledText == null || Policy.ArgumentParser.c(enabledText);
                    // PERF counters are looked up by name and ALLOC counters by alias. Other types
                    // leave info null, which gives action UnitState.A, no vhost and no perfName.
                    // If a lookup throws, the catch below drops the policy.
                    if (key.Type == "PERF")
                        info = SettingsByName[counterName];
                    else if (key.Type == "ALLOC")
                        info = SettingsByAlias[counterName];
                    string vhost = null;
                    // A vhost attribute is honoured only for counters that are not Required. For
                    // Required ones it stays null and the policy is marked built-in below.
                    if (info != null && !info.Required)
                    {
                        vhost = reader.GetAttribute("vhost");
                        if (vhost != null)
                            vhost = vhost.ToUpper();
                    }

                    result = new ResourceFilter(key, counterName, (info != null) ? info.Mode : Cluster.UnitState.A, objectNameText, vhost, isEnabled);
                    // Attributes outside the reserved set are kept verbatim; threshold="80", for
                    // example, lands in Attributes and Write emits it again.
                    while (reader.MoveToNextAttribute())
                    {
                        if (reservedAttributes.Contains(reader.Name) || result.Attributes().ContainsKey(reader.Name))
                            continue;
                        result.Attributes().Add(reader.Name, reader.Value);
                    }

                    // Returns from the attribute list to the element itself, so the child loop
                    // below starts from the start tag.
                    reader.MoveToElement();
                    if (info != null)
                    {
                        // perfName and isBuiltIn come from the counter info only when a lookup
                        // found one; otherwise they keep their defaults.
                        result.perfName = info.Name;
                        result.isBuiltIn = info.Required;
                    }
                }
                catch
                {
                    result = null;
                }

                if (result == null)
                {
                    // On failure the whole policy element, children included, is skipped, so the
                    // caller's loop stays on the next sibling.
                    reader.Skip();
                    filter = null;
                    return false;
                }

                foreach (string child in ClusterManager.ReadChildNames(reader))
                {
                    switch (child)
                    {
                    case "acl":
                        Policy.AccessList.A(reader, result);
                        break;
                    case "action":
                        // The action type is lower-cased, and only the first action of each type
                        // is kept. An action missing type or value is ignored.
                        string type = reader.GetAttribute("type");
                        if (type != null)
                            type = type.ToLower();
                        string value = reader.GetAttribute("value");
                        if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(value) && !result.Actions().ContainsKey(type))
                        {
                            NameValue item = new NameValue(type, value);
                            result.Actions().Add(item.Name(), item);
                        }

                        reader.Skip();
                        break;
                    case "filter":
                        // Each filter element appends its text, so repeated filters keep their
                        // order, and an empty <filter/> adds "".
                        result.Filters().Add(ClusterManager.ReadTextContent(reader));
                        break;
                    default:
                        reader.Skip();
                        break;
                    }
                }

                filter = result;
                return true;
            }

            /// <summary>オブジェクトを解決する</summary>
            public bool Resolve(ClusterManager manager)
            {
                // Resolve always returns true, so pruning never removes a policy. A policy whose
                // target cannot be found is kept, but its action is reset to UnitState.A. Built-in
                // policies and those already at A are left untouched.
                if (action != Cluster.UnitState.A && !IsBuiltIn())
                {
                    Resource? found = null;
                    if (string.IsNullOrEmpty(vhostName))
                    {
                        // VHOST未指定の場合は全VHOSTから対象を探す
                        foreach (VirtualHost host in manager.Entities())
                        {
                            Resource? component;
                            if (!host.TryGetComponent(Action(), ObjectName(), out component))
                                continue;
                            // The first host that holds the component wins and its name is
                            // recorded. If hosts H1 and H2 are enumerated in that order and both
                            // hold the object, vhostName becomes H1's name.
                            if (found == null)
                            {
                                found = component;
                                vhostName = ((Item)host).Name;
                            }
                        }
                    }

                    // 指定されたVHOSTから対象を探す
                    VirtualHost named;
                    // When the scan found nothing, the named host is tried. The condition
                    // short-circuits, so an empty name or an unknown host leads straight to the
                    // reset below.
                    if (found == null && (string.IsNullOrEmpty(vhostName) || !manager.TryGetEntity(vhostName, out named) || !named.TryGetComponent(Action(), ObjectName(), out found)))
                    {
                        // 対象が見つからない場合は種別を解除する
                        action = Cluster.UnitState.A;
                    }
                }

                return true;
            }

            /// <summary>XMLへの出力メソッド</summary>
            public void Write(ConfigWriter writer)
            {
                // Without read access the element is left out entirely, but PopNode below still
                // runs to balance CheckAccess.
                if (writer.CheckAccess(this, Policy.AccessFlags.a))
                {
                    writer.Writer.WriteStartElement("policy");
                    // type and id are written for any caller who passes the item check. The other
                    // attributes, the acl, actions and filters need AccessFlags.a.
                    writer.Writer.WriteAttributeString("type", Type());
                    writer.Writer.WriteAttributeString("id", Id());

                    bool allowed = writer.AllowsPrivileges(Policy.AccessFlags.a);
                    if (allowed)
                    {
                        writer.Writer.WriteAttributeString("objectname", (ObjectName() != null) ? ObjectName() : "");
                        writer.Writer.WriteAttributeString("counter", (Counter() != null) ? Counter() : "");
                        if (!string.IsNullOrEmpty(VhostName()))
                            writer.Writer.WriteAttributeString("vhost", VhostName());
                        writer.Writer.WriteAttributeString("enabled", Enabled() ? "true" : "false");
                        foreach (KeyValuePair<string, string> attribute in Attributes())
                            writer.Writer.WriteAttributeString(attribute.Key, attribute.Value);
                        // An empty threshold attribute is added when none was read, so allowed
                        // callers always see the attribute.
                        if (!Attributes().ContainsKey("threshold"))
                            writer.Writer.WriteAttributeString("threshold", "");
                    }

                    writer.WritePrivileges();
                    if (allowed)
                    {
                        ClusterManager.WriteAcl(writer.Writer, this);
                        foreach (NameValue item in actions.Values)
                        {
                            writer.Writer.WriteStartElement("action");
                            writer.Writer.WriteAttributeString("type", item.Name());
                            writer.Writer.WriteAttributeString("value", item.Value());
                            writer.Writer.WriteEndElement();
                        }

                        foreach (string text in filters)
                            writer.Writer.WriteElementString("filter", text);
                    }

                    writer.Writer.WriteEndElement();
                }

                writer.PopNode();
            }

            /// <summary>POLICYの共通要素名を保持</summary>
            private static readonly HashSet<string> reservedAttributes = new HashSet<string>(new string[]{"type", "id", "counter", "objectname", "vhost", "enabled", "privs"});
        }

        /// <summary>スクリプト情報を保持する</summary>
        public class ScriptBlock
        {
            public string Name;
            public string Value;
            public string Label;
        }

        /// <summary>XMLデータを書き出すクラス</summary>
        public partial class ConfigWriter
        {
            /// <summary>XMLの出力先</summary>
            public XmlWriter Writer;
            /// <summary>モニタページ情報</summary>
            public ClusterManager Owner;
            /// <summary>書き出し対象のユーザの識別情報</summary>
            public Policy.CommandContext Rules;
            private ConfigSection[] Levels;
            private int depth;
        }
    }
}
