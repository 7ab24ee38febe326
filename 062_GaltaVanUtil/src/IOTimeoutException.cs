using System;
using System.IO;
using System.Runtime.Serialization;

namespace GaltaVan.Util
{
	/// <summary>
	/// An IO operation that got no answer in time: callers retry it or skip a cycle, while any
	/// other <see cref="IOException"/> counts as a lost connection.
	/// </summary>
	[Serializable]
	public class IOTimeoutException : IOException
	{
		public IOTimeoutException()
			: base("The IO operation timed out")
		{
		}

		public IOTimeoutException(string message)
			: base(message)
		{
		}

		public IOTimeoutException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected IOTimeoutException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
