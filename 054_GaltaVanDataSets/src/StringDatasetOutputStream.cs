/*=
   file {file
      title    = "StringDatasetOutputStream.java"
      docstyle = class
   }
=*/

using System;
using System.IO;
using System.Text;

using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	/*=
	class {public StringDatasetOutputStream extends
	              .datasets.DatasetOutputStream} 
	{
	}
	=*/

	public class StringDatasetOutputStream : DatasetOutputStream
	{
		/// <summary>
		/// checkFlush writes the buffer out once it holds more than this many characters; it is
		/// called only from endLine and WriteSourceQuote, so output reaches the stream at those
		/// points.
		/// </summary>
		const int FLUSH_INTERVAL = 4096;

		/// <summary>
		/// Written in place of a null CInteger or CBoolean, or an invalid LongEx or DoubleEx.
		/// </summary>
		public const String undefined = "undefined";

		/// <summary>
		/// Text written for boolean values by writeBoolean and writeRawBoolean.
		/// </summary>
		public const String booleanTrue = "true";
		public const String booleanFalse = "false";

		public const String nan = "NAN";
		public const String inf = "INF";

		/// <summary>
		/// When null, flush does nothing, so all text stays in stringBuffer and ToString returns it
		/// directly.
		/// </summary>
		Stream outputStream;
		/// <summary>
		/// Text not yet written to outputStream; positions inside it are absolute positions minus
		/// currentOffset.
		/// </summary>
		StringBuilder stringBuffer = new StringBuilder();

		/// <summary>
		/// Number of characters already flushed; stringBuffer.Length plus this is the absolute
		/// output position.
		/// </summary>
		int currentOffset = 0;
		/// <summary>
		/// Subtracted from valid times before they are written, so times appear relative to it; it
		/// stays 0 until setTimeOrigin is called.
		/// </summary>
		double timeOrigin;
		/// <summary>
		/// True at the start and after endLine; the next write that checks it emits the indentation
		/// tabs first.
		/// </summary>
		bool firstOnLine = true;
		int nPrefixTabs = 0;
		/// <summary>
		/// Set between beginBlock(8) and endBlock(8); while set, writeToken escapes its token with
		/// encodeQuote.
		/// </summary>
		bool insideQuote = false;

		Checksummer checksummer = new SimpleChecksummer();

		bool isChecksummingEnabled = true;
		/// <summary>
		/// Absolute position up to which output has been fed to the checksummer.
		/// </summary>
		int checksumPosition = 0;

		public static bool useJDirect	= true;

		char [] tmpCharArray = new char [200];

		public StringDatasetOutputStream() : base()
		{
		}

		public StringDatasetOutputStream(Stream outputStream) : this()
		{
			// With a stream attached, flush converts buffered text to bytes and writes it there.
			this.outputStream = outputStream;
		}

		/*=
		method {public StringDatasetOutputStream(datasets.ValueServer valueServer)}
		=*/
		public StringDatasetOutputStream(ValueServer valueServer) : this()
		{
			this.valueServer = valueServer;
			// recurse is cleared here; setRecurse can turn it back on.
			recurse = false;
		}

		/*=
		method {public StringDatasetOutputStream(datasets.ValueClient valueClient)}
		=*/
		public StringDatasetOutputStream(ValueClient valueClient) : this()
		{
			this.valueClient = valueClient;
			recurse = false;
		}

		public void setRecurse(bool recurse)
		{
			this.recurse = recurse;
		}

		/// <summary>
		/// Folds pending text into the checksum before the buffer is cleared, since addToChecksum
		/// reads the characters from stringBuffer.
		/// </summary>
		public override void flush()
		{
			if(outputStream == null)
				return;

			if(isChecksummingEnabled == true)
				addToChecksum();

			String str	= stringBuffer.ToString();

			// NOTE! This is a workaround for a flawed implementation of the
			// getBytes method. It seems as if some characters in a string gets
			// corrupt by the use of getBytes (see DataParser.detailedDataString
			// for an example). The use of the following method fixes that
			// problem...
			byte [] bytes    = StringUtilities.toBytes(str);

			outputStream.Write(bytes, 0, bytes.Length);

			stringBuffer.Length	= 0;

			// Adding the flushed length keeps getPosition unchanged by a flush: before, it is
			// length plus offset; after, 0 plus the new offset.
			currentOffset += str.Length;
		}

		private void checkFlush()
		{
			if(stringBuffer.Length > FLUSH_INTERVAL)
				flush();
		}

		/*=
		method {private static String encodeQuote(String quote)}
		=*/
		private static String encodeQuote(String quote)
		{
			// Escapes a string character by character. A character is escaped when the byte
			// StringUtilities.toBytes gives at the same index is below 32 or differs from the
			// character code, or when it is a backslash or double quote. Tab, newline and carriage
			// return become \t, \n and \r; backslash and quote get a leading backslash. Other
			// escaped characters become a backslash, the decimal code and a space, so a code of 7
			// becomes "\7 ". quoteBytes is indexed by character position, so toBytes must give at
			// least one byte per character.
			int quoteLength = quote.Length;
			StringBuilder quoteBuf = new StringBuilder();

			byte [] quoteBytes = StringUtilities.toBytes(quote);

			for(int i=0; i<quoteLength; i++)
			{
				char c = quote[i];
				int ci = c;

				int ci2 = quoteBytes[i];

				if(((ci2 >= 0) && (ci2 < 32)) || (ci != ci2) || (c == '\\') || (c == '"'))
				{
					switch(c)
					{
						case '\t':
							quoteBuf.Append("\\t");
							break;
						case '\n':
							quoteBuf.Append("\\n");
							break;
						case '\r':
							quoteBuf.Append("\\r");
							break;
						case '\\':
							quoteBuf.Append("\\\\");
							break;
						case '\"':
							quoteBuf.Append("\\\"");
							break;
						default:
							quoteBuf.Append('\\');
							quoteBuf.Append(ci);
							quoteBuf.Append(' ');
							break;
					}
				}
				else
				{
					quoteBuf.Append(c);
				}
			}

			return quoteBuf.ToString();
		}

		/// <summary>
		/// Writes one tab per prefix level and clears firstOnLine, so indentation is emitted once
		/// per line; with nPrefixTabs at 2, the line starts with two tabs.
		/// </summary>
		private void prependPrefixTabs()
		{
			for(int i=0; i<nPrefixTabs; i++)
				stringBuffer.Append('\t');

			firstOnLine = false;
		}

		private void beginLine()
		{
			prependPrefixTabs();
		}

		/// <summary>
		/// Write methods that test firstOnLine call beginLine first, so the first item on each line
		/// is indented.
		/// </summary>
		public override void writeChar(char value)
		{
			if(firstOnLine)
				beginLine();

			stringBuffer.Append(value);
		}

		public override void writeInt32(int value)
		{
			if(firstOnLine)
				beginLine();

			stringBuffer.Append(value);
		}

		public override void writeInteger(CInteger value)
		{
			if(firstOnLine)
				beginLine();

			if(value == null)
				stringBuffer.Append(undefined);
			else
				stringBuffer.Append(value.intValue());
		}

		public override void writeLong(LongEx value)
		{
			if(firstOnLine)
				beginLine();

			if(value.Valid)
				stringBuffer.Append(value.Value);
			else
				stringBuffer.Append(undefined);
		}

		public override void writeBoolean(CBoolean value)
		{
			if(firstOnLine)
				beginLine();

			if(value == null)
				stringBuffer.Append(undefined);
			else
				if(value.booleanValue())
					stringBuffer.Append(booleanTrue);
				else
					stringBuffer.Append(booleanFalse);
		}

		/// <summary>
		/// Valid values go through writeRawDouble with precision 15 and no fixed decimals; invalid
		/// ones become "undefined".
		/// </summary>
		public override void writeDouble(DoubleEx value)
		{
			if(firstOnLine)
				beginLine();

			if(value.Valid)
				writeRawDouble(value.Value);
			else
				stringBuffer.Append(undefined);
		}

		/// <summary>
		/// With timeOrigin 100, a valid 102.5 is written as 2.5; an invalid value goes through
		/// writeDouble and becomes "undefined".
		/// </summary>
		public override void writeTime(DoubleEx value)
		{
			if(firstOnLine)
				beginLine();

			if(value.Valid)
				writeRawDouble(value.Value - timeOrigin);
			else
				writeDouble(value);
		}

		public override void writeRawDouble(double value, int precision, bool fixedDecimals)
		{
			if(firstOnLine)
				beginLine();

			NumberConvert.AppendDouble(stringBuffer, value, precision, fixedDecimals);
		}

		/// <summary>
		/// Does not emit indentation itself; the callers writeDouble, writeTime and writeRawTime
		/// have already done so.
		/// </summary>
		public override void writeRawDouble(double value)
		{
			NumberConvert.AppendDouble(stringBuffer, value, 15, false);
		}

		/// <summary>
		/// NaN is written without subtracting the origin; other times are shifted by timeOrigin and
		/// written with nDecimals fixed decimals.
		/// </summary>
		public override void writeRawTime(double time,int nDecimals)
		{
			if(firstOnLine)
				beginLine();

			if(double.IsNaN(time))
				writeRawDouble(time,nDecimals,true);
			else
				writeRawDouble(time - timeOrigin,nDecimals,true);
		}

		public override void writeRawTime(double time)
		{
			if(firstOnLine)
				beginLine();

			if(double.IsNaN(time))
				writeRawDouble(time);
			else
				writeRawDouble(time - timeOrigin);
		}

		public override void writeRawBoolean(bool value)
		{
			if(firstOnLine)
				beginLine();

			if(value)
				stringBuffer.Append(booleanTrue);
			else
				stringBuffer.Append(booleanFalse);
		}

		/// <summary>
		/// Only escapes the text; beginBlock and endBlock with type 8 are the methods here that
		/// write enclosing quote characters.
		/// </summary>
		public override void writeQuote(String quote)
		{
			if(firstOnLine)
				beginLine();

			String encodedQuote = encodeQuote(quote); 
			stringBuffer.Append(encodedQuote);
		}

		/// <summary>
		/// Tokens are escaped only inside a quote block; otherwise they are appended verbatim.
		/// </summary>
		public override void writeToken(String token)
		{
			if(firstOnLine)
				beginLine();

			if(insideQuote)
				token = encodeQuote(token);

			stringBuffer.Append(token);
		}

		/// <summary>
		/// Only StringDatasetInputStream blocks are copied, by appending their remaining text; any
		/// other stream writes nothing. No indentation is emitted.
		/// </summary>
		public override void writeBlock(DatasetInputStream streamedBlock)
		{
			if(streamedBlock is StringDatasetInputStream)
			{
				StringDatasetInputStream blockStream = (StringDatasetInputStream)streamedBlock;

				stringBuffer.Append(blockStream.readRest());
			}
		}

		/// <summary>
		/// Types 1, 2, 4 and 8 open a brace, parenthesis, bracket or double quote; other values
		/// write nothing beyond any indentation. Type 8 also enables token escaping.
		/// </summary>
		public override void beginBlock(int blockType)
		{
			if(firstOnLine)
				beginLine();

			switch(blockType)
			{
				case 1:
					stringBuffer.Append("{");
					break;
				case 2:
					stringBuffer.Append("(");
					break;
				case 4:
					stringBuffer.Append("[");
					break;
				case 8:
					stringBuffer.Append("\"");
					insideQuote = true;
					break;
			}
		}

		/// <summary>
		/// Mirrors beginBlock with the closing characters; type 8 ends token escaping.
		/// </summary>
		public override void endBlock(int blockType)
		{
			if(firstOnLine)
				beginLine();

			switch(blockType)
			{
				case 1:
					stringBuffer.Append("}");
					break;
				case 2:
					stringBuffer.Append(")");
					break;
				case 4:
					stringBuffer.Append("]");
					break;
				case 8:
					stringBuffer.Append("\"");
					insideQuote = false;
					break;
			}
		}

		/// <summary>
		/// Anything but a StringQuote throws DatasetStreamException. The quote's text is appended
		/// verbatim, with no escaping or indentation.
		/// </summary>
		public override void WriteSourceQuote(ISourceQuote sourceQuote)
		{
			if(!(sourceQuote is StringDatasetInputStream.StringQuote))
			{
				throw new DatasetStreamException("SourceQuote didn't match");
			}
			StringDatasetInputStream.StringQuote stringQuote = (StringDatasetInputStream.StringQuote)sourceQuote;

			String quote = stringQuote.String;

			stringBuffer.Append(quote);

			checkFlush();
		}

		public override void writeDecoration(String str)
		{
			if(firstOnLine)
				beginLine();

			stringBuffer.Append(str);
		}

		public override void space()
		{
			if(firstOnLine)
				beginLine();

			stringBuffer.Append(" ");
		}

		public override void tab()
		{
			if(firstOnLine)
				beginLine();

			stringBuffer.Append('\t');
		}

		/// <summary>
		/// Ends the line with CR LF and marks the next write as first on its line, then flushes if
		/// the buffer is over FLUSH_INTERVAL.
		/// </summary>
		public override void endLine()
		{
			stringBuffer.Append("\r\n");
			firstOnLine = true;

			checkFlush();
		}

		/// <summary>
		/// Affects the indentation of lines begun afterwards; tabs already written for the current
		/// line stay as they are.
		/// </summary>
		public override void addTabPrefix()
		{
			nPrefixTabs++;
		}

		public override void removeTabPrefix()
		{
			// There is no lower bound; at zero or below, prependPrefixTabs writes no tabs.
			nPrefixTabs--;
		}

		public void setTimeOrigin(double timeOrigin)
		{
			this.timeOrigin = timeOrigin;
		}

		/// <summary>
		/// Feeds the characters from checksumPosition up to the current position into the
		/// checksummer, in chunks of at most 10000. cs is used only for its length. With 25000
		/// buffered characters, currentOffset 5000 and checksumPosition 5000, the chunks are 10000,
		/// 10000 and 5000. checksumPosition must not lie before currentOffset, since those
		/// characters are no longer in the buffer.
		/// </summary>
		private void addToChecksum()
		{
			int targetPosition = stringBuffer.Length + currentOffset;

			// Equals stringBuffer.Length, capped at 10000.
			int cumMaxLen = targetPosition - currentOffset;
			if(cumMaxLen > 10000)
				cumMaxLen = 10000;

			char [] cs = new char [cumMaxLen];

			while(checksumPosition < targetPosition)
			{
				int size = targetPosition - checksumPosition;

				if(size > cs.Length)
					size = cs.Length;

				byte [] bytes = StringUtilities.toBytes(stringBuffer, checksumPosition - currentOffset, checksumPosition + size - currentOffset);

				checksummer.add(bytes, 0, size);

				checksumPosition += size;
			}
		}

		/// <summary>
		/// Disabling first folds pending text into the checksum. Enabling after a disabled period
		/// moves checksumPosition to the current position, so text written while disabled is never
		/// counted. Enabling when already enabled changes nothing.
		/// </summary>
		public override void setEnableChecksumming(bool enable)
		{
			if((isChecksummingEnabled == true) && (enable == false))
				addToChecksum();

			if(isChecksummingEnabled == false)
			{
				if(enable == true)
					checksumPosition = getPosition();
			}

			isChecksummingEnabled = enable;
		}

		/// <summary>
		/// Catches up on pending text first, so the result covers everything written while enabled.
		/// </summary>
		public override int getChecksum()
		{
			if(isChecksummingEnabled == true)
				addToChecksum();

			return checksummer.getChecksum();
		}

		public override int getPosition()
		{
			return stringBuffer.Length + currentOffset;
		}
		
		/*=
		method {public String toString()}
		=*/
		public override String ToString()
		{
			// Flushes, seeks the stream to its start and reads getPosition bytes, mapping each
			// byte to one char. The stream must be seekable and readable, and the byte count read
			// equals the character count written.
			if(outputStream != null)
			{
				flush();

				long afp = getPosition();
				byte [] 	byteArray = new byte[(int)afp];

				outputStream.Seek(0L, SeekOrigin.Begin);
				outputStream.Read(byteArray, 0, (int)afp);

				char [] charArray = new char [afp];

				for(int i=0; i<charArray.Length; i++)
					charArray[i] = (char)byteArray[i];

				return new String(charArray);
			}
			else
				return stringBuffer.ToString();
		}

	}

	/*=
	class {public LockContextSet extends Object}
	{
	}
	=*/
	public class LockContextSet
	{
		/// <summary>
		/// Initial array capacity, allocated when a second context is added.
		/// </summary>
		const int SMALL_ARRAY_SIZE = 8;
		/// <summary>
		/// Holds the context when exactly one is stored; otherwise it is null and contextArray
		/// holds them.
		/// </summary>
		LockContext singleContext;
		LockContext [] contextArray;
		int nContexts;

		/*=
		class {public Creator extends ObjectCreator}
		{
		}
		=*/
		public class Creator : IObjectCreator
		{
			public Object newInstance()
			{
				return new LockContextSet();
			}
		}

		/*=
		method {public LockContextSet()}
		=*/
		public LockContextSet()
		{
		}

		/*=
		method {public boolean contains(LockContext context)}
		=*/
		public bool contains(LockContext context)
		{
			// add calls this while already holding the same lock; C# monitors are reentrant, so
			// this does not block.
			lock(this)
			{
				if(nContexts == 0)
					return false;

				if(nContexts == 1)
					return singleContext == context;

				for(int i=0; i<nContexts; i++)
				{
					if(contextArray[i] == context)
						return true;
				}

				return false;
			}
		}

		/*=
		method {public boolean add(LockContext context)}
		=*/
		public bool add(LockContext context)
		{
			// Returns false without change if the context is already present, so no duplicates are
			// stored.
			lock(this)
			{
				if(contains(context))
					return false;

				switch(nContexts)
				{
					case 0:
						singleContext = context;
						break;
					// Moves the single context into slot 0, reusing any earlier array, then jumps
					// to default to append the new one at index 1.
					case 1:
						if(contextArray == null)
							contextArray = new LockContext[SMALL_ARRAY_SIZE];

						contextArray[0] = singleContext;
						singleContext = null;
						goto default;
					default:
						// A full array grows to twice the count plus 5, so 8 becomes 21.
						if(contextArray.Length == nContexts)
						{
							contextArray = MemUtilities.realloc(contextArray, nContexts * 2 + 5);
						}

						contextArray[nContexts] = context;
						break;
				}

				nContexts++;
			
				return true;
			}
		}

		/*=
		method {public boolean remove(LockContext context)}
		=*/
		public bool remove(LockContext context)
		{
			lock(this)
			{
				switch(nContexts)
				{
					case 0:
						return false;
					case 1:
						if(singleContext == context)
						{
							singleContext = null;
							nContexts--;
							return true;
						}

						return false;
					default:
					{
						// Copies every non-matching entry forward, removing all matches, and nulls
						// the vacated tail slots.
						int j = 0;
						bool found = false;

						for(int i=0; i<nContexts; i++)
						{
							if(contextArray[i] == context)
								found = true;
							else
							{
								contextArray[j] = contextArray[i];
								j++;
							}
						}

						for(int i=j; i<nContexts; i++)
							contextArray[i] = null;

						nContexts = j;

						// With one context left, it moves back into singleContext; with none left,
						// both are empty.
						if(nContexts == 1)
						{
							singleContext = contextArray[0];
							contextArray[0] = null;
						}

						return found;
					}
				}
			}
		}

		/*=
		method {public int getNumContexts()}
		=*/
		public int getNumContexts()
		{
			return nContexts;
		}

		/*=
		method {public boolean isEmpty()}
		=*/
		public bool isEmpty()
		{
			return nContexts == 0;
		}

		/*=
		method {public LockContext getContext(int index)}
		=*/
		public LockContext getContext(int index)
		{
			// A single context is returned from singleContext, since contextArray is not used
			// then.
			if(index < 0 || index >= nContexts)
				throw new IndexOutOfRangeException("Illegal index");

			if(nContexts == 1)
				return singleContext;

			return contextArray[index];
		}

	}

}
