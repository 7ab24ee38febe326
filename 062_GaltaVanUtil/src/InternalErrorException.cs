using System;

namespace GaltaVan.Util
{
	/// <summary>A state the program should never reach: a fault of the program itself.</summary>
	[Serializable]
	public class InternalErrorException : Exception
	{
		public InternalErrorException() : base("Internal error")
		{
		}

		public InternalErrorException(string message) : base(message)
		{
		}
	}
}
