/*
 * Wraps a native crypto library error in an exception whose ErrorText holds either a caller's
 * message or the library's last error, formatted as reason, source file and line. ToString returns
 * that text, and the three status methods return fixed values.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Policy
{
    public class NativeCryptoException : Exception
    {
        // Szczegółowy komunikat błędu
        public string ErrorText;

        // Konstruktor bezparametrowy: pobiera ostatni błąd biblioteki natywnej
        public NativeCryptoException()
        {
            int flags = 2;
            int error = NativeCryptoApi.ErrGetErrorLineData(out nint file, out int line, out _, ref flags);
            // Capacity and maximum are both 256, and that capacity is passed to the native call as
            // the buffer length.
            StringBuilder reason = new StringBuilder(256, 256);
            NativeCryptoApi.ErrErrorStringN(error, reason, reason.Capacity);
            string fileName = "(null)";
            // A null file pointer keeps the "(null)" placeholder rather than marshalling it.
            if (file != IntPtr.Zero) fileName = Marshal.PtrToStringAnsi(file);
            ErrorText = string.Format("{0} {1}:{2}", reason.ToString(), fileName, line);
        }

        // Konstruktor z komunikatem błędu
        public NativeCryptoException(string message)
        {
            ErrorText = message;
        }

        /// <summary>
        /// Returns true for every instance, whatever error was captured.
        /// </summary>
        public bool IsRetryable()
        {
            return true;
        }

        public bool IsTransient()
        {
            return true;
        }

        public bool IsFatal()
        {
            // Always false, so no instance reports itself as fatal.
            return false;
        }

        public override string ToString()
        {
            return ErrorText;
        }
    }
}
