using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using E;
using Policy;

namespace Cluster
{
    /// <summary>
    /// Store layout: each private key is saved as &lt;HEX of public key&gt;.key, with a second
    /// &lt;NAME&gt;.key entry (a symlink or a copy) pointing at it, and certificates as
    /// &lt;NAME&gt;.crt, all under CertsDir.
    /// </summary>
    internal class CertificateKeyStore
    {
        // Uses the posix symlink to create symbolic links.
#pragma warning disable SYSLIB1054
        [DllImport("libc.so.6", SetLastError = false)]
        static extern int symlink(string existingFile, string linkPath);
#pragma warning restore SYSLIB1054

        private static string CertsDir = Path.Combine(ArgumentParser.GetUserDataDirectory(), "keystore");
        private static string KeyAlgorithm = "RSA";
        private static int KeySize = 2048;
        private static readonly char[] CharactersForFilename = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        static CertificateKeyStore()
        {
            // Routes the encoder's hex output through the same uppercase table used for key file
            // names, so both produce identical strings for the same bytes.
            CertificateEncoder.HexEncoderCallback = new CertificateEncoder.HexEncoder(BytesToHex);
        }

        private static string BytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            FilenameFromBytesStringBuilder(bytes, sb);
            return sb.ToString();
        }

        // Takes a BN (big number) from native code and returns a byte array.
        private static byte[] BytesFromNativeBigInteger(IntPtr bignum)
        {
            int length = NativeCryptoApi.BN_num_bytes(bignum);
            byte[] result = new byte[length];
            if (length > 0) NativeCryptoApi.BN_bn2bin(bignum, result);
            return result;
        }

        // Takes an OpenSSL key and returns the encoded public key bytes.
        public static byte[] ExportPublicKeyDer(IntPtr openssl_rsa)
        {
            IntPtr modulus;
            IntPtr exponent;
            IntPtr privateexponent;
            int result;

            result = NativeCryptoApi.RSA_get0_key(openssl_rsa, out modulus, out exponent, out privateexponent);
            if (result != 0)
            {
                return null;
            }

            return CertificateEncoder.GetPublicKey(new RSAParameters
            {
                Modulus = BytesFromNativeBigInteger(modulus),
                Exponent = BytesFromNativeBigInteger(exponent)
            });
        }

        // Takes an buffer as a StringBuilder, and writes the bytes from bytes as a hex
        // encoded string value, with each byte of the bytes array being converted to two
        // hex encoded characters in the buffer.
        private static void FilenameFromBytesStringBuilder(byte[] bytes, StringBuilder buffer)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                // High nibble first, then low nibble: the byte 0x3C becomes "3C", so a 32-byte
                // public key hash gives a 64-character name.
                buffer.Append(CharactersForFilename[(bytes[i] >> 4) & 0x0F]);
                buffer.Append(CharactersForFilename[bytes[i] & 0x0F]);
            }
        }

        // Takes the public key bytes and returns the private key filename.
        internal static string GetKeyFilePath(byte[] rsapublickey)
        {
            StringBuilder filename = new StringBuilder();
            filename.Append(CertsDir);
            filename.Append(Path.DirectorySeparatorChar);
            FilenameFromBytesStringBuilder(rsapublickey, filename);
            filename.Append(".key");
            return filename.ToString();
        }

        // Takes a string and returns the name of the private key file.
        internal static string GetKeyFilePathForName(string name)
        {
            StringBuilder filename = new StringBuilder();
            filename.Append(CertsDir);
            filename.Append(Path.DirectorySeparatorChar);
            // Names are upper-cased so that "host" and "HOST" map to the same key file.
            filename.Append(name.ToUpper());
            filename.Append(".key");
            return filename.ToString();
        }

        // Takes an X509Certificate2 instance returns the private key filename.
        internal static string GetCertificateKeyPath(X509Certificate2 cert)
        {
            return GetKeyFilePath(CertificateEncoder.GetPublicKey(cert));
        }

        // Takes a string and returns the name of the certificate file.
        internal static string GetCertificateFilePath(string name)
        {
            StringBuilder filename = new StringBuilder();
            filename.Append(CertsDir);
            filename.Append(Path.DirectorySeparatorChar);
            // Upper-cased like key names, and '/' becomes '_' so a subject such as "a/b" gives
            // "A_B.crt" rather than a path into a subdirectory.
            filename.Append(name.ToUpper().Replace('/', '_'));
            filename.Append(".crt");
            return filename.ToString();
        }

        // Return the bytes of the PEM file filename given
        private static byte[] ReadPEMFile(string filename)
        {
            try
            {
                // Failures while securing the path are ignored so that reading still goes ahead.
                ArgumentParser.SecureCertificatePath(filename);
            }
            catch {}
            try
            {
                // Waits up to 5000 ms for the file lock before the read gives up.
                using (LockedFile file = LockedFile.OpenForRead(filename, 5000))
                {
                    return file.ReadAll();
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                return null;
            }
        }

        // Returns the PEM file bytes for the private key corresponding to the
        // certificate public key bytes passed in.
        private static byte[] FindPrivateKey(byte[] certpublickey)
        {
            string keyfilename = GetKeyFilePath(certpublickey);
            return ReadPEMFile(keyfilename);
        }

        // Returns an OpenSSL private key instance for the key for the public key given.
        private static IntPtr Private_Key(byte[] certpublickey)
        {
            string keyfilename = GetKeyFilePath(certpublickey);
            byte[] keypem = ReadPEMFile(keyfilename);
            // When the key file is missing, keypem is null and is still passed to ReadPrivateKey;
            // callers treat a zero return as "no key".
            return NativeCryptoApi.ReadPrivateKey(keypem, null, null);
        }

        // Returns the private key PEM data for the certificate from the key store. If not
        // found, returns null.
        public static byte[] ReadCertificateKey(X509Certificate2 cert, string name = "ObtaLio")
        {
            // We are not actually looking through the files, we are just
            // relying on the filename to point us at the right file.
            string filename = GetCertificateKeyPath(cert);

            return ReadPEMFile(filename);
        }

        // Takes an instance of the RSAParameters class and returns an OpenSSL key.
        private static IntPtr EvpKeyFromRSAParameters(RSAParameters rsaparameters)
        {
            IntPtr modulus = IntPtr.Zero;
            IntPtr exponent = IntPtr.Zero;
            IntPtr privateexponent = IntPtr.Zero;
            IntPtr prime1 = IntPtr.Zero;
            IntPtr prime2 = IntPtr.Zero;
            IntPtr exponent1 = IntPtr.Zero;
            IntPtr exponent2 = IntPtr.Zero;
            IntPtr coefficient = IntPtr.Zero;
            IntPtr rsa_pk = IntPtr.Zero;
            IntPtr evp_pk = IntPtr.Zero;

            try
            {
                modulus = NativeCryptoApi.BN_bin2bn(rsaparameters.Modulus, rsaparameters.Modulus.Length, IntPtr.Zero);
                exponent = NativeCryptoApi.BN_bin2bn(rsaparameters.Exponent, rsaparameters.Exponent.Length, IntPtr.Zero);
                privateexponent = NativeCryptoApi.BN_bin2bn(rsaparameters.D, rsaparameters.D.Length, IntPtr.Zero);
                prime1 = NativeCryptoApi.BN_bin2bn(rsaparameters.P, rsaparameters.P.Length, IntPtr.Zero);
                prime2 = NativeCryptoApi.BN_bin2bn(rsaparameters.Q, rsaparameters.Q.Length, IntPtr.Zero);
                exponent1 = NativeCryptoApi.BN_bin2bn(rsaparameters.DP, rsaparameters.DP.Length, IntPtr.Zero);
                exponent2 = NativeCryptoApi.BN_bin2bn(rsaparameters.DQ, rsaparameters.DQ.Length, IntPtr.Zero);
                coefficient = NativeCryptoApi.BN_bin2bn(rsaparameters.InverseQ, rsaparameters.InverseQ.Length, IntPtr.Zero);

                // BN_bin2bn returns zero only when it cannot allocate, so any zero here is
                // reported as out of memory.
                if (modulus == IntPtr.Zero ||
                    exponent == IntPtr.Zero ||
                    privateexponent == IntPtr.Zero ||
                    prime1 == IntPtr.Zero ||
                    prime2 == IntPtr.Zero ||
                    exponent1 == IntPtr.Zero ||
                    exponent2 == IntPtr.Zero ||
                    coefficient == IntPtr.Zero)
                {
                    throw new OutOfMemoryException();
                }

                rsa_pk = NativeCryptoApi.RSA_new();
                if (rsa_pk == IntPtr.Zero) throw new NativeCryptoException();
                if (NativeCryptoApi.RSA_set0_key(rsa_pk, modulus, exponent, privateexponent) == 0)
                {
                    throw new NativeCryptoException();
                }
                // RSA_set0_key takes ownership of these numbers only when it succeeds, so the
                // locals are cleared here to keep the finally block from freeing them a second
                // time; on failure they stay set and are freed below.
                modulus = IntPtr.Zero; exponent = IntPtr.Zero; privateexponent = IntPtr.Zero;

                if (NativeCryptoApi.RSA_set0_factors(rsa_pk, prime1, prime2) == 0)
                {
                    throw new NativeCryptoException();
                }
                // Same ownership hand-off as above: after RSA_set0_factors succeeds, the two
                // primes belong to rsa_pk.
                prime1 = IntPtr.Zero; prime2 = IntPtr.Zero;

                if (NativeCryptoApi.RSA_set0_crt_params(rsa_pk, exponent1, exponent2, coefficient) == 0)
                {
                    throw new NativeCryptoException();
                }
                // After RSA_set0_crt_params succeeds, the CRT values belong to rsa_pk and must not
                // be freed here.
                exponent1 = IntPtr.Zero; exponent2 = IntPtr.Zero; coefficient = IntPtr.Zero;

                // RSA_check_key returns 1 for a consistent key; zero or a negative value means the
                // parameters do not form a valid key or the check failed.
                if (NativeCryptoApi.RSA_check_key(rsa_pk) <= 0)
                {
                    throw new NativeCryptoException();
                }

                evp_pk = NativeCryptoApi.EVP_PKEY_new();
                if (evp_pk == IntPtr.Zero) throw new NativeCryptoException();

                if (NativeCryptoApi.EVP_PKEY_set1_RSA(evp_pk, rsa_pk) == 0)
                {
                    throw new NativeCryptoException();
                }

                return evp_pk;
            }
            finally
            {
                // BN_clear_free wipes the number before releasing it, since these hold private key
                // material.
                if (modulus != IntPtr.Zero) NativeCryptoApi.BN_clear_free(modulus);
                if (exponent != IntPtr.Zero) NativeCryptoApi.BN_clear_free(exponent);
                if (privateexponent != IntPtr.Zero) NativeCryptoApi.BN_clear_free(privateexponent);
                if (prime1 != IntPtr.Zero) NativeCryptoApi.BN_clear_free(prime1);
                if (prime2 != IntPtr.Zero) NativeCryptoApi.BN_clear_free(prime2);
                if (exponent1 != IntPtr.Zero) NativeCryptoApi.BN_clear_free(exponent1);
                if (exponent2 != IntPtr.Zero) NativeCryptoApi.BN_clear_free(exponent2);
                if (coefficient != IntPtr.Zero) NativeCryptoApi.BN_clear_free(coefficient);
                // rsa_pk is always freed, even on success, because EVP_PKEY_set1_RSA takes its own
                // reference; the returned EVP key keeps the RSA key alive.
                if (rsa_pk != IntPtr.Zero) NativeCryptoApi.RSA_free(rsa_pk);
            }
        }

        // Takes a native memory BIO and returns its contents as a byte array.
        private static byte[] BytesFromNativeBuffer(IntPtr bio)
        {
            IntPtr tempbuffer = IntPtr.Zero;
            GCHandle handle = GCHandle.Alloc(tempbuffer, GCHandleType.Pinned);
            try
            {
                // BIO control code 3 reads the memory buffer's data pointer into the pinned slot
                // and returns the number of bytes it holds.
                int length = NativeCryptoApi.BIO_ctrl(bio, 3, 0, handle.AddrOfPinnedObject()).ToInt32();
                // An empty buffer is treated as a failure, because a PEM write always produces
                // output.
                if (length <= 0) throw new NativeCryptoException();
                tempbuffer = (IntPtr)handle.Target;
                byte[] result = new byte[length];
                if (length > 0) Marshal.Copy(tempbuffer, result, 0, length);
                return result;
            }
            finally
            {
                handle.Free();
            }
        }

        // Takes an OpenSSL key and returns the private key as PEM data.
        private static byte[] PrivateKeyPemFromEvpKey(IntPtr evp_pk)
        {
            IntPtr buffer = IntPtr.Zero;

            try
            {
                // Allocate the buffer
                buffer = NativeCryptoApi.BIO_new(NativeCryptoApi.BIO_s_mem());
                if (buffer == IntPtr.Zero) throw new OutOfMemoryException();

                // Writes the key without encryption: no cipher, no passphrase and no password
                // callback.
                if (NativeCryptoApi.PEM_write_bio_PrivateKey(buffer, evp_pk, IntPtr.Zero, null, 0, null, IntPtr.Zero) == 0)
                {
                    throw new NativeCryptoException();
                }

                return BytesFromNativeBuffer(buffer);
            }
            finally
            {
                if (buffer != IntPtr.Zero) NativeCryptoApi.BIO_free(buffer);
            }
        }

        // Takes an instance of the RSAParameters class and returns the private key data
        // as PEM data in a byte string.
        private static byte[] RSAPrivateKeyFromOpenSSL(RSAParameters rsaparameters)
        {
            IntPtr evp_pk = IntPtr.Zero;
            try
            {
                evp_pk = EvpKeyFromRSAParameters(rsaparameters);
                return PrivateKeyPemFromEvpKey(evp_pk);
            }
            finally
            {
                if (evp_pk != IntPtr.Zero) NativeCryptoApi.EVP_PKEY_free(evp_pk);
            }
        }

        // Returns an X509Certificate2 object for the certificate file of the name provided,
        // or null if an error occurs or if the file isn't found.
        private static X509Certificate2 LoadCertificateByName(string name)
        {
            string certfilename = GetCertificateFilePath(name);
            try
            {
                X509Certificate2 certificate = new X509Certificate2(certfilename);
                return certificate;
            }
            catch
            {
                return null;
            }
        }

        // Ensures that the certificate store directory is present.
        // Creates it the first time it is called for the user.
        private static void EnsureCertsStoreExists()
        {
            string full_path = string.Empty;
            string[] parts = CertsDir.Split(Path.DirectorySeparatorChar);
            // A first segment such as "C:" is given a trailing separator so it is combined as a
            // drive root rather than a relative name.
            if ((2 == parts[0].Length) && (':' == parts[0][1]))
            {
                parts[0] = parts[0] + Path.DirectorySeparatorChar;
            }

            foreach (string part in parts)
            {
                full_path = Path.Combine(full_path, part);
                // On Linux an absolute path splits into an empty first segment; this turns it back
                // into the root separator before the next segment is appended.
                if (string.IsNullOrEmpty(full_path))
                {
                    full_path = full_path + Path.DirectorySeparatorChar;
                }
                if (!Directory.Exists(full_path)) Directory.CreateDirectory(full_path);
            }

            // Called after creating the directories so that the store's permissions are applied to
            // them.
            DeleteKeyDirectory();
        }

        public static void DeleteKeyDirectory()
        {
            if (Directory.Exists(CertsDir)) ArgumentParser.SecureCertificatePath(CertsDir);
        }

        // Enumerates certificates in the certificate store, checking each certificate with
        // the filter passed in.
        // If found, returns true.
        private static bool TryFindExistingCertificate(CertificateFilter IsTheCert)
        {
            try
            {
                foreach (string item in Directory.EnumerateFiles(CertsDir))
                {
                    // Only files ending in .crt are checked; key files in the same directory are
                    // skipped.
                    if (! item.EndsWith(".crt", StringComparison.OrdinalIgnoreCase)) continue;

                    string filename = Path.Combine(CertsDir, item);

                    try
                    {
                        X509Certificate2 certificate = new X509Certificate2(filename);

                        if (IsTheCert(certificate))
                        {
                            // The matching certificate file is secured before it is returned to
                            // the caller.
                            ArgumentParser.SecureCertificatePath(filename);
                            return true;
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Caught exception processing {0}: {1}", filename, exception.ToString());
                    }
                }
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            catch (System.IO.DirectoryNotFoundException)
            {
            }
            catch (Exception exception)
            {
                Console.WriteLine("Caught exception searching certificate store: {0}", exception.ToString());
            }

            return false;
        }

        // Creates and returns a certificate for the private key stored under keyname. If no
        // subject name is given, it is taken from the public key.
        public static X509Certificate2 GenerateCertificate(string subjectname, string keyname, bool createnew, string algo = null, int keysize = 0)
        {
            // keyname selects the <NAME>.key entry, so it cannot be empty.
            if (string.IsNullOrEmpty(keyname)) throw new ArgumentException(keyname);

            // Only RSA is supported; a null or empty algo defaults to it.
            if (!string.IsNullOrEmpty(algo) && algo != KeyAlgorithm) throw new NativeCryptoException("Unsupported algorithm " + algo);
            algo = KeyAlgorithm;

            // A key size of zero or less means the default of 2048 bits.
            if (keysize <= 0) keysize = KeySize;

            // Find the private key
            IntPtr pkey = IntPtr.Zero;

            try
            {
                pkey = Private_Key(keyname, algo, keysize, createnew);
                if (pkey == IntPtr.Zero) throw new NativeCryptoException("Failed to open private key " + keyname);

                if (string.IsNullOrEmpty(subjectname))
                {
                    // With no subject name given, the first 8 hex digits of the public key's
                    // SHA-256 hash are used as the CN.
                    subjectname = BytesToHex(SHA256.HashData(ExportPublicKeyDer(pkey))).Substring(0, 8);
                }

                // Create the certificate
                byte[] certificate = CreateX509Cert(subjectname, pkey);
                return new X509Certificate2(certificate);
            }
            finally
            {
                if (pkey != IntPtr.Zero) NativeCryptoApi.EVP_PKEY_free(pkey);
            }
        }

        // Adds an X509 v3 extension to the certificate.
        private static void AddExtension(IntPtr cert, NativeCryptoApi.ExtensionKind kind, string value)
        {
            NativeCryptoApi.NativeCertRequest context = new NativeCryptoApi.NativeCertRequest();
            GCHandle handle = GCHandle.Alloc(context, GCHandleType.Pinned);
            IntPtr extension = IntPtr.Zero;
            try
            {
                // The certificate acts as both issuer and subject in the context, which the "hash"
                // subject key identifier and the other values need for a self-signed certificate.
                NativeCryptoApi.X509V3_set_ctx(handle.AddrOfPinnedObject(), cert, cert, IntPtr.Zero, IntPtr.Zero, 0);
                extension = NativeCryptoApi.X509V3_EXT_conf_nid(IntPtr.Zero, handle.AddrOfPinnedObject(), (int)kind, value);
                if (extension == IntPtr.Zero) throw new NativeCryptoException();
                NativeCryptoApi.X509_add_ext(cert, extension, -1);
            }
            finally
            {
                if (handle.IsAllocated) handle.Free();
                // X509_add_ext stores its own copy of the extension, so the local one is always
                // freed here.
                if (extension != IntPtr.Zero) NativeCryptoApi.X509_EXTENSION_free(extension);
            }
        }

        // Creates a self-signed CA certificate for the key and returns it as PEM data.
        private static byte[] CreateX509Cert(string name, IntPtr pkey)
        {
            IntPtr cert = IntPtr.Zero;
            IntPtr bio = IntPtr.Zero;
            try
            {
                cert = NativeCryptoApi.X509_new();
                // Version value 2 encodes an X.509 v3 certificate, which is required for the
                // extensions added below.
                NativeCryptoApi.X509_set_version(cert, 2);
                // A random non-negative serial number is used, so two certificates made for the
                // same key are still told apart.
                NativeCryptoApi.ASN1_INTEGER_set(NativeCryptoApi.X509_get_serialNumber(cert), RandomNumberGenerator.GetInt32(int.MaxValue));
                // The certificate becomes valid from the current time.
                NativeCryptoApi.X509_gmtime_adj(NativeCryptoApi.X509_getm_notBefore(cert), 0);
                NativeCryptoApi.X509_gmtime_adj(NativeCryptoApi.X509_getm_notAfter(cert), 1419120000);
                NativeCryptoApi.X509_set_pubkey(cert, pkey);

                IntPtr subject = NativeCryptoApi.X509_get_subject_name(cert);
                byte[] namebytes = Encoding.UTF8.GetBytes(name);
                // Code 4096 marks the bytes as UTF-8, so non-ASCII names are kept; a length of -1
                // for the position appends the entry at the end.
                NativeCryptoApi.X509_NAME_add_entry_by_txt(subject, "CN", 4096, namebytes, namebytes.Length, -1, 0);
                // Issuer equals subject because the certificate is self-signed.
                NativeCryptoApi.X509_set_issuer_name(cert, subject);

                AddExtension(cert, NativeCryptoApi.ExtensionKind.BasicConstraints, "critical,CA:TRUE");
                AddExtension(cert, NativeCryptoApi.ExtensionKind.KeyUsage, "critical,keyCertSign,cRLSign");
                AddExtension(cert, NativeCryptoApi.ExtensionKind.SubjectKeyIdentifier, "hash");
                AddExtension(cert, NativeCryptoApi.ExtensionKind.NetscapeCertType, "sslCA");
                AddExtension(cert, NativeCryptoApi.ExtensionKind.NetscapeComment, "example comment extension");

                // Signing must come last; any change made to the certificate after this point
                // would invalidate the signature.
                NativeCryptoApi.X509_sign(cert, pkey, NativeCryptoApi.EVP_sha256());

                bio = NativeCryptoApi.BIO_new(NativeCryptoApi.BIO_s_mem());
                if (NativeCryptoApi.PEM_write_bio_X509(bio, cert) == 0) throw new NativeCryptoException();
                return BytesFromNativeBuffer(bio);
            }
            finally
            {
                if (cert != IntPtr.Zero) NativeCryptoApi.X509_free(cert);
                if (bio != IntPtr.Zero) NativeCryptoApi.BIO_free(bio);
            }
        }

        private static void OverwriteFile(
            byte[] privatekey,
            string privatekeyfilename,
            string changefilenameto
        )
        {
            EnsureCertsStoreExists();

            // Holds the lock for up to 30000 ms, and the true flag opens the file for writing.
            using (LockedFile file = new LockedFile(privatekeyfilename, true, 30000))
            {
                file.Write(privatekey);
            }
            if (!string.IsNullOrEmpty(changefilenameto))
            {
                string source = GetKeyFilePathForName(changefilenameto);

                try
                {
                    // Removes any old name entry first, since a symlink cannot be created over an
                    // existing path.
                    System.IO.File.Delete(source);
                }
                catch { }

                try
                {
                    // The name entry points at the key file named by the public key, so both names
                    // resolve to the same key.
                    symlink(privatekeyfilename, source);
                }
                catch
                {
                    try
                    {
                        using (LockedFile file = new LockedFile(source, true, 30000))
                        {
                            file.Write(privatekey);
                        }
                    }
                    catch { }
                }
            }
        }

        // Opens the private key stored under the name. If it isn't found or is too small,
        // a new private key is generated when createnew is set.
        private static IntPtr Private_Key(string name, string algo, int keysize, bool createnew)
        {
            string keynamefile = GetKeyFilePathForName(name);
            IntPtr rsa_pk = IntPtr.Zero;
            try
            {
                bool keyisgood = false;
                byte[] pemdata = ReadPEMFile(keynamefile);
                byte[] rsapublickey;
                string keyfilename;

                // If the key is found in the filesystem, first check it to see if it is OK.
                // Otherwise we will just need to generate a new key.
                if (pemdata != null)
                {
                    rsa_pk = NativeCryptoApi.ReadPrivateKey(pemdata, null, null);
                    switch (algo)
                    {
                        case "RSA":
                            IntPtr bn, be, bp;
                            if (NativeCryptoApi.RSA_get0_key(rsa_pk, out bn, out be, out bp) != 0)
                            {
                                break;
                            }
                            // An existing key is reused only if its modulus is at least keysize
                            // bits; a smaller key is replaced when createnew is set.
                            if (NativeCryptoApi.BN_num_bits(bn) >= keysize)
                            {
                                keyisgood = true;
                            }
                            break;
                    }

                    if (keyisgood)
                    {
                        // Don't double-free
                        IntPtr returnpk = rsa_pk;
                        rsa_pk = IntPtr.Zero;
                        return returnpk;
                    }
                }

                // Wasn't OK (or wasn't found). Should we generate a new key?
                if (!createnew) return IntPtr.Zero;

                rsapublickey = null;

                // If not, generate a decent key
                switch (algo)
                {
                    case "RSA":
                        // A new key is generated in managed code and then converted, so the PEM
                        // saved to disk is written by OpenSSL.
                        using (RSACryptoServiceProvider cngKey = new RSACryptoServiceProvider(keysize))
                        {
                            RSAParameters rsaparameters = cngKey.ExportParameters(true);
                            pemdata = RSAPrivateKeyFromOpenSSL(rsaparameters);
                            rsapublickey = CertificateEncoder.GetPublicKey(rsaparameters);
                        }
                        break;
                    default:
                        throw new NativeCryptoException("Unknown asymmetric key algorithm: " + algo);
                }

                keyfilename = GetKeyFilePath(rsapublickey);

                // save it
                OverwriteFile(pemdata, keyfilename, name);

                // The key is parsed again from the saved PEM, so the caller receives a fresh key
                // that it must free.
                return NativeCryptoApi.ReadPrivateKey(pemdata, null, null);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Caught exception in OpenPrivateKey: {0}", exception.ToString());
                return IntPtr.Zero;
            }
            finally
            {
                if (rsa_pk != IntPtr.Zero) NativeCryptoApi.EVP_PKEY_free(rsa_pk);
            }
        }

        // Returns a certificate given the subject name, the filename and the rsaparameters.
        public static X509Certificate2 ImportRsaCertificate(
            string subjectname,
            string filename,
            RSAParameters rsaparameters
            )
        {
            byte[] pemdata = RSAPrivateKeyFromOpenSSL(rsaparameters);
            IntPtr pemobj;

            // Write the private key to disk
            if (!string.IsNullOrEmpty(filename))
            {
                // The key is written only when no file exists for this public key, so an existing
                // key file is never overwritten here.
                string keyfilename = GetKeyFilePath(CertificateEncoder.GetPublicKey(rsaparameters));
                if (!System.IO.File.Exists(keyfilename))
                {
                    pemdata = RSAPrivateKeyFromOpenSSL(rsaparameters);
                    OverwriteFile(pemdata, keyfilename, filename);
                }
            }

            pemobj = IntPtr.Zero;

            try
            {
                // Ownership of pemobj stays here; the certificate is built from it and the key is
                // freed afterwards.
                pemobj = NativeCryptoApi.ReadPrivateKey(pemdata, null, IntPtr.Zero);
                byte[] certificate = CreateX509Cert(subjectname, pemobj);
                return new X509Certificate2(certificate);
            }
            finally
            {
                if (pemobj != IntPtr.Zero) NativeCryptoApi.EVP_PKEY_free(pemobj);
            }
        }

        // Tries to open the private key for the public key that is passed in.
        // Return true if a private key is found, false otherwise.
        private static bool TryFindExistingCertificateByKey(byte[] key)
        {
            IntPtr rsa_ok = IntPtr.Zero;
            try
            {
                try
                {
                    // Any key that can be opened counts as a match; the key itself is freed right
                    // away in the finally block.
                    rsa_ok = Private_Key(key);
                    return rsa_ok != IntPtr.Zero;
                }
                catch
                { // Ignore any errors include exceptions, etc. None of these are expected,
                  // but we are just polling, so just in case we can't do it, just make sure
                  // we always return false.
                }
            }
            finally
            {
                if (rsa_ok != IntPtr.Zero) NativeCryptoApi.EVP_PKEY_free(rsa_ok);
            }

            return false;
        }

        // This method looks for an existing certificate that can be used. It first checks for
        // a certificate with any of the trusted public keys, then for one with the subject name.
        // If not found, it returns null, unless createnew is set to true, in which case it
        // opens or creates the private key named by name (the machine name by default), and
        // finds or creates a certificate for it. If no subject name is given, the subject name
        // is taken from the public key.
        public static X509Certificate2 FindOrCreateCertificate(
            string name = null,
            string subjectname = null,
            byte[][] thumbprints = null,
            bool createnew = true
        )
        {
            X509Certificate2 existingcert = null;
            string algo = KeyAlgorithm;
            int keysize = KeySize;

            // The store's permissions are applied before any lookup.
            DeleteKeyDirectory();

            try
            {
                CertificateFilter _FindCertByThumbprint = delegate (X509Certificate2 cert)
                {
                    byte[] existingrsapublickey = CertificateEncoder.GetPublicKey(cert);

                    // Has the certificate expired?
                    if ((cert.NotBefore > DateTime.Now) || (cert.NotAfter <= DateTime.Now)) return false;

                    // Is this certificate the public key we are looking for?
                    bool matched = false;
                    foreach (byte[] rsapublickey in thumbprints)
                    {
                        if (existingrsapublickey.SequenceEqual(rsapublickey))
                        {
                            matched = true;
                            break;
                        }
                    }

                    if (!matched) return false;

                    // Is there a private key that matches this certificate?
                    if (!TryFindExistingCertificateByKey(existingrsapublickey)) return false;

                    // Save the cert for later
                    existingcert = cert;
                    return true;
                };

                // Check if we already have one of this certificate
                if (thumbprints != null && TryFindExistingCertificate(_FindCertByThumbprint)) return existingcert;

                // Check if we have a certificate with a matching name
                CertificateFilter _FindCertByName = delegate (X509Certificate2 cert)
                {
                    // Has the certificate expired?
                    if ((cert.NotBefore > DateTime.Now) || (cert.NotAfter <= DateTime.Now)) return false;

                    // Is this certificate the certificate we are looking for?
                    if (!cert.Subject.Equals("CN=" + subjectname, StringComparison.OrdinalIgnoreCase))
                        return false;

                    byte[] existingrsapublickey = CertificateEncoder.GetPublicKey(cert);

                    // Is there a private key that matches this certificate?
                    if (!TryFindExistingCertificateByKey(existingrsapublickey))
                        return false;

                    // Save the cert for later
                    existingcert = cert;
                    return true;
                };

                if (!string.IsNullOrEmpty(subjectname) && TryFindExistingCertificate(_FindCertByName)) return existingcert;

                // The rest of this code requires a writable filesystem. Make sure we are
                // allowed to create a certificate:
                if (!createnew) return null;

                if (string.IsNullOrEmpty(name)) name = Environment.MachineName;

                IntPtr privkey = IntPtr.Zero;

                try
                {
                    // An existing named key is opened first, without creating one, so its
                    // certificate can be reused.
                    privkey = Private_Key(name, algo, keysize, false);
                    if (privkey != IntPtr.Zero)
                    {
                        // Check if we have a certificate for the existing key
                        byte[] rsapublickey = ExportPublicKeyDer(privkey);
                        CertificateFilter _FindCertByKey = delegate (X509Certificate2 cert)
                        {
                            byte[] existingrsapublickey = CertificateEncoder.GetPublicKey(cert);

                            if (!existingrsapublickey.SequenceEqual(rsapublickey) ||
                                (cert.NotBefore > DateTime.Now) ||
                                (cert.NotAfter <= DateTime.Now))
                            {
                                return false;
                            }

                            existingcert = cert;
                            return true;
                        };

                        // The certificate must match this key's public key; its file name and
                        // subject are not checked.
                        if (TryFindExistingCertificate(_FindCertByKey)) return existingcert;
                    }
                    else
                    {
                        // No usable key was found under this name, so a new one is created and
                        // saved.
                        privkey = Private_Key(name, algo, keysize, true);
                        if (privkey == IntPtr.Zero) throw new Exception("Failed to create new private key");
                    }

                    if (string.IsNullOrEmpty(subjectname))
                    {
                        subjectname = BytesToHex(SHA256.HashData(ExportPublicKeyDer(privkey))).Substring(0, 8);
                    }

                    // Create the certificate
                    byte[] certfilepem = CreateX509Cert(subjectname, privkey);

                    // Save the file to the certificate store so we don't create another one
                    // next time we run.
                    string certfilename = GetCertificateFilePath(subjectname);

                    // The new certificate is saved under its subject name so a later run can find
                    // it by name instead of creating another one.
                    using (LockedFile certfile = new LockedFile(certfilename, true, 30000))
                    {
                        certfile.Write(certfilepem);
                    }

                    return new X509Certificate2(certfilepem);
                }
                finally
                {
                    if (privkey != IntPtr.Zero) NativeCryptoApi.EVP_PKEY_free(privkey);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Caught exception: {0}", exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns true to stop the scan; the filter itself records any match in existingcert.
        /// </summary>
        private delegate bool CertificateFilter(X509Certificate2 cert);
    }

    internal class CryptoException : Exception
    {
        public CryptoException(string message) : base(message)
        {
        }
    }
}
