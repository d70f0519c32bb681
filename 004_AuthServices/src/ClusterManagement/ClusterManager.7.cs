/*
 * Reads nested ClusterManager configuration items from XML elements or pipe-separated text and
 * writes them back as XML through a ConfigWriter. Each item's static TryRead or TryParse builds an
 * object from attributes and child elements, and skips what it does not use. Resolve or LoadInto
 * then replaces stored credential records with ClusterManager.ResolveCredential results, and
 * replaces host entries with the virtual host's own HostEntry objects. Write methods mostly gate
 * output on CheckAccess and AllowsPrivileges, and pair with PopNode. They also pass credentials
 * through TryReadCredentials before writing them. HostEntry supplies the shared host naming, where
 * a VHOST: prefix marks a Complete entry, and TunnelEntry gives value equality for tunnel
 * endpoints.
 */
using System;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Linq;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Sockets;
using System.Net;
using System.Net.Http;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Npgsql;
using sd = System.Diagnostics;

namespace ClusterManagement
    {
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class VirtualHost:ClusterManager.Item
            {
            /// <summary>
            /// Emits one vhost element for this virtual host, and only when CheckAccess grants
            /// AccessFlags.a. The name and the WritePrivileges output appear for any reader allowed
            /// to see the element. Attribute details, the ACL, scripts, member nodes and resources
            /// also need AllowsPrivileges for the same flag.
            /// </summary>
            public override void Write(ConfigWriter v)
                {
                if(v.CheckAccess(this, global::Policy.AccessFlags.a))
                    {
                    v.Writer.WriteStartElement("vhost");
                    v.Writer.WriteAttributeString("name", base.Name);
                    // x is computed once and reused for both detail sections, the one before
                    // WritePrivileges and the one after it.
                    bool x = v.AllowsPrivileges(global::Policy.AccessFlags.a);
                    if(x)
                        {
                        // A null Kind is written as an empty type attribute rather than being left
                        // out.
                        v.Writer.WriteAttributeString("type", Kind==null ? "" : Kind);
                        v.Writer.WriteAttributeString("priority", this.Priority.ToString());
                        // The status attribute is left out when base.State equals EventKind.a, so
                        // an absent status corresponds to that value.
                        if(base.State!=global::Cluster.EventKind.a)
                            {
                            v.Writer.WriteAttributeString("status", FormatStatus(base.State));
                        }
                        // The autofailback flag comes from the bool member this.Name and is
                        // written as the literal text True or False.
                        v.Writer.WriteAttributeString("autofailback", this.Name ? "True" : "False");
                        v.Writer.WriteAttributeString("vip_active", this.IsActive == null ? "" : this.IsActive.ToString());
                        // vip is a child element produced by VirtualIp.Format from this.State. It
                        // must come after every attribute of vhost, because XmlWriter rejects
                        // attributes once element content has started.
                        v.Writer.WriteElementString("vip", VirtualIp.Format(this.State));
                        // ilbport is written only for a non-empty PreStartScript, joined with
                        // commas; for example, entries 8080 and 8443 become "8080,8443".
                        if(this.PreStartScript!=null && this.PreStartScript.Count>0)
                            {
                            v.Writer.WriteElementString("ilbport", string.Join(",", this.PreStartScript));
                        }
                    }
                    // WritePrivileges runs even when AllowsPrivileges is false, so a reader
                    // without detail privileges still gets its output inside the vhost element.
                    v.WritePrivileges();
                    if(x)
                        {
                        WriteAcl(v.Writer, this);
                        this.WriteScripts(v.Writer);
                        v.Writer.WriteStartElement("nodes");
                        // Each HostEntry in PostStopScript becomes a node element that carries its
                        // qualified name, with the VHOST: prefix for Complete entries, and its
                        // current status through FormatStatus.
                        foreach(HostEntry ae in this.PostStopScript)
                            {
                            v.Writer.WriteStartElement("node");
                            v.Writer.WriteAttributeString("name", ae.QualifiedName());
                            v.Writer.WriteAttributeString("status", FormatStatus(ae.Status()));
                            v.Writer.WriteEndElement();
                        }
                        v.Writer.WriteEndElement();
                        // Each resource in PostStartScript.Values writes itself through Item.Write
                        // with the same ConfigWriter, so its output nests inside this vhost
                        // element.
                        foreach(Resource ag in PostStartScript.Values)
                            {
                            ((Item)ag).Write(v);
                        }
                    }
                    v.Writer.WriteEndElement();
                }
                // PopNode sits outside the CheckAccess block, so it runs whether or not the
                // element was written.
                v.PopNode();
            }
            } // class VirtualHost
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class HostEntry
            {
            /// <summary>
            /// name holds the bare uppercase host name without any VHOST: prefix, and kind records
            /// whether the prefix was present. Both are fixed by the constructor, while status can
            /// change through Status(v).
            /// </summary>
            private string name;
            private global::Cluster.EventKind status;
            private ObjectKind kind;
            [System.Runtime.CompilerServices.SpecialName]
            public string Name() { return name; }
            [System.Runtime.CompilerServices.SpecialName]
            public global::Cluster.EventKind Status() { return status; }
            [System.Runtime.CompilerServices.SpecialName]
            public void Status(global::Cluster.EventKind v) { status=v; }
            [System.Runtime.CompilerServices.SpecialName]
            public ObjectKind Kind() { return kind; }
            /// <summary>
            /// Key exposes the qualified form, so WEB and VHOST:WEB give different keys even though
            /// the bare name is the same.
            /// </summary>
            public string Key { get { return QualifiedName(); } }
            [System.Runtime.CompilerServices.SpecialName]
            public string QualifiedName()
                {
                // Rebuilds the text that TryParse accepts: a Partial entry named WEB yields "WEB",
                // and a Complete one yields "VHOST:WEB". Any other ObjectKind value yields null.
                switch(kind)
                    {
                case ObjectKind.Partial:
                    return name;
                case ObjectKind.Complete:
                    return "VHOST:"+name;
                }
                return null;
            }
            public HostEntry(string v, ObjectKind w)
                {
                name=v;
                kind=w;
            }
            /// <summary>
            /// Parses one host token. Null or empty input fails with w set to null, and every other
            /// string succeeds because nothing else is checked. For example, "vhost:db1" becomes
            /// "VHOST:DB1", loses its six-character prefix, and gives a Complete entry named DB1;
            /// "node2" gives a Partial entry named NODE2.
            /// </summary>
            public static bool TryParse(string v, out HostEntry w)
                {
                if(string.IsNullOrEmpty(v))
                    {
                    w=null;
                    return false;
                }
                // Uppercasing before the prefix test makes the prefix case-insensitive and stores
                // every name in uppercase, so names compare equal whatever case the configuration
                // used.
                string x = v.ToUpper();
                ObjectKind y = ObjectKind.Partial;
                if(x.StartsWith("VHOST:"))
                    {
                    x=x.Substring(6);
                    y=ObjectKind.Complete;
                }
                w=new HostEntry(x, y);
                return true;
            }
            /// <summary>
            /// Splits a comma-separated host list and keeps the first occurrence of each token. For
            /// example, "a,vhost:b,A,,vhost:B" gives A (Partial) and B (Complete): the repeats are
            /// dropped and the empty token fails TryParse. Tokens are not trimmed, so "A, B" gives
            /// a second entry named " B". v must not be null, because ToUpper is called on it
            /// directly.
            /// </summary>
            public static List<HostEntry> ParseList(string v)
                {
                HashSet<string> w = new HashSet<string>();
                List<HostEntry> x = new List<HostEntry>();
                HostEntry y;
                foreach(string ab in v.ToUpper().Split(','))
                    {
                    // Duplicates are detected on the uppercased raw token, and a token is recorded
                    // as seen only after it parses.
                    if(!w.Contains(ab) && TryParse(ab, out y))
                        {
                        x.Add(y);
                        w.Add(ab);
                    }
                }
                return x;
            }
            /// <summary>
            /// ToString gives the bare name, so a Complete entry prints without its VHOST: prefix;
            /// QualifiedName keeps the kind visible.
            /// </summary>
            public override string ToString()
                {
                return name;
            }
            } // class HostEntry
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class WitnessConfig:ClusterManager.IConfigItem
            {
            public string Path;
            /// <summary>
            /// Reads a witness element. A missing or empty path gives null and false. Otherwise the
            /// user and password attributes are combined by CreateCredential, and child elements
            /// are never examined.
            /// </summary>
            public static bool TryRead(XmlReader v, out WitnessConfig w)
                {
                string x = v.GetAttribute("path");
                WitnessConfig y = null;
                if(!string.IsNullOrEmpty(x))
                    {
                    y=new WitnessConfig();
                    y.Path=x;
                    y.Credentials=CreateCredential(v.GetAttribute("user"), v.GetAttribute("password"));
                }
                // Skip runs on both outcomes, so the reader always moves past the whole element.
                v.Skip();
                w=y;
                return y!=null;
            }
            /// <summary>
            /// Swaps the parsed credential record for the one ResolveCredential returns and always
            /// reports success.
            /// </summary>
            public bool Resolve(ClusterManager v)
                {
                Credentials=v.ResolveCredential(Credentials);
                return true;
            }
            public void Write(ConfigWriter v)
                {
                v.Writer.WriteStartElement("witness");
                v.Writer.WriteAttributeString("path", Path);
                string w, x;
                // Credential text comes from TryReadCredentials, checked against the section for
                // Slot.Slot4 rather than this object. Its result is ignored, and whatever w and x
                // hold afterwards is written. No CheckAccess or PopNode surrounds this element.
                v.Owner.TryReadCredentials(Credentials, v.Owner.GetSection(Slot.Slot4), v.Rules, out w, out x);
                v.Writer.WriteAttributeString("user", w);
                v.Writer.WriteAttributeString("password", x);
                v.Writer.WriteEndElement();
            }
            public C.CredentialRecord Credentials;
            } // class WitnessConfig
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class AuthenticatorConfig:Policy.AuthenticatorEntry, ClusterManager.IConfigItem
            {
            public string Name;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private Policy.AccessList acl;
            public AuthenticatorKind Kind;
            [System.Runtime.CompilerServices.SpecialName]
            public Policy.AccessList GetAccessControl() { return acl; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetAccessControl(Policy.AccessList v) { acl=v; }
            /// <summary>
            /// Acl and the GetAccessControl/SetAccessControl pair read and write the same backing
            /// field.
            /// </summary>
            public Policy.AccessList Acl { get { return acl; } set { acl=value; } }
            /// <summary>
            /// Maps a kind to the type text shared by TryRead and Write: Basic is "ldap" and Full
            /// is "simple". Any other kind returns null, and Write then leaves out the type
            /// attribute.
            /// </summary>
            public static string KindName(AuthenticatorKind v)
                {
                switch(v)
                    {
                case AuthenticatorKind.Basic:
                    return "ldap";
                case AuthenticatorKind.Full:
                    return "simple";
                }
                return null;
            }
            /// <summary>
            /// Compares the settings that define an authenticator and ignores Name and the ACL. A
            /// null argument or a different Kind is never equivalent, and for kinds other than
            /// Basic and Full a matching Kind is enough.
            /// </summary>
            public bool IsEquivalent(AuthenticatorConfig v)
                {
                if(v==null || Kind!=v.Kind)
                    return false;
                switch(Kind)
                    {
                case ClusterManager.AuthenticatorKind.Basic:
                    // For Basic, server and search filter must match exactly. The bind credentials
                    // must either both be null or satisfy BindCredential.A against the other
                    // record.
                    if(this.Server!=v.Server || (BindCredential==null && v.BindCredential!=null) || (BindCredential!=null && !BindCredential.A(v.BindCredential)) || this.UserSearchFilter!=v.UserSearchFilter)
                        return false;
                    break;
                case ClusterManager.AuthenticatorKind.Full:
                    // For Full, the users must match and the passwords must be equal by
                    // Password.Equals.
                    if(this.User!=v.User || !Password.Equals(v.Password))
                        return false;
                    break;
                }
                return true;
            }
            /// <summary>
            /// Builds an authenticator from its element, and a missing or empty name gives null and
            /// false. The type attribute decides which further attributes are read. acl children go
            /// to AccessList.A with the new object, and other children are skipped.
            /// </summary>
            public static bool TryRead(XmlReader v, out AuthenticatorConfig w)
                {
                string x = v.GetAttribute("name");
                string y = v.GetAttribute("type");
                AuthenticatorConfig z = null;
                if(!string.IsNullOrEmpty(x))
                    {
                    z=new AuthenticatorConfig();
                    z.Name=x;
                }
                if(z!=null && !string.IsNullOrEmpty(y))
                    {
                    switch(y)
                        {
                    case "ldap":
                        z.Kind=AuthenticatorKind.Basic;
                        z.Server=v.GetAttribute("server");
                        z.BindCredential=CreateCredential(v.GetAttribute("binddn"), v.GetAttribute("bindpassword"));
                        z.UserSearchFilter=v.GetAttribute("usersearchfilter");
                        break;
                    // The simple type is accepted only with a non-empty user; then the password is
                    // read through Credential.A and Kind becomes Full. With an empty user, User is
                    // still stored, but Kind keeps its default and Password is not read.
                    case "simple":
                        z.User=v.GetAttribute("user");
                        if(!string.IsNullOrEmpty(z.User))
                            {
                            Policy.Credential.A(v.GetAttribute("password"), out z.Password);
                            z.Kind=AuthenticatorKind.Full;
                        }
                        break;
                    // An unrecognised type sets Kind to None. When the type attribute is absent,
                    // Kind keeps its default value.
                    default:
                        z.Kind=AuthenticatorKind.None;
                        break;
                    }
                }
                foreach(string ah in ReadChildNames(v))
                    {
                    switch(ah)
                        {
                    case "acl":
                        Policy.AccessList.A(v, z);
                        break;
                    default:
                        v.Skip();
                        break;
                    }
                }
                w=z;
                return z!=null;
            }
            /// <summary>
            /// Only Basic holds a credential record, so only its BindCredential goes through
            /// ResolveCredential.
            /// </summary>
            public bool Resolve(ClusterManager v)
                {
                if(Kind==AuthenticatorKind.Basic)
                    BindCredential=v.ResolveCredential(BindCredential);
                return true;
            }
            /// <summary>
            /// Writes the authenticator element when CheckAccess allows it. The type, server, bind,
            /// user and password attributes need the AccessFlags.B privilege, while the ACL needs
            /// AccessFlags.a, so a reader may see the name and privileges without the settings.
            /// </summary>
            public void Write(ConfigWriter v)
                {
                if(v.CheckAccess(this, global::Policy.AccessFlags.a))
                    {
                    v.Writer.WriteStartElement("authenticator");
                    v.Writer.WriteAttributeString("name", Name);
                    bool x = v.AllowsPrivileges(global::Policy.AccessFlags.B);
                    if(x)
                        {
                        string z = KindName(Kind);
                        if(!string.IsNullOrEmpty(z))
                            {
                            v.Writer.WriteAttributeString("type", z);
                        }
                        switch(Kind)
                            {
                        case AuthenticatorKind.Basic:
                            v.Writer.WriteAttributeString("server", this.Server);
                            if(BindCredential!=null)
                                {
                                // The bind DN and bind password are written straight from
                                // BindCredential.a() and BindCredential.B(), without the
                                // TryReadCredentials step the other items use.
                                v.Writer.WriteAttributeString("binddn", BindCredential.a());
                                v.Writer.WriteAttributeString("bindpassword", BindCredential.B());
                            }
                            if(!string.IsNullOrEmpty(this.UserSearchFilter))
                                {
                                v.Writer.WriteAttributeString("usersearchfilter", this.UserSearchFilter);
                            }
                            break;
                        case AuthenticatorKind.Full:
                            if(!string.IsNullOrEmpty(this.User))
                                {
                                v.Writer.WriteAttributeString("user", this.User);
                            }
                            // The password attribute is written only when Password.A() returns
                            // false.
                            if(!Password.A())
                                {
                                v.Writer.WriteAttributeString("password", Password.ToString());
                            }
                            break;
                        }
                    }
                    v.WritePrivileges();
                    if(v.AllowsPrivileges(global::Policy.AccessFlags.a))
                        {
                        WriteAcl(v.Writer, this);
                    }
                    v.Writer.WriteEndElement();
                }
                v.PopNode();
            }
            public C.CredentialRecord BindCredential;
            public string Server;
            internal Policy.Credential Password;
            public string User;
            public string UserSearchFilter;
            } // class AuthenticatorConfig
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class SerializationContext:Policy.AuthenticatorEntry, ClusterManager.IConfigItem
            {
            public string Server;
            public int Port;
            /// <summary>
            /// Reads the smtp element. Without a server attribute the whole element is skipped and
            /// false is returned. With one, the port, the user and pwd credential, email and
            /// protocol are read, acl children are handled, and other children are skipped.
            /// </summary>
            public static bool TryRead(XmlReader v, out SerializationContext w)
                {
                SerializationContext x = null;
                string y = v.GetAttribute("server");
                if(!string.IsNullOrEmpty(y))
                    {
                    x=new SerializationContext();
                    x.Server=y;
                    y=v.GetAttribute("port");
                    int aa;
                    // A port that is absent or not a valid int leaves Port at 0, which Write
                    // treats as unset; port="abc" reads as 0, and port="587" reads as 587.
                    if(y!=null && int.TryParse(y, out aa))
                        {
                        x.Port=aa;
                    }
                    x.Credentials=CreateCredential(v.GetAttribute("user"), v.GetAttribute("pwd"));
                    x.Email=v.GetAttribute("email");
                    x.Protocol=v.GetAttribute("protocol");
                    foreach(string ae in ReadChildNames(v))
                        {
                        switch(ae)
                            {
                        case "acl":
                            Policy.AccessList.A(v, x);
                            break;
                        default:
                            v.Skip();
                            break;
                        }
                    }
                }
                else
                    v.Skip();
                w=x;
                return x!=null;
            }
            public bool Resolve(ClusterManager v)
                {
                Credentials=v.ResolveCredential(Credentials);
                return true;
            }
            /// <summary>
            /// Writes the smtp element, with every setting and the ACL guarded by AccessFlags.a.
            /// protocol appears only when non-empty, and port only when non-zero.
            /// </summary>
            public void Write(ConfigWriter v)
                {
                if(v.CheckAccess(this, global::Policy.AccessFlags.a))
                    {
                    v.Writer.WriteStartElement("smtp");
                    bool x = v.AllowsPrivileges(global::Policy.AccessFlags.a);
                    if(x)
                        {
                        v.Writer.WriteAttributeString("server", Server);
                        if(Port!=0)
                            {
                            v.Writer.WriteAttributeString("port", Port.ToString());
                        }
                        string z, aa;
                        // Credentials become text through TryReadCredentials with this object as
                        // context. Its return value is ignored, and the user and pwd attributes
                        // get whatever z and aa hold.
                        v.Owner.TryReadCredentials(Credentials, this, v.Rules, out z, out aa);
                        v.Writer.WriteAttributeString("user", z);
                        v.Writer.WriteAttributeString("pwd", aa);
                        v.Writer.WriteAttributeString("email", this.Email);
                        if(!string.IsNullOrEmpty(this.Protocol))
                            {
                            v.Writer.WriteAttributeString("protocol", this.Protocol);
                        }
                    }
                    v.WritePrivileges();
                    if(x)
                        WriteAcl(v.Writer, this);
                    v.Writer.WriteEndElement();
                }
                v.PopNode();
            }
            public C.CredentialRecord Credentials;
            public string Protocol;
            public string Email;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private Policy.AccessList acl;
            [System.Runtime.CompilerServices.SpecialName]
            public Policy.AccessList GetAccessControl() { return acl; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetAccessControl(Policy.AccessList v) { acl=v; }
            public Policy.AccessList Acl { get { return acl; } set { acl=value; } }
            } // class SerializationContext
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public class Contact:ClusterManager.IConfigItem
            {
            public string Name;
            /// <summary>
            /// Reads a contact, where email is required and name is optional. Only a null email is
            /// rejected, so email="" still produces a contact.
            /// </summary>
            public static bool TryRead(XmlReader v, out Contact w)
                {
                string x = v.GetAttribute("email");
                string y = v.GetAttribute("name");
                // The reader moves past the element before validation, so a rejected contact still
                // leaves it past the element.
                v.Skip();
                if(x==null)
                    {
                    w=null;
                    return false;
                }
                w=new Contact();
                w.Email=x;
                w.Name=y;
                return true;
            }
            /// <summary>
            /// A contact holds no credential or host reference, so there is nothing to resolve.
            /// </summary>
            public bool Resolve(ClusterManager v)
                {
                return true;
            }
            /// <summary>
            /// Writes both attributes with no access check and no PopNode call.
            /// </summary>
            public void Write(ConfigWriter v)
                {
                v.Writer.WriteStartElement("contact");
                v.Writer.WriteAttributeString("email", this.Email);
                v.Writer.WriteAttributeString("name", Name);
                v.Writer.WriteEndElement();
            }
            public string Email;
            } // class Contact
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class Service:ClusterManager.Resource
            {
            /// <summary>
            /// assumeVhostName, regKey and regPath are read through Name(), State() and IsActive()
            /// respectively. They are set through AssumeVhostName, SetName and Description.
            /// </summary>
            private bool assumeVhostName;
            private string regKey;
            private string regPath;
            [System.Runtime.CompilerServices.SpecialName]
            public bool Name() { return assumeVhostName; }
            [System.Runtime.CompilerServices.SpecialName]
            public void AssumeVhostName(bool v) { assumeVhostName=v; }
            [System.Runtime.CompilerServices.SpecialName]
            public string State() { return regKey; }
            [System.Runtime.CompilerServices.SpecialName]
            public void SetName(string v) { regKey=v; }
            [System.Runtime.CompilerServices.SpecialName]
            public string IsActive() { return regPath; }
            [System.Runtime.CompilerServices.SpecialName]
            public void Description(string v) { regPath=v; }
            /// <summary>
            /// Passes UnitState.B, the resource name and the virtual host name to the Resource base
            /// constructor.
            /// </summary>
            public Service(string v, string w):base(global::Cluster.UnitState.B, v, w)
                {
            }
            /// <summary>
            /// Reads the base attributes first and stops with false if they fail. assumevhostname
            /// is true only when present and accepted by ArgumentParser.c, and regkey and regpath
            /// are stored as given, possibly null.
            /// </summary>
            protected override bool ReadAttributes(XmlReader v)
                {
                if(!base.ReadAttributes(v))
                    return false;
                string w = v.GetAttribute("assumevhostname");
                this.AssumeVhostName(w!=null && Policy.ArgumentParser.c(w));
                this.SetName(v.GetAttribute("regkey"));
                this.Description(v.GetAttribute("regpath"));
                return true;
            }
            /// <summary>
            /// The resource parse pattern: the reader must be on an element, and the name attribute
            /// is required and uppercased. The new object is tied to the virtual host's Item.Name,
            /// and success depends on ReadScript. For example, name="svc1" under host WEB builds a
            /// Service named SVC1 for WEB; a missing name or a false ReadScript gives null and
            /// false.
            /// </summary>
            public static bool TryParse(System.Xml.XmlReader xr, ClusterManager.VirtualHost vh, out ClusterManager.Service app)
                {
                sd::Trace.Assert(xr.NodeType==System.Xml.XmlNodeType.Element);
                string name=xr.GetAttribute("name");
                if(!string.IsNullOrEmpty(name))
                    {
                    name=name.ToUpper();
                    ClusterManager.Service app1 = new ClusterManager.Service(name, ((Item)vh).Name);
                    if(app1.ReadScript(xr))
                        {
                        app=app1;
                        return true;
                    }
                }
                app=null;
                return false;
            }
            /// <summary>
            /// A Service keeps no host or credential references, so loading it into the manager has
            /// nothing to link and succeeds.
            /// </summary>
            public override bool LoadInto(ClusterManager v, ClusterManager.VirtualHost w)
                {
                return true;
            }
            /// <summary>
            /// After the base attributes, assumevhostname is written only when true, and regkey and
            /// regpath only when non-empty. A round trip therefore turns empty strings into absent
            /// attributes.
            /// </summary>
            protected override void WriteAttributes(ConfigWriter v)
                {
                base.WriteAttributes(v);
                if(this.Name())
                    {
                    v.Writer.WriteAttributeString("assumevhostname", "true");
                }
                if(!string.IsNullOrEmpty(this.State()))
                    {
                    v.Writer.WriteAttributeString("regkey", this.State());
                }
                if(!string.IsNullOrEmpty(this.IsActive()))
                    {
                    v.Writer.WriteAttributeString("regpath", this.IsActive());
                }
            }
            } // class Service
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class DockerContainer:ClusterManager.Resource
            {
            public string Image;
            public string Os;
            /// <summary>
            /// Each tuple holds a parameter's name, its value as read from XML, and whether it was
            /// marked encrypted, in the order of the param elements.
            /// </summary>
            public List<Tuple<string, string, bool>> Parameters;
            public DockerContainer(string v, string w):base(global::Cluster.UnitState.c, v, w)
                {
                Parameters=new List<Tuple<string, string, bool>>();
            }
            protected override bool ReadAttributes(XmlReader v)
                {
                if(!base.ReadAttributes(v))
                    return false;
                Image=v.GetAttribute("image");
                Os=v.GetAttribute("os");
                return true;
            }
            /// <summary>
            /// Handles param children and passes every other child to the base reader. A param
            /// needs a non-empty name and a non-null value, so value="" is kept while a missing
            /// value skips the element.
            /// </summary>
            protected override bool ReadChild(System.Xml.XmlReader v)
                {
                switch(v.Name)
                    {
                case "param":
                    string name=v.GetAttribute("name"), value=v.GetAttribute("value");
                    if(string.IsNullOrEmpty(name) || value==null)
                        {
                        v.Skip();
                        break;
                    }
                    string enc = v.GetAttribute("encrypted");
                    // A parameter counts as encrypted only when the attribute is present and
                    // accepted by ArgumentParser.c.
                    bool isenc = enc!=null && Policy.ArgumentParser.c(enc);
                    if(isenc)
                        {
                        // An encrypted value is first passed to ArgumentParser.C, whose result is
                        // discarded. If that call throws, the parameter is not added and the child
                        // is still reported as handled.
                        try
                            {
                            Policy.ArgumentParser.C(value);
                        }
                        catch
                            {
                            return true;
                        }
                    }
                    // The value is stored exactly as it appears in the XML, even when marked
                    // encrypted.
                    Parameters.Add(new Tuple<string, string, bool>(name, value, isenc));
                    v.Skip();
                    break;
                default:
                    return base.ReadChild(v);
                }
                return true;
            }
            /// <summary>
            /// Same parse pattern as Service, producing a DockerContainer with UnitState.c.
            /// </summary>
            public static bool TryParse(System.Xml.XmlReader xr, ClusterManager.VirtualHost vh, out ClusterManager.DockerContainer app)
                {
                sd::Trace.Assert(xr.NodeType==System.Xml.XmlNodeType.Element);
                string name=xr.GetAttribute("name");
                if(!string.IsNullOrEmpty(name))
                    {
                    name=name.ToUpper();
                    ClusterManager.DockerContainer app1 = new ClusterManager.DockerContainer(name, ((Item)vh).Name);
                    if(app1.ReadScript(xr))
                        {
                        app=app1;
                        return true;
                    }
                }
                app=null;
                return false;
            }
            public override bool LoadInto(ClusterManager v, ClusterManager.VirtualHost w)
                {
                return true;
            }
            /// <summary>
            /// image is always written, while os is written only when non-empty.
            /// </summary>
            protected override void WriteAttributes(ConfigWriter v)
                {
                base.WriteAttributes(v);
                v.Writer.WriteAttributeString("image", Image);
                if(!string.IsNullOrEmpty(Os))
                    {
                    v.Writer.WriteAttributeString("os", Os);
                }
            }
            /// <summary>
            /// Writes one param element per stored tuple after the base children, and plain values
            /// are written as stored. An encrypted value keeps its text only if the owner grants
            /// AccessFlags.B for this container under the writer's rules. Otherwise it becomes the
            /// literal "xxx", and the encrypted flag is left off.
            /// </summary>
            protected override void WriteChildren(ConfigWriter v)
                {
                base.WriteChildren(v);
                bool writef=false, passf=false;
                foreach(Tuple<string, string, bool> val in Parameters)
                    {
                    v.Writer.WriteStartElement("param");
                    v.Writer.WriteAttributeString("name", val.Item1);
                    // HasPermissions runs at most once per write, at the first encrypted
                    // parameter, and its answer is reused. For example, with (A, 1, plain), (B, s,
                    // encrypted) and (C, t, encrypted) and no permission, A is written as "1", B
                    // and C as "xxx", and HasPermissions runs once.
                    if(val.Item3 && !writef)
                        {
                        passf=v.Owner.HasPermissions(this, v.Rules, global::Policy.AccessFlags.B);
                        writef=true;
                    }
                    // The non-short-circuit | and & operate on bools here and give the same
                    // results as || and &&.
                    v.Writer.WriteAttributeString("value", !val.Item3 | passf ? val.Item2 : "xxx");
                    if(val.Item3 & passf)
                        {
                        v.Writer.WriteAttributeString("encrypted", "true");
                    }
                    v.Writer.WriteEndElement();
                }
            }
            } // class DockerContainer
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class AgsNode
            {
            /// <summary>
            /// Node names the host. After AgsService.LoadInto, it may be replaced by the virtual
            /// host's own HostEntry object.
            /// </summary>
            public ClusterManager.HostEntry Node;
            public string InstanceName;
            public C.CredentialRecord Credentials;
            public string DbmAddress;
            public int Port;
            public string AvailabilityMode;
            public int TunnelPort;
            /// <summary>
            /// Returns the unqualified host name, without the VHOST: prefix.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            public string NodeName() { return Node.Name(); }
            /// <summary>
            /// The argument order differs from the field order: y is the port, z the availability
            /// mode, aa the tunnel port (default -1) and ab the DBM address.
            /// </summary>
            public AgsNode(HostEntry v, string w, C.CredentialRecord x, int y, string z, int aa=-1, string ab=null)
                {
                Node=v;
                InstanceName=w;
                Credentials=x;
                this.DbmAddress=ab;
                Port=y;
                this.AvailabilityMode=z;
                TunnelPort=aa;
            }
            /// <summary>
            /// Parses host|instance|credential|credential|[endpoint:]port|availability
            /// mode|optional tunnel port. Host and instance are uppercased, and the two credential
            /// fields go to ClusterManager.GetCredential. For example,
            /// "node1|inst1|x|y|dbhost:5022|SYNC|7000" gives host NODE1, instance INST1, DbmAddress
            /// "dbhost", a port read by ArgumentParser.A from "5022", and tunnel port 7000.
            /// </summary>
            public static bool TryParse(string v, ClusterManager w, out AgsNode x)
                {
                string[] y = v.Split('|');
                int r;
                int tp=-1;
                string ep=null;
                string addr=null;
                HostEntry vh;
                // The address field is split at its last colon, so the endpoint part may contain
                // colons itself. With no colon, or a colon only at position 0, the whole field is
                // used as the port text and DbmAddress stays null.
                if(y.Length>=5)
                    {
                    addr=y[4];
                    int i=addr.LastIndexOf(':');
                    if(i>0)
                        {
                        ep=addr.Substring(0, i);
                        addr=addr.Substring(i+1);
                    }
                }
                // Rejects records with fewer than six fields, a host that fails
                // HostEntry.TryParse, port text refused by ArgumentParser.A, or a non-empty
                // seventh field that is not an integer from -1 to 65535. An empty or missing
                // seventh field leaves the tunnel port at -1.
                if(y.Length<6 ||
                    !HostEntry.TryParse(y[0].ToUpper(), out vh) ||
                    !Policy.ArgumentParser.A(addr, out r) ||
                    (y.Length>6 && !string.IsNullOrEmpty(y[6]) && (!int.TryParse(y[6], out tp) || tp<-1 || tp>65535)))
                    {
                    x=null;
                    return false;
                }
                x=new AgsNode(vh, y[1].ToUpper(), w.GetCredential(y[2], y[3]), r, y[5], tp, ep);
                return true;
            }
            } // class AgsNode
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class AgsService:ClusterManager.Resource
            {
            /// <summary>
            /// instances holds nodes matched to the virtual host and is read through Name().
            /// additionalInstances holds the unmatched ones and is read through State().
            /// </summary>
            private List<AgsNode> instances;
            [System.Runtime.CompilerServices.SpecialName]
            public List<AgsNode> Name() { return instances; }
            [System.Runtime.CompilerServices.SpecialName]
            public void Instances(List<AgsNode> v) { instances=v; }
            private List<AgsNode> additionalInstances;
            [System.Runtime.CompilerServices.SpecialName]
            public List<AgsNode> State() { return additionalInstances; }
            [System.Runtime.CompilerServices.SpecialName]
            public void AdditionalInstances(List<AgsNode> v) { additionalInstances=v; }
            /// <summary>
            /// ListenerPort stays 0 unless a listener attribute is accepted, and 0 is not written
            /// back.
            /// </summary>
            public int ListenerPort;
            public string OptionalParameters;
            public AgsService(string v, string w):base(global::Cluster.UnitState.D, v, w)
                {
                instances=new List<AgsNode>();
                additionalInstances=new List<AgsNode>();
            }
            /// <summary>
            /// Reads optional-parameters text and instance children, and other children go to the
            /// base reader. Every instance read here lands in instances; the split into matched and
            /// unmatched happens later in LoadInto.
            /// </summary>
            protected override bool ReadChild(System.Xml.XmlReader v)
                {
                switch(v.Name)
                    {
                case "optional-parameters":
                    OptionalParameters=ReadTextContent(v);
                    break;
                case "instance":
                    string node= v.GetAttribute("node"), k = v.GetAttribute("name"), port = v.GetAttribute("port"), dbmaddr = v.GetAttribute("dbmaddr");
                    int r;
                    string t;
                    string u, pass;
                    int port2;
                    HostEntry vh;
                    // An instance needs node, name and an integer port; without them the element
                    // is skipped and nothing is recorded.
                    if(string.IsNullOrEmpty(node) || string.IsNullOrEmpty(k) ||
                        !int.TryParse(port, out r))
                        {
                        v.Skip();
                        break;
                    }
                    t=v.GetAttribute("availabilitymode");
                    port=v.GetAttribute("tunnelport");
                    // A missing or non-numeric tunnelport becomes -1, and no range check is
                    // applied here, unlike AgsNode.TryParse.
                    if(string.IsNullOrEmpty(port) || !int.TryParse(port, out port2))
                        {
                        port2=-1;
                    }
                    u=v.GetAttribute("sqllogin");
                    pass=v.GetAttribute("sqlpass");
                    // HostEntry.TryParse uppercases the node text itself. The instance name k is
                    // stored as written, while AgsNode.TryParse uppercases it.
                    if(HostEntry.TryParse(node, out vh))
                        {
                        instances.Add(new AgsNode(vh, k, CreateCredential(u, pass), r, t, port2, dbmaddr));
                    }
                    v.Skip();
                    break;
                default:
                    return base.ReadChild(v);
                }
                return true;
            }
            public static bool TryParse(System.Xml.XmlReader xr, ClusterManager.VirtualHost vh, out ClusterManager.AgsService app)
                {
                sd::Trace.Assert(xr.NodeType==System.Xml.XmlNodeType.Element);
                string name=xr.GetAttribute("name");
                if(!string.IsNullOrEmpty(name))
                    {
                    name=name.ToUpper();
                    ClusterManager.AgsService app1 = new ClusterManager.AgsService(name, ((Item)vh).Name);
                    if(app1.ReadScript(xr))
                        {
                        app=app1;
                        return true;
                    }
                }
                app=null;
                return false;
            }
            /// <summary>
            /// listener is stored only when non-empty and accepted by ArgumentParser.A.
            /// cluster_type overwrites ClusterType only when non-empty.
            /// </summary>
            protected override bool ReadAttributes(XmlReader v)
                {
                if(!base.ReadAttributes(v))
                    return false;
                string l = v.GetAttribute("listener");
                int r;
                if(!string.IsNullOrEmpty(l) && Policy.ArgumentParser.A(l, out r))
                    {
                    ListenerPort=r;
                }
                l=v.GetAttribute("cluster_type");
                if(!string.IsNullOrEmpty(l))
                    {
                    ClusterType=l;
                }
                return true;
            }
            /// <summary>
            /// Resolves each instance's credential, then looks up its qualified host name with w.A.
            /// Found nodes take the virtual host's HostEntry object and stay in instances, and the
            /// rest move to additionalInstances. Both lists are rebuilt from the current instances,
            /// so whatever additionalInstances held before is replaced.
            /// </summary>
            public override bool LoadInto(ClusterManager v, ClusterManager.VirtualHost w)
                {
                List<AgsNode> instances = new List<AgsNode>();
                List<AgsNode> additional_instances = new List<AgsNode>();
                foreach(AgsNode val in this.Name())
                    {
                    val.Credentials=v.ResolveCredential(val.Credentials);
                    HostEntry vh;
                    if(!w.A(val.Node.QualifiedName(), out vh))
                        {
                        additional_instances.Add(val);
                        continue;
                    }
                    val.Node=vh;
                    instances.Add(val);
                }
                this.instances=instances;
                this.additionalInstances=additional_instances;
                return true;
            }
            public string ClusterType;
            protected override void WriteAttributes(ClusterManager.ConfigWriter v)
                {
                base.WriteAttributes(v);
                if(ListenerPort!=0)
                    {
                    v.Writer.WriteAttributeString("listener", ListenerPort.ToString());
                }
                if(!string.IsNullOrEmpty(ClusterType))
                    {
                    v.Writer.WriteAttributeString("cluster_type", ClusterType);
                }
            }
            /// <summary>
            /// Writes one instance element. dbmaddr appears only when set, and tunnelport only when
            /// positive, so -1 and 0 are both left out. Credentials become text through
            /// TryReadCredentials with this service as context, and its result is ignored.
            /// </summary>
            private void WriteInstance(ClusterManager.ConfigWriter v, AgsNode val)
                {
                v.Writer.WriteStartElement("instance");
                v.Writer.WriteAttributeString("node", val.Node.QualifiedName());
                v.Writer.WriteAttributeString("name", val.InstanceName);
                if(!string.IsNullOrEmpty(val.DbmAddress))
                    v.Writer.WriteAttributeString("dbmaddr", val.DbmAddress);
                v.Writer.WriteAttributeString("port", val.Port.ToString());
                v.Writer.WriteAttributeString("availabilitymode", val.AvailabilityMode);
                if(val.TunnelPort>0)
                    {
                    v.Writer.WriteAttributeString("tunnelport", val.TunnelPort.ToString());
                }
                string u, pass;
                v.Owner.TryReadCredentials(val.Credentials, this, v.Rules, out u, out pass);
                v.Writer.WriteAttributeString("sqllogin", u);
                v.Writer.WriteAttributeString("sqlpass", pass);
                v.Writer.WriteEndElement();
            }
            /// <summary>
            /// Writes optional-parameters, then matched instances followed by unmatched ones. A
            /// HashSet of qualified host names lets only the first instance per host through,
            /// across both lists. For example, two instances on NODE1 and one on VHOST:NODE1
            /// produce two elements.
            /// </summary>
            protected override void WriteChildren(ClusterManager.ConfigWriter v)
                {
                base.WriteChildren(v);
                if(!string.IsNullOrEmpty(this.OptionalParameters))
                    {
                    v.Writer.WriteElementString("optional-parameters", this.OptionalParameters);
                }
                HashSet<string> vh = new HashSet<string>();
                foreach(AgsNode val in this.Name())
                    {
                    if(!vh.Add(val.Node.QualifiedName()))
                        continue;
                    this.WriteInstance(v, val);
                }
                foreach(AgsNode val in this.State())
                    {
                    if(!vh.Add(val.Node.QualifiedName()))
                        continue;
                    this.WriteInstance(v, val);
                }
            }
            } // class AgsService
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class ReplicationNode
            {
            public ClusterManager.HostEntry Node;
            public string ServiceName;
            /// <summary>
            /// The constructor order is host, bin path, service name, data path, replication mode,
            /// which TryParse and PgsqlReplication.ReadChild follow.
            /// </summary>
            public ReplicationNode(HostEntry v, string w, string x, string y, string z)
                {
                Node=v;
                ServiceName=x;
                this.BinPath=w;
                this.DataPath=y;
                this.ReplicationMode=z;
            }
            /// <summary>
            /// Parses host|binpath|servicename|datapath|replicationmode. At least five fields and a
            /// parseable host are required, and extra fields are ignored. For example,
            /// "pg1|/usr/bin|svc|/data|async" gives host PG1 and service name SVC, with the other
            /// fields unchanged.
            /// </summary>
            public static bool TryParse(string v, ClusterManager w, out ReplicationNode x)
                {
                string[] y = v.Split('|');
                HostEntry vh;
                if(y.Length<5 ||
                    !HostEntry.TryParse(y[0].ToUpper(), out vh))
                    {
                    x=null;
                    return false;
                }
                x=new ReplicationNode(vh, y[1], y[2].ToUpper(), y[3], y[4]);
                return true;
            }
            public string BinPath;
            public string DataPath;
            public string ReplicationMode;
            } // class ReplicationNode
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class PgsqlReplication:ClusterManager.Resource
            {
            /// <summary>
            /// members and additionalMembers follow the same matched/unmatched split as AgsService,
            /// and are read through Name() and State().
            /// </summary>
            private List<ReplicationNode> members;
            [System.Runtime.CompilerServices.SpecialName]
            public List<ReplicationNode> Name() { return members; }
            [System.Runtime.CompilerServices.SpecialName]
            public void Members(List<ReplicationNode> v) { members=v; }
            private List<ReplicationNode> additionalMembers;
            [System.Runtime.CompilerServices.SpecialName]
            public List<ReplicationNode> State() { return additionalMembers; }
            [System.Runtime.CompilerServices.SpecialName]
            public void AdditionalMembers(List<ReplicationNode> v) { additionalMembers=v; }
            public int Port;
            public int TunnelPort;
            public PgsqlReplication(string v, string w):base(global::Cluster.UnitState.d, v, w)
                {
                members=new List<ReplicationNode>();
                additionalMembers=new List<ReplicationNode>();
            }
            /// <summary>
            /// Handles admin-credential, replication-credential and member children, and other
            /// children fall back to the base reader.
            /// </summary>
            protected override bool ReadChild(System.Xml.XmlReader v)
                {
                string k, su, bp, dp;
                switch(v.Name)
                    {
                case "admin-credential":
                    AdminCredential=ClusterManager.CreateCredential(v.GetAttribute("user"), v.GetAttribute("pass"));
                    v.Skip();
                    break;
                case "replication-credential":
                    ReplicationCredential=ClusterManager.CreateCredential(v.GetAttribute("user"), v.GetAttribute("pass"));
                    v.Skip();
                    break;
                case "member":
                    k=v.GetAttribute("name");
                    su=v.GetAttribute("servicename");
                    bp=v.GetAttribute("binpath");
                    dp=v.GetAttribute("datapath");
                    // A member needs a name and a bin path, while servicename, datapath and
                    // replicationmode may be null. The service name is stored as written, not
                    // uppercased as in ReplicationNode.TryParse.
                    if(string.IsNullOrEmpty(k) || string.IsNullOrEmpty(bp))
                        {
                        v.Skip();
                        break;
                    }
                    string rm=v.GetAttribute("replicationmode");
                    HostEntry vh;
                    if(HostEntry.TryParse(k, out vh))
                        {
                        Name().Add(new ReplicationNode(vh, bp, su, dp, rm));
                    }
                    v.Skip();
                    break;
                default:
                    return base.ReadChild(v);
                }
                return true;
            }
            public static bool TryParse(System.Xml.XmlReader xr, ClusterManager.VirtualHost vh, out ClusterManager.PgsqlReplication app)
                {
                sd::Trace.Assert(xr.NodeType==System.Xml.XmlNodeType.Element);
                string name=xr.GetAttribute("name");
                if(!string.IsNullOrEmpty(name))
                    {
                    name=name.ToUpper();
                    ClusterManager.PgsqlReplication app1 = new ClusterManager.PgsqlReplication(name, ((Item)vh).Name);
                    if(app1.ReadScript(xr))
                        {
                        app=app1;
                        return true;
                    }
                }
                app=null;
                return false;
            }
            /// <summary>
            /// port and tunnelport are each set only when non-empty and accepted by
            /// ArgumentParser.A. Otherwise they stay 0 and are not written back.
            /// </summary>
            protected override bool ReadAttributes(XmlReader v)
                {
                if(!base.ReadAttributes(v))
                    return false;
                string s = v.GetAttribute("port");
                int r;
                if(!string.IsNullOrEmpty(s) && Policy.ArgumentParser.A(s, out r))
                    {
                    Port=r;
                    }
                s=v.GetAttribute("tunnelport");
                if(!string.IsNullOrEmpty(s) && Policy.ArgumentParser.A(s, out r))
                    {
                    TunnelPort=r;
                }
                return true;
            }
            /// <summary>
            /// Resolves the admin and replication credentials when present. Members are then split
            /// by whether w.A finds their qualified name, as in AgsService.LoadInto, and matched
            /// members take the virtual host's HostEntry.
            /// </summary>
            public override bool LoadInto(ClusterManager v, ClusterManager.VirtualHost w)
                {
                List<ReplicationNode> instances = new List<ReplicationNode>();
                List<ReplicationNode> additional_instances = new List<ReplicationNode>();
                if(this.AdminCredential!=null)
                    this.AdminCredential=v.ResolveCredential(this.AdminCredential);
                if(this.ReplicationCredential!=null)
                    this.ReplicationCredential=v.ResolveCredential(this.ReplicationCredential);
                foreach(ReplicationNode val in this.Name())
                    {
                    HostEntry vh;
                    if(!w.A(val.Node.QualifiedName(), out vh))
                        {
                        additional_instances.Add(val);
                        continue;
                    }
                    val.Node=vh;
                    instances.Add(val);
                }
                this.members=instances;
                this.additionalMembers=additional_instances;
                return true;
            }
            protected override void WriteAttributes(ClusterManager.ConfigWriter v)
                {
                base.WriteAttributes(v);
                if(Port!=0)
                    v.Writer.WriteAttributeString("port", Port.ToString());
                if(TunnelPort!=0)
                    v.Writer.WriteAttributeString("tunnelport", TunnelPort.ToString());
            }
            /// <summary>
            /// Each credential is written as its own element only when present, with
            /// TryReadCredentials using this resource as context. The same k and p variables serve
            /// both credentials, and the second call overwrites them.
            /// </summary>
            protected override void WriteChildren(ClusterManager.ConfigWriter v)
                {
                base.WriteChildren(v);
                string k, p;
                if(AdminCredential!=null)
                    {
                    v.Owner.TryReadCredentials(AdminCredential, this, v.Rules, out k, out p);
                    v.Writer.WriteStartElement("admin-credential");
                    v.Writer.WriteAttributeString("user", k);
                    v.Writer.WriteAttributeString("pass", p);
                    v.Writer.WriteEndElement();
                }
                if(ReplicationCredential!=null)
                    {
                    v.Owner.TryReadCredentials(ReplicationCredential, this, v.Rules, out k, out p);
                    v.Writer.WriteStartElement("replication-credential");
                    v.Writer.WriteAttributeString("user", k);
                    v.Writer.WriteAttributeString("pass", p);
                    v.Writer.WriteEndElement();
                }
                // Matched and unmatched members are written together, matched first, with no
                // de-duplication by host.
                foreach(ReplicationNode val in System.Linq.Enumerable.Concat(this.Name(), this.State()))
                    {
                    v.Writer.WriteStartElement("member");
                    v.Writer.WriteAttributeString("name", val.Node.QualifiedName());
                    v.Writer.WriteAttributeString("servicename", val.ServiceName);
                    v.Writer.WriteAttributeString("binpath", val.BinPath);
                    v.Writer.WriteAttributeString("datapath", val.DataPath);
                    v.Writer.WriteAttributeString("replicationmode", val.ReplicationMode);
                    v.Writer.WriteEndElement();
                }
            }
            public C.CredentialRecord AdminCredential;
            public C.CredentialRecord ReplicationCredential;
            } // class PgsqlReplication
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class PgsqlSharedDatabase:ClusterManager.Resource
            {
            public string BinPath;
            public string DataPath;
            public C.CredentialRecord AdminCredential;
            public PgsqlSharedDatabase(string v, string w):base(global::Cluster.UnitState.E, v, w)
                {
            }
            /// <summary>
            /// Only admin-credential is handled as a child, while bin path, data path and port come
            /// from attributes.
            /// </summary>
            protected override bool ReadChild(System.Xml.XmlReader v)
                {
                switch(v.Name)
                    {
                case "admin-credential":
                    this.AdminCredential=ClusterManager.CreateCredential(v.GetAttribute("user"), v.GetAttribute("pass"));
                    v.Skip();
                    break;
                default:
                    return base.ReadChild(v);
                }
                return true;
            }
            public static bool TryParse(System.Xml.XmlReader xr, ClusterManager.VirtualHost vh, out ClusterManager.PgsqlSharedDatabase app)
                {
                sd::Trace.Assert(xr.NodeType==System.Xml.XmlNodeType.Element);
                string name=xr.GetAttribute("name");
                if(!string.IsNullOrEmpty(name))
                    {
                    name=name.ToUpper();
                    ClusterManager.PgsqlSharedDatabase app1 = new ClusterManager.PgsqlSharedDatabase(name, ((Item)vh).Name);
                    if(app1.ReadScript(xr))
                        {
                        app=app1;
                        return true;
                    }
                }
                app=null;
                return false;
            }
            /// <summary>
            /// port comes from ArgumentParser.A applied to the raw attribute, which may be null.
            /// binpath and datapath are stored as given.
            /// </summary>
            protected override bool ReadAttributes(XmlReader v)
                {
                if(!base.ReadAttributes(v))
                    return false;
                int r;
                if(Policy.ArgumentParser.A(v.GetAttribute("port"), out r))
                    {
                    Port=r;
                }
                this.BinPath=v.GetAttribute("binpath");
                this.DataPath=v.GetAttribute("datapath");
                return true;
            }
            /// <summary>
            /// The credential is passed to ResolveCredential even when it is null.
            /// </summary>
            public override bool LoadInto(ClusterManager v, ClusterManager.VirtualHost w)
                {
                this.AdminCredential=v.ResolveCredential(this.AdminCredential);
                return true;
            }
            public int Port;
            /// <summary>
            /// binpath and datapath are always written, even when unset; port is written only when
            /// non-zero.
            /// </summary>
            protected override void WriteAttributes(ClusterManager.ConfigWriter v)
                {
                base.WriteAttributes(v);
                v.Writer.WriteAttributeString("binpath", this.BinPath);
                v.Writer.WriteAttributeString("datapath", this.DataPath);
                if(this.Port!=0)
                    v.Writer.WriteAttributeString("port", this.Port.ToString());
            }
            protected override void WriteChildren(ClusterManager.ConfigWriter v)
                {
                base.WriteChildren(v);
                string k, p;
                if(AdminCredential!=null)
                    {
                    v.Owner.TryReadCredentials(AdminCredential, this, v.Rules, out k, out p);
                    v.Writer.WriteStartElement("admin-credential");
                    v.Writer.WriteAttributeString("user", k);
                    v.Writer.WriteAttributeString("pass", p);
                    v.Writer.WriteEndElement();
                }
            }
            } // class PgsqlSharedDatabase
        }
    public partial class ClusterManager:Policy.AuthenticatorEntry
        {
        public partial class TunnelEntry
            {
            /// <summary>
            /// Address, EndPoint and VirtualHostName together form the value that Equals and
            /// GetHashCode compare.
            /// </summary>
            public string Address;
            public IPEndPoint EndPoint;
            public TunnelEntry(string addr, IPEndPoint ep)
                {
                Address=addr;
                EndPoint=ep;
            }
            /// <summary>
            /// The two-argument constructor leaves VirtualHostName null, and Equals treats that as
            /// different from any non-null name.
            /// </summary>
            public TunnelEntry(string addr, IPEndPoint ep, string vh)
                {
                Address=addr;
                EndPoint=ep;
                this.VirtualHostName=vh;
            }
            /// <summary>
            /// ToTuple leaves out VirtualHostName, so entries that differ only by host give equal
            /// tuples.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            public Tuple<string, IPEndPoint> ToTuple() { return new Tuple<string, IPEndPoint>(Address, EndPoint); }
            public string VirtualHostName;
            /// <summary>
            /// Equal only to another TunnelEntry with the same Address and VirtualHostName by
            /// string equality, and an EndPoint equal by IPEndPoint.Equals, which compares address
            /// and port.
            /// </summary>
            public override bool Equals(object obj)
                {
                TunnelEntry x=obj as TunnelEntry;
                if(x==null)
                    return false;
                return
                    Address==x.Address &&
                    EndPoint.Equals(x.EndPoint) &&
                    this.VirtualHostName==x.VirtualHostName;
            }
            /// <summary>
            /// Adds the component hashes and uses 0 for null parts, so entries that Equals accepts
            /// produce the same hash.
            /// </summary>
            public override int GetHashCode()
                {
                return (Address==null ? 0 : Address.GetHashCode()) + (EndPoint==null ? 0 : EndPoint.GetHashCode()) +
                    (this.VirtualHostName==null ? 0 : this.VirtualHostName.GetHashCode());
            }
            } // class TunnelEntry
        }
    }
