/*
 * Serializable application exception for this library, with the usual message, inner-exception and
 * serialization constructors so instances can be rebuilt after deserialization.
 */
using System;
namespace GaltaVan.DataSets {
	[Serializable()]
	public class DataSetException : System.ApplicationException {
		public DataSetException() {}
		public DataSetException(string errorMessage) : base(errorMessage) {}
		public DataSetException(string errorMessage,System.Exception innerException) : base(errorMessage,innerException) {}
		protected DataSetException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info,context) {}
	}
}
