/*
 * Drives StringSourceInput one token at a time. A pushed whitespace eater skips the spaces, expect
 * and matchAndEat consume known tokens, and a pushed quote tokenizer reads a quoted text as one
 * token until it is popped.
 */
using GaltaVan.Util.Parser;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class ParserTests
	{
		[Test]
		public void TokensSkipSpacesAndKeepNumbersWhole()
		{
			StringSourceInput input = new StringSourceInput("set( x = -1.5e-3, name=\"a b\" )");
			input.pushWhitespaceEater(new SpaceEater());
			Assert.AreEqual("set", input.readToken());
			input.expect("(");
			Assert.AreEqual("x", input.peekToken());
			Assert.IsFalse(input.matchAndEat("y"));
			input.expect("x");
			input.expect("=");
			// The minus sign comes back as its own token, and the rest of the number, exponent
			// included, comes back as one token.
			Assert.AreEqual("-", input.readToken());
			Assert.AreEqual("1.5e-3", input.readToken());
			input.expect(",");
			input.expect("name");
			input.expect("=");
			input.expect("\"");
			input.pushTokenizer(input.quoteTokenizer);
			Assert.AreEqual("a b", input.readToken());
			input.popTokenizer();
			input.expect("\"");
			Assert.IsTrue(input.matchAndEat(")"));
			Assert.IsNull(input.readToken());
		}

		[Test]
		public void ExpectFailsOnAnotherToken()
		{
			StringSourceInput input = new StringSourceInput("(x");
			Assert.Throws<ParseFailedException>(() => input.expect(")"));
			// The refused token stays consumed, so the next character is the one after it. Past
			// the end, readChar yields a zero char.
			Assert.AreEqual('x', input.peekChar());
			input.readChar();
			Assert.AreEqual('\0', input.readChar());
		}
	}
}
