/*
 * A serializable Exception subclass that carries a message and an optional inner exception, plus
 * the protected constructor that rebuilds an instance from serialization data.
 */
using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	[Serializable]
	public class DatabaseException : Exception
	{
		public DatabaseException(string message, Exception innerException) : base(message,innerException)
		{
		
		}

		public DatabaseException(string message) : base(message)
		{
		
		}

		protected DatabaseException(System.Runtime.Serialization.SerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
