/*
 * Maps RPC type names to parsers that read one typed value from a SourceInput token stream. The
 * static constructor fills a shared hashtable with parsers for booleans, integers, longs, floats,
 * doubles and quoted strings before any lookup. addStruct adds struct types under their own names.
 * getParser(string) returns null for a name that was never registered.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using GaltaVan.Util;
using GaltaVan.Util.Parser;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	internal interface ParameterParser
	{
		object parse(SourceInput input);
	}

	public class ParserDatabase
	{
		private static System.Collections.Hashtable hashtable;

		private class BooleanParser : ParameterParser
		{
			public object  parse(SourceInput input)
			{
				// Boolean.Parse accepts "true" or "false" in any letter case and throws
				// FormatException for anything else.
				string boolString = input.readToken();
				return new CBoolean(Boolean.Parse(boolString));
			}
		}

		private abstract class NumberParser : ParameterParser
		{
			public object parse(SourceInput input)
			{
				System.String number = input.readToken();
				// A sign comes back as its own token, so it is joined to the digits that follow;
				// "- 5" becomes "-5" before conversion.
				if (number.Equals("+") || number.Equals("-"))
					number += input.readToken();

				return createNumber(number);
			}

			public abstract object createNumber(string token);
		}

		private class IntegerParser : NumberParser
		{
			public override object createNumber(string token)
			{
				// Narrows the 64-bit parse result to int; the same parser instance serves both
				// signed and unsigned 16- and 32-bit names.
				return new CInteger((int) parseLong(token));
			}
		}

		private class LongParser : NumberParser
		{
			public override object createNumber(string token)
			{
				return new CLong( parseLong(token) );
			}
		}

		private class FloatParser : NumberParser
		{
			public override object createNumber(string token)
			{
				double doubleValue = NumberConvert.FastStringToDouble( token, 0 );
				// Parsed as a double and then narrowed to float precision.
				return new CFloat((float) doubleValue);
			}
		}

		private class DoubleParser : NumberParser
		{
			public override object createNumber(string token)
			{
				double doubleValue = NumberConvert.FastStringToDouble( token, 0 );
				return new CDouble(doubleValue);
			}
		}

		/// <summary>
		/// A token starting with lowercase "0x" and longer than two characters is read as hex, so
		/// "0x1F" yields 31. A bare "0x" falls through to decimal parsing and throws
		/// FormatException.
		/// </summary>
		static private long parseLong( string token )
		{
			if ( token.Length > 2 && token.Substring( 0, 2 ).Equals( "0x" ) )
			{
				string s = token.Substring( 2 );
				return Int64.Parse( s, NumberStyles.HexNumber );
			}
			else
			{
				return Int64.Parse( token );
			}
		}

		private class StringParser : ParameterParser
		{
			public object parse(SourceInput input)
			{
				// The opening quote must be consumed with the normal tokenizer. The quote
				// tokenizer then returns everything up to the closing quote as one token, so
				// spaces inside the string survive.
				input.expect("\"");
				input.pushTokenizer(input.quoteTokenizer);
				string value = input.readToken();
				// The tokenizer is popped before the closing quote is expected, so that quote is
				// matched by the normal tokenizer. The value is returned as a plain string, not
				// wrapped the way numbers are.
				input.popTokenizer();
				input.expect("\"");
				return value;
			}
		}

		static ParserDatabase()
		{
			hashtable = new System.Collections.Hashtable();
			addParser("bool", new BooleanParser());
			
			IntegerParser intParser = new IntegerParser();
			addParser("int16", intParser);
			addParser("uint16", intParser);
			addParser("int32", intParser);
			addParser("uint32", intParser);

			LongParser longParser = new LongParser();
			addParser("long", longParser);
			addParser("ulong", longParser);
			addParser("long64", longParser);
			addParser("ulong64", longParser);

			addParser("float", new FloatParser());
			addParser("double", new DoubleParser());
			
			StringParser stringParser = new StringParser();
			addParser("TStr", new StringParser());
		}

		static internal ParameterParser getParser(string type)
		{
			return (ParameterParser) hashtable[type];
		}

		/// <summary>
		/// Builds a fresh set parser on every call. Nothing is cached, unlike the named parsers.
		/// </summary>
		static internal ParameterParser getParser(string[] fieldTypes, string[] fieldNames)
		{
			ParameterSetParser parser = new ParameterSetParser(fieldTypes, fieldNames);
			return parser;
		}

		internal static void addParser(string type, ParameterParser parser)
		{
			hashtable[type] = parser;
		}

		/// <summary>
		/// Assigning through the hashtable indexer replaces any parser already registered under the
		/// same name.
		/// </summary>
		public static void addStruct(string name, string[] fieldTypes, string[] fieldNames)
		{
			ParameterSetParser parser = new ParameterSetParser(fieldTypes, fieldNames);
			addParser(name, parser);
		}
	}
}
