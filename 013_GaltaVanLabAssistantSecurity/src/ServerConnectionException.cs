/*
 * Defines the serializable exception thrown when verifying or connecting to a server fails. Every
 * public constructor takes a message.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Security {
	[Serializable]
	public class ServerConnectionException : ApplicationException {
		public ServerConnectionException(string message)
			:
			base(message) {
		}

		public ServerConnectionException(string message,
			Exception innerException)
			:
			base(message, innerException) {
		}

		protected ServerConnectionException(SerializationInfo info,
			StreamingContext context)
			:
			base(info, context) {
		}
	}
}
