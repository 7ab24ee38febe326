/*
 * An ApplicationException subtype with the usual four constructors. The SerializationInfo
 * constructor lets a serialized instance be rebuilt, for example after it crosses a remoting
 * boundary.
 */
using System;

namespace GaltaVan.LabAssistant.Security
{
	[Serializable()]
	public class SecurityServerException : System.ApplicationException
	{
		public SecurityServerException()
		{
		}

		public SecurityServerException(string message) : base(message)
		{
		}

		public SecurityServerException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public SecurityServerException(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) 
			: base(info, context)
		{
		}
	}
}
