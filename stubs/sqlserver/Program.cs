// A plain stand-in for SQL Server, not SQL Server (which can't be had here). It speaks only as much
// TDS (MS-TDS) on 127.0.0.1 as Microsoft.Data.SqlClient needs without encryption: pre-login
// (encryption not supported, so clients connect with Encrypt=False or Optional), login7 with SQL
// authentication, SQL batches, RPC requests (sp_executesql and procedures by name), result rows,
// errors and attention. Its facts live in one JSON file that a run or test writes; Engine.cs
// answers the statements the program sends from them, changes them as those statements say, and
// makes any other statement an error.
// Usage: dotnet SqlServerStandIn.dll FACTS.json [PORT]   (PORT defaults to MSSQL_TCP_PORT, then 1433;
// 0 takes a free one). It prints "listening on 127.0.0.1:PORT" once it accepts connections.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Stubs.SqlServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn FACTS.json [PORT]");
                return 2;
            }
            string port = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("MSSQL_TCP_PORT");
            var listener = new TcpListener(IPAddress.Loopback, string.IsNullOrEmpty(port) ? 1433 : int.Parse(port));
            listener.Start();
            var engine = new Engine(Path.GetFullPath(args[0]), ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.WriteLine("listening on 127.0.0.1:{0}", engine.Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Connection(client, engine).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: TDS messages in, token streams out.</summary>
    class Connection
    {
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly Engine engine;
        int packetSize = 4096;
        byte packetId;
        Session session;

        public Connection(TcpClient client, Engine engine)
        {
            this.client = client;
            this.engine = engine;
            stream = client.GetStream();
        }

        public void Run()
        {
            using (client)
            {
                try
                {
                    while (Receive(out byte type, out byte[] data))
                    {
                        var w = new TokenWriter();
                        switch (type)
                        {
                            case 0x12: Send(PreLogin()); continue;
                            case 0x10:
                                int requested = Login(data, w);
                                Send(w.ToArray());
                                if (session == null)
                                    return;
                                packetSize = requested;
                                continue;
                            case 0x01 when session != null:
                                int start = BitConverter.ToInt32(data, 0);  // ALL_HEADERS, then the text
                                w.Results(engine.Execute(Encoding.Unicode.GetString(data, start, data.Length - start), null, session), false);
                                break;
                            case 0x03 when session != null: Rpc(data, w); break;
                            case 0x06: w.Done(0xFD, 0x20, 0, 0); break;  // attention: nothing runs in the background
                            default: return;
                        }
                        Send(w.ToArray());
                    }
                }
                catch (Exception e)
                {
                    if (e is not IOException)
                        Console.Error.WriteLine("connection closed: {0}", e.Message);
                }
            }
        }

        bool Receive(out byte type, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            data = null;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return false;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (stream.ReadAtLeast(body, body.Length, false) < body.Length)
                    return false;
                message.Write(body);
            } while ((header[1] & 1) == 0);  // up to the end-of-message packet
            data = message.ToArray();
            return true;
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int n = Math.Min(packetSize - 8, payload.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = 4;  // tabular result
                packet[1] = (byte)(offset + n == payload.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[5] = 51;  // SPID
                packet[6] = ++packetId;
                Array.Copy(payload, offset, packet, 8, n);
                stream.Write(packet);
                offset += n;
            } while (offset < payload.Length);
        }

        /// <summary>Options VERSION, ENCRYPTION (not supported), INSTOPT (0: the instance matches), THREADID, MARS (off).</summary>
        byte[] PreLogin()
        {
            Version v = engine.ProductVersion();
            var options = new (byte, byte[])[]
            {
                (0, new byte[] { (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build, 0, 0 }),
                (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 })
            };
            var b = new List<byte>();
            int offset = options.Length * 5 + 1;
            foreach (var (token, value) in options)
            {
                b.AddRange(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)value.Length });
                offset += value.Length;
            }
            b.Add(0xFF);
            foreach (var (_, value) in options)
                b.AddRange(value);
            return b.ToArray();
        }

        /// <summary>Reads LOGIN7 and writes its answer; returns the packet size the client asked for.</summary>
        int Login(byte[] d, TokenWriter w)
        {
            string Field(int at) => Encoding.Unicode.GetString(d, U16(d, at), U16(d, at + 2) * 2);
            var password = new byte[U16(d, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int x = d[U16(d, 44) + i] ^ 0xA5;  // each byte is nibble-swapped and xor'ed with 0xA5
                password[i] = (byte)(x << 4 | x >> 4);
            }
            bool integrated = (d[25] & 0x80) != 0;
            int requested = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
            try
            {
                session = engine.Login(Field(40), Encoding.Unicode.GetString(password), Field(68), integrated);
            }
            catch (SqlFail e)
            {
                w.Error(e, engine.ServerName);
                w.Done(0xFD, 2, 0, 0);
                return requested;
            }
            w.EnvChange(1, session.Database, "master");
            w.EnvChange(2, "us_english", "");
            w.Collation();
            w.LoginAck(engine.ProductVersion());
            w.EnvChange(4, requested.ToString(), "4096");
            w.Done(0xFD, 0, 0, 0);
            return requested;
        }

        /// <summary>An RPC request: sp_executesql (statement, declarations, then the named values) or a procedure by name.</summary>
        void Rpc(byte[] d, TokenWriter w)
        {
            List<object> results;
            try
            {
                int p = BitConverter.ToInt32(d, 0);
                int nameLength = U16(d, p);
                p += 2;
                string proc;
                if (nameLength == 0xFFFF)
                {
                    proc = U16(d, p) == 10 ? "sp_executesql" : "#" + U16(d, p);
                    p += 2;
                }
                else
                {
                    proc = Encoding.Unicode.GetString(d, p, nameLength * 2);
                    p += nameLength * 2;
                }
                p += 2;  // option flags
                var names = new List<string>();
                var values = new List<object>();
                while (p < d.Length && d[p] != 0xFF && d[p] != 0x80)
                {
                    names.Add(Encoding.Unicode.GetString(d, p + 1, d[p] * 2));
                    p += 1 + d[p] * 2 + 1;  // name, status flags
                    values.Add(ReadValue(d, ref p));
                }
                var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 2; i < values.Count; i++)
                    args[names[i]] = values[i];
                results = proc == "sp_executesql" ? engine.Execute((string)values[0], args, session) : engine.Execute("EXEC " + proc, args, session);
            }
            catch (SqlFail e)
            {
                results = new List<object> { e };
            }
            w.Results(results, true);
        }

        static object ReadValue(byte[] d, ref int p)
        {
            byte type = d[p++];
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:  // n/var/char, var/binary
                    int max = U16(d, p);
                    p += type == 0xA5 || type == 0xAD ? 2 : 7;  // the length, and a collation for text
                    var bytes = new MemoryStream();
                    if (max == 0xFFFF)  // PLP: total length, then chunks up to one of length 0
                    {
                        if (BitConverter.ToInt64(d, p) == -1)
                        {
                            p += 8;
                            return null;
                        }
                        for (p += 8; BitConverter.ToInt32(d, p) != 0; p += 4 + BitConverter.ToInt32(d, p))
                            bytes.Write(d, p + 4, BitConverter.ToInt32(d, p));
                        p += 4;
                    }
                    else
                    {
                        int n = U16(d, p);
                        p += 2;
                        if (n == 0xFFFF)
                            return null;
                        bytes.Write(d, p, n);
                        p += n;
                    }
                    return type == 0xA5 || type == 0xAD ? bytes.ToArray() : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes.ToArray());
                case 0x26: case 0x68: case 0x24:  // intN, bitN, uniqueidentifier
                    int length = d[p + 1];
                    p += 2 + length;
                    if (length == 0)
                        return null;
                    var v = new ReadOnlySpan<byte>(d, p - length, length);
                    if (type == 0x68)
                        return v[0] != 0;
                    if (type == 0x24)
                        return new Guid(v);
                    return length == 1 ? v[0] : length == 2 ? BitConverter.ToInt16(v) : length == 4 ? BitConverter.ToInt32(v) : BitConverter.ToInt64(v);
                default:
                    throw new SqlFail(8009, 16, string.Format("Parameter type 0x{0:X2} is not supported by this stand-in.", type));
            }
        }

        static int U16(byte[] d, int at) => d[at] | d[at + 1] << 8;
    }

    /// <summary>Builds a token stream (little-endian, UCS-2 text).</summary>
    class TokenWriter
    {
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // Latin1_General, case-insensitive
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;

        public TokenWriter() { w = new BinaryWriter(ms); }

        public byte[] ToArray() => ms.ToArray();

        void Text(string s, bool wide)
        {
            s ??= "";
            if (wide) w.Write((ushort)s.Length); else w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void EnvChange(byte type, string now, string before)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (now.Length + before.Length)));
            w.Write(type);
            Text(now, false);
            Text(before, false);
        }

        public void Collation()
        {
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(collation);
            w.Write((byte)0);
        }

        public void LoginAck(Version v)
        {
            const string name = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 });  // TDS 7.4
            Text(name, false);
            w.Write(new[] { (byte)v.Major, (byte)v.Minor, (byte)(v.Build >> 8), (byte)v.Build });
        }

        public void Error(SqlFail e, string server)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * (e.Message.Length + server.Length)));
            w.Write(e.Number);
            w.Write((byte)1);
            w.Write((byte)e.Class);
            Text(e.Message, true);
            Text(server, false);
            Text("", false);
            w.Write(1);  // line
        }

        public void Done(byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        /// <summary>Each table, row count or error in turn; an RPC's are closed by its return status.</summary>
        public void Results(List<object> results, bool rpc)
        {
            bool failed = false;
            for (int i = 0; i < results.Count; i++)
            {
                int more = rpc || i < results.Count - 1 ? 1 : 0;
                if (results[i] is SqlFail e)
                {
                    Error(e, "");
                    failed = true;
                    if (!rpc)
                        Done(0xFD, 2, 0, 0);
                    break;
                }
                if (results[i] is Table t)
                {
                    Table(t);
                    Done(rpc ? (byte)0xFF : (byte)0xFD, 0x10 | more, 0xC1, t.Rows.Count);
                }
                else
                    Done(rpc ? (byte)0xFF : (byte)0xFD, more, 0, 0);
            }
            if (!rpc && results.Count == 0)
                Done(0xFD, 0, 0, 0);
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(failed ? 1 : 0);
                Done(0xFE, failed ? 2 : 0, 0, 0);
            }
        }

        void Table(Table t)
        {
            w.Write((byte)0x81);
            w.Write((ushort)t.Names.Count);
            for (int i = 0; i < t.Names.Count; i++)
            {
                w.Write(0);           // user type
                w.Write((ushort)1);   // nullable
                Type type = t.Types[i];
                if (type == typeof(string) || type == typeof(byte[]))
                {
                    w.Write(type == typeof(string) ? (byte)0xE7 : (byte)0xA5);  // nvarchar(4000), varbinary(8000)
                    w.Write((ushort)8000);
                    if (type == typeof(string))
                        w.Write(collation);
                }
                else
                {
                    w.Write(type == typeof(bool) ? (byte)0x68 : type == typeof(DateTime) ? (byte)0x6F : type == typeof(Guid) ? (byte)0x24 : (byte)0x26);
                    w.Write(Size(type));
                }
                Text(t.Names[i], false);
            }
            foreach (object[] row in t.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    Value(t.Types[i], row[i]);
            }
        }

        static byte Size(Type type) => type == typeof(bool) ? (byte)1 : type == typeof(int) ? (byte)4 : type == typeof(Guid) ? (byte)16 : (byte)8;

        void Value(Type type, object v)
        {
            if (type == typeof(string) || type == typeof(byte[]))
            {
                byte[] bytes = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v));
                w.Write((ushort)(bytes?.Length ?? 0xFFFF));
                if (bytes != null)
                    w.Write(bytes);
                return;
            }
            w.Write(v == null ? (byte)0 : Size(type));
            if (v == null)
                return;
            if (type == typeof(bool))
                w.Write(Convert.ToBoolean(v));
            else if (type == typeof(int))
                w.Write(Convert.ToInt32(v));
            else if (type == typeof(long))
                w.Write(Convert.ToInt64(v));
            else if (type == typeof(Guid))
                w.Write(((Guid)v).ToByteArray());
            else  // datetime: days since 1900-01-01, then 1/300 s since midnight
            {
                var t = (DateTime)v;
                w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)(t.TimeOfDay.TotalMilliseconds * 0.3));
            }
        }
    }
}
