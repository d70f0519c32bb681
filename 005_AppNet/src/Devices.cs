using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: InternalsVisibleTo("Tests")]

namespace App.Net
{
    /// <summary>
    /// Device numbers, the program's one helper for running a child process, and the CRC the
    /// partition tables carry.
    /// </summary>
    public static class Devices
    {
        /// <summary>
        /// A block device number, major and minor, as sysfs and device-mapper write it: "8:16".
        /// </summary>
        public struct DeviceId : IEquatable<DeviceId>
        {
            public uint Major;
            public uint Minor;

            public static readonly DeviceId Empty = new DeviceId();

            public DeviceId(uint major, uint minor)
            {
                Major = major;
                Minor = minor;
            }

            public static DeviceId Parse(string text)
            {
                if (!TryParse(text, out DeviceId id))
                    throw new FormatException(string.Format("Not a device number: {0}", text));
                return id;
            }

            /// <summary>
            /// Reads "major:minor"; sysfs values may end in a newline.
            /// </summary>
            public static bool TryParse(string text, out DeviceId id)
            {
                id = Empty;
                string[] parts = text == null ? new string[0] : text.Trim().Split(':');
                if (parts.Length != 2 || !uint.TryParse(parts[0], out uint major) || !uint.TryParse(parts[1], out uint minor))
                    return false;
                id = new DeviceId(major, minor);
                return true;
            }

            /// <summary>
            /// The dev_t value, as glibc's makedev builds it.
            /// </summary>
            public ulong MakeDev()
            {
                return ((ulong)(Major & 0xfffff000) << 32) | ((ulong)(Major & 0xfff) << 8) | ((ulong)(Minor & 0xffffff00) << 12) | (Minor & 0xff);
            }

            public bool Equals(DeviceId other) => Major == other.Major && Minor == other.Minor;
            public override bool Equals(object obj) => obj is DeviceId other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(Major, Minor);
            public override string ToString() => Major + ":" + Minor;
            public static bool operator ==(DeviceId a, DeviceId b) => a.Equals(b);
            public static bool operator !=(DeviceId a, DeviceId b) => !a.Equals(b);
        }

        public delegate void OutputCollector(string line);

        /// <summary>
        /// Runs a program and waits for it: timeoutMs -1 waits for ever. Each line of its output
        /// and of its errors goes to the matching collector (one at a time, so one collector may
        /// take both); input, when given, is written to its standard input. Returns the exit code,
        /// or -1 when the time ran out and the program (with its children) was killed.
        /// </summary>
        public static int RunProcess(string file, string arguments, int timeoutMs, OutputCollector output, OutputCollector error, string input, string workingDirectory)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments ?? "")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = input != null,
            };
            if (!string.IsNullOrEmpty(workingDirectory))
                start.WorkingDirectory = workingDirectory;
            object order = new object();
            using (Process process = new Process { StartInfo = start })
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null && output != null) lock (order) output(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null && error != null) lock (order) error(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill(true);
                    process.WaitForExit();
                    return -1;
                }
                // Waits again without a limit so the last lines reach the collectors.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Joins arguments into one command line that RunProcess splits back into the same
        /// arguments: one with a space, tab or quote, or an empty one, is quoted.
        /// </summary>
        public static string BuildArguments(List<string> args)
        {
            StringBuilder line = new StringBuilder();
            foreach (string arg in args)
            {
                if (line.Length > 0)
                    line.Append(' ');
                if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '\n', '"' }) < 0)
                {
                    line.Append(arg);
                    continue;
                }
                line.Append('"');
                int backslashes = 0;
                foreach (char c in arg)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    // Backslashes count only before a quote: there they are doubled and the quote
                    // escaped.
                    line.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                    backslashes = 0;
                    line.Append(c);
                }
                line.Append('\\', backslashes * 2).Append('"');
            }
            return line.ToString();
        }

        /// <summary>
        /// CRC-32 (IEEE 802.3), as GPT headers and partition arrays use it.
        /// </summary>
        public static uint Crc32(byte[] buf, int offset, int count)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(new ReadOnlySpan<byte>(buf, offset, count));
        }
    }
}
