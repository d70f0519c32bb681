using System;

namespace Policy
{
    public static class GuidFormatter
    {
        /// <summary>
        /// The id a forwarded copy of a message gets: the next one after id, so it is not taken
        /// for the original.
        /// </summary>
        public static Guid Derive(Guid id)
        {
            byte[] bytes = id.ToByteArray();
            for (int i = bytes.Length - 1; i >= 0 && ++bytes[i] == 0; i--) { }
            return new Guid(bytes);
        }

        public static Guid Next(Guid id) => Derive(id);

        public static Guid a(Guid id) => Derive(id);

        /// <summary>
        /// The command name a message code stands for.
        /// </summary>
        public static string Format(string code) => code;
    }
}
