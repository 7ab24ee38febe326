/*
 * Defines a serializable ApplicationException for an expired password. Each constructor passes its
 * arguments unchanged to the base, and the SerializationInfo constructor lets instances be
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Security {
	[Serializable]
	public class PasswordExpiredException : ApplicationException {
		public PasswordExpiredException()
			:
			base() {
		}

		public PasswordExpiredException(string message)
			:
			base(message) {
		}

		public PasswordExpiredException(string message,
			Exception innerException)
			:
			base(message, innerException) {
		}

		public PasswordExpiredException(SerializationInfo info,
			StreamingContext context)
			:
			base(info, context) {
		}
	}
}
