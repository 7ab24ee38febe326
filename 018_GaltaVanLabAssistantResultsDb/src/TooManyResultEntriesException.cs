/*
 * Declares a serializable ApplicationException subtype for too many result entries, with the usual
 * constructors; the protected one restores an instance during deserialization.
 */
using System;

namespace GaltaVan.LabAssistant.ResultsDb {
	[Serializable]
	public class TooManyResultEntriesException : ApplicationException {
		public TooManyResultEntriesException() {
		}

		public TooManyResultEntriesException(string message)
			: base(message) {
		}

		public TooManyResultEntriesException(string message, Exception innerException)
			: base(message, innerException) {
		}

		protected TooManyResultEntriesException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) : base(info, context) {
		}
	}
}
