/*
 * Reads a text-encoded dataset piece by piece, from an in-memory string or byte array or from a
 * Stream seen through a sliding byte window. Every position is an absolute offset into the input,
 * and byteArray holds the bytes from currentOffset onward, so reads index byteArray[pos -
 * currentOffset] and call ensure first when pos lies past the window. ensure slides and refills
 * the window, first passing the bytes about to be dropped to the checksummer when checksumming is
 * on, and keeps bytes from the outermost open BeginQuotation start so that EndQuotation can copy
 * them. Readers skip whitespace (counting line feeds for describePosition) before tokens, numbers
 * and block delimiters, while insideQuote, set by a '"' block or character, stops whitespace
 * skipping and changes how a token's end is found.
 */
using System;
using System.IO;
using System.Text;
using GaltaVan.Util;

namespace GaltaVan.DataSets {

/// <summary>
/// Implements the DatasetInputStream reading operations over this textual format; the delimiter
/// constants below pair up so that decodeBlockBegin and decodeBlockEnd map one character to one
/// block bit.
/// </summary>
public class StringDatasetInputStream : DatasetInputStream {
    /// <summary>
    /// Null when reading from a string or byte array; then ensure returns at once, because the
    /// whole input is already in byteArray.
    /// </summary>
    private Stream inputStream;
    /// <summary>
    /// Holds a read failure caught inside ensure so that reading is not interrupted there; close()
    /// hands it back to the caller.
    /// </summary>
    private IOException inputStreamException;
    /// <summary>
    /// Absolute start positions of open quotations, oldest first; created lazily by BeginQuotation.
    /// </summary>
    private IntVector quoteStartStack;
    public const char chBlockBeginData = '{';
    public const char chBlockBeginComment = '(';
    public const char chBlockBeginIndex = '[';
    public const char chBlockBeginQuote = '"';
    public const char chBlockEndData = '}';
    public const char chBlockEndComment = ')';
    public const char chBlockEndIndex = ']';
    public const char chBlockEndQuote = '"';
    public const string undefined = "undefined";
    public const string nan = "NAN";
    public const string inf = "INF";
    private const byte BYTE_LINEFEED = 10;
    private const byte BYTE_CARRIAGE_RETURN = 13;
    private const byte BYTE_SPACE = 32;
    private const byte BYTE_TAB = 9;
    private const string doubleCharacters = "0123456789.eE+-NaAIFnfity";

    /// <summary>
    /// Static, so it switches the double parser for every instance at once.
    /// </summary>
    public static bool useJDirect = true;
    private char[] tmpCharArray = new char[60];
    /// <summary>
    /// A verbatim string: the first two characters are a backslash and a double quote, followed by
    /// the bracket, punctuation and whitespace characters that end a multi-character token.
    /// </summary>
    private static readonly string tokenDelimeters =
        @"\""[]{}(),;:.=/*+- " + "\t" + "\r" + "\n";
    private static bool[] tokenDelimeterBooleanTable =
        buildBooleanTable(tokenDelimeters);
    /// <summary>
    /// Characters that form a token of length one by themselves, as checked in getTokenLength.
    /// </summary>
    private static readonly string oneCharacterTokens =
        @"\""[]{}(),;:.=/*+-";
    private static bool[] oneCharacterTokenBooleanTable =
        buildBooleanTable(oneCharacterTokens);
    /// <summary>
    /// Window over the input: byteArray[0] is the byte at absolute position currentOffset;
    /// strLength is the total input length and currentPosition the absolute read position.
    /// </summary>
    byte[] byteArray;
    int strLength, currentPosition;
    int currentOffset;
    /// <summary>
    /// True between an opening and a closing '"'; skipWhitespace does nothing and getTokenLength
    /// searches for the closing quote while it is set.
    /// </summary>
    bool insideQuote;
    /// <summary>
    /// Number of line feeds passed by skipWhitespace; describePosition reports it plus one as the
    /// line number.
    /// </summary>
    int lineCount;
    private static bool[] doubleCharacterBooleanTable =
        buildBooleanTable(doubleCharacters);
    /// <summary>
    /// Added to every time read by readTime and readRawTime.
    /// </summary>
    private double timeOrigin;
    private Checksummer checksummer = new SimpleChecksummer();
    /// <summary>
    /// Absolute position up to which bytes have already been fed to the checksummer.
    /// </summary>
    private int checksumPosition;
    private bool isChecksummingEnabled = true;

    public StringDatasetInputStream(string str) {
        strLength = str.Length;
        byteArray = StringUtilities.toBytes(str);
    }

    /// <summary>
    /// Only the first length bytes are treated as input; currentOffset stays 0, so the array is the
    /// whole window.
    /// </summary>
    public StringDatasetInputStream(byte[] byteArray, int length) {
        strLength = length;
        this.byteArray = byteArray;
    }

    public StringDatasetInputStream(byte[] byteArray) : this(byteArray, byteArray.Length) {
    }

    /// <summary>
    /// Needs a stream whose Length is available; the buffer is 8192 bytes, or the whole input when
    /// it is shorter, and is filled before the first read.
    /// </summary>
    public StringDatasetInputStream(Stream inputStream) {
        this.inputStream = inputStream;
        strLength = (int)inputStream.Length;
        int bufferSize = 1 << 13;
        if (strLength < bufferSize)
        {
            bufferSize = strLength;
        }
        byteArray = new byte[bufferSize];
        ReadFully(inputStream, byteArray, 0, byteArray.Length);
    }

    /// <summary>
    /// Returns the already interned instance of an equal string if one exists, so repeated tokens
    /// can share one object; it does not intern new strings, and null passes through.
    /// </summary>
    private static string optimizeString(string str) {
        if (str == null)
        {
            return str;
        }

        string opt = string.IsInterned(str);
        if (opt != null)
        {
            return opt;
        }

        return str;
    }

    /// <summary>
    /// Returns the IOException captured by ensure, or null if no refill failed.
    /// </summary>
    public override IOException close() {
        base.close();
        if (inputStream != null)
        {
            inputStream.Close();
        }

        return inputStreamException;
    }

    bool isQuoting() {
        return quoteStartStack != null && quoteStartStack.Count > 0;
    }

    /// <summary>
    /// The first entry pushed is the outermost open quotation, the earliest byte ensure must keep;
    /// asking while no quotation is open throws.
    /// </summary>
    int PositionStartOutmostQuote {
        get {
            if (!isQuoting())
            {
                throw new InternalErrorException("Position of outmost quote undefined when not quoting");
            }

            return quoteStartStack[0];
        }
    }

    /// <summary>
    /// Hands the checksummer the window indices of checksumPosition and currentPosition, then moves
    /// checksumPosition up so the same bytes are not added twice; it must run before the window
    /// shifts, because these indices are relative to currentOffset.
    /// </summary>
    void addToChecksum() {
        checksummer.add(byteArray, checksumPosition - currentOffset, currentPosition - currentOffset);
        checksumPosition = currentPosition;
    }

    /// <summary>
    /// Makes bytes [currentPosition, currentPosition + size) available in the window, with size
    /// clamped to the rest of the input. Example: buffer 8192, offset 0, position 8190, size 10,
    /// length 20000, no quotation: dst 8190, existing 2, needed 10; the 2 bytes move to the front,
    /// currentOffset becomes 8190 and min(8190, 11808) = 8190 bytes are read in.
    /// </summary>
    void ensure(int size) {
        if (inputStream == null)
        {
            return;
        }

        if (currentPosition + size > strLength)
        {
            size = strLength - currentPosition;
        }

        if (currentPosition + size - currentOffset > byteArray.Length)
        {
            // need to flush and fill array again....
            if (isChecksummingEnabled)
            {
                addToChecksum();
            }

            // The new window start is the read position, moved back so the window reaches exactly
            // to the end of input, and further back to the outermost open quotation so
            // EndQuotation can still copy its text.
            int dst = currentPosition;
            if (dst + byteArray.Length > strLength)
            {
                dst = strLength - byteArray.Length;
            }

            if (isQuoting())
            {
                int minDst = PositionStartOutmostQuote;
                if (minDst < dst)
                {
                    dst = minDst;
                }
            }

            // existing counts the old-window bytes from dst onward that are kept; needed counts
            // the bytes from dst through the requested end, and when that exceeds the buffer it is
            // grown to twice that plus 5.
            int existing = byteArray.Length - (dst - currentOffset);
            int needed = size + currentPosition - dst;

            if (needed > byteArray.Length)
            {
                byteArray = MemUtilities.realloc(byteArray, (needed * 2) + 5);
            }

            Array.Copy(byteArray, dst - currentOffset, byteArray, 0, existing);
            currentOffset = dst;

            int cntToRead = existing;
            int bytesToRead = byteArray.Length - cntToRead;
            // Never reads past strLength, so near the end of input the loop stops with part of the
            // buffer unused.
            bytesToRead = Math.Min(bytesToRead, strLength - currentOffset - cntToRead);
            try {
                while (bytesToRead > 0)
                {
                    int bytesRead = inputStream.Read(byteArray, cntToRead, bytesToRead);
                    if (bytesRead == 0)
                    {
                        // A zero-byte read before the expected length counts as a failure and goes
                        // to the same catch as other read errors.
                        throw new IOException("EOF already ?");
                    }

                    bytesToRead -= bytesRead;
                    cntToRead += bytesRead;
                }
            } catch (IOException ex) {
                // A failed read is recorded instead of thrown; the window then holds only what was
                // read before the failure.
                inputStreamException = ex;
            }
        }
        return;
    }

    /// <summary>
    /// Lookup table indexed by byte value 0-255; each character is masked to its low byte, so
    /// lookups are done on raw input bytes.
    /// </summary>
    static bool[] buildBooleanTable(string str) {
        bool[] table = new bool[256];//reset to false by default
        for (int i = 0;i < str.Length;i++)
        {
            table[str[i] & 0xFF] = true;
        }

        return table;
    }

    /// <summary>
    /// Undoes escapes in a quote body: backslash followed by a backslash, '"', n, r or t gives that
    /// character, and other escapes are read as a decimal character code ended by a space, e.g.
    /// "\65 " gives char 65 and continues after the space.
    /// </summary>
    static string decodeQuote(string quote) {
        StringBuilder buf = new StringBuilder();
        int length = quote.Length;
        int cur = 0;
        byte[] bq = StringUtilities.toBytes(quote);

        while (cur < length)
        {
            int ch = bq[cur++];
            char toAdd = (char)ch;
            switch (toAdd) {
            case '\\':
                char after = quote[cur++];
                switch (after) {
                case '\\': toAdd = '\\'; break;
                case '"': toAdd = '"'; break;
                case 'n': toAdd = '\n'; break;
                case 'r': toAdd = '\r'; break;
                case 't': toAdd = '\t'; break;
                case 's':
                default:
                    // Steps back so the number starts right after the backslash; the loop stops at
                    // the first space, which is then skipped by cur += numberLength.
                    cur--;
                    int numberLength;
                    for (numberLength = 0;quote[cur + numberLength] != ' ';numberLength++) {
                        ;
                    }

                    string number = quote.Substring(cur, numberLength);
                    int num;
                    try {
                        num = int.Parse(number);
                    }
                    catch (Exception) {
                        throw new DatasetStreamException("Integer expected");
                    }
                    toAdd = (char)num;
                    cur += numberLength;
                    break;
                }
                break;
            default:
                break;
            }
            buf.Append(toAdd);
        }
        string str = buf.ToString();
        str = optimizeString(str);
        return str;
    }

    /// <summary>
    /// Returns '\0' for a position outside the input, which the digit and backslash scans treat as
    /// a stop character; a position past the window triggers a refill first.
    /// </summary>
    char getCharAt(int index) {
        if (index < 0 || index >= strLength)
        {
            return '\0';//should not happen
        }

        if (index - currentOffset >= byteArray.Length)
        {
            ensure(index + 1 - currentPosition);
        }

        return (char)byteArray[index - currentOffset];
    }

    /// <summary>
    /// Returns the block bit for a block-start character, or 0 for any other, so masking with a
    /// block mask gives 0 on no match; '"' opens and closes alike.
    /// </summary>
    static int decodeBlockBegin(char ch) {
        switch (ch) {
        case chBlockBeginData: return DATA;
        case chBlockBeginComment: return COMMENT;
        case chBlockBeginIndex: return INDEX;
        case chBlockBeginQuote: return QUOTE;
        default: return 0;
        }
    }

    static int decodeBlockEnd(char ch) {
        switch (ch) {
        case chBlockEndData: return DATA;
        case chBlockEndComment: return COMMENT;
        case chBlockEndIndex: return INDEX;
        case chBlockEndQuote: return QUOTE;
        default: return 0;
        }
    }

    /// <summary>
    /// Builds an error text such as "'{' or '['" for DATA|INDEX with begin true; first records that
    /// something was already appended, and an empty mask gives "nothing".
    /// </summary>
    static string blockMaskToText(int blockMask, bool begin) {
        StringBuilder buf = new StringBuilder();
        bool first = false;
        if ((blockMask & DATA) != 0)
        {
            if (first)
            {
                buf.Append(" or ");
            }

            buf.Append("'" + (begin ? chBlockBeginData : chBlockEndData) + "'");
            first = true;
        }

        if ((blockMask & COMMENT) != 0)
        {
            if (first)
            {
                buf.Append(" or ");
            }

            buf.Append("'" + (begin ? chBlockBeginComment : chBlockEndComment) + "'");
            first = true;
        }

        if ((blockMask & INDEX) != 0)
        {
            if (first)
            {
                buf.Append(" or ");
            }

            buf.Append("'" + (begin ? chBlockBeginIndex : chBlockEndIndex) + "'");
            first = true;
        }

        if ((blockMask & QUOTE) != 0)
        {
            if (first)
            {
                buf.Append(" or ");
            }

            buf.Append("'" + (begin ? chBlockBeginQuote : chBlockEndQuote) + "'");
            first = true;
        }

        if (!first)
        {
            buf.Append("nothing");
        }

        return buf.ToString();
    }

    /// <summary>
    /// Does nothing inside a quote so that quoted spaces stay in the quote text; otherwise moves
    /// over space, tab, CR and LF, counting each LF.
    /// </summary>
    protected void skipWhitespace() {
        if (insideQuote)
        {
            return;
        }

        while (currentPosition < strLength)
        {
            if (currentPosition - currentOffset >= byteArray.Length)
            {
                ensure(1);
            }

            byte ch = byteArray[currentPosition - currentOffset];
            if (ch == BYTE_LINEFEED)
            {
                lineCount++;
            }

            if (ch != BYTE_SPACE &&
                ch != BYTE_TAB &&
                ch != BYTE_CARRIAGE_RETURN &&
                ch != BYTE_LINEFEED)
            {
                break;
            }

            currentPosition++;
        }
    }

    public override bool isDecorated() {
        return true;
    }

    /// <summary>
    /// Skips whitespace first, so input ending in whitespace counts as at its end.
    /// </summary>
    public override bool endOfStream() {
        skipWhitespace();
        return currentPosition >= strLength;
    }

    protected void verifyNotEndOfStream() {
        skipWhitespace();
        if (endOfStream())
        {
            throwException("Read beyond end of stream");
        }
    }

    public override int currentLine() {
        return lineCount;
    }

    /// <summary>
    /// A '"' flips insideQuote and is returned; any other character read inside a quote is rejected
    /// through throwException.
    /// </summary>
    public override char readChar() {
        verifyNotEndOfStream();
        if (currentPosition - currentOffset >= byteArray.Length)
        {
            ensure(1);
        }

        char returnCh = (char)byteArray[currentPosition - currentOffset];
        if (returnCh == '"')
        {
            insideQuote = !insideQuote;
        } else if (insideQuote)
        {
            throwException("Read of single character inside quote");
        }

        currentPosition++;
        return returnCh;
    }

    /// <summary>
    /// Scans an optional '-' and then digits from the current position without moving it; the
    /// result can be empty or just "-", and int.Parse then rejects it.
    /// </summary>
    private string PeekIntegerString() {
        int numberLength = 0;
        if (getCharAt(currentPosition) == '-')
        {
            numberLength++;
        }

        while ("0123456789".IndexOf(getCharAt(currentPosition + numberLength)) >= 0)
        {
            numberLength++;
        }

        string number = getSubstring(currentPosition, currentPosition + numberLength);
        return number;
    }

    /// <summary>
    /// The position only advances after a successful parse, so on failure the text is left for the
    /// error report.
    /// </summary>
    public override int readInt() {
        verifyNotEndOfStream();
        string number = PeekIntegerString();
        try {
            int num = int.Parse(number);
            currentPosition += number.Length;
            return num;
        }
        catch (Exception) {
            throw createException("Expected integer");
        }
    }

    /// <summary>
    /// The keyword undefined is consumed and read as null; otherwise an int must follow.
    /// </summary>
    public override CInteger readInteger() {
        if (matchAndEat(undefined))
        {
            return null;
        }

        return new CInteger(readInt());
    }

    public long readRawLong() {
        verifyNotEndOfStream();
        string number = PeekIntegerString();
        try {
            long num = long.Parse(number);

            currentPosition += number.Length;
            return num;
        } catch (Exception) {
            throw createException("Expected integer");
        }
    }

    /// <summary>
    /// The keyword undefined gives LongEx.Undefined instead of a number.
    /// </summary>
    public override LongEx readLong() {
        if (matchAndEat(undefined))
        {
            return LongEx.Undefined;
        }

        return new LongEx(readRawLong());
    }

    /// <summary>
    /// Accepts only the tokens true, false and undefined; the token is consumed even when it is
    /// rejected.
    /// </summary>
    public override CBoolean readBoolean() {
        string str = readToken();
        if (str.Equals(undefined))
        {
            return null;
        }
        if (str.Equals("true"))
        {
            return new CBoolean(true);
        }
        if (str.Equals("false"))
        {
            return new CBoolean(false);
        }
        throw createException("bool expected");
    }

    /// <summary>
    /// Counts an optional leading '-' plus the following bytes from the number character table,
    /// refilling the window while scanning.
    /// </summary>
    private int getDoubleLength() {
        int doubleLength = 0;
        if (currentPosition - currentOffset >= byteArray.Length)
        {
            ensure(1);
        }

        if (currentPosition < strLength && byteArray[currentPosition - currentOffset] == '-')
        {
            doubleLength++;
        }

        int offset;
        for (offset = (currentPosition + doubleLength);offset < strLength;offset++)
        {
            if (offset - currentOffset >= byteArray.Length)
            {
                ensure(offset + 1 - currentPosition);
            }

            int b = byteArray[offset - currentOffset];
            if (!doubleCharacterBooleanTable[b])
            {
                break;
            }
        }
        doubleLength = offset - currentPosition;
        if (doubleLength == 0)
        {
            Console.WriteLine("Something went wrong!");
        }

        return doubleLength;
    }

    public override DoubleEx readDouble() {
        if (matchAndEat(undefined))
        {
            return DoubleEx.Undefined;
        }

        double v = readRawDouble();
        return new DoubleEx(v);
    }

    /// <summary>
    /// The keyword undefined gives NaN. With useJDirect the parser works on window indices:
    /// startpoint goes in as the current index and comes back just past the number, so an unchanged
    /// value means no number was parsed, and the result is turned back into an absolute position by
    /// adding currentOffset.
    /// </summary>
    public override double readRawDouble() {
        if (matchAndEat(undefined))
        {
            return double.NaN;
        }

        double v = 0;
        if (useJDirect) {
            // Refills so that up to 300 bytes after the position are in the window, enough for the
            // number text the parser reads.
            ensure(300);//plenty //assume double will not be that big...
            int startpoint = currentPosition - currentOffset;
            v = NumberConvert.FastStringToDouble(byteArray, ref startpoint);

            if (startpoint == currentPosition - currentOffset)
            {
                getSubstring(Math.Max(0, currentPosition - 100), Math.Min(currentPosition + 100, strLength));
                throwException("Illegal double \"" + getSubstring(currentPosition, Math.Min(currentPosition + 30, strLength)) + "...\"");
            }

            currentPosition = startpoint + currentOffset;
        } else {
            int doubleLength = getDoubleLength();
            currentPosition += doubleLength;
            return 0;
        }
        return v;
    }

    /// <summary>
    /// An undefined value stays undefined and does not get timeOrigin added.
    /// </summary>
    public override DoubleEx readTime() {
        DoubleEx time = readDouble();
        if (!time.Valid)
        {
            return DoubleEx.Undefined;
        }

        return new DoubleEx(time.Value + timeOrigin);
    }

    public override double readRawTime() {
        if (matchAndEat(undefined))
        {
            return double.NaN;
        }

        double time = readRawDouble();
        time += timeOrigin;
        return time;
    }

    /// <summary>
    /// Returns the input bytes [start, end) as characters, one byte per character; a start before
    /// the window is moved up to currentOffset, so text already dropped is left out.
    /// </summary>
    private string getSubstring(int start, int end) {
        ensure(end - currentPosition);
        if (start < currentOffset)
        {
            start = currentOffset;
        }

        char[] chars = new char[end - start];
        int i;
        for (i = start;i < end;i++)
        {
            chars[i - start] = (char)byteArray[i - currentOffset];
        }

        return new string(chars);
    }

    /// <summary>
    /// Called while insideQuote is set: takes the raw text up to the closing '"' without it, leaves
    /// the position on that quote for expectBlockEnd, and unescapes it.
    /// </summary>
    public override string readQuote() {
        int tokenLength = getTokenLength(false);
        string rawQuote = getSubstring(currentPosition, currentPosition + tokenLength);
        currentPosition += tokenLength;
        string str = decodeQuote(rawQuote);
        return str;
    }

    /// <summary>
    /// Absolute position of the first byte equal to ch's low byte at or after startIndex, or -1;
    /// refills the window while scanning.
    /// </summary>
    private int indexOf(char ch, int startIndex) {
        byte b = (byte)ch;
        for (int i = startIndex;i < strLength;i++)
        {
            if (i - currentOffset >= byteArray.Length)
            {
                ensure(i + 1 - currentPosition);
            }

            if (byteArray[i - currentOffset] == b)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Inside a quote, the length runs to the next '"' preceded by an even number of backslashes.
    /// Example with this.currentPosition p over ab\"c": the quote at p+3 has one backslash and is
    /// skipped, the one at p+5 has none, so the length is 5. Elsewhere a one-character token is 1
    /// long, and other tokens run to the next delimiter, so "1.5" would stop at the '.'.
    /// </summary>
    private int getTokenLength(bool peek) {
        if (insideQuote)
        {
            int offset = currentPosition;
            while (true) {
                int indexOfQuote = indexOf('"', offset);
                if (indexOfQuote < 0)
                {
                    throwException("Unended quote");
                }

                // This local hides the field; it walks back over backslashes, and
                // this.currentPosition below is the read position.
                int currentPosition = indexOfQuote;
                int countBackSlashes = 0;
                while (getCharAt(--currentPosition) == '\\') {
                    countBackSlashes++;
                }

                if ((countBackSlashes & 1) == 0)
                {
                    int length = indexOfQuote - this.currentPosition;
                    return length;
                }

                offset = indexOfQuote + 1;
            }
        }

        int length2 = 1;
        int firstChar = getCharAt(currentPosition) & 0xFF;
        if (oneCharacterTokenBooleanTable[firstChar])
        {
            return 1;
        }

        int offset2 = (currentPosition + length2);
        for (;offset2 < strLength;offset2++)
        {
            if (offset2 - currentOffset >= byteArray.Length)
            {
                ensure(offset2 + 1 - currentPosition);
            }

            int next = byteArray[offset2 - currentOffset] & 0xFF;
            if (tokenDelimeterBooleanTable[next])
            {
                break;
            }
        }
        length2 = offset2 - currentPosition;
        return length2;
    }

    /// <summary>
    /// Peek mode returns null at end of stream instead of failing and leaves the position on the
    /// token; lineCount is set back to its value from before the whitespace was skipped.
    /// </summary>
    private string readToken(bool peek) {
        int savedLineCount = this.lineCount;
        if (peek)
        {
            skipWhitespace();
            if (endOfStream())
            {
                return null;
            }
        } else {
            verifyNotEndOfStream();
        }
        if (peek)
        {
            this.lineCount = savedLineCount;
        }

        int tokenLength = getTokenLength(peek);
        string str = getSubstring(currentPosition, currentPosition + tokenLength);
        if (!peek)
        {
            currentPosition += tokenLength;
        }
        return str;
    }

    public override string readToken() {
        string t = readToken(false);
        t = optimizeString(t);
        return t;
    }

    public override string peekToken() {
        string t = readToken(true);
        return t;
    }

    /// <summary>
    /// Matches only a whole token: the bytes must equal cmpStr and the token there must be exactly
    /// as long, so "undefinedX" does not match "undefined"; the position is not moved past the
    /// token.
    /// </summary>
    public override bool match(string cmpStr) {
        skipWhitespace();
        int len = cmpStr.Length;
        if (currentPosition + len > strLength)
        {
            return false;
        }

        ensure(len);

        int i;
        for (i = 0;i < len;i++)
        {
            if (cmpStr[i] != byteArray[currentPosition + i - currentOffset])
            {
                return false;
            }
        }

        int tokenLength = getTokenLength(true);
        if (tokenLength != cmpStr.Length)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same test as match, then consumes the token; input too short for cmpStr returns false
    /// without reading.
    /// </summary>
    public override bool matchAndEat(string cmpStr) {
        skipWhitespace();
        int len = cmpStr.Length;
        if (currentPosition + len > strLength)
        {
            return false;
        }

        ensure(len);

        int i;
        for (i = 0;i < len;i++)
        {
            if (cmpStr[i] != byteArray[currentPosition + i - currentOffset])
            {
                return false;
            }
        }

        int tokenLength = getTokenLength(true);
        if (tokenLength != cmpStr.Length)
        {
            return false;
        }

        tokenLength = getTokenLength(false);
        currentPosition += tokenLength;
        return true;
    }

    /// <summary>
    /// Consumes one delimiter from the mask or reports the expected ones; a '"' also switches to
    /// quote mode for readQuote.
    /// </summary>
    public override void expectBlockBegin(int blockMask) {
        skipWhitespace();
        char beginChar = getCharAt(currentPosition);
        int blockBegin = decodeBlockBegin(beginChar);
        bool matches = (blockBegin & blockMask) != 0;
        if (!matches)
        {
            throwException("Expected " + blockMaskToText(blockMask, true));
        }

        if (blockBegin == QUOTE)
        {
            insideQuote = true;
        }

        currentPosition++;
    }

    /// <summary>
    /// A closing '"' leaves quote mode, so whitespace skipping starts again.
    /// </summary>
    public override void expectBlockEnd(int blockMask) {
        skipWhitespace();
        char endChar = getCharAt(currentPosition);
        int blockEnd = decodeBlockEnd(endChar);
        bool matches = (blockEnd & blockMask) != 0;
        if (!matches)
        {
            throwException("Expected " + blockMaskToText(blockMask, false));
        }

        if (blockEnd == QUOTE)
        {
            insideQuote = false;
        }

        currentPosition++;
    }

    /// <summary>
    /// Returns the matching block bit without consuming it, or 0 at end of input or on no match.
    /// </summary>
    public override int peekBlockBegin(int blockMask) {
        skipWhitespace();

        if (currentPosition >= strLength)
        {
            return 0;
        }

        if (currentPosition - currentOffset >= byteArray.Length)
        {
            ensure(1);
        }

        char beginChar = (char)byteArray[currentPosition - currentOffset];
        return decodeBlockBegin(beginChar) & blockMask;
    }

    public override int peekBlockEnd(int blockMask) {
        skipWhitespace();

        if (currentPosition >= strLength)
        {
            return 0;
        }

        if (currentPosition - currentOffset >= byteArray.Length)
        {
            ensure(1);
        }

        char endChar = (char)byteArray[currentPosition - currentOffset];
        return decodeBlockEnd(endChar) & blockMask;
    }

    public override void Skip() {
        readToken();
    }

    /// <summary>
    /// Returns text up to but not including the next CR or LF and leaves the position on it, so the
    /// next whitespace skip passes and counts the line break; leading whitespace, including blank
    /// lines, is skipped first.
    /// </summary>
    public string readLine() {
        skipWhitespace();

        int index = currentPosition;

        for (;index < strLength;index++)
        {
            char ch = getCharAt(index);
            if (ch == '\r' || ch == '\n')
            {
                break;
            }
        }

        string str = getSubstring(currentPosition, index);
        currentPosition = index;
        return str;
    }

    /// <summary>
    /// Asks ensure for everything still unread, which can grow the window to the full remaining
    /// input.
    /// </summary>
    public string readRest() {
        string str = getSubstring(currentPosition, strLength);
        currentPosition = strLength;
        return str;
    }

    /// <summary>
    /// Replaces the input with in-memory text; a null string counts as empty. Any previous stream
    /// is closed, and offset and checksum position restart at 0.
    /// </summary>
    public void setInputString(string str) {
        if (str == null)
        {
            str = "";
        }

        if (inputStream != null)
        {
            inputStream.Close();
            inputStream = null;
        }

        strLength = str.Length;
        byteArray = StringUtilities.toBytes(str);

        currentPosition = 0;
        currentOffset = 0;
        checksumPosition = 0;
        insideQuote = false;
        lineCount = 0;
    }

    public override void setTimeOrigin(double timeOrigin) {
        this.timeOrigin = timeOrigin;
    }

    /// <summary>
    /// Records the current absolute position; while any entry remains, ensure keeps bytes from the
    /// oldest one in the window.
    /// </summary>
    public override void BeginQuotation() {
        if (quoteStartStack == null) quoteStartStack = new IntVector();

        quoteStartStack.Add(currentPosition);
    }

    /// <summary>
    /// Holds the text copied by EndQuotation.
    /// </summary>
    internal class StringQuote : ISourceQuote {
        string str;

        internal StringQuote(string str) {
            this.str = str;
        }

        public string String {
            get => str;
        }
    }

    /// <summary>
    /// Pops the most recent BeginQuotation and returns the raw input from that position to the
    /// current one; an empty stack is reported through throwException.
    /// </summary>
    public override ISourceQuote EndQuotation() {
        int stackSize = 0;
        if (quoteStartStack != null)
        {
            stackSize = quoteStartStack.Count;
        }

        if (stackSize == 0)
        {
            throwException("endQuotation had no matching beginQuotation");
        }

        int obj = quoteStartStack[stackSize - 1];
        quoteStartStack.RemoveAt(stackSize - 1);
        int pop = obj;

        int quoteEnd = currentPosition;

        if (pop < currentOffset)
        {
            throw new InvalidOperationException("I thought we were supposed not to flush stuff while quoting");
        }

        StringQuote stringQuote = new StringQuote(getSubstring(pop, quoteEnd));
        return stringQuote;
    }

    /// <summary>
    /// Adds the one-based line number and up to 20 characters on each side of the position;
    /// characters already outside the window are left out.
    /// </summary>
    public override string describePosition() {
        StringBuilder retVal = new StringBuilder();

        retVal.Append(base.describePosition());

        retVal.Append("\n");
        retVal.Append("Line number: " + (lineCount + 1) + "\n");
        retVal.Append("Snippet: \"" + getSubstring(Math.Max(currentPosition - 20, 0), Math.Min(currentPosition + 20, strLength)) + "\"");
        return retVal.ToString();
    }

    /// <summary>
    /// Turning it off passes the bytes read so far to the checksummer; turning it on starts at the
    /// current position, so input read while it was off is never included.
    /// </summary>
    public override void setEnableChecksumming(bool enable) {
        if (isChecksummingEnabled && !enable)
        {
            // we're turning it off...
            addToChecksum();
        }

        if (!isChecksummingEnabled)
        {
            // turning it on
            if (enable)
            {
                checksumPosition = currentPosition;
            }
        }

        isChecksummingEnabled = enable;
    }

    /// <summary>
    /// Passes the bytes read since the last update to the checksummer before asking for its value,
    /// so the result covers input up to the current position.
    /// </summary>
    public override int getChecksum() {
        if (isChecksummingEnabled)
        {
            addToChecksum();
        }

        return checksummer.getChecksum();
    }
}
}
