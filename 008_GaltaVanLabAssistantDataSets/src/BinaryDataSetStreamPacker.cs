/*
 * Builds and applies a token-level delta between two binary dataset streams. PackBinary checks
 * each stream's 4-byte magic header, tokenizes the rest with ReadToken while recording every
 * token's byte offset, and hands both token arrays to DeltaPacker.PackDelta, which matches tokens
 * through their Equals and GetHashCode and weighs them through BinaryTokenSizeEstimator. Each
 * resulting line set is written as either a copy op naming a byte range of the first stream or an
 * inline op carrying raw bytes from the second. UnpackBinary replays those ops against the first
 * stream to rebuild the second. Both streams given to PackBinary, and the first given to
 * UnpackBinary, must support Seek.
 */
using System;
using System.Collections;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using System.IO;

namespace GaltaVan.LabAssistant.DataSets {
	class BinaryDataSetStreamPacker : DataSetStreamPacker {

		/// <summary>
		/// Base of the token kinds; Size is the cost the estimator reports to DeltaPacker, and
		/// subclasses override Equals and GetHashCode with value comparison so identical tokens in
		/// the two files match.
		/// </summary>
		private class BinaryToken {

			internal virtual int Size {
				get { return 0; }
			}
		}

		/// <summary>
		/// Stands for byte code 2; its double is discarded on read, so every InvalidToken equals
		/// every other and all share one hash.
		/// </summary>
		private class InvalidToken : BinaryToken {
			public override int GetHashCode() {
				return 234574324;
			}

			public override bool Equals(object obj) {
				return obj is InvalidToken;
			}

			internal override int Size {
				get {
					return 1;
				}
			}
		}

		private class StringToken : BinaryToken {
			string str;

			internal StringToken(string str) {
				this.str = str;
			}

			public override int GetHashCode() {
				if (str == null) return 123121239;
				return str.GetHashCode();
			}

			public override bool Equals(object obj) {
				if (!(obj is StringToken))
					return false;
				StringToken other = (StringToken)obj;
				return StringUtilities.Equals(this.str, other.str);
			}


			internal override int Size {
				get {
					// Cost grows with the text: a 10-character string costs 15.
					return str.Length + 4 + 1;
				}
			}
		}

		private class QuoteToken : BinaryToken {
			string str;

			internal QuoteToken(string str) {
				this.str = str;
			}

			public override int GetHashCode() {
				if (str == null) return 122349;
				return str.GetHashCode()+987432;
			}

			public override bool Equals(object obj) {
				if (!(obj is QuoteToken))
					return false;
				QuoteToken other = (QuoteToken)obj;
				return StringUtilities.Equals(this.str, other.str);
			}


			internal override int Size {
				get {
					// Two more than a StringToken of the same text: a 10-character quote costs 17.
					return str.Length + 4 + 1+2;
				}
			}
		}

		private class BlockBegin : BinaryToken {
			int blockCode;

			internal BlockBegin(int blockCode) {
				this.blockCode = blockCode;
			}

			public override int GetHashCode() {
				return 8888333 + blockCode;
			}

			public override bool Equals(object obj) {
				if (!(obj is BlockBegin))
					return false;
				BlockBegin other = (BlockBegin)obj;
				return blockCode == other.blockCode;
			}

			internal override int Size {
				get {
					return 2;
				}
			}
		}

		private class BlockEnd : BinaryToken {
			int blockCode;

			internal BlockEnd(int blockCode) {
				this.blockCode = blockCode;
			}

			public override int GetHashCode() {
				return 333888 + blockCode;
			}

			public override bool Equals(object obj) {
				if (!(obj is BlockEnd))
					return false;
				BlockEnd other = (BlockEnd)obj;
				return blockCode == other.blockCode;
			}

			internal override int Size {
				get {
					return 2;
				}
			}
		}

		private class SingleFloatValue : BinaryToken {
			double data;

			internal SingleFloatValue(double val) {
				this.data = val;
			}

			public override int GetHashCode() {
				return 123452 + data.GetHashCode();
			}

			public override bool Equals(object obj) {
				if (!(obj is SingleFloatValue))
					return false;
				SingleFloatValue other = (SingleFloatValue)obj;
				return this.data.Equals(other.data);
			}

			internal override int Size {
				get {
					return 9;
				}
			}
		}

		private class FloatArray : BinaryToken {
			double[] data;

			internal FloatArray(ArrayDoubleVector doubleVec) {
				this.data = doubleVec.ToArray();

				// Each element's hash is weighted by its 1-based position, so [1.0, 2.0] and [2.0,
				// 1.0] usually hash differently; it is computed once because data is not changed
				// after construction.
				this.hashcode = 95324;
				for (int i=0;i<this.data.Length;i++) {
					this.hashcode += data[i].GetHashCode()*(i+1);
				}
			}

			int hashcode;

			public override int GetHashCode() {
				return hashcode;
			}

			public override bool Equals(object obj) {
				if (!(obj is FloatArray))
					return false;
				FloatArray other = (FloatArray)obj;
				if (this.data.Length != other.data.Length)
					return false;
				for (int i=0;i<data.Length;i++) {
					if (!this.data[i].Equals(other.data[i]))
						return false;
				}
				return true;
			}

			internal override int Size {
				get {
					// Costs 9 per element, the same as that many SingleFloatValue tokens: three
					// elements cost 27.
					return data.Length * 9;
				}
			}
		}

		private class SingleIntValue : BinaryToken {
			int data;

			internal SingleIntValue(int val) {
				this.data = val;
			}

			public override int GetHashCode() {
				return 545435 + data;
			}

			public override bool Equals(object obj) {
				if (!(obj is SingleIntValue))
					return false;
				SingleIntValue other = (SingleIntValue)obj;
				return data == other.data;
			}

			internal override int Size {
				get {
					return 5;
				}
			}
		}

		private class SingleLongValue : BinaryToken {
			long data;

			internal SingleLongValue(long val) {
				this.data = val;
			}

			public override int GetHashCode() {
				// The cast keeps only the low 32 bits, so longs differing only above them share a
				// hash, while Equals still compares the full value.
				return 443434 + (int) data;
			}

			public override bool Equals(object obj) {
				if (!(obj is SingleLongValue))
					return false;
				SingleLongValue other = (SingleLongValue)obj;
				return data == other.data;
			}

			internal override int Size {
				get {
					return 9;
				}
			}
		}

		private class SingleBoolValue : BinaryToken {
			bool data;

			internal SingleBoolValue(bool val) {
				this.data = val;
			}

			public override int GetHashCode() {
				return 827134 + (data ? 1 : 0);
			}

			public override bool Equals(object obj) {
				if (!(obj is SingleBoolValue))
					return false;
				SingleBoolValue other = (SingleBoolValue)obj;
				return data == other.data;
			}

			internal override int Size {
				get {
					return 1;
				}
			}
		}

		private static BinaryToken ReadToken(BinaryDatasetInputStream stream) {
			// Dispatch on the next byte code; each branch then reads the whole token through the
			// matching stream method.
			byte tokenType = stream.PeekByteCode();

			switch (tokenType) {
				case 2: {
					stream.readDouble();
					return new InvalidToken();
				}
				case 3: {
					string val = stream.readToken();
					return new StringToken(val);
				}

				case 4: {
					// peekBlockBegin(-1) learns the block code, then expectBlockBegin with that
					// code consumes the marker.
					int readBlockCode = stream.peekBlockBegin(-1);
					stream.expectBlockBegin(readBlockCode);
					return new BlockBegin(readBlockCode);
				}
				case 5: {
					int readBlockCode = stream.peekBlockEnd(-1);
					stream.expectBlockEnd(readBlockCode);
					return new BlockEnd(readBlockCode);
				}
				case 6: {
					double rawDouble1 = stream.readRawDouble();
					// A run of consecutive code-6 doubles is merged into one FloatArray: codes 6,
					// 6, 6, 7 give a FloatArray of three values followed by a SingleIntValue,
					// while a lone 6 stays a SingleFloatValue.
					if (!stream.endOfStream()) {
							byte nextTokenType = stream.PeekByteCode();
							if (nextTokenType == 6) {
								ArrayDoubleVector doubleVec = new ArrayDoubleVector();
								doubleVec.Add(rawDouble1);
								// Check if it is array
								while (!stream.endOfStream()) {
									byte arrayElementType = stream.PeekByteCode();
									if (arrayElementType != 6)
										break;

									double rawDouble = stream.readRawDouble();
									doubleVec.Add(rawDouble);
								}

								return new FloatArray(doubleVec);
							}
					}
					return new SingleFloatValue(rawDouble1);
				}
				case 7: {
					int rawint = stream.readInt();
					return new SingleIntValue(rawint);
				}
				case 11: {
					long rawlong = (long) stream.readLong();
					return new SingleLongValue(rawlong);
				}
				case 8:
				// Codes 8 and 9 both hold a boolean and produce the same token kind.
				case 9: {
					CBoolean boolean = stream.readBoolean();
					return new SingleBoolValue(boolean.Value);
				}
				case 10: {
					string val = stream.readQuote();
					return new QuoteToken(val);
				}

				default: 
					// Any other byte code aborts tokenizing with DatasetStreamException.
					throw new DatasetStreamException("Unknown byteCode");
			}
		}

		/// <summary>
		/// Collects tokens until end of stream, without the byte offsets that ReadBinaryFile
		/// records.
		/// </summary>
		private static BinaryToken[] ReadTokens(BinaryDatasetInputStream dsStream) {
			ArrayList rv = new ArrayList();
			while (!dsStream.endOfStream()) {
				BinaryToken token = ReadToken(dsStream);
				rv.Add(token);
			}
			return (BinaryToken[])rv.ToArray(typeof(BinaryToken));
		}

		/// <summary>
		/// Pairs N tokens with N+1 offsets: entry i is where token i starts and entry N is where
		/// the last one ends, so tokens i to i+n-1 span offsets[i] to offsets[i+n].
		/// </summary>
		private struct TokenizedFile {
			BinaryToken[] tokens;
			long[] tokenStartIndices;

			internal TokenizedFile(BinaryToken[] tokens, long[] tokenStartIndices) {
				this.tokens = tokens;
				this.tokenStartIndices = tokenStartIndices;
			}

			internal BinaryToken[] Tokens {
				get { return tokens; }
			}

			internal long[] TokenStartIndices {
				get { return tokenStartIndices; }
			}
		}
		
		private static TokenizedFile ReadBinaryFile(BinaryDatasetInputStream dsStream) {
			ArrayList list = new ArrayList();
			long[] tokenStartIndices = new long[10];
			while (!dsStream.endOfStream()) {
				// Save an index to the token start.
				if (list.Count+1 >= tokenStartIndices.Length)
					tokenStartIndices = MemUtilities.realloc(tokenStartIndices);
				// The added 4 matches the 4-byte magic header read before dsStream was built;
				// PackBinary seeks the raw streams with these offsets from SeekOrigin.Begin.
				tokenStartIndices[list.Count] = dsStream.Position+4;

				BinaryToken token = ReadToken(dsStream);
				list.Add(token);
			}
			tokenStartIndices[list.Count] = dsStream.Position+4; // This is the end of last token
			// Trims the array to exactly Count+1 entries. Example: three tokens starting at 4, 13
			// and 18 and ending at 27 give [4, 13, 18, 27].
			tokenStartIndices = MemUtilities.realloc(tokenStartIndices, list.Count+1);


			BinaryToken[] file = (BinaryToken[])list.ToArray(typeof(BinaryToken));
			return new TokenizedFile(file, tokenStartIndices);
		}
		
		private static TokenizedFile ReadBinaryFile(Stream stream) {
			byte[] magic = new byte[4];
			// The 4 magic bytes must precede the token data; anything failing IsBinaryMagic throws
			// DatasetStreamException.
			stream.Read(magic, 0, 4);
			if (!HeadedValue.IsBinaryMagic(magic))
				throw new DatasetStreamException("File doesn't appear to be a binary DataSetStream");

			BinaryDatasetInputStream dsStream = new BinaryDatasetInputStream(stream);
			return ReadBinaryFile(dsStream);
		}
		
		/// <summary>
		/// Op byte layout: bit 0 set marks a copy op; bits 1-2 hold the size code of the first
		/// value and bits 3-4 that of the second, each read back with mask 3.
		/// </summary>
		private const int PackCodeCopyPaste = 1;
		private const int PackCodeFirstValShift = 1;
		private const int PackCodeSecondValShift = 3;

        public static void PackBinary(Stream currentStateBinaryStream, Stream packeeStateBinaryStream, Stream deltaStream) {
			TokenizedFile curTokenFile = ReadBinaryFile(currentStateBinaryStream);
			TokenizedFile packeeTokenFile = ReadBinaryFile(packeeStateBinaryStream);

			BinaryTokenSizeEstimator sizeEstimator = new BinaryTokenSizeEstimator();
			DeltaPacker.PackedLineSet[] packedLines = DeltaPacker.PackDelta(curTokenFile.Tokens, packeeTokenFile.Tokens, sizeEstimator, 9, 5);
			
			BinaryWriter packWriter = new BinaryWriter(deltaStream);
			
			// The op count comes first so UnpackBinary knows how many ops to read.
			packWriter.Write(packedLines.Length);
			
			// Every line set, copy or inline, advances packeeIndex by its token count, so it
			// tracks where in the second file's tokens the next set begins.
			int packeeIndex = 0;
			for (int i=0;i<packedLines.Length;i++) {
				DeltaPacker.PackedLineSet lineSet = packedLines[i];
				int numLines = lineSet.NumLines;
				
				if (lineSet is DeltaPacker.CopyPastedLineSet) {
					DeltaPacker.CopyPastedLineSet copySet = (DeltaPacker.CopyPastedLineSet) lineSet;

					int curIndex = copySet.IndexStartLine;

					// Token indices become byte offsets in the first stream: with offsets [4, 13,
					// 18, 27], a copy of 2 tokens from index 1 gives start 13 and length 27 - 13 =
					// 14.
					long startIndex = curTokenFile.TokenStartIndices[curIndex];
					long endIndex = curTokenFile.TokenStartIndices[curIndex+numLines];
					long copyLength = endIndex-startIndex;

					int packCode = PackCodeCopyPaste;
					packCode |= (GetSizeOfLong(startIndex) << PackCodeFirstValShift);
					packCode |= (GetSizeOfLong(copyLength) << PackCodeSecondValShift);

					// Copy op: the op byte, then start offset and length, each written in the
					// width its size code selects.
					packWriter.Write((byte) packCode);
					WriteLong(startIndex, ((packCode >> PackCodeFirstValShift) & 3), packWriter);
					WriteLong(copyLength, ((packCode >> PackCodeSecondValShift) & 3), packWriter);
					
				} else {
					DeltaPacker.InlineLineSet inlineSet = (DeltaPacker.InlineLineSet) lineSet;
					
					// Inline bytes are taken from the second stream at the offsets of the tokens
					// this set covers.
					long startIndex = packeeTokenFile.TokenStartIndices[packeeIndex];
					long endIndex = packeeTokenFile.TokenStartIndices[packeeIndex+numLines];
					long copyLength = endIndex-startIndex;
					
					int packCode = 0;
					packCode |= (GetSizeOfLong(copyLength) << PackCodeFirstValShift);
					
					// Inline op: bit 0 clear, length size code in bits 1-2, then the length, then
					// the raw bytes.
					packWriter.Write((byte) packCode);
					WriteLong(copyLength, ((packCode >> PackCodeFirstValShift) & 3), packWriter);
					
					// Copy from the packeeStateBinaryStream the bytes needed.
					packeeStateBinaryStream.Seek(startIndex, SeekOrigin.Begin);
					// Needs the second stream to be seekable, since tokenizing already read it to
					// the end.
					BinCopy(packeeStateBinaryStream, deltaStream, copyLength);

				}
				
				packeeIndex += numLines;
				
			}
			

		}
		
		public static void UnpackBinary(Stream currentStateFile, Stream deltaStream, Stream unpackStream) {
			byte[] magic = new byte[4];
			currentStateFile.Read(magic, 0, 4);
			// Only the first stream's magic is checked; it is written out before the ops because
			// they cover only the token bytes after the header.
			if (!HeadedValue.IsBinaryMagic(magic))
				throw new DatasetStreamException("Not a binary DataSet-file");

			unpackStream.Write(magic, 0, 4);

			BinaryReader deltaReader = new BinaryReader(deltaStream);
			int numOpCodes = deltaReader.ReadInt32();
			
			for (int i=0;i<numOpCodes;i++) {
				int opCode = deltaReader.ReadByte();
				// Copy op: seek the first stream to the stored offset and copy from there; inline
				// op: the bytes follow in the delta stream itself.
				if ((opCode & PackCodeCopyPaste) != 0) {
					// Values are read in the order PackBinary wrote them, start then length.
					long startIndex = ReadLong(deltaReader, (opCode >> PackCodeFirstValShift) & 3);
					long copyLength = ReadLong(deltaReader, (opCode >> PackCodeSecondValShift) & 3);
					
					currentStateFile.Seek(startIndex, SeekOrigin.Begin);
					BinCopy(currentStateFile, unpackStream, copyLength);
				} else {
					long copyLength = ReadLong(deltaReader, (opCode >> PackCodeFirstValShift) & 3);
					BinCopy(deltaStream, unpackStream, copyLength);
				}
			}
			
		}
		
		private static void TestBinary(Stream currentStateBinaryStream, Stream packeeStateBinaryStream) {
			TokenizedFile curTokenFile = ReadBinaryFile(currentStateBinaryStream);
			BinaryToken[] curArray = curTokenFile.Tokens;
			BinaryToken[] packArray = ReadBinaryFile(packeeStateBinaryStream).Tokens;

			BinaryTokenSizeEstimator sizeEstimator = new BinaryTokenSizeEstimator();
			// Runs the delta search only and discards its result.
			DeltaPacker.PackDelta(curArray, packArray, sizeEstimator, 9, 9);

			Console.WriteLine("Häpp");
		}
		
		private static void TestPackBinary(string filename1, string filename2, string deltaFilename) {
			FileStream s1 = new FileStream(filename1, FileMode.Open);
			FileStream s2 = new FileStream(filename2, FileMode.Open);
			FileStream delta = new FileStream(deltaFilename, FileMode.Create);
			
			PackBinary(s1, s2, delta);
			s1.Close();
			s2.Close();
			delta.Close();
		}
		
		private static void TestUnpackBinary(string sourceFilename, string deltaFilename, string unpackedFilename) {
			FileStream s1 = new FileStream(sourceFilename, FileMode.Open);
			FileStream delta = new FileStream(deltaFilename, FileMode.Open);
			FileStream unpacked = new FileStream(unpackedFilename, FileMode.Create);
			
			UnpackBinary(s1, delta, unpacked);
			s1.Close();
			delta.Close();
			unpacked.Close();
		}

		/// <summary>
		/// Round trip with fixed paths: packs the second file against the first, then rebuilds it
		/// from the first plus the delta into a fourth file.
		/// </summary>
		public static void TestBinary() {
			string baseDir = "c:\\";
			string baseFilename = baseDir+"perf test.rslt";
			string packOutputFilename = baseDir + "perf test 2.rslt";
			string deltaFilename = "c:\\perf test delta.bin";
			string unpackedFilename = "c:\\perf unpack.rslt";
			
			// Complete test
			TestPackBinary(baseFilename, packOutputFilename, deltaFilename);
			TestUnpackBinary(baseFilename, deltaFilename, unpackedFilename);
		}
		
		/// <summary>
		/// Casts each element to BinaryToken, so PackDelta must be given BinaryToken arrays; each
		/// token's Size becomes its cost.
		/// </summary>
		private class BinaryTokenSizeEstimator : DeltaPacker.ILineSizeEstimator {

			public int EstimateSize(object obj) {
				BinaryToken token = (BinaryToken) obj;
				return token.Size;
			}

		}
	}
}
