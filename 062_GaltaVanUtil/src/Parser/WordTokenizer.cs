using System.Text;

namespace GaltaVan.Util.Parser
{
	/// <summary>
	/// A word (letters, digits, '_' and '.'; in a token that starts with a digit also a sign right after
	/// an exponent 'e', so "1.5e-3" is one token), or else a single character.
	/// </summary>
	public class WordTokenizer : Tokenizer
	{
		public override string readToken(SourceInput input)
		{
			if (input.AtEnd)
				return null;
			char c = input.peekChar();
			if (!IsWordChar(c))
				return input.readChar().ToString();
			StringBuilder token = new StringBuilder();
			bool number = char.IsDigit(c);
			while (!input.AtEnd)
			{
				c = input.peekChar();
				char last = token.Length > 0 ? token[token.Length - 1] : '\0';
				bool exponentSign = number && (c == '-' || c == '+') && (last == 'e' || last == 'E');
				if (!IsWordChar(c) && !exponentSign)
					break;
				token.Append(input.readChar());
			}
			return token.ToString();
		}

		private static bool IsWordChar(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_' || c == '.';
		}
	}
}
