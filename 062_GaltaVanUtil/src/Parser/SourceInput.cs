using System.Collections.Generic;

namespace GaltaVan.Util.Parser
{
	/// <summary>
	/// Text read by characters or by tokens. Tokens come from the tokenizer on top of a stack (a
	/// <see cref="WordTokenizer"/> at the bottom), and before each token the whitespace eater on top of
	/// its stack (none at first) skips what lies between tokens.
	/// </summary>
	public abstract class SourceInput
	{
		/// <summary>Reads the text inside double quotes as one token.</summary>
		public readonly Tokenizer quoteTokenizer = new QuoteTokenizer();

		private readonly Stack<Tokenizer> tokenizers = new Stack<Tokenizer>();
		private readonly Stack<WhitespaceEater> eaters = new Stack<WhitespaceEater>();

		protected SourceInput()
		{
			tokenizers.Push(new WordTokenizer());
		}

		public abstract bool AtEnd { get; }

		/// <summary>The next character, taken; '\0' at the end.</summary>
		public abstract char readChar();

		/// <summary>The next character, left in place; '\0' at the end.</summary>
		public abstract char peekChar();

		/// <summary>Where the input stands, for <see cref="Reset"/>.</summary>
		protected abstract int Position { get; set; }

		public void pushTokenizer(Tokenizer tokenizer)
		{
			tokenizers.Push(tokenizer);
		}

		public void popTokenizer()
		{
			tokenizers.Pop();
		}

		public void pushWhitespaceEater(WhitespaceEater eater)
		{
			eaters.Push(eater);
		}

		public void popWhitespaceEater()
		{
			eaters.Pop();
		}

		/// <summary>The next token, taken; null at the end.</summary>
		public string readToken()
		{
			if (eaters.Count > 0)
				eaters.Peek().eat(this);
			return tokenizers.Peek().readToken(this);
		}

		/// <summary>The next token, left in place; null at the end.</summary>
		public string peekToken()
		{
			int position = Position;
			string token = readToken();
			Position = position;
			return token;
		}

		/// <summary>Takes the next token if it is <paramref name="token"/>.</summary>
		public bool matchAndEat(string token)
		{
			int position = Position;
			if (readToken() == token)
				return true;
			Position = position;
			return false;
		}

		/// <summary>Takes the next token, which must be <paramref name="token"/>.</summary>
		public void expect(string token)
		{
			string found = readToken();
			if (found != token)
				throw new ParseFailedException("'" + token + "' expected" + (found == null ? " at the end" : ", found '" + found + "'"));
		}
	}
}
