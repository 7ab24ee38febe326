/*
 * Defines a serializable exception for rejected passwords. Deriving from ArgumentException lets
 * callers catch it as a bad argument, and each constructor only passes its arguments to the base.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.LabAssistant.Security {
	[Serializable]
	public class InvalidPasswordException : ArgumentException {
		public InvalidPasswordException()
			:
			base() {
		}

		public InvalidPasswordException(string message)
			:
			base(message) {
		}

		public InvalidPasswordException(string message,
			Exception innerException)
			:
			base(message, innerException) {
		}

		public InvalidPasswordException(SerializationInfo info,
			StreamingContext context)
			:
			base(info, context) {
		}
	}
}
