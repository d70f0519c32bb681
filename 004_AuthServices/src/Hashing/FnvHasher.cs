/*
 * Hashes a string to 32 bits with FNV-1a, XORing each UTF-16 char into the hash before the
 * multiply.
 */
namespace Hashing
{
    internal sealed class FnvHasher
    {
        internal static uint ComputeHash(string text)
        {
            // null returns 0, while an empty string returns the starting value 2166136261, so the
            // two hash differently.
            uint hash = default;
            if (text != null)
            {
                hash = 2166136261u;
                for (int i = 0; i < text.Length; i++)
                {
                    hash = (text[i] ^ hash) * 16777619u;
                }
            }
            return hash;
        }
    }
}
