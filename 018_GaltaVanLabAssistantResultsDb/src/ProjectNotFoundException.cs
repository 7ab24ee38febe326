/*
 * Declares a serializable IOException subtype for a missing project, with the four standard
 * exception constructors; the protected one rebuilds an instance during deserialization.
 */
using System;
using System.IO;

namespace GaltaVan.LabAssistant.ResultsDb
{
	[Serializable]
	public class ProjectNotFoundException : IOException {
		public ProjectNotFoundException() {
		}

		public ProjectNotFoundException(string message)
			: base(message) {
		}

		public ProjectNotFoundException(string message, Exception innerException)
			: base(message, innerException) {
		}

		protected ProjectNotFoundException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
			: base(info, context) {
		}
	}
}
