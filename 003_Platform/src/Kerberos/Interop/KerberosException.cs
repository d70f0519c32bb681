/*
 * Wraps a Kerberos library error code in an exception whose message is the library's own text for
 * that code.
 */
namespace Kerberos.Interop
{
	using System;
	using System.Runtime;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Runtime.Versioning;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;
	using Microsoft.Data.SqlClient;

	using Npgsql;

	internal class KerberosException : Exception
	{
		public int ErrorCode;

		/// <summary>
		/// Copies the native message into a managed string before freeing it, so the returned text
		/// outlives the native buffer.
		/// </summary>
		private static string Describe(IntPtr ctx, int code) {
			IntPtr res = KerberosLoader.GetErrorMessage(ctx, code);
			string msg = Marshal.PtrToStringAnsi(res);
			KerberosLoader.FreeErrorMessage(ctx, res);
			return msg;
		}

		public KerberosException(IntPtr ctx, int code) : base(KerberosException.Describe(ctx, code))
		{
			ErrorCode = code;
		}
	}
}
