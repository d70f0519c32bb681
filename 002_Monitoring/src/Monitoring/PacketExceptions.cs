using System;

namespace Monitoring
{
    /// <summary>
    /// The bytes are not a packet at all.
    /// </summary>
    public class PacketParseException : Exception
    {
        public PacketParseException(string message) : base(message) { }
    }

    /// <summary>
    /// A packet whose header or body is cut short or malformed.
    /// </summary>
    public class PacketFormatException : Exception
    {
        public PacketFormatException(string message) : base(message) { }
    }

    /// <summary>
    /// Options a connection decodes its packets with.
    /// </summary>
    public class PacketOptions
    {
    }
}
