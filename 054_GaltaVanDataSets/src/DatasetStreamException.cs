using System;
using System.Runtime.Serialization;

namespace GaltaVan.DataSets {
	
	/** Exception that will be thrown when a stream does not conform
	   to the standards for an DatasetStream. */
	[Serializable()]
	public class DatasetStreamException
			:System.Exception {

		/// <summary>
		/// Thrown when a stream breaks the dataset stream format, such as quoting non-binary data
		/// into a binary stream.
		/// </summary>
		public DatasetStreamException() {
		}

		public DatasetStreamException(string errorMessage)
				: base(errorMessage) {
		}

		protected DatasetStreamException(SerializationInfo info, StreamingContext context) : 
			base(info, context) {
		}

	}

}
