using System;

namespace ClusterManagement
{
	/// <summary>
	/// An error whose text is formatted from its arguments.
	/// </summary>
	public class FormattedException : Exception
	{
		public FormattedException(string format, params object[] args) : base(string.Format(format, args)) { }
	}

	/// <summary>
	/// An error that ends the worker's operation; handlers that catch others let it through.
	/// </summary>
	public class FatalException : Exception
	{
	}
}
