namespace GaltaVan.Util.Parser
{
	/// <summary>Reads one token from a <see cref="SourceInput"/>; null at the end of the input.</summary>
	public abstract class Tokenizer
	{
		public abstract string readToken(SourceInput input);
	}
}
