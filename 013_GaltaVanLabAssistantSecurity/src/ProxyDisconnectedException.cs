/*
 * Defines a serializable ApplicationException for a disconnected proxy. Each constructor passes
 * its arguments unchanged to the base, and the SerializationInfo constructor lets instances be
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Security {
	[Serializable]
	public class ProxyDisconnectedException : ApplicationException {
		public ProxyDisconnectedException()
			:
			base() {
		}

		public ProxyDisconnectedException(string message)
			:
			base(message) {
		}

		public ProxyDisconnectedException(string message,
			Exception innerException)
			:
			base(message, innerException) {
		}

		public ProxyDisconnectedException(SerializationInfo info,
			StreamingContext context)
			:
			base(info, context) {
		}
	}
}
