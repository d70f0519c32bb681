using System;
using System.Security.Cryptography;

namespace Policy
{
    /// <summary>
    /// A password verifier: a salted PBKDF2 hash, written as "pbkdf2:iterations:salt:hash".
    /// </summary>
    public class Credential
    {
        private readonly byte[] salt;
        private readonly byte[] hash;
        private readonly int iterations;

        public Credential(string password, byte[] salt, int? iterations)
        {
            if (password == null)
                return;
            this.salt = salt ?? RandomNumberGenerator.GetBytes(16);
            this.iterations = iterations ?? 10000;
            hash = Rfc2898DeriveBytes.Pbkdf2(password, this.salt, this.iterations, HashAlgorithmName.SHA256, 32);
        }

        private Credential(byte[] salt, byte[] hash, int iterations)
        {
            this.salt = salt;
            this.hash = hash;
            this.iterations = iterations;
        }

        /// <summary>Reads the written form; anything else gives an empty verifier and false.</summary>
        public static bool A(string text, out Credential credential)
        {
            string[] parts = text == null ? new string[0] : text.Split(':');
            try
            {
                if (parts.Length == 4 && parts[0] == "pbkdf2")
                {
                    credential = new Credential(Convert.FromBase64String(parts[2]), Convert.FromBase64String(parts[3]), int.Parse(parts[1]));
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            credential = new Credential(null, null, null);
            return false;
        }

        /// <summary>True when there is no password.</summary>
        public bool A() => hash == null;

        /// <summary>Checks a password against the hash.</summary>
        public bool A(string password) => hash != null && password != null && CryptographicOperations.FixedTimeEquals(hash, Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, hash.Length));

        public override bool Equals(object obj) => obj is Credential other && ToString() == other.ToString();

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => hash == null ? "" : "pbkdf2:" + iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }
}
