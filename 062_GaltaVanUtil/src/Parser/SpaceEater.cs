namespace GaltaVan.Util.Parser
{
	/// <summary>Skips spaces, tabs and line ends.</summary>
	public class SpaceEater : WhitespaceEater
	{
		public override void eat(SourceInput input)
		{
			while (char.IsWhiteSpace(input.peekChar()))
				input.readChar();
		}
	}
}
