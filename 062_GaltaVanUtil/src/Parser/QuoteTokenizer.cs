using System.Text;

namespace GaltaVan.Util.Parser
{
	/// <summary>Everything up to the next '"' (not taken), as one token.</summary>
	public class QuoteTokenizer : Tokenizer
	{
		public override string readToken(SourceInput input)
		{
			StringBuilder token = new StringBuilder();
			while (!input.AtEnd && input.peekChar() != '"')
				token.Append(input.readChar());
			return token.ToString();
		}
	}
}
