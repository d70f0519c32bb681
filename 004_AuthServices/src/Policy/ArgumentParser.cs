using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Platform.Services;

namespace Policy
{
    /// <summary>
    /// The host parts: names, folders, command lines and processes are HostUtilities' under the
    /// names 004 calls; and the codec of stored secrets.
    /// </summary>
    static partial class ArgumentParser
    {
        public delegate void OutputHandler(string line);

        public static readonly string xk = "Linux";

        public static string J() => HostUtilities.a();

        /// <summary>
        /// The session a coordinator joins by name when none is given: the node's own.
        /// </summary>
        public static string a() => J();

        public static string ConfigDirectory() => HostUtilities.ConfigDirectory();

        public static string GetUserDataDirectory() => HostUtilities.GetUserDataDirectory();

        public static IEnumerable<string> j(string commandLine) => HostUtilities.SplitCommandLine(commandLine);

        public static string A(List<string> arguments) => App.Net.Devices.BuildArguments(arguments);

        public static bool A(string text, out IPEndPoint endPoint, int defaultPort) => HostUtilities.TryParse(text, out endPoint, defaultPort);

        public static bool TryParseEndPoint(string text, out IPEndPoint endPoint, int defaultPort) => HostUtilities.TryParse(text, out endPoint, defaultPort);

        public static int RunProcess(string file, string arguments, int timeoutMs, OutputHandler output) => App.Net.Devices.RunProcess(file, arguments, timeoutMs, output.Invoke, null, null, null);

        public static bool IsRpmSystem() => File.Exists("/usr/bin/rpm");

        public static bool IsDebSystem() => File.Exists("/usr/bin/dpkg");

        /// <summary>
        /// Only the owner may read a key store file (or enter the key store folder).
        /// </summary>
        public static void SecureCertificatePath(string path)
        {
            UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            File.SetUnixFileMode(path, Directory.Exists(path) ? mode | UnixFileMode.UserExecute : mode);
        }

        /// <summary>
        /// Encodes a secret for the replicated configuration, which every node decodes alike:
        /// base64 of its UTF-8 bytes and the first 4 bytes of their SHA-256. An encoding, not a
        /// cipher: it keeps the value out of plain sight and tells an encoded value from a plain one.
        /// </summary>
        public static string b(string secret)
        {
            byte[] text = Encoding.UTF8.GetBytes(secret);
            // System.Convert: this class has Convert members of its own (004 SqlAgResource).
            return System.Convert.ToBase64String(text.Concat(SHA256.HashData(text).Take(4)).ToArray());
        }

        /// <summary>
        /// Decodes what b encoded; anything else throws FormatException.
        /// </summary>
        public static string C(string encoded)
        {
            byte[] data = System.Convert.FromBase64String(encoded ?? "");
            byte[] text = data.Take(data.Length - 4).ToArray();
            if (data.Length < 4 || !SHA256.HashData(text).Take(4).SequenceEqual(data.Skip(text.Length)))
                throw new FormatException("Not an encoded secret");
            return Encoding.UTF8.GetString(text);
        }

        public static string Decipher(string encoded) => C(encoded);
    }
}
