global using Packet = Policy.CommandMessage;
global using Message = Policy.CommandMessage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Monitoring;

namespace Policy
{
    /// <summary>
    /// A command, or a reply to one, as it passes between components and nodes (002 calls it
    /// Packet, 006 Message). Each member has the names its callers use.
    /// </summary>
    /// <remarks>
    /// On the wire: type (1 byte), flags (1 byte: 1 reply, 2 final), body length (4 bytes, little
    /// endian), then the body: status, id, name, arguments and blobs. The control types Incoming
    /// and Outgoing carry raw data after the two header bytes instead.
    /// </remarks>
    public class CommandMessage
    {
        private const int HeaderSize = 6;
        private const byte ReplyFlag = 1;
        private const byte FinalFlag = 2;

        public LogLevel Type;
        /// <summary>
        /// Set on a packet that came in from a peer.
        /// </summary>
        public bool aid;
        private string name;
        private List<string> arguments = new List<string>();
        private int status;
        private Guid id;
        private bool reply;
        private bool final;
        private List<byte[]> blobs;

        public CommandMessage() : this(LogLevel.Command) { }

        public CommandMessage(LogLevel type)
        {
            Type = type;
        }

        public CommandMessage(DecodeResult result)
        {
            Type = result.Type;
            reply = (result.Flags & ReplyFlag) != 0;
            final = (result.Flags & FinalFlag) != 0;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(result.Payload, result.Offset, result.Length, false), Encoding.UTF8))
            {
                try
                {
                    status = reader.ReadInt32();
                    id = new Guid(reader.ReadBytes(16));
                    name = ReadString(reader);
                    int count = reader.ReadInt32();
                    if (count < 0 || count > result.Length) throw new PacketFormatException("Bad argument count");
                    for (int i = 0; i < count; i++) arguments.Add(ReadString(reader));
                    count = reader.ReadInt32();
                    if (count >= 0)
                    {
                        if (count > result.Length) throw new PacketFormatException("Bad blob count");
                        blobs = new List<byte[]>();
                        for (int i = 0; i < count; i++) blobs.Add(ReadBytes(reader));
                    }
                }
                catch (EndOfStreamException) { throw new PacketFormatException("Packet body is truncated"); }
                catch (ArgumentException) { throw new PacketFormatException("Packet body is malformed"); }
            }
        }

        public string c() => name;
        public string GetName() => name;
        public string GetCommand() => name;
        public string CommandName() => name;
        public string GetCode() => name;
        public void A(string value) => name = value;
        public void SetName(string value) => name = value;
        public void SetCommand(string value) => name = value;
        public void Add(string value) => name = value;

        public List<string> d() => arguments;
        public List<string> GetArguments() => arguments;
        public List<string> Arguments() => arguments;

        public int D() => status;
        public int GetStatus() => status;
        public int Status() => status;
        public void A(int value) => status = value;
        public void SetStatus(int value) => status = value;

        public Guid G() => id;
        public Guid GetId() => id;
        public Guid Key() => id;
        public void A(Guid value) => id = value;
        public void SetId(Guid value) => id = value;
        public void Add(Guid value) => id = value;

        /// <summary>
        /// A reply, as against a request.
        /// </summary>
        public bool B() => reply;
        public bool b() => !reply;
        public void A(bool value) => reply = value;

        /// <summary>
        /// The last reply to its request.
        /// </summary>
        public bool F() => final;
        public bool IsFinal() => final;
        public void a(bool value) => final = value;

        public List<byte[]> Blobs() => blobs;
        public void SetBlobs(List<byte[]> value) => blobs = value;

        public LogLevel A() => Type;

        public CommandMessage g() => Clone();

        public CommandMessage Clone()
        {
            CommandMessage copy = (CommandMessage)MemberwiseClone();
            copy.arguments = new List<string>(arguments);
            if (blobs != null) copy.blobs = new List<byte[]>(blobs);
            return copy;
        }

        /// <summary>
        /// An empty reply to this message: same name, id and type.
        /// </summary>
        public CommandMessage B(bool isFinal) => CreateReply(isFinal);

        public CommandMessage CreateReply(bool isFinal)
        {
            CommandMessage result = new CommandMessage(Type);
            result.name = name;
            result.id = id;
            result.reply = true;
            result.final = isFinal;
            return result;
        }

        public string GetText() => arguments.Count == 0 ? name : name + " " + string.Join(" ", arguments);

        public override string ToString() => string.Format("{0} [{1}] {2}", GetText(), status, id);

        /// <summary>
        /// The message as it goes on the wire.
        /// </summary>
        public byte[] H()
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((byte)Type);
                writer.Write((byte)((reply ? ReplyFlag : 0) | (final ? FinalFlag : 0)));
                writer.Write(0);
                writer.Write(status);
                writer.Write(id.ToByteArray());
                WriteString(writer, name);
                writer.Write(arguments.Count);
                foreach (string argument in arguments) WriteString(writer, argument);
                writer.Write(blobs == null ? -1 : blobs.Count);
                if (blobs != null)
                {
                    foreach (byte[] blob in blobs)
                    {
                        writer.Write(blob == null ? -1 : blob.Length);
                        if (blob != null) writer.Write(blob);
                    }
                }
            }
            byte[] data = stream.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(data, 2, 4), data.Length - HeaderSize);
            return data;
        }

        /// <summary>
        /// Writes the two header bytes of a control packet in front of count bytes of data.
        /// </summary>
        public static void B(byte[] buffer, int offset, LogLevel type, int count, byte tag)
        {
            buffer[offset] = (byte)type;
            buffer[offset + 1] = tag;
        }

        /// <summary>
        /// Reads one packet from count bytes at offset; a buffer that is not a packet, or is cut
        /// short, throws.
        /// </summary>
        public static DecodeResult Decode(byte[] data, int count, int offset, PacketOptions options, out int consumed)
        {
            DecodeResult result = new DecodeResult();
            Parse(result, data, count, offset, out consumed);
            return result;
        }

        public static jr B(byte[] data, int end, int offset, PacketOptions options, out int consumed)
        {
            jr result = new jr();
            Parse(result, data, end - offset, offset, out consumed);
            return result;
        }

        private static void Parse(DecodeResult result, byte[] data, int count, int offset, out int consumed)
        {
            if (data == null || count < 2) throw new PacketParseException("Packet too short");
            result.Type = (LogLevel)data[offset];
            if (!Enum.IsDefined(typeof(LogLevel), result.Type)) throw new PacketParseException("Unknown packet type " + data[offset]);
            result.Flags = data[offset + 1];
            result.Payload = data;
            if (result.Type == LogLevel.Incoming || result.Type == LogLevel.Outgoing)
            {
                result.Offset = offset + 2;
                result.Length = count - 2;
                consumed = count;
                return;
            }
            if (count < HeaderSize) throw new PacketFormatException("Packet header is truncated");
            int length = BitConverter.ToInt32(data, offset + 2);
            if (length < 0 || length > count - HeaderSize) throw new PacketFormatException("Packet is truncated");
            result.Offset = offset + HeaderSize;
            result.Length = length;
            consumed = HeaderSize + length;
        }

        /// <summary>
        /// The length of the packet starting at offset, once its header is in; else 0.
        /// </summary>
        internal static int FrameLength(byte[] data, int offset, int count)
        {
            return count < HeaderSize ? 0 : HeaderSize + BitConverter.ToInt32(data, offset + 2);
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            byte[] bytes = text == null ? null : Encoding.UTF8.GetBytes(text);
            writer.Write(bytes == null ? -1 : bytes.Length);
            if (bytes != null) writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            byte[] bytes = ReadBytes(reader);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        private static byte[] ReadBytes(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0) return null;
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length < length) throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// Where a decoded packet lies in its buffer.
        /// </summary>
        public class DecodeResult
        {
            public LogLevel Type;
            public byte[] Payload;
            public int Offset;
            public int Length;
            public byte Flags;
        }

        /// <summary>
        /// DecodeResult under the names 002's Connection uses.
        /// </summary>
        public class jr : DecodeResult
        {
            public byte B => (byte)Type;
            public byte[] A => Payload;
            public int aig => Offset;
            public int a => Length;
        }
    }
}
