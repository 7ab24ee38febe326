using System;

namespace GaltaVan.Util.Parser
{
	/// <summary>The input does not have the form that the parser expects.</summary>
	[Serializable]
	public class ParseFailedException : Exception
	{
		public ParseFailedException(string message) : base(message)
		{
		}
	}
}
