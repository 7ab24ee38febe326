/*
 * Thrown when a name is already in use; the message quotes the name, and the value argument is
 * accepted but not kept.
 */
using System;
using System.Runtime.Serialization;

namespace GaltaVan.DataSets {

	[Serializable()]
	public class DuplicateNameException : System.Exception
	{
		public DuplicateNameException(string name, Value value) : 
			base("Name was already in use: \"" + name + "\"") {}

		protected DuplicateNameException(SerializationInfo info, StreamingContext context) : 
			base(info, context) {
		}
	}
}
