using System.Runtime.InteropServices;

namespace App.Networking
{
    /// <summary>
    /// Exception class for Kerberos Exception messages
    /// </summary>
    internal class KerberosException : System.Exception
    {
        #region Properties

        /// <summary>
        /// The error code.
        /// </summary>
        public int ErrorCode;

        #endregion

        #region Construction and helpers

        /// <summary>
        /// The text returned by the library is copied into a managed string before the native
        /// buffer is freed, so the message stays valid after release.
        /// </summary>
        private static string FormatMessage(nint context, int code)
        {
            // Get error message text if possible
            nint message = KerberosNative.GetErrorMessage.Invoke(context, code);
            string text = Marshal.PtrToStringAnsi(message);
            KerberosNative.FreeErrorMessage.Invoke(context, message);

            return text;
        }

        /// <summary>
        /// Initializes a new instance of the KerberosException class.
        /// </summary>
        /// <param name="context">Kerberos context.</param>
        /// <param name="code">Kerberos error code.</param>
        public KerberosException(nint context, int code) : base(FormatMessage(context, code))
        {
            ErrorCode = code;
        }

        #endregion
    }
}
