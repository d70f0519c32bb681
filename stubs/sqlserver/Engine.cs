// The SQL Server stand-in's facts and statements (a stand-in, not SQL Server; see Program.cs). The facts
// file is read again for each login and batch, and written back when a statement changes it. The
// statements are the ones the program sends, recognised by their shape: SELECT over the system views
// below (joins, AND-ed equalities, ORDER BY) and the functions SERVERPROPERTY, IS_SRVROLEMEMBER,
// DB_NAME, CERTENCODED, CERTPRIVATEKEY, @@VERSION, @@SERVERNAME; EXEC sp_server_diagnostics;
// IF [NOT] EXISTS (SELECT ...) ... ELSE ...; CREATE/ALTER MASTER KEY; CREATE/DROP CERTIFICATE;
// DROP ENDPOINT; ALTER AVAILABILITY GROUP ... SET (WRITE_LEASE_VALIDITY = n) and ... MODIFY REPLICA ON
// 'server' WITH (ENDPOINT_URL = 'url'); ALTER DATABASE ... MODIFY FILE (NAME = 'name', FILENAME = 'path');
// DECLARE @v type = expression and EXEC (@v), the text of a batch run as one (expressions join strings
// with + and call QUOTENAME, REPLACE, DB_ID). Anything else is an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
    /// <summary>A server error: number, class (severity) and message.</summary>
    class SqlFail : Exception
    {
        public readonly int Number, Class;

        public SqlFail(int number, int severity, string message) : base(message)
        {
            Number = number;
            Class = severity;
        }
    }

    class Table
    {
        public List<string> Names = new List<string>();
        public List<Type> Types = new List<Type>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>A system view made from the facts; columns as "name:type" (s, i int, l bigint, b bit, g guid, x varbinary, t datetime).</summary>
    class View : Table
    {
        public View(string columns)
        {
            foreach (string[] c in columns.Split(' ').Select(c => c.Split(':')))
            {
                Names.Add(c[0]);
                Types.Add(c[1] switch { "i" => typeof(int), "l" => typeof(long), "b" => typeof(bool), "g" => typeof(Guid), "x" => typeof(byte[]), "t" => typeof(DateTime), _ => typeof(string) });
            }
        }

        public View Add(params object[] row)
        {
            Rows.Add(row);
            return this;
        }
    }

    class Session
    {
        public string Login, Database;
    }

    class Expr
    {
        public char Kind;  // l literal, c column, v @parameter, s @@global, f function
        public string Text;
        public object Value;
        public List<Expr> Args;
    }

    class Engine
    {
        static readonly Regex lexer = new Regex(@"\s+|--[^\n]*|(?<s>N?'(?:[^']|'')*')|(?<x>0x[0-9A-Fa-f]*)|(?<d>\d+)|(?<n>\[(?:[^\]]|\]\])*\])|(?<w>@{0,2}[A-Za-z_#][\w#$]*)|(?<p>.)", RegexOptions.Singleline);
        static readonly string[] clauses = { "join", "left", "inner", "outer", "on", "where", "order" };
        static readonly string[] states = { "unknown", "clean", "warning", "error" };
        static readonly Comparer<object> ordering = Comparer<object>.Create((a, b) => a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1) : a is string s ? string.Compare(s, b.ToString(), StringComparison.OrdinalIgnoreCase) : Comparer<object>.Default.Compare(a, b));
        readonly string path;
        public readonly int Port;
        readonly object sync = new object();
        JsonObject facts;
        bool changed;
        Session session;
        Dictionary<string, object> args;
        List<(char kind, string text, object value)> tokens;
        int pos;

        public Engine(string path, int port)
        {
            this.path = path;
            Port = port;
        }

        public string ServerName => S(facts, "serverName", Environment.MachineName);

        public Version ProductVersion()
        {
            lock (sync)
            {
                facts = Load();
                return Version.Parse(S(facts, "productVersion"));
            }
        }

        public Session Login(string user, string password, string database, bool integrated)
        {
            lock (sync)
            {
                facts = Load();
                JsonObject login = integrated ? null : List(facts, "logins").FirstOrDefault(l => Eq(S(l, "name"), user));
                if (login == null || S(login, "password") != password)
                    throw new SqlFail(18456, 14, $"Login failed for user '{user}'.");
                database = database == "" ? "master" : database;
                if (!Databases().Any(d => Eq(d.name, database)))
                    throw new SqlFail(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                return new Session { Login = S(login, "name"), Database = database };
            }
        }

        /// <summary>Runs a batch: a table, null (no rows) or an error (the last) for each statement.</summary>
        public List<object> Execute(string sql, Dictionary<string, object> args, Session session)
        {
            var results = new List<object>();
            lock (sync)
            {
                try
                {
                    facts = Load();
                    changed = false;
                    this.session = session;
                    this.args = args ?? new Dictionary<string, object>();
                    foreach (var statement in Parse(sql))
                        statement(results);
                }
                catch (SqlFail e)
                {
                    results.Add(e);
                }
                catch (Exception e)
                {
                    results.Add(new SqlFail(50000, 16, e.Message));
                }
                finally
                {
                    if (changed)
                    {
                        File.WriteAllText(path + ".tmp", facts.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                        File.Move(path + ".tmp", path, true);
                    }
                }
            }
            return results;
        }

        JsonObject Load() => (JsonObject)JsonNode.Parse(File.ReadAllText(path));

        /// <summary>A batch's statements, each an action to run once all have parsed.</summary>
        List<Action<List<object>>> Parse(string sql)
        {
            tokens = lexer.Matches(sql).Where(m => !string.IsNullOrWhiteSpace(m.Value) && !m.Value.StartsWith("--")).Select(Token).ToList();
            pos = 0;
            var batch = new List<Action<List<object>>>();
            while (pos < tokens.Count)
                if (!Accept(";"))
                    batch.Add(Statement());
            return batch;
        }

        static (char, string, object) Token(Match m)
        {
            string t = m.Value;
            if (m.Groups["s"].Success)
                return ('s', t, t.Substring(t.IndexOf('\'') + 1, t.Length - t.IndexOf('\'') - 2).Replace("''", "'"));
            if (m.Groups["x"].Success)
                return ('x', t, Convert.FromHexString(t.Substring(2)));
            if (m.Groups["d"].Success)
                return ('d', t, long.Parse(t) <= int.MaxValue ? (object)int.Parse(t) : long.Parse(t));
            if (m.Groups["n"].Success)
                return ('n', t, t.Substring(1, t.Length - 2).Replace("]]", "]"));
            return (m.Groups["w"].Success ? 'w' : 'p', t, t);
        }

        // ---- parsing: each statement becomes an action run once the whole batch has parsed

        (char kind, string text, object value) Peek(int ahead = 0) => pos + ahead < tokens.Count ? tokens[pos + ahead] : ('e', "", null);

        bool Is(string word, int ahead = 0) => Peek(ahead).kind is 'w' or 'p' && Peek(ahead).text.Equals(word, StringComparison.OrdinalIgnoreCase);

        bool Accept(string word)
        {
            if (!Is(word))
                return false;
            pos++;
            return true;
        }

        void Expect(params string[] words)
        {
            foreach (string word in words)
                if (!Accept(word))
                    throw Syntax(pos);
        }

        SqlFail Syntax(int at, int count = 1) => new SqlFail(102, 15, string.Format("Incorrect syntax near '{0}'.", at < tokens.Count ? string.Join(" ", tokens.Skip(at).Take(count).Select(t => t.text)) : "end of batch"));

        object Literal(char kind)
        {
            if (Peek().kind != kind)
                throw Syntax(pos);
            return tokens[pos++].value;
        }

        string Name()
        {
            if (Peek().kind is not ('w' or 'n'))
                throw Syntax(pos);
            return (string)tokens[pos++].value;
        }

        string DottedName()
        {
            string name = Name();
            while (Accept("."))
                name += "." + Name();
            return name;
        }

        Action<List<object>> Statement()
        {
            int start = pos;
            if (Is("select"))
            {
                var select = Select();
                return r => r.Add(select());
            }
            if (Accept("declare"))
            {
                string name = (string)tokens[pos++].value;
                Name();
                if (Accept("("))
                {
                    pos++;
                    Expect(")");
                }
                Expect("=");
                Expr value = Expression();
                return r => args[name] = Eval(value, new List<(string key, Type type)>(), new object[0]);
            }
            if (Accept("exec") || Accept("execute"))
            {
                if (Accept("("))
                {
                    Expr text = Expression();
                    Expect(")");
                    return r => Parse((string)Eval(text, new List<(string key, Type type)>(), new object[0]) ?? "").ForEach(statement => statement(r));
                }
                string proc = DottedName();
                return r => r.Add(Procedure(proc));
            }
            if (Accept("begin"))
            {
                var block = new List<Action<List<object>>>();
                while (!Accept("end"))
                    if (!Accept(";"))
                        block.Add(Statement());
                return r => block.ForEach(s => s(r));
            }
            if (Accept("if"))
            {
                bool not = Accept("not");
                Expect("exists", "(");
                var exists = Select();
                Expect(")");
                var then = Statement();
                var otherwise = Accept("else") ? Statement() : null;
                return r =>
                {
                    if ((exists().Rows.Count > 0) != not)
                        then(r);
                    else
                        otherwise?.Invoke(r);
                };
            }
            if (Accept("create"))
            {
                if (Accept("master"))
                {
                    Expect("key", "encryption", "by", "password", "=");
                    string password = (string)Literal('s');
                    return Change(() =>
                    {
                        if (facts["masterKey"] != null)
                            throw new SqlFail(15578, 16, "There is already a master key in the database. Please drop it before performing this statement.");
                        facts["masterKey"] = password;
                    });
                }
                if (Accept("certificate"))
                    return CreateCertificate();
            }
            else if (Accept("alter"))
            {
                if (Accept("master"))
                {
                    Expect("key", "regenerate", "with", "encryption", "by", "password", "=");
                    string password = (string)Literal('s');
                    return Change(() =>
                    {
                        if (facts["masterKey"] == null)
                            throw new SqlFail(15151, 16, "Cannot find the symmetric key 'master key', because it does not exist or you do not have permission.");
                        facts["masterKey"] = password;
                    });
                }
                if (Accept("database"))
                {
                    string database = Name();
                    Expect("modify", "file", "(", "name", "=");
                    string file = Peek().kind == 's' ? (string)Literal('s') : Name();
                    Expect(",", "filename", "=");
                    string path = (string)Literal('s');
                    Expect(")");
                    return Change(() =>
                    {
                        JsonObject db = List(facts, "databases").FirstOrDefault(d => Eq(S(d, "name"), database))
                            ?? throw new SqlFail(911, 16, $"Database '{database}' does not exist. Make sure that the name is entered correctly.");
                        JsonObject found = List(db, "files").FirstOrDefault(f => Eq(S(f, "name"), file))
                            ?? throw new SqlFail(5041, 16, $"MODIFY FILE failed. File '{file}' does not exist.");
                        found["physical"] = path;
                    });
                }
                if (Accept("availability") && Accept("group"))
                {
                    string name = Name();
                    if (Accept("modify"))
                    {
                        Expect("replica", "on");
                        string server = (string)Literal('s');
                        Expect("with", "(", "endpoint_url", "=");
                        string url = (string)Literal('s');
                        Expect(")");
                        return Change(() =>
                        {
                            JsonObject group = Groups().FirstOrDefault(g => Eq(S(g, "name"), name))
                                ?? throw new SqlFail(15151, 16, $"Cannot alter the availability group '{name}', because it does not exist or you do not have permission.");
                            if (!List(group, "replicas").Any(r => Local(r) && S(r, "role") == "PRIMARY"))
                                throw new SqlFail(41140, 16, $"Availability group '{name}' cannot process the operation: the local availability replica is not the primary replica.");
                            JsonObject replica = List(group, "replicas").FirstOrDefault(r => Eq(S(r, "server"), server))
                                ?? throw new SqlFail(35223, 16, $"Cannot modify availability replica '{server}' of availability group '{name}': it is not a replica of the group.");
                            replica["endpointUrl"] = url;
                        });
                    }
                    Expect("set", "(");
                    if (Version.Parse(S(facts, "productVersion")).Major < 15)  // no write lease before version 15
                        throw Syntax(pos);
                    Expect("write_lease_validity", "=");
                    int validity = (int)Literal('d');
                    Expect(")");
                    return Change(() =>
                    {
                        JsonObject group = Groups().FirstOrDefault(g => Eq(S(g, "name"), name))
                            ?? throw new SqlFail(15151, 16, $"Cannot alter the availability group '{name}', because it does not exist or you do not have permission.");
                        if ((bool?)group["writeLease"] != true)
                            throw new SqlFail(47116, 16, $"Write lease validity is not enabled for availability group '{name}'; it must be created with it.");
                        group["writeLeaseValidity"] = validity;
                    });
                }
            }
            else if (Accept("drop"))
            {
                if (Accept("certificate"))
                {
                    string name = Name();
                    return Change(() =>
                    {
                        JsonObject cert = List(facts, "certificates").FirstOrDefault(c => Eq(S(c, "name"), name))
                            ?? throw new SqlFail(15151, 16, $"Cannot drop the certificate '{name}', because it does not exist or you do not have permission.");
                        string endpoint = List(facts, "endpoints").Where(e => Eq(S(e, "certificate"), name)).Select(e => S(e, "name")).FirstOrDefault();
                        if (endpoint != null)
                            throw new SqlFail(3729, 16, $"Cannot drop certificate '{name}' because it is being referenced by endpoint '{endpoint}'.");
                        Collection("certificates").Remove(cert);
                    });
                }
                if (Accept("endpoint"))
                {
                    string name = Name();
                    return Change(() => Collection("endpoints").Remove(List(facts, "endpoints").FirstOrDefault(e => Eq(S(e, "name"), name))
                        ?? throw new SqlFail(15151, 16, $"Cannot drop the endpoint '{name}', because it does not exist or you do not have permission.")));
                }
            }
            throw Syntax(start, 3);
        }

        /// <summary>A statement that changes the facts: sysadmin only.</summary>
        Action<List<object>> Change(Action change) => r =>
        {
            if (!IsSysadmin())
                throw new SqlFail(15247, 16, "User does not have permission to perform this action.");
            change();
            changed = true;
            r.Add(null);
        };

        Action<List<object>> CreateCertificate()
        {
            string name = Name();
            Expect("from", "binary", "=");
            var der = (byte[])Literal('x');
            byte[] key = null;
            string keyPassword = null;
            if (Accept("with"))
            {
                Expect("private", "key", "(");
                do
                {
                    if (Accept("binary"))
                    {
                        Expect("=");
                        key = (byte[])Literal('x');
                    }
                    else
                    {
                        Expect("decryption", "by", "password", "=");
                        keyPassword = (string)Literal('s');
                    }
                } while (Accept(","));
                Expect(")");
            }
            return Change(() =>
            {
                if (CertificateId(name) != null)
                    throw new SqlFail(15232, 16, $"A certificate with name '{name}' already exists or this certificate already has been added to the database.");
                if (key != null && facts["masterKey"] == null)
                    throw new SqlFail(15581, 16, "Please create a master key in the database or open the master key in the session before performing this operation.");
                try
                {
                    X509CertificateLoader.LoadCertificate(der).Dispose();
                }
                catch (CryptographicException)
                {
                    throw new SqlFail(15468, 16, "An error occurred during the generation of the certificate.");
                }
                Collection("certificates").Add(new JsonObject { ["name"] = name, ["certificate"] = Convert.ToBase64String(der), ["privateKey"] = key == null ? null : Convert.ToBase64String(key), ["keyPassword"] = keyPassword });
            });
        }

        Func<Table> Select()
        {
            Expect("select");
            var items = new List<(string name, Expr e)>();  // e null: *
            do
            {
                if (Accept("*"))
                {
                    items.Add((null, null));
                    continue;
                }
                string alias = null;
                if (Peek().kind is 'w' or 'n' && Is("=", 1))  // name = expression
                {
                    alias = Name();
                    pos++;
                }
                Expr e = Expression();
                if (Accept("as") || Peek().kind == 'n')
                    alias = Name();
                items.Add((alias ?? (e.Kind == 'c' ? e.Text.Split('.').Last() : ""), e));
            } while (Accept(","));

            var sources = new List<(string view, string alias, bool left, List<(Expr, Expr)> on)>();
            if (Accept("from"))
            {
                bool left = false;
                while (true)
                {
                    string view = DottedName();
                    Accept("as");
                    string alias = view.Split('.').Last();
                    if (Peek().kind == 'n' || Peek().kind == 'w' && !clauses.Contains(Peek().text.ToLowerInvariant()))
                        alias = Name();
                    var on = new List<(Expr, Expr)>();
                    if (sources.Count > 0)
                    {
                        Expect("on");
                        on = Conditions();
                    }
                    sources.Add((view, alias.ToLowerInvariant(), left, on));
                    left = Accept("left");
                    if (!left)
                        Accept("inner");
                    Accept("outer");
                    if (!Accept("join"))
                        break;
                }
            }
            var where = Accept("where") ? Conditions() : new List<(Expr, Expr)>();
            Expr order = null;
            bool descending = false;
            if (Accept("order"))
            {
                Expect("by");
                order = Expression();
                descending = Accept("desc");
                if (!descending)
                    Accept("asc");
            }
            return () => Run(items, sources, where, order, descending);
        }

        List<(Expr, Expr)> Conditions()
        {
            var conditions = new List<(Expr, Expr)>();
            do
            {
                Expr left = Expression();
                Expect("=");
                conditions.Add((left, Expression()));
            } while (Accept("and"));
            return conditions;
        }

        /// <summary>Terms joined with + (strings are joined, numbers added).</summary>
        Expr Expression()
        {
            Expr e = Term();
            while (Accept("+"))
                e = new Expr { Kind = 'f', Text = "+", Args = new List<Expr> { e, Term() } };
            return e;
        }

        Expr Term()
        {
            var t = Peek();
            pos++;
            Expr e;
            if (t.kind is 's' or 'x' or 'd')
                e = new Expr { Kind = 'l', Value = t.value };
            else if (t.kind == 'w' && t.text.Equals("null", StringComparison.OrdinalIgnoreCase))
                e = new Expr { Kind = 'l' };
            else if (t.kind == 'w' && t.text.StartsWith("@"))
                e = new Expr { Kind = t.text.StartsWith("@@") ? 's' : 'v', Text = t.text };
            else if (t.kind == 'w' && Accept("("))
            {
                e = new Expr { Kind = 'f', Text = t.text.ToLowerInvariant(), Args = new List<Expr>() };
                if (!Accept(")"))
                {
                    do
                        e.Args.Add(Expression());
                    while (Accept(","));
                    Expect(")");
                }
            }
            else if (t.kind is 'w' or 'n')
            {
                pos--;
                e = new Expr { Kind = 'c', Text = DottedName() };
            }
            else if (t.kind == 'p' && t.text == "(")
            {
                e = Expression();
                Expect(")");
            }
            else
                throw Syntax(--pos);
            if (Accept("collate"))
                Name();
            return e;
        }

        // ---- running a SELECT

        Table Run(List<(string name, Expr e)> items, List<(string view, string alias, bool left, List<(Expr, Expr)> on)> sources, List<(Expr, Expr)> where, Expr order, bool descending)
        {
            var columns = new List<(string key, Type type)>();
            var rows = new List<object[]> { new object[0] };
            foreach (var s in sources)
            {
                View view = View(s.view);
                columns.AddRange(view.Names.Select((n, i) => (s.alias + "." + n, view.Types[i])));
                var joined = new List<object[]>();
                foreach (object[] row in rows)
                {
                    var matches = view.Rows.Select(v => row.Concat(v).ToArray()).Where(r => Holds(s.on, columns, r)).ToList();
                    if (matches.Count == 0 && s.left)
                        matches.Add(row.Concat(new object[view.Names.Count]).ToArray());
                    joined.AddRange(matches);
                }
                rows = joined;
            }
            rows = rows.Where(r => Holds(where, columns, r)).ToList();
            if (order != null)
                rows = (descending ? rows.OrderByDescending(r => Eval(order, columns, r), ordering) : rows.OrderBy(r => Eval(order, columns, r), ordering)).ToList();
            var table = new Table();
            foreach (var (name, e) in items)
            {
                table.Names.AddRange(e == null ? columns.Select(c => c.key.Split('.').Last()) : new[] { name });
                table.Types.AddRange(e == null ? columns.Select(c => c.type) : new[] { TypeOf(e, columns) });
            }
            table.Rows.AddRange(rows.Select(r => items.SelectMany(i => i.e == null ? r : new[] { Eval(i.e, columns, r) }).ToArray()));
            return table;
        }

        bool Holds(List<(Expr, Expr)> conditions, List<(string key, Type type)> columns, object[] row) => conditions.All(c => Same(Eval(c.Item1, columns, row), Eval(c.Item2, columns, row)));

        static int Column(string name, List<(string key, Type type)> columns)
        {
            string n = name.ToLowerInvariant();
            int i = columns.FindIndex(c => n.Contains('.') ? c.key == n : c.key.EndsWith("." + n));
            if (i < 0 && n.Contains('.'))
                throw new SqlFail(4104, 16, $"The multi-part identifier \"{name}\" could not be bound.");
            if (i < 0)
                throw new SqlFail(207, 16, $"Invalid column name '{name}'.");
            return i;
        }

        object Eval(Expr e, List<(string key, Type type)> columns, object[] row)
        {
            switch (e.Kind)
            {
                case 'l': return e.Value;
                case 'c': return row[Column(e.Text, columns)];
                case 'v': return args.TryGetValue(e.Text, out object v) ? v : throw new SqlFail(137, 15, $"Must declare the scalar variable \"{e.Text}\".");
                case 's':
                    return e.Text.ToLowerInvariant() switch
                    {
                        "@@version" => S(facts, "version"),
                        "@@servername" => ServerName,
                        _ => throw new SqlFail(137, 15, $"Must declare the scalar variable \"{e.Text}\".")
                    };
            }
            object[] a = e.Args.Select(x => Eval(x, columns, row)).ToArray();
            switch (e.Text)
            {
                case "+":
                    return a[0] == null || a[1] == null ? null : a[0] is string || a[1] is string ? a[0].ToString() + a[1] : Convert.ToInt64(a[0]) + Convert.ToInt64(a[1]);
                case "quotename":  // as the server: null past 128 characters
                    string quote = a.Length > 1 ? (string)a[1] : "[";
                    string close = quote == "[" ? "]" : quote;
                    return a[0] == null || ((string)a[0]).Length > 128 ? null : quote + ((string)a[0]).Replace(close, close + close) + close;
                case "replace":
                    return a.Contains(null) ? null : ((string)a[0]).Replace((string)a[1], (string)a[2], StringComparison.OrdinalIgnoreCase);
                case "db_id":
                    return Databases().Where(d => Eq(d.name, a[0])).Select(d => (object)d.id).FirstOrDefault();
                case "db_name":
                    return a.Length == 0 ? session.Database : Databases().Where(d => Same(d.id, a[0])).Select(d => d.name).FirstOrDefault();
                case "certencoded":
                    return Bytes(Certificate(a[0])?["certificate"]);
                case "certprivatekey":  // the key as imported, for the password it came with: the stand-in does not encrypt it again
                    JsonObject cert = Certificate(a[0]);
                    return cert != null && a.Length > 1 && S(cert, "keyPassword") == (string)a[1] ? Bytes(cert["privateKey"]) : null;
                case "serverproperty":
                    string server = ServerName;
                    return (a[0] as string)?.ToLowerInvariant() switch
                    {
                        "productversion" => S(facts, "productVersion"),
                        "productmajorversion" => Version.Parse(S(facts, "productVersion")).Major.ToString(),
                        "servername" => server,
                        "machinename" => server.Split('\\')[0],
                        "instancename" => server.Contains('\\') ? server.Split('\\')[1] : null,
                        _ => null
                    };
                case "is_srvrolemember":
                    return Eq(a[0], "sysadmin") ? (IsSysadmin() ? 1 : 0) : null;
            }
            throw new SqlFail(195, 15, $"'{e.Text}' is not a recognized built-in function name.");
        }

        Type TypeOf(Expr e, List<(string key, Type type)> columns)
        {
            switch (e.Kind)
            {
                case 'c': return columns[Column(e.Text, columns)].type;
                case 'l': return e.Value?.GetType() ?? typeof(string);
                case 'v': return args.GetValueOrDefault(e.Text)?.GetType() ?? typeof(string);
                case 'f': return e.Text is "certencoded" or "certprivatekey" ? typeof(byte[]) : e.Text is "is_srvrolemember" or "db_id" ? typeof(int) : typeof(string);
                default: return typeof(string);
            }
        }

        Table Procedure(string name)
        {
            if (!Eq(name.Split('.').Last(), "sp_server_diagnostics"))
                throw new SqlFail(2812, 16, $"Could not find stored procedure '{name}'.");
            var t = new View("create_time:t component_type:s component_name:s state:i state_desc:s data:s");
            foreach (string c in new[] { "system", "resource", "query_processing", "io_subsystem", "events" })
            {
                int state = (int?)facts["diagnostics"]?[c] ?? 1;
                t.Add(DateTime.Now, "sp_server_diagnostics", c, state, states[state], $"<{c} state=\"{states[state]}\"/>");
            }
            foreach (JsonObject g in Groups())  // an AG's state is its worst replica's health
            {
                int state = List(g, "replicas").Select(r => S(r, "health", "HEALTHY") switch { "HEALTHY" => 1, "PARTIALLY_HEALTHY" => 2, _ => 3 }).DefaultIfEmpty(0).Max();
                t.Add(DateTime.Now, "availability group", S(g, "name"), state, states[state], $"<availabilityGroup name=\"{S(g, "name")}\" state=\"{states[state]}\"/>");
            }
            return t;
        }

        // ---- the system views, made from the facts

        View View(string name)
        {
            string[] parts = name.ToLowerInvariant().Split('.');
            View v;
            switch (parts.Length > 1 && parts[^2] == "sys" ? parts[^1] : "")
            {
                case "availability_groups":
                    v = new View("group_id:g name:s db_failover:b");
                    foreach (JsonObject g in Groups())
                        v.Add(Id(S(g, "name")), S(g, "name"), (bool?)g["dbFailover"] ?? false);
                    return v;
                case "availability_replicas":
                    v = new View("replica_id:g group_id:g replica_server_name:s endpoint_url:s availability_mode_desc:s failover_mode_desc:s seeding_mode_desc:s");
                    foreach (var (g, r) in Replicas())
                        v.Add(Id(S(g, "name") + "/" + S(r, "server")), Id(S(g, "name")), S(r, "server"), S(r, "endpointUrl"), Mode(r), S(r, "failoverMode", "MANUAL"), S(r, "seedingMode", "MANUAL"));
                    return v;
                case "dm_hadr_availability_replica_states":
                    v = new View("replica_id:g group_id:g is_local:b role_desc:s operational_state_desc:s connected_state_desc:s synchronization_health_desc:s");
                    foreach (var (g, r) in Replicas().Where(Visible))
                        v.Add(Id(S(g, "name") + "/" + S(r, "server")), Id(S(g, "name")), Local(r), S(r, "role", "SECONDARY"), Local(r) ? "ONLINE" : null, S(r, "connected", "CONNECTED"), S(r, "health", "HEALTHY"));
                    return v;
                case "dm_hadr_database_replica_states":
                    v = new View("database_id:i group_id:g replica_id:g is_local:b is_primary_replica:b is_suspended:b suspend_reason_desc:s database_state_desc:s synchronization_state_desc:s synchronization_health_desc:s");
                    foreach (var (g, r) in Replicas().Where(Visible).Where(x => Mode(x.r) != "CONFIGURATION_ONLY"))
                        foreach (var db in Databases().Where(d => (g["databases"] as JsonArray)?.Any(n => Eq((string)n, d.name)) == true))
                        {
                            bool suspended = (bool?)r["suspended"] ?? false;
                            v.Add(db.id, Id(S(g, "name")), Id(S(g, "name") + "/" + S(r, "server")), Local(r), S(r, "role") == "PRIMARY", suspended, suspended ? "SUSPEND_FROM_USER" : null,
                                Local(r) ? db.state : null, S(r, "synchronization", "SYNCHRONIZED"), S(r, "health", "HEALTHY"));
                        }
                    return v;
                case "databases":
                    v = new View("name:s database_id:i state_desc:s");
                    foreach (var db in Databases())
                        v.Add(db.name, db.id, db.state);
                    return v;
                case "database_mirroring_endpoints":
                    v = new View("endpoint_id:i name:s state_desc:s type_desc:s role_desc:s connection_auth_desc:s certificate_id:i");
                    foreach (var (e, i) in List(facts, "endpoints").Select((e, i) => (e, i)))
                    {
                        string cert = S(e, "certificate");
                        v.Add(65536 + i, S(e, "name"), S(e, "state", "STARTED"), "DATABASE_MIRRORING", S(e, "role", "ALL"), cert == null ? "NEGOTIATE" : "CERTIFICATE", cert == null ? null : CertificateId(cert));
                    }
                    return v;
                case "dm_tcp_listener_states":
                    v = new View("listener_id:i ip_address:s is_ipv4:b port:i type_desc:s state_desc:s").Add(1, "127.0.0.1", true, Port, "TSQL", "ONLINE");
                    foreach (JsonObject e in List(facts, "endpoints").Where(e => S(e, "state", "STARTED") == "STARTED"))
                        v.Add(v.Rows.Count + 1, "::", false, (int)e["port"], "DATABASE_MIRRORING", "ONLINE");
                    return v;
                case "certificates":
                    v = new View("name:s certificate_id:i thumbprint:x pvt_key_encryption_type_desc:s");
                    foreach (var (c, i) in List(facts, "certificates").Select((c, i) => (c, i)))
                        v.Add(S(c, "name"), 256 + i, SHA1.HashData(Bytes(c["certificate"])), c["privateKey"] == null ? "NO_PRIVATE_KEY" : "ENCRYPTED_BY_MASTER_KEY");
                    return v;
                case "master_files":  // the files the facts give a database: name, type (ROWS or LOG), physical
                    v = new View("database_id:i file_id:i name:s type_desc:s physical_name:s");
                    foreach (var db in Databases())
                        foreach (var (f, i) in List(List(facts, "databases").FirstOrDefault(d => Eq(S(d, "name"), db.name)), "files").Select((f, i) => (f, i)))
                            v.Add(db.id, i + 1, S(f, "name"), S(f, "type", "ROWS"), S(f, "physical"));
                    return v;
                case "symmetric_keys":
                    v = new View("name:s symmetric_key_id:i");
                    return facts["masterKey"] == null ? v : v.Add("##MS_DatabaseMasterKey##", 101);
                case "dm_os_process_memory":
                    return new View("physical_memory_in_use_kb:l").Add(Environment.WorkingSet / 1024);
            }
            throw new SqlFail(208, 16, $"Invalid object name '{name}'.");
        }

        // ---- the facts

        static IEnumerable<JsonObject> List(JsonNode parent, string key) => (parent?[key] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

        JsonArray Collection(string key) => facts[key] as JsonArray ?? (JsonArray)(facts[key] = new JsonArray());

        static string S(JsonNode o, string key, string fallback = null) => (string)o?[key] ?? fallback;

        static byte[] Bytes(JsonNode base64) => base64 == null ? null : Convert.FromBase64String((string)base64);

        static Guid Id(string key) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant())));

        IEnumerable<JsonObject> Groups() => List(facts, "availabilityGroups");

        IEnumerable<(JsonObject g, JsonObject r)> Replicas() => Groups().SelectMany(g => List(g, "replicas").Select(r => (g, r)));

        static string Mode(JsonObject replica) => S(replica, "availabilityMode", "SYNCHRONOUS_COMMIT");

        bool Local(JsonObject replica) => Eq(S(replica, "server"), ServerName);

        /// <summary>As on a server: the replica state views show every replica on the primary, only the local one elsewhere.</summary>
        bool Visible((JsonObject g, JsonObject r) x) => Local(x.r) || List(x.g, "replicas").Any(r => Local(r) && S(r, "role") == "PRIMARY");

        /// <summary>The facts' databases (id 5, 6, ... unless given; ONLINE unless given), with master (1) where not listed.</summary>
        List<(string name, int id, string state)> Databases()
        {
            var list = List(facts, "databases").Select((d, i) => (S(d, "name"), (int?)d["id"] ?? 5 + i, S(d, "state", "ONLINE"))).ToList();
            if (!list.Any(d => Eq(d.Item1, "master")))
                list.Insert(0, ("master", 1, "ONLINE"));
            return list;
        }

        object CertificateId(string name) => List(facts, "certificates").Select((c, i) => (c, i)).Where(x => Eq(S(x.c, "name"), name)).Select(x => (object)(256 + x.i)).FirstOrDefault();

        JsonObject Certificate(object id) => id == null ? null : List(facts, "certificates").Where((c, i) => Same(256 + i, id)).FirstOrDefault();

        bool IsSysadmin() => (bool?)List(facts, "logins").FirstOrDefault(l => Eq(S(l, "name"), session.Login))?["sysadmin"] == true;

        static bool Eq(object a, object b) => string.Equals(a?.ToString(), b?.ToString(), StringComparison.OrdinalIgnoreCase);

        static bool Same(object a, object b)
        {
            if (a == null || b == null)
                return false;
            if (a is bool x)
                a = x ? 1 : 0;
            if (b is bool y)
                b = y ? 1 : 0;
            if (a is byte[] p && b is byte[] q)
                return p.AsSpan().SequenceEqual(q);
            if (a is int or long && b is int or long)
                return Convert.ToInt64(a) == Convert.ToInt64(b);
            return Eq(a, b);
        }
    }
}
