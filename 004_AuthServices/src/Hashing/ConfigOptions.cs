/*
 * A bag of public settings fields with no behaviour. Every field keeps its default (null, false or
 * 0) until a caller sets it.
 */
namespace Hashing
{
    public class ConfigOptions
    {
        public string Name;
        public string[] Tags;
        public bool IsEnabled;
        public ulong Flags;
        public ulong Mask;
        public ulong Timeout;
        public ulong Limit;
        public uint Version;
        public int Level;
        public int Retries;
    }
}
