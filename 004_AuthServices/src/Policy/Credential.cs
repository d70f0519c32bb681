using System;

namespace Policy
{
    /// <summary>
    /// A password verifier: a salted PBKDF2-SHA256 hash, stored as "pbkdf2:iterations:salt:hash"
    /// (salt and hash in base64). The model only reads, compares and writes it back.
    /// </summary>
    public class Credential
    {
        private readonly byte[] salt;
        private readonly byte[] hash;
        private readonly int iterations;

        private Credential(byte[] salt, byte[] hash, int iterations)
        {
            this.salt = salt;
            this.hash = hash;
            this.iterations = iterations;
        }

        /// <summary>
        /// The verifier of a password: a new random salt (or the one given) and the iterations
        /// given (default 10000).
        /// </summary>
        public Credential(string password, byte[] salt, int? iterations)
            : this(salt ?? System.Security.Cryptography.RandomNumberGenerator.GetBytes(16), null, iterations ?? 10000)
        {
            hash = Derive(password, this.salt, this.iterations);
        }

        private static byte[] Derive(string password, byte[] salt, int iterations) => System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);

        /// <summary>True when the password (or PAP response) matches the verifier.</summary>
        public bool A(string password) => hash != null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, Derive(password, salt, iterations));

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
            credential = new Credential(null, null, 0);
            return false;
        }

        /// <summary>True when there is no password.</summary>
        public bool A() => hash == null;

        public override bool Equals(object obj) => obj is Credential other && ToString() == other.ToString();

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => hash == null ? "" : "pbkdf2:" + iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }
}
