/*
 * An ApplicationException subclass with four constructors: one with no arguments, one with a
 * message, one with a message and inner exception, and a protected one that rebuilds it from
 * serialization data.
 */
using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	public class SearchInterruptedException	: System.ApplicationException
	{
		public SearchInterruptedException()	: base()
		{
		}

		public SearchInterruptedException(string message)	: base(message)
		{
		}

		public SearchInterruptedException(string message, System.Exception innerException): base(message,innerException)
		{
		}

		protected SearchInterruptedException(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context): base(info, context)
		{
		}
	}
}
