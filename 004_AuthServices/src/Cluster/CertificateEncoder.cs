using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cluster
{
    /// <summary>
    /// The public key as the key store knows it: the SHA-256 of its DER encoding (PKCS#1
    /// RSAPublicKey), the same for a certificate and for the key's parameters. It names the key
    /// files (in hex: a whole 2048-bit key would pass the 255-byte limit of a file name) and is
    /// the thumbprint a certificate is found and pinned by.
    /// </summary>
    internal static class CertificateEncoder
    {
        public delegate string HexEncoder(byte[] bytes);

        public static HexEncoder HexEncoderCallback;

        public static byte[] GetPublicKey(X509Certificate2 cert)
        {
            return SHA256.HashData(cert.GetPublicKey());
        }

        public static byte[] GetPublicKey(RSAParameters rsaparameters)
        {
            using (RSA rsa = RSA.Create(new RSAParameters { Modulus = rsaparameters.Modulus, Exponent = rsaparameters.Exponent }))
            {
                return SHA256.HashData(rsa.ExportRSAPublicKey());
            }
        }
    }
}
