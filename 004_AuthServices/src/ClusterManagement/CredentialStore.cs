using System;
using System.Collections.Generic;
using System.Xml;
using Policy;

namespace C
{
    /// <summary>
    /// One credential: a login and password (akm Enabled) or a Kerberos ticket (akm Disabled).
    /// akl is its name in the store ("" when only named by a resource); a record read from a
    /// resource's attributes stays unresolved (akl null, akm None, akn the two attributes) until
    /// the store resolves it.
    /// </summary>
    public class CredentialRecord : AuthenticatorEntry
    {
        public string akl;
        public ListenMode akm;
        public string[] akn;

        public CredentialRecord(string name, ListenMode mode, string[] values)
        {
            akl = name;
            akm = mode;
            akn = values;
        }

        public static CredentialRecord A(string name, string[] values) => new CredentialRecord(name, ListenMode.None, values);

        public AccessList Acl { get; set; }

        public ListenMode Mode => akm;
        public string[] Values => akn;

        public string a() => akm == ListenMode.Disabled ? "" : akn[0];

        public string B() => akm == ListenMode.Disabled ? akn[0] : akn[1];

        public string GetUserName() => a();

        public string GetPassword() => B();

        public static CredentialRecord Create(string name, string login, string password) => new CredentialRecord(name, ListenMode.Enabled, new[] { login, password });

        public bool A(CredentialRecord other) => other != null && akm == other.akm && string.Join("\n", akn) == string.Join("\n", other.akn);

        /// <summary>Writes a stored credential; its secrets are blank unless privileges hold B.</summary>
        public void A(XmlWriter writer, AccessFlags privileges, bool changed)
        {
            bool secret = (privileges & AccessFlags.B) == AccessFlags.B;
            writer.WriteStartElement("credential");
            writer.WriteAttributeString("name", akl);
            if (changed)
                writer.WriteAttributeString("privs", AccessEntry.Format(privileges));
            if (akm == ListenMode.Disabled)
                writer.WriteAttributeString("krbtgt", secret ? akn[0] : "");
            else
            {
                writer.WriteAttributeString("login", akn[0]);
                writer.WriteAttributeString("password", secret ? akn[1] : "");
            }
            if (Acl != null && (privileges & AccessFlags.Read) == AccessFlags.Read)
            {
                writer.WriteStartElement("acl");
                Acl.A(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// The credential store (the credentials section), with its own access list.
    /// </summary>
    public class ConnectionFactory : AuthenticatorEntry
    {
        private readonly Dictionary<string, CredentialRecord> records = new Dictionary<string, CredentialRecord>();

        public AccessList Acl { get; set; }
        public AccessList A() => Acl;

        public IEnumerable<CredentialRecord> a() => records.Values;

        public int B() => records.Count;

        public CredentialRecord CredentialByName(string name)
        {
            records.TryGetValue(name.ToUpper(), out CredentialRecord record);
            return record;
        }

        public bool A(string name) => CredentialByName(name) != null;

        public CredentialRecord a(string name) => CredentialByName(name);

        /// <summary>
        /// The stored credential with this login and password, or else a record of its own for
        /// them; null when both are empty.
        /// </summary>
        public CredentialRecord A(string name, string key, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(key))
                return null;
            foreach (CredentialRecord record in records.Values)
                if (record.akm == ListenMode.Enabled && string.Equals(record.akn[0], name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) && record.akn[1] == key)
                    return record;
            return new CredentialRecord("", ListenMode.Enabled, new[] { name ?? "", key ?? "" });
        }

        /// <summary>Reads the credentials section; the first credential of a name is kept.</summary>
        public void A(XmlReader reader)
        {
            foreach (string child in new ClusterManagement.ClusterManager.ChildElementReader(reader))
            {
                if (child == "acl")
                {
                    AccessList.A(reader, this);
                    continue;
                }
                string name = child == "credential" ? reader.GetAttribute("name") : null;
                string login = reader.GetAttribute("login"), password = reader.GetAttribute("password"), ticket = reader.GetAttribute("krbtgt");
                if (string.IsNullOrEmpty(name) || records.ContainsKey(name.ToUpper()) || (login == null && ticket == null))
                {
                    reader.Skip();
                    continue;
                }
                CredentialRecord record = login != null ? new CredentialRecord(name.ToUpper(), ListenMode.Enabled, new[] { login, password ?? "" }) : new CredentialRecord(name.ToUpper(), ListenMode.Disabled, new[] { ticket });
                records.Add(record.akl, record);
                foreach (string inner in new ClusterManagement.ClusterManager.ChildElementReader(reader))
                    if (inner == "acl")
                        AccessList.A(reader, record);
                    else
                        reader.Skip();
            }
        }
    }
}
