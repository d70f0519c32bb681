using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Policy
{
    /// <summary>
    /// OpenSSL 3 libcrypto (Debian libssl3): the calls the certificate key store and
    /// NativeCryptoException make. The members that are macros or take another form in libcrypto
    /// (BN_num_bytes, RSA_get0_key on an EVP_PKEY, ReadPrivateKey, the error queue) are managed.
    /// </summary>
    internal static class NativeCryptoApi
    {
        private const string Lib = "libcrypto.so.3";

        /// <summary>
        /// The NIDs of the certificate extensions the key store adds.
        /// </summary>
        public enum ExtensionKind
        {
            NetscapeCertType = 71,
            NetscapeComment = 78,
            SubjectKeyIdentifier = 82,
            KeyUsage = 83,
            BasicConstraints = 87,
        }

        /// <summary>
        /// X509V3_CTX, filled by X509V3_set_ctx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeCertRequest
        {
            public int flags;
            public IntPtr issuer_cert, subject_cert, subject_req, crl, db_meth, db, issuer_pkey;
        }

        public delegate int PasswordCallback(IntPtr buffer, int size, int rwflag, IntPtr u);

        [DllImport(Lib)] public static extern int BN_num_bits(IntPtr a);
        public static int BN_num_bytes(IntPtr a) => (BN_num_bits(a) + 7) / 8;
        [DllImport(Lib)] public static extern int BN_bn2bin(IntPtr a, byte[] to);
        [DllImport(Lib)] public static extern IntPtr BN_bin2bn(byte[] s, int len, IntPtr ret);
        [DllImport(Lib)] public static extern void BN_clear_free(IntPtr a);

        [DllImport(Lib)] public static extern IntPtr RSA_new();
        [DllImport(Lib)] public static extern void RSA_free(IntPtr rsa);
        [DllImport(Lib)] public static extern int RSA_set0_key(IntPtr rsa, IntPtr n, IntPtr e, IntPtr d);
        [DllImport(Lib)] public static extern int RSA_set0_factors(IntPtr rsa, IntPtr p, IntPtr q);
        [DllImport(Lib)] public static extern int RSA_set0_crt_params(IntPtr rsa, IntPtr dmp1, IntPtr dmq1, IntPtr iqmp);
        [DllImport(Lib)] public static extern int RSA_check_key(IntPtr rsa);
        [DllImport(Lib, EntryPoint = "RSA_get0_key")] private static extern void RSA_get0_key_native(IntPtr rsa, out IntPtr n, out IntPtr e, out IntPtr d);
        [DllImport(Lib)] private static extern IntPtr EVP_PKEY_get0_RSA(IntPtr pkey);

        /// <summary>
        /// The numbers of the RSA key in an EVP_PKEY (not freed by the caller): 0, or -1 where
        /// there is no RSA key.
        /// </summary>
        public static int RSA_get0_key(IntPtr pkey, out IntPtr n, out IntPtr e, out IntPtr d)
        {
            n = e = d = IntPtr.Zero;
            IntPtr rsa = pkey == IntPtr.Zero ? IntPtr.Zero : EVP_PKEY_get0_RSA(pkey);
            if (rsa == IntPtr.Zero) return -1;
            RSA_get0_key_native(rsa, out n, out e, out d);
            return 0;
        }

        [DllImport(Lib)] public static extern IntPtr EVP_PKEY_new();
        [DllImport(Lib)] public static extern void EVP_PKEY_free(IntPtr pkey);
        [DllImport(Lib)] public static extern int EVP_PKEY_set1_RSA(IntPtr pkey, IntPtr rsa);
        [DllImport(Lib)] public static extern IntPtr EVP_sha256();

        [DllImport(Lib)] public static extern IntPtr BIO_new(IntPtr type);
        [DllImport(Lib)] public static extern IntPtr BIO_s_mem();
        [DllImport(Lib)] public static extern int BIO_free(IntPtr bio);
        [DllImport(Lib)] public static extern IntPtr BIO_ctrl(IntPtr bio, int cmd, long larg, IntPtr parg);
        [DllImport(Lib)] private static extern IntPtr BIO_new_mem_buf(byte[] buf, int len);

        [DllImport(Lib)] public static extern int PEM_write_bio_PrivateKey(IntPtr bio, IntPtr pkey, IntPtr cipher, byte[] kstr, int klen, PasswordCallback cb, IntPtr u);
        [DllImport(Lib)] public static extern int PEM_write_bio_X509(IntPtr bio, IntPtr x509);
        [DllImport(Lib)] private static extern IntPtr PEM_read_bio_PrivateKey(IntPtr bio, IntPtr x, PasswordCallback cb, IntPtr u);

        /// <summary>
        /// The EVP_PKEY of a PEM private key, which the caller frees; zero for no PEM or one that
        /// does not read.
        /// </summary>
        public static IntPtr ReadPrivateKey(byte[] pem, PasswordCallback callback, IntPtr u)
        {
            if (pem == null) return IntPtr.Zero;
            IntPtr bio = BIO_new_mem_buf(pem, pem.Length);
            if (bio == IntPtr.Zero) return IntPtr.Zero;
            try
            {
                return PEM_read_bio_PrivateKey(bio, IntPtr.Zero, callback, u);
            }
            finally
            {
                BIO_free(bio);
            }
        }

        /// <summary>
        /// As above, with a passphrase (or none) for an encrypted key.
        /// </summary>
        public static IntPtr ReadPrivateKey(byte[] pem, PasswordCallback callback, string passphrase)
        {
            IntPtr u = Marshal.StringToCoTaskMemUTF8(passphrase);
            try
            {
                return ReadPrivateKey(pem, callback, u);
            }
            finally
            {
                Marshal.FreeCoTaskMem(u);
            }
        }

        [DllImport(Lib)] public static extern IntPtr X509_new();
        [DllImport(Lib)] public static extern void X509_free(IntPtr x509);
        [DllImport(Lib)] public static extern int X509_set_version(IntPtr x509, long version);
        [DllImport(Lib)] public static extern IntPtr X509_get_serialNumber(IntPtr x509);
        [DllImport(Lib)] public static extern IntPtr X509_gmtime_adj(IntPtr time, long adj);
        [DllImport(Lib)] public static extern IntPtr X509_getm_notBefore(IntPtr x509);
        [DllImport(Lib)] public static extern IntPtr X509_getm_notAfter(IntPtr x509);
        [DllImport(Lib)] public static extern int X509_set_pubkey(IntPtr x509, IntPtr pkey);
        [DllImport(Lib)] public static extern IntPtr X509_get_subject_name(IntPtr x509);
        [DllImport(Lib)] public static extern int X509_NAME_add_entry_by_txt(IntPtr name, string field, int type, byte[] bytes, int len, int loc, int set);
        [DllImport(Lib)] public static extern int X509_set_issuer_name(IntPtr x509, IntPtr name);
        [DllImport(Lib)] public static extern int X509_add_ext(IntPtr x509, IntPtr extension, int loc);
        [DllImport(Lib)] public static extern int X509_sign(IntPtr x509, IntPtr pkey, IntPtr md);
        [DllImport(Lib)] public static extern void X509_EXTENSION_free(IntPtr extension);
        [DllImport(Lib)] public static extern void X509V3_set_ctx(IntPtr ctx, IntPtr issuer, IntPtr subject, IntPtr req, IntPtr crl, int flags);
        [DllImport(Lib)] public static extern IntPtr X509V3_EXT_conf_nid(IntPtr conf, IntPtr ctx, int nid, string value);
        [DllImport(Lib)] public static extern int ASN1_INTEGER_set(IntPtr a, long v);

        [DllImport(Lib)] private static extern nuint ERR_get_error_all(out IntPtr file, out int line, out IntPtr func, out IntPtr data, out int flags);
        [DllImport(Lib)] private static extern void ERR_error_string_n(nuint error, StringBuilder buffer, nuint length);

        /// <summary>
        /// Takes the oldest error off this thread's OpenSSL error queue (0 when empty), with its
        /// source file, line and data (ERR_get_error_line_data, in OpenSSL 3 ERR_get_error_all).
        /// </summary>
        public static int ErrGetErrorLineData(out IntPtr file, out int line, out IntPtr data, ref int flags)
        {
            return (int)ERR_get_error_all(out file, out line, out _, out data, out flags);
        }

        public static void ErrErrorStringN(int error, StringBuilder buffer, int length)
        {
            ERR_error_string_n((uint)error, buffer, (nuint)length);
        }
    }
}
