/*
 * Declares a serializable exception type that carries only a message and an optional inner
 * exception, offering the usual set of constructors for an Exception subclass.
 */
using System;
using System.Runtime.Serialization;

namespace ObtaLio
{
	#region UnresponsiveApplicationException Class Declaration
	[Serializable]
	public class UnresponsiveApplicationException : Exception
	{
		public UnresponsiveApplicationException() { }
		public UnresponsiveApplicationException(string message) : base(message) { }
		public UnresponsiveApplicationException(string message, Exception inner) : base(message, inner) { }
		protected UnresponsiveApplicationException(SerializationInfo info, StreamingContext context) { }
	}
	#endregion
}
