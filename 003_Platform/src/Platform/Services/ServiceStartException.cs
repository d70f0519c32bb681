/*
 * Exception holding a numeric status; ToString gives only the status and message, without a stack
 * trace.
 */
namespace Platform.Services
{
	using System;

	internal class ServiceStartException : Exception
	{
		public int Status;

		public ServiceStartException(string message, int status) : base(message)
		{
			this.Status = status;
		}

		public override string ToString()
		{
			return string.Format("ServiceStartFailureException: Status {0}, {1}", this.Status, Message);
		}
	}
}
