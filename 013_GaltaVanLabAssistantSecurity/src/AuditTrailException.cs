/*
 * A serializable ApplicationException that adds no data of its own; every constructor passes its
 * message, inner exception or serialization info straight to the base.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Security
{
	[
	Serializable
	]
	public class AuditTrailException : ApplicationException
	{
		public AuditTrailException()
		{
		}

		public AuditTrailException(string message)
			: base(message)
		{
		}

		public AuditTrailException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		private AuditTrailException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
