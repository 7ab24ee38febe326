/*
 * Reads a DataSet from its binary encoding, taking data from an ExtractBuffer, a byte array or a
 * Stream. Most values begin with a one-byte bytecode followed by a payload. Every read goes
 * through the ExtractBuffer source, and Position is the absolute offset: source.Index plus
 * currentOffset, where currentOffset is the stream offset of byteArray[0]. For a Stream only a
 * window of the data is buffered, and source_OutOfBuffer refills it while keeping every byte from
 * the lowest position saved by a pending peek (SavePosition) or an open quotation
 * (BeginQuotation), so RestorePosition and EndQuotation can rewind into those bytes. Peek methods
 * save the position, read and then restore it.
 */
using System;
using System.IO;
using System.Text;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.DataSets
{
   /// <summary> Provides methods for extracting values from a memory area
   /// encoded as a DataSet in binary form.
   /// </summary>
   public class BinaryDatasetInputStream : DatasetInputStream
   {
      /// <summary>
      /// Upper bound on the first buffer allocated for a Stream; a smaller stream gets a buffer of
      /// exactly its length.
      /// </summary>
      private const int DefaultBufferSize = 16384;
      /// <summary>
      /// Cursor over the buffered bytes; when reading from a Stream its Index is relative to
      /// byteArray[0], not to the stream.
      /// </summary>
      private ExtractBuffer source;
      /// <summary>
      /// Absolute positions where open quotations began; a refill keeps the bytes from the lowest
      /// of them onward.
      /// </summary>
      private IntVector quoteStartStack;
      /// <summary>
      /// Absolute positions saved by the peek methods and restored in last-in, first-out order; a
      /// refill also keeps these bytes.
      /// </summary>
      private IntVector positionStack;
		
      /// <summary>
      /// Set only by the Stream constructor, and closed by close.
      /// </summary>
      private Stream inputStream;
      /// <summary>
      /// Number of bytes this reader may consume; endOfStream compares Position against it.
      /// </summary>
      private int streamLength;
      /// <summary>
      /// Window onto inputStream, which source_OutOfBuffer shifts and can reallocate larger.
      /// </summary>
      private byte[] byteArray;
      /// <summary>
      /// Absolute stream offset of byteArray[0]; it stays zero unless a refill shifts the window.
      /// </summary>
      private int currentOffset;

      public BinaryDatasetInputStream(ExtractBuffer source)
      {
         this.source = source;
			
         // Adding the index the buffer is already at means Position, which starts at source.Index,
         // reaches streamLength exactly at the buffer's end.
         this.streamLength = source.getRemainingSize() + source.Index;
      }

      public BinaryDatasetInputStream(byte[] data, int offset, int length)
      {
         this.streamLength = length;
			
         Packet packet = new UnmanagedPacket(data);
         packet.start = offset;
         packet.end = offset + length;

         source = new ExtractBuffer(packet);
      }

      public BinaryDatasetInputStream(byte[] data)
         : this(data, 0, data.Length)
      {  }

      public BinaryDatasetInputStream(Stream inputStream)
      {
         this.inputStream = inputStream;
         // Only the bytes from the stream's current position onward belong to this reader, so
         // Position 0 maps to that point; the length is held as an int.
         this.streamLength = (int)(inputStream.Length - inputStream.Position);
			
         // Example: a 10000-byte remainder gets a 10000-byte buffer and no refill handler, while a
         // 40000-byte remainder gets 16384 bytes and the handler.
         int bufferSize = DefaultBufferSize;
         if (streamLength < bufferSize)
            bufferSize = streamLength;

         byteArray = new byte[bufferSize];
         ReadFully(inputStream, byteArray, 0, byteArray.Length);

         source = new ExtractBuffer();
         source.setInput(byteArray, byteArray.Length, 0);
         // The refill handler is needed only when the stream does not fit in the first buffer.
         if (this.streamLength > bufferSize)
            source.OutOfBufferHandler = new OutOfBufferHandler(source_OutOfBuffer);
      }

      /// <summary>
      /// Refills the window when the ExtractBuffer runs out of input, keeps every byte that a saved
      /// position may still rewind to, and returns true.
      /// </summary>
      private bool source_OutOfBuffer(object src, OutOfBufferEventArgs e)
      {
         int currentPos = (int)Position;
         // Starts from the current position and lowers it to any saved peek or quotation start,
         // because those bytes must stay readable.
         int lowestTopPosition = currentPos;

         if (positionStack != null)
         {
            for (int i = 0; i < this.positionStack.Count; i++)
            {
               int position = this.positionStack[i];
               if (position < lowestTopPosition)
                  lowestTopPosition = position;
            }
         }

         if (quoteStartStack != null)
         {
            for (int i = 0; i < this.quoteStartStack.Count; i++)
            {
               int position = this.quoteStartStack[i];
               if (position < lowestTopPosition)
                  lowestTopPosition = position;
            }
         }

         // Moves the valid bytes from lowestTopPosition onward to the front of byteArray. Example:
         // 16384 bytes are buffered at offset 0 and all are consumed, and a quotation is open at
         // 16000; then 384 bytes move and the new data is read in after them.
         int remainingDataSize = this.currentOffset + source.Index + source.getRemainingSize() - lowestTopPosition;
         Array.Copy(byteArray, lowestTopPosition - currentOffset, byteArray, 0, remainingDataSize);

         int usedIndex = remainingDataSize;

         // The buffer grows only when the kept bytes plus the extra bytes needed exceed its size.
         // Example: a peek is saved at 0, 4 more bytes are needed and the stream holds 20000
         // bytes; requiredSize is 16388, twice that plus five is 32781, and this is capped to
         // 20000.
         int newLength = this.currentOffset + this.byteArray.Length + e.NumRequiredAdditionalBytes;
         int requiredSize = newLength - lowestTopPosition;
         if (requiredSize > this.byteArray.Length)
         {
            int newLen = requiredSize * 2 + 5;
            if (lowestTopPosition + newLen > streamLength)
               newLen = streamLength - lowestTopPosition;

            byteArray = MemUtilities.realloc(byteArray, newLen);
         }

         // Fills the rest of the buffer from the stream, clipped so that the buffered range never
         // extends past streamLength.
         int len = byteArray.Length - usedIndex;
         int bufferedEnd = lowestTopPosition + usedIndex;
         if (bufferedEnd + len > streamLength)
            len = streamLength - bufferedEnd;

         int read = ReadFully(inputStream, byteArray, usedIndex, len);

         int inputEnd = usedIndex + read;
         // The valid input ends at the last byte actually read, which may be fewer than requested.
         source.setInput(byteArray, inputEnd, 0);

         // Moving the window changes currentOffset, so source.Index is recomputed to keep Position
         // unchanged.
         currentOffset = lowestTopPosition;
         source.Index = currentPos - currentOffset;
         return true;
      }
      
      /// <summary>
      /// Closes the base first, then the wrapped Stream if there is one; it returns null in every
      /// case.
      /// </summary>
      public override System.IO.IOException close() 
      {
         base.close();
         if (inputStream != null)
            inputStream.Close();

         return null;
      }

      /// <summary>
      /// Pushes the absolute Position, so the saved value stays valid even if a refill shifts the
      /// window before RestorePosition.
      /// </summary>
      private void SavePosition()
      {
         if (positionStack == null)
            positionStack = new IntVector();

         positionStack.Add((int)Position);
      }

      private void RestorePosition()
      {
         // Pops the most recent saved position, so it requires a matching earlier SavePosition.
         int pos = positionStack[positionStack.Count - 1];
         positionStack.RemoveAt(positionStack.Count - 1);

         // Converting back through the current currentOffset rewinds correctly even after a
         // refill.
         source.Index = pos - currentOffset;
      }

      /// <summary>
      /// Returns the already interned instance of an equal string if one exists, otherwise the
      /// argument itself; it never adds a string to the intern pool, and null passes through.
      /// </summary>
      private static string optimizeString(string str)
      {
         if (str == null)
            return str;

         string interned = string.IsInterned(str);
         if (interned != null)
            return interned;

         return str;
      }

      /// <summary>
      /// Maps an opening character to its block-kind bit; any other byte gives 0, which shares no
      /// bit with any mask.
      /// </summary>
      private static int decodeBlockBegin(byte blockCode)
      {
         switch (blockCode)
         {
            case (byte)'{': return DATA;
            case (byte)'(': return COMMENT;
            case (byte)'[': return INDEX;
            case BinaryDataSetStreamCommon.ChBlockBeginQuote: return QUOTE;
            default:
               return 0;
         }
      }

      /// <summary>
      /// Same mapping for closing characters; the quote kind is recognised by the same constant
      /// here as in decodeBlockBegin.
      /// </summary>
      private static int decodeBlockEnd(byte blockCode)
      {
         switch (blockCode)
         {
            case (byte)'}': return DATA;
            case (byte)')': return COMMENT;
            case (byte)']': return INDEX;
            case BinaryDataSetStreamCommon.ChBlockBeginQuote: return QUOTE;
            default:
               return 0;
         }
      }

      /// <summary>
      /// Builds message text for a block mask; for example, DATA|INDEX with begin true gives '{' or
      /// '[', and a mask with none of the four bits gives nothing.
      /// </summary>
      private static string blockMaskToText(int blockMask, bool begin)
      {
         StringBuilder sb = new StringBuilder();
         // isFirst becomes true once any part has been appended, and this is what puts " or "
         // before each later part.
         bool isFirst = false;

         if ((blockMask & DATA) != 0)
         {
            if (isFirst)
               sb.Append(" or ");
            sb.Append("'" + (begin ? '{' : '}') + "'");
            isFirst = true;
         }
         if ((blockMask & COMMENT) != 0)
         {
            if (isFirst)
               sb.Append(" or ");
            sb.Append("'" + (begin ? '(' : ')') + "'");
            isFirst = true;
         }
         if ((blockMask & INDEX) != 0)
         {
            if (isFirst)
               sb.Append(" or ");
            sb.Append("'" + (begin ? '[' : ']') + "'");
            isFirst = true;
         }
         if ((blockMask & QUOTE) != 0)
         {
            if (isFirst)
               sb.Append(" or ");
            sb.Append("'" + (begin ? '"': '"') + "'");
            isFirst = true;
         }

         if (!isFirst)
            sb.Append("nothing");

         return sb.ToString();
      }

      public override bool isDecorated()
      {
         return false;
      }
      
      public override bool endOfStream()
      {
         // The end is reached once the absolute Position reaches streamLength, however much is
         // still buffered.
         return this.Position >= this.streamLength;
      }
		
      protected void verifyNotEndOfStream()
      {
         if (endOfStream()) throwException("Read beyond end of stream");
      }

      public override int currentLine()
      {
         return 0;
      }
      
      public override char readChar()
      {
         verifyNotEndOfStream();
         // A char is read as a raw 16-bit value with no bytecode in front of it.
         char data = (char)source.readInt16();
         return data;
      }
      
      public override int readInt()
      {
         verifyNotEndOfStream();
         // Unlike readInteger, no absent form is accepted: the byte must be the integer bytecode.
         byte bytecode = this.source.readByte();
         if (bytecode != BinaryDataSetStreamCommon.ByteCodeInteger)
            throwException("integer expected");
         int data = this.source.readInt32();
         return data;
      }
      
      public override CInteger readInteger()
      {
         // The invalid bytecode encodes an absent value and yields null; any other non-integer
         // byte throws.
         byte bytecode = this.source.readByte();
         switch (bytecode)
         {
            case BinaryDataSetStreamCommon.ByteCodeInvalid:
               return null;
            case BinaryDataSetStreamCommon.ByteCodeInteger:
               {
                  int data = this.source.readInt32();
                  return new CInteger(data);
               }
            default:
               throw createException("CInteger expected");
         }
      }
      
      public override LongEx readLong()
      {
         // The invalid bytecode yields LongEx.Undefined rather than null.
         byte bytecode = this.source.readByte();
         switch (bytecode)
         {
            case BinaryDataSetStreamCommon.ByteCodeInvalid:
               return LongEx.Undefined;
            case BinaryDataSetStreamCommon.ByteCodeLong:
               {
                  long data = this.source.readLong64();
                  return new LongEx(data);
               }
            default:
               throw createException("LongEx expected");
         }
      }
      
      public override CBoolean readBoolean()
      {
         // Booleans carry no payload, because the bytecode itself holds the value; the invalid
         // bytecode yields null.
         byte bytecode = this.source.readByte();
         switch (bytecode)
         {
            case BinaryDataSetStreamCommon.ByteCodeBooleanFalse:
               return CBoolean.FALSE;
            case BinaryDataSetStreamCommon.ByteCodeBooleanTrue:
               return CBoolean.TRUE;
            case BinaryDataSetStreamCommon.ByteCodeInvalid:
               return null;
            default:
               throw createException("CBoolean expected");
         }
      }
      
      public override DoubleEx readDouble()
      {
         byte bytecode = this.source.readByte();
         switch (bytecode)
         {
            case BinaryDataSetStreamCommon.ByteCodeInvalid:
               return DoubleEx.Undefined;
            case BinaryDataSetStreamCommon.ByteCodeDouble:
               {
                  double data = this.source.readDouble();
                  return new DoubleEx(data);
               }
            default:
               throw createException("DoubleEx expected");
         }
      }
      
      /// <summary>
      /// Unlike readDouble, this rejects the undefined form.
      /// </summary>
      public override double readRawDouble()
      {
         byte bytecode = this.source.readByte();
         if (bytecode != BinaryDataSetStreamCommon.ByteCodeDouble)
            throwException("double expected");
         double data = this.source.readDouble();
         return data;
      }
      
      public override DoubleEx readTime()
      {
         return readDouble();
      }
      
      /// <summary>
      /// Times are encoded as doubles, so this mirrors readRawDouble.
      /// </summary>
      public override double readRawTime()
      {
         byte bytecode = this.source.readByte();
         if (bytecode != BinaryDataSetStreamCommon.ByteCodeDouble)
            throwException("double expected");
         double data = this.source.readDouble();
         return data;
      }
      
      public override System.String readQuote()
      {
         // Sources of version 0.93 or later write a quote bytecode before the string; older
         // sources store only the string.
         if (getSourceVersion() >= 0.93)
         {
            byte bytecode = this.source.readByte();
            if (bytecode != BinaryDataSetStreamCommon.ByteCodeQuote)
               throwException("quote expected");
         }
         String data = this.source.readString();
         return data;
      }
      
      public override System.String readToken()
      {
         byte bytecode = this.source.readByte();
         switch (bytecode)
         {
            case BinaryDataSetStreamCommon.ByteCodeToken:
               String data = this.source.readString();
               return data;
         }
         throw createException("Token expected");
      }
		
      /// <summary>
      /// Returns the next token without consuming it. It returns null at end of stream or when the
      /// next value is not a token, and throws when the bytecode lies in the invalid range.
      /// </summary>
      public override System.String peekToken()
      {
         if (this.endOfStream())
            return null;

         SavePosition();
         try
         {
            byte bytecode = this.source.readByte();
            switch (bytecode)
            {
               case BinaryDataSetStreamCommon.ByteCodeToken:
                  String data = this.source.readString();
                  return data;
            }

            if (bytecode >= BinaryDataSetStreamCommon.ByteCodeInvalidRangeStart)
               throw createException("Unrecognised bytecode when peeking for token");
            return null;
         }
         finally
         {
            // The finally block rewinds in every case, both after a successful read and after the
            // exception.
            RestorePosition();
         }
      }

      public override bool match(System.String cmpStr)
      {
         // Compares the peeked token ordinally and never consumes input.
         String token = this.peekToken();
         if (token == null)
            return false;
         return string.Equals(cmpStr, token);
      }

      public override bool matchAndEat(System.String cmpStr)
      {
         if (!match(cmpStr))
            return false;
			
         // match has already confirmed a token equal to cmpStr, so this consumes exactly that
         // token.
         readToken();
         return true;
      }

      public override void expectBlockBegin(int blockMask)
      {
         // Consumes two bytes: the block-begin bytecode, then the character naming the block kind,
         // whose bit must be in blockMask.
         byte bytecode = this.source.readByte();
         if (bytecode != BinaryDataSetStreamCommon.ByteCodeBlockBegin)
            throwException("Expected " + blockMaskToText(blockMask, true));

         byte blockCode = this.source.readByte();

         int mask = decodeBlockBegin(blockCode);
         bool equal = (mask & blockMask) != 0;
         if (!equal)
            throwException("Expected " + blockMaskToText(blockMask, true));
      }

			
      public override void expectBlockEnd(int blockMask)
      {
         byte bytecode = this.source.readByte();
         if (bytecode != BinaryDataSetStreamCommon.ByteCodeBlockEnd)
            throwException("Expected " + blockMaskToText(blockMask, false));

         byte blockCode = this.source.readByte();

         int mask = decodeBlockEnd(blockCode);
         bool equal = (mask & blockMask) != 0;
         if (!equal)
            throwException("Expected " + blockMaskToText(blockMask, false));
      }
      
      /// <summary>
      /// Returns the kind bits of a pending block begin that are also in blockMask. It returns 0 at
      /// end of stream, for another bytecode, or for a kind outside the mask, and the position is
      /// restored in every case.
      /// </summary>
      public override int peekBlockBegin(int blockMask)
      {
         if (this.endOfStream())
         {
            return 0;
         }

         SavePosition();
         try
         {
            byte bytecode = this.source.readByte();

            if (bytecode >= BinaryDataSetStreamCommon.ByteCodeInvalidRangeStart)
               throwException("Unrecognized bytecode when peeking for block begin");

            if (bytecode != BinaryDataSetStreamCommon.ByteCodeBlockBegin) 
               return 0;

            byte blockCode = this.source.readByte();
            return decodeBlockBegin(blockCode) & blockMask;
         }
         finally
         {
            RestorePosition();
         }
      }
      
      public override int peekBlockEnd(int blockMask)
      {
         if (this.endOfStream())
         {
            return 0;
         }

         SavePosition();
         try
         {
            byte bytecode = this.source.readByte();

            if (bytecode >= BinaryDataSetStreamCommon.ByteCodeInvalidRangeStart)
               throwException("Unrecognized bytecode when peeking for block end");

            if (bytecode != BinaryDataSetStreamCommon.ByteCodeBlockEnd) 
               return 0;

            byte blockCode = this.source.readByte();
            return decodeBlockEnd(blockCode) & blockMask;
         }
         finally
         {
            RestorePosition();
         }
      }
      
      public override void Skip()
      {
         // The bytecode is only peeked, so the matching reader below consumes the whole value,
         // bytecode included.
         byte bytecode = PeekByteCode();
				
         switch (bytecode)
         {
            case BinaryDataSetStreamCommon.ByteCodeInvalid:
               // readDouble accepts the invalid bytecode on its own, so this consumes an absent
               // value of any type.
               readDouble();
               break;
            case BinaryDataSetStreamCommon.ByteCodeToken:
               readToken();
               break;
            case BinaryDataSetStreamCommon.ByteCodeBlockBegin:
               // A mask of -1 has every bit set, so any block kind is accepted.
               expectBlockBegin(-1);
               break;
            case BinaryDataSetStreamCommon.ByteCodeBlockEnd:
               expectBlockEnd(-1);
               break;
            case BinaryDataSetStreamCommon.ByteCodeDouble:
               readRawDouble();
               break;
            case BinaryDataSetStreamCommon.ByteCodeInteger:
               readInt();
               break;
            case BinaryDataSetStreamCommon.ByteCodeBooleanTrue:
            case BinaryDataSetStreamCommon.ByteCodeBooleanFalse:
               readBoolean();
               break;
            case BinaryDataSetStreamCommon.ByteCodeQuote:
               readQuote();
               break;
            default:
               throwException("Unrecognized bytecode when skipping");
               break;
         }
      }
      		
      public override void setTimeOrigin(double timeOrigin)
      {
      }

      
      /// <summary>
      /// Records the absolute start of a region whose raw bytes EndQuotation will return; nested
      /// quotations stack.
      /// </summary>
      public override void BeginQuotation()
      {
         if (quoteStartStack == null)
            this.quoteStartStack = new IntVector();
         this.quoteStartStack.Add((int)Position);
      }

      public override ISourceQuote EndQuotation()
      {
         int stackSize = 0;
         if (quoteStartStack != null)
            stackSize = quoteStartStack.Count;

         if (stackSize == 0)
            throwException("endQuotation had no matching beginQuotation");

         int start = quoteStartStack[stackSize - 1];
         quoteStartStack.RemoveAt(stackSize - 1);

         int stop = (int)Position;
         int len = stop - start;

         // Rewinding to the start and reading len bytes returns the exact encoded bytes read since
         // BeginQuotation; refills kept those bytes because every open quotation start is
         // preserved.
         this.source.Index = start - currentOffset;

         byte[] bytearray = this.source.readByteArray(len);
         return new BinaryDataSetStreamCommon.BinQuote(bytearray);
      }


      /// <summary>
      /// Reads the next bytecode and resets Index to the remembered absolute position; unlike
      /// peekToken, it pushes nothing onto positionStack.
      /// </summary>
      public byte PeekByteCode()
      {
         int pos = (int)Position;

         byte bytecode = this.source.readByte();

         this.source.Index = pos - currentOffset;
         return bytecode;
      }

      
      public override string describePosition()
      {
         StringBuilder sb = new StringBuilder();
         sb.Append(base.describePosition());
         sb.Append("\n");
         sb.Append("Position: " + Position + "\n");
         return sb.ToString();
      }

      /// <summary>
      /// This reader computes no checksum, so enabling has no effect and getChecksum returns 0.
      /// </summary>
      public override void setEnableChecksumming(bool enable)
      {
      }

      public override int getChecksum()
      {
         return 0;
      }

      /// <summary>
      /// The absolute offset into the data: the buffer index plus the stream offset of the buffer's
      /// first byte.
      /// </summary>
      public long Position
      {
         get { return this.source.Index + currentOffset; }
      }
   }
}
