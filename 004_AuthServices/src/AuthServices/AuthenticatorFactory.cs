using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using ClusterManagement;
using Policy;

namespace AuthServices
{
    /// <summary>
    /// The directory of an authenticator of the configuration: an LDAP server ("ldap") or the one
    /// user of a "simple" authenticator.
    /// </summary>
    internal static class AuthenticatorFactory
    {
        public static IConfigReader Create(ClusterManager.AuthenticatorConfig config)
        {
            switch (config.Kind)
            {
                case ClusterManager.AuthenticatorKind.Basic:
                    return new LdapDirectory(config);
                case ClusterManager.AuthenticatorKind.Full:
                    return new SimpleDirectory(config);
                default:
                    throw new CommandException("Authenticator {0} has no directory", config.Name);
            }
        }

        /// <summary>
        /// Names match a pattern where * stands for any text.
        /// </summary>
        private static bool Matches(string name, string pattern) => string.IsNullOrEmpty(pattern) || System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// A simple authenticator: one user with a password verifier, in no group.
        /// </summary>
        private class SimpleDirectory : IConfigReader
        {
            private readonly ClusterManager.AuthenticatorConfig config;

            public SimpleDirectory(ClusterManager.AuthenticatorConfig config) => this.config = config;

            public bool Authenticate(string userName, string password, out CommandContext context)
            {
                context = string.Equals(userName, config.User, StringComparison.OrdinalIgnoreCase) && config.Password.A(password) ? new CommandContext(config.User, null) : null;
                return context != null;
            }

            public IEnumerable<string> ListUsers(string filter = null) => Matches(config.User, filter) ? new[] { config.User } : new string[0];

            public IEnumerable<string> ListGroups(string filter = null) => new string[0];

            public AccountInfo GetUser(string name) => string.Equals(name, config.User, StringComparison.OrdinalIgnoreCase) ? new AccountInfo { Name = config.User } : null;

            public AccountInfo LookupUser(string name) => null;

            public void Dispose() { }
        }

        /// <summary>
        /// An LDAP directory (server "host[:port]", 389 by default) read under the bind credential
        /// (its password stored plain or encoded): users are person, inetOrgPerson or posixAccount
        /// entries named by uid (or the user search filter, {0} standing for the name), groups
        /// groupOfNames, groupOfUniqueNames or posixGroup entries named by cn, below the directory's
        /// first naming context.
        /// </summary>
        private class LdapDirectory : IConfigReader
        {
            private const string UserClasses = "(|(objectClass=person)(objectClass=inetOrgPerson)(objectClass=posixAccount))";
            private const string GroupClasses = "(|(objectClass=groupOfNames)(objectClass=groupOfUniqueNames)(objectClass=posixGroup))";
            private readonly ClusterManager.AuthenticatorConfig config;
            private readonly LdapDirectoryIdentifier server;
            private readonly LdapConnection connection;
            private readonly string baseDn;

            public LdapDirectory(ClusterManager.AuthenticatorConfig config)
            {
                this.config = config;
                string[] address = (config.Server ?? "").Split(':');
                server = new LdapDirectoryIdentifier(address[0], address.Length > 1 ? int.Parse(address[1]) : 389);
                connection = Bind(config.BindCredential == null ? null : config.BindCredential.a(), config.BindCredential == null ? null : Decode(config.BindCredential.B()));
                SearchResponse root = (SearchResponse)connection.SendRequest(new SearchRequest("", "(objectClass=*)", SearchScope.Base, "namingContexts"));
                baseDn = root.Entries.Count > 0 && root.Entries[0].Attributes.Contains("namingContexts") ? (string)root.Entries[0].Attributes["namingContexts"][0] : "";
            }

            private static string Decode(string password)
            {
                try { return ArgumentParser.C(password); }
                catch { return password; }
            }

            private LdapConnection Bind(string dn, string password)
            {
                LdapConnection bound = new LdapConnection(server);
                bound.SessionOptions.ProtocolVersion = 3;
                bound.AuthType = string.IsNullOrEmpty(dn) ? AuthType.Anonymous : AuthType.Basic;
                try
                {
                    if (string.IsNullOrEmpty(dn)) bound.Bind();
                    else bound.Bind(new NetworkCredential(dn, password));
                }
                catch
                {
                    bound.Dispose();
                    throw;
                }
                return bound;
            }

            /// <summary>
            /// A name or pattern in a filter: LDAP's special characters escaped, * kept as a
            /// wildcard.
            /// </summary>
            private static string Escape(string pattern)
            {
                StringBuilder text = new StringBuilder();
                foreach (char c in string.IsNullOrEmpty(pattern) ? "*" : pattern)
                {
                    if (c == '(' || c == ')' || c == '\\' || c == '\0') text.AppendFormat("\\{0:x2}", (int)c);
                    else text.Append(c);
                }
                return text.ToString();
            }

            private string UserFilter(string pattern)
            {
                if (!string.IsNullOrEmpty(config.UserSearchFilter)) return config.UserSearchFilter.Replace("{0}", Escape(pattern));
                return "(&" + UserClasses + "(uid=" + Escape(pattern) + "))";
            }

            private List<SearchResultEntry> Search(string filter, params string[] attributes)
            {
                SearchResponse response = (SearchResponse)connection.SendRequest(new SearchRequest(baseDn, filter, SearchScope.Subtree, attributes));
                return response.Entries.Cast<SearchResultEntry>().ToList();
            }

            private static string Value(SearchResultEntry entry, string attribute) => entry.Attributes.Contains(attribute) ? (string)entry.Attributes[attribute][0] : null;

            private static IEnumerable<string> Values(SearchResultEntry entry, string attribute) => entry.Attributes.Contains(attribute) ? entry.Attributes[attribute].GetValues(typeof(string)).Cast<string>() : new string[0];

            private static string UserName(SearchResultEntry entry) => Value(entry, "uid") ?? Value(entry, "cn");

            private SearchResultEntry FindUser(string name) => Search(UserFilter(name), "uid", "cn").FirstOrDefault();

            private List<string> GroupsOf(SearchResultEntry user)
            {
                string dn = Escape(user.DistinguishedName), uid = Escape(UserName(user));
                return Search("(&" + GroupClasses + "(|(member=" + dn + ")(uniqueMember=" + dn + ")(memberUid=" + uid + ")))", "cn").Select(group => Value(group, "cn")).ToList();
            }

            public bool Authenticate(string userName, string password, out CommandContext context)
            {
                context = null;
                SearchResultEntry user = FindUser(userName);
                if (user == null || string.IsNullOrEmpty(password)) return false;
                try
                {
                    Bind(user.DistinguishedName, password).Dispose();
                }
                catch (LdapException)
                {
                    return false;
                }
                context = new CommandContext(UserName(user), GroupsOf(user).ToArray());
                return true;
            }

            public IEnumerable<string> ListUsers(string filter = null) => Search(UserFilter(filter), "uid", "cn").Select(UserName).ToList();

            public IEnumerable<string> ListGroups(string filter = null) => Search("(&" + GroupClasses + "(cn=" + Escape(filter) + "))", "cn").Select(group => Value(group, "cn")).ToList();

            public AccountInfo GetUser(string name)
            {
                SearchResultEntry user = FindUser(name);
                return user == null ? null : new AccountInfo { Name = UserName(user), Groups = GroupsOf(user) };
            }

            /// <summary>
            /// A group with its members (by the first value of their entry's name).
            /// </summary>
            public AccountInfo LookupUser(string name)
            {
                SearchResultEntry group = Search("(&" + GroupClasses + "(cn=" + Escape(name) + "))", "cn", "member", "uniqueMember", "memberUid").FirstOrDefault();
                if (group == null) return null;
                AccountInfo account = new AccountInfo { Name = Value(group, "cn") };
                foreach (string member in Values(group, "member").Concat(Values(group, "uniqueMember")))
                {
                    string first = member.Split(',')[0];
                    account.Groups.Add(first.Substring(first.IndexOf('=') + 1));
                }
                account.Groups.AddRange(Values(group, "memberUid"));
                return account;
            }

            public void Dispose() => connection.Dispose();
        }
    }
}
