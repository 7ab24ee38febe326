namespace GaltaVan.Util.Parser
{
	/// <summary>Skips what lies between tokens; a <see cref="SourceInput"/> calls it before each token.</summary>
	public abstract class WhitespaceEater
	{
		public abstract void eat(SourceInput input);
	}
}
