/*
 * Packs one dataset stream into a delta relative to a reference stream, and rebuilds it from that
 * delta and the same reference. Pack writes one header byte that picks a mode, and Unpack reads it
 * and takes the matching branch. If one stream is binary and the other is not, the mode is a plain
 * copy. Otherwise the binary or text routine does the work. Text mode splits both streams into
 * '\n' lines and gets line sets from DeltaPacker. It stores each set as either a start and count
 * into the reference lines or the literal lines, with integer widths packed as 2-bit size codes in
 * a flag byte.
 */
using System;
using System.IO;
using System.Collections;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets {
	public class DataSetStreamPacker {
		/// <summary>
		/// Caps each BinCopy read at 16 KiB, so the work buffer never grows past that however large
		/// the copy is.
		/// </summary>
		const long MaxCopyChunkSize = 16 * 1024;

		/// <summary>
		/// A size code fits in two bits: 0 to 3 select a byte, ushort, uint or long field.
		/// </summary>
		protected const int PackCodeSizeMask   = 3;
		
		protected const int PackCodeSizeByte   = 0;
		protected const int PackCodeSizeUInt16 = 1;
		protected const int PackCodeSizeUInt32 = 2;
		protected const int PackCodeSizeLong64 = 3;

		/// <summary>
		/// The first byte of every delta written by Pack; Unpack throws on any value other than
		/// these three.
		/// </summary>
		const int HeaderPackCodeFull   = 0;
		const int HeaderPackCodeBinary = 1;
		const int HeaderPackCodeText   = 2;

		
		/// <summary>
		/// Picks the narrowest width that survives a cast unchanged: 300 fails as a byte (becomes
		/// 44) but survives as a ushort, giving code 1. A negative value changes under all three
		/// unsigned casts, so it always takes the 8-byte code.
		/// </summary>
		protected static int GetSizeOfLong(long val) {
			if (val == (byte)val) { return PackCodeSizeByte; }
			if (val == (ushort)val) { return PackCodeSizeUInt16; }
			if (val == (uint)val) { return PackCodeSizeUInt32; }
			return PackCodeSizeLong64;
		}

		/// <summary>
		/// The value is truncated to the chosen width, so the code must come from GetSizeOfLong for
		/// this same value or the high bits are lost.
		/// </summary>
		protected static void WriteLong(long val, int packCodeSize, BinaryWriter dest) {
			packCodeSize &= PackCodeSizeMask;
			switch (packCodeSize) {
				case PackCodeSizeByte: dest.Write((byte)val); break;
				case PackCodeSizeUInt16: dest.Write((ushort)val); break;
				case PackCodeSizeUInt32: dest.Write((uint)val); break;
				case PackCodeSizeLong64: dest.Write(val); break;
				default: throw new InternalErrorException();
			}
		}

		/// <summary>
		/// Narrow widths are read as unsigned and widen to a non-negative long, matching
		/// GetSizeOfLong, which only chooses them for non-negative values.
		/// </summary>
		protected static long ReadLong(BinaryReader src, int packCodeSize) {
			packCodeSize &= PackCodeSizeMask;
			switch (packCodeSize) {
				case PackCodeSizeByte: return src.ReadByte();
				case PackCodeSizeUInt16: return src.ReadUInt16();
				case PackCodeSizeUInt32: return src.ReadUInt32();
				case PackCodeSizeLong64: return src.ReadInt64();
				default: throw new InternalErrorException();
			}
		}

		
		/// <summary>
		/// The length is counted as actually read, so a short read writes only the bytes it got.
		/// </summary>
		protected static void BinCopy(Stream sourceStream, Stream destStream, long length) {
			// Chunked copy from source stream to destination stream, specified length.  
			// A partly underestimated length will just result in a partial copy.

			byte[] workBuf = null;
			// Each pass moves at most 16 KiB and subtracts what was actually read. The loop stops
			// once length reaches zero or Read returns 0 at the end of the source.
			while (length > 0) {
				long thisLength = length;
				if (thisLength > MaxCopyChunkSize) { thisLength = MaxCopyChunkSize; }
				// Chunks only shrink as length falls, so the buffer from the first pass is reused.
				if (workBuf == null || workBuf.Length < thisLength) { workBuf = new byte[thisLength]; }
				// thisLength is at most 16384 here, so the int cast keeps its value.
				int bytesRead = sourceStream.Read(workBuf, 0, (int)thisLength);
				if (bytesRead <= 0) { break; }
				destStream.Write(workBuf, 0, bytesRead);
				length -= bytesRead;
			}
		}

		/// <summary>
		/// Peeks at four bytes and seeks back, so the caller's position is unchanged; the stream
		/// must support Position, Length and Seek. Fewer than four remaining bytes counts as text.
		/// </summary>
		static bool IsBinary(Stream stream) {
			long origPos = stream.Position;
			if (origPos + 4 > stream.Length) { return false; }
			byte[] magic = new byte[4];
			stream.Read(magic,0,4);
			stream.Seek(origPos,SeekOrigin.Begin);
			return HeadedValue.IsBinaryMagic(magic);
		}

		public static void Pack(Stream currentStateStream, Stream packeeStateStream, Stream deltaStream) {
			bool currentStateBinary = IsBinary(currentStateStream);
			bool packeeStateBinary = IsBinary(packeeStateStream);
            			
			BinaryWriter deltaWriter = new BinaryWriter(deltaStream);
            
			// When the formats differ, no delta is built: the header is followed by an 8-byte
			// length and the raw remaining packee bytes.
			if (currentStateBinary != packeeStateBinary) {
				deltaStream.WriteByte(HeaderPackCodeFull);
				// Counts from the current position to the end, the position IsBinary restored.
				long packLen = packeeStateStream.Length - packeeStateStream.Position;
				deltaWriter.Write(packLen);
				BinCopy(packeeStateStream,deltaStream,packLen);
			} else if (currentStateBinary) {
				deltaStream.WriteByte(HeaderPackCodeBinary);
				BinaryDataSetStreamPacker.PackBinary(currentStateStream, packeeStateStream, deltaStream);
			} else {
				deltaStream.WriteByte(HeaderPackCodeText);
				TextDataSetStreamPacker.PackText(currentStateStream, packeeStateStream, deltaStream);
			}
		}
		
		/// <summary>
		/// The reference stream is read only in the binary and text branches; a full copy needs
		/// only the delta.
		/// </summary>
		public static void Unpack(Stream currentStateFile, Stream deltaStream, Stream unpackStream) {
			BinaryReader reader = new BinaryReader(deltaStream);
			int codeType = reader.ReadByte();
			switch (codeType) {
				case HeaderPackCodeFull:
					long size = reader.ReadInt64();
					// Rejects negative sizes, and on seekable streams sizes larger than the
					// remaining bytes. On other streams BinCopy simply stops at the end of the
					// data.
					if (size < 0 || (deltaStream.CanSeek && size > deltaStream.Length - deltaStream.Position)) {
						throw new DatasetStreamException("Not a valid delta-stream");
					}
					BinCopy(deltaStream, unpackStream, size);
					break;
				case HeaderPackCodeBinary:
					BinaryDataSetStreamPacker.UnpackBinary(currentStateFile, deltaStream, unpackStream);
					break;
				case HeaderPackCodeText:
					TextDataSetStreamPacker.UnpackText(currentStateFile, deltaStream, unpackStream);
					break;
				default:
					throw new DatasetStreamException("Not a valid delta-stream");
			}
		}

		/// <summary>
		/// The nested using blocks dispose all three streams even if Pack throws; FileMode.Create
		/// truncates an existing delta file.
		/// </summary>
		public static void PackFile(string currentStateFilename, string packeeFilename, string deltaFilename) {
			using (FileStream currentStateStream = new FileStream(currentStateFilename, FileMode.Open)) {
				using (FileStream packeeStateStream = new FileStream(packeeFilename, FileMode.Open)) {
					using (FileStream deltaStream = new FileStream(deltaFilename, FileMode.Create)) {
						Pack(currentStateStream, packeeStateStream, deltaStream);
					}
				}
			}
		}
	
		public static void UnpackFile(string sourceFilename, string deltaFilename, string unpackedFilename) {
			using (FileStream sourceStream = new FileStream(sourceFilename, FileMode.Open)) {
				using (FileStream deltaStream = new FileStream(deltaFilename, FileMode.Open)) {
					using (FileStream unpackedStream = new FileStream(unpackedFilename, FileMode.Create)) {
						Unpack(sourceStream, deltaStream, unpackedStream);
					}
				}
			}
		}

		/// <summary>
		/// A round trip: the second file is packed against the first, then rebuilt with the first
		/// as reference.
		/// </summary>
		public static void Test() {
			string dataDir = "c:\\";
			string filename1 = dataDir + "perf test.rslt";
			string filename2 = dataDir + "perf test 2.rslt";
			string deltaFilename = @"c:\perf test delta.bin";
			string unpackedFilename = @"c:\perf unpack.rslt";
			PackFile(filename1, filename2, deltaFilename);
			UnpackFile(filename1, deltaFilename, unpackedFilename);
		}

    }
	internal class TextDataSetStreamPacker : DataSetStreamPacker {

		/// <summary>
		/// Gives DeltaPacker each line's cost as its character count.
		/// </summary>
		class StringSizeEstimator : GaltaVan.LabAssistant.Util.DeltaPacker.ILineSizeEstimator {
			public int EstimateSize(object line) { 
                string lineStr = (string)line;
                return lineStr.Length;
			}			
		}

		/// <summary>
		/// Splits on '\n' only, so a '\r' stays at the line end. "a\n\nb" gives ["a","","b"], a
		/// trailing '\n' adds no empty last line ("a\nb\n" gives ["a","b"]), and empty text gives
		/// an empty array.
		/// </summary>
		static string[] ExtractLines(string text) {
			ArrayList linesList = new ArrayList();
	
			int pos=0;
			while(pos < text.Length) {
				int nextSep = text.IndexOf('\n',pos);
				if (nextSep < 0) {
					linesList.Add(text.Substring(pos));
					break;
				}
				string thisLine = text.Substring(pos,nextSep-pos);
				linesList.Add(thisLine);
				pos = nextSep+1;
						
			}
			return (string[])linesList.ToArray(typeof(string));
		}


		static string[] ReadTextFile(Stream stream) {
			string text = DataSetFile.readString(stream);
			return ExtractLines(text);
		}
		
		/// <summary>
		/// Writes an int32 length and then one byte per char keeping its low 8 bits, so only chars
		/// 0 to 255 come back unchanged through ReadLine.
		/// </summary>
		static void WriteLine(string line, BinaryWriter dest) {
			int ll = line.Length;
			byte[] buf = new byte[line.Length];
			for (int i=0; i < ll; ++i) {
				buf[i] = (byte)line[i]; 
			}
							
			dest.Write(ll);
			dest.Write(buf, 0, ll);
		}

		static string ReadLine(BinaryReader source) {
			int ll = source.ReadInt32();
			Stream baseStream = source.BaseStream;
			// The same bounds check as the full-copy header, before the buffer is allocated.
			if (ll < 0 || (baseStream.CanSeek && ll > baseStream.Length - baseStream.Position)) {
				throw new DatasetStreamException("Not a valid delta-stream");
			}
			byte[] buf = new byte[ll];
			source.Read(buf,0,ll);
			
			char[] cbuf = new char[ll];
			for (int i=0; i<ll; ++i) {
				cbuf[i] = (char)buf[i];
			}
			return new string(cbuf);
		}
	
		/// <summary>
		/// Every line gets a '\n', so rebuilt text ends with one even when the packee did not:
		/// "a\nb" comes back as "a\nb\n".
		/// </summary>
		static void OutputLine(string line, Stream dest) {
			
			int ll = line.Length;
			byte[] buf = new byte[line.Length+1];
			for (int i=0; i < ll; ++i) {
				buf[i] = (byte)line[i]; 
			}
			buf[ll] = (byte)'\n';
			dest.Write(buf,0,ll+1);	
			Console.WriteLine(line);
		}
		
		const int PackCodeCopyPaste=1;
		const int PackCodeFirstValShift=1;
		const int PackCodeSecondValShift=3;
		//  bit 0 flags copy-paste; bits 1-2 give the size code of the first length word
		// if CopyPaste:  bits 3-4 give the size code of the second length word
		

		public static void PackText(Stream currentStateBinaryStream, Stream packeeStateBinaryStream, Stream deltaStream) {
            
			string[] curState = ReadTextFile(currentStateBinaryStream);
			string[] pkgState = ReadTextFile(packeeStateBinaryStream);
			
			StringSizeEstimator eLine = new StringSizeEstimator();

			GaltaVan.LabAssistant.Util.DeltaPacker.PackedLineSet[] packedSets = GaltaVan.LabAssistant.Util.DeltaPacker.PackDelta(curState,pkgState,eLine,9,5);
            
			BinaryWriter deltaWriter = new BinaryWriter(deltaStream);

			// The set count comes first, so UnpackText knows how many flag bytes follow.
			deltaWriter.Write(packedSets.Length);
			int nLinesRepresented = 0;
			for (int i=0; i<packedSets.Length; ++i) {
				GaltaVan.LabAssistant.Util.DeltaPacker.PackedLineSet thisSet = packedSets[i];
				int nLines = thisSet.NumLines;
				if (thisSet is GaltaVan.LabAssistant.Util.DeltaPacker.CopyPastedLineSet) {
					GaltaVan.LabAssistant.Util.DeltaPacker.CopyPastedLineSet cps = (GaltaVan.LabAssistant.Util.DeltaPacker.CopyPastedLineSet)thisSet;
					long copyStart = cps.IndexStartLine;
					int packCode = PackCodeCopyPaste;
					packCode |= (GetSizeOfLong(copyStart) & PackCodeSizeMask) << PackCodeFirstValShift;
					packCode |= (GetSizeOfLong(nLines) & PackCodeSizeMask) << PackCodeSecondValShift;
					deltaWriter.Write((byte)packCode);
					// The size codes are taken back out of packCode, so the field widths always
					// match the flag byte that UnpackText decodes.
					WriteLong(copyStart, (packCode >> PackCodeFirstValShift) & PackCodeSizeMask, deltaWriter);
					WriteLong(nLines, (packCode >> PackCodeSecondValShift) & PackCodeSizeMask, deltaWriter);
				} else {
					GaltaVan.LabAssistant.Util.DeltaPacker.InlineLineSet inlSet = (GaltaVan.LabAssistant.Util.DeltaPacker.InlineLineSet)thisSet;

					// Bit 0 is clear for an inline set and bits 3 and 4 stay zero; only the line
					// count is encoded.
					int packCode = 0;
					packCode |= (GetSizeOfLong(nLines) & PackCodeSizeMask) << PackCodeFirstValShift;

					deltaWriter.Write((byte)packCode);
					WriteLong(nLines,(packCode >> PackCodeFirstValShift)& PackCodeSizeMask,deltaWriter);
					for (int j=0; j<nLines; ++j) {
						WriteLine((string)inlSet.Lines[j], deltaWriter);						
					}
				}	
				nLinesRepresented += nLines; 
			}
		}	


		public static void UnpackText(Stream currentStateFile, Stream deltaStream, Stream unpackStream) {
			string[] currentState = ReadTextFile(currentStateFile);
			BinaryReader deltaReader = new BinaryReader(deltaStream);
			int nSubStreams = deltaReader.ReadInt32();
			for (int si=0; si<nSubStreams;++si) {
				int packCode = deltaReader.ReadByte();
				// Bit 0 set means a copy from the reference lines, otherwise inline lines follow.
				if ((packCode & PackCodeCopyPaste) != 0) { 
					long copyStartVal = ReadLong(deltaReader, (packCode >> PackCodeFirstValShift) & PackCodeSizeMask);
					long nLinesVal = ReadLong(deltaReader, (packCode >> PackCodeSecondValShift) & PackCodeSizeMask);
					// The check runs before the int casts and the indexing. With 10 reference
					// lines, start 8 and count 3 is rejected because 3 > 10 - 8.
					if (copyStartVal < 0 || nLinesVal < 0 || copyStartVal > currentState.Length || nLinesVal > currentState.Length - copyStartVal) {
						throw new DatasetStreamException("Not a valid delta-stream");
					}
					int copyStart = (int)copyStartVal;
					int nLines = (int)nLinesVal;
					for (int li=0; li<nLines; ++li) {
						OutputLine(currentState[copyStart+li], unpackStream);
					}
				} else {
					long nLines = (int)ReadLong(deltaReader, (packCode >> PackCodeFirstValShift) & PackCodeSizeMask);
					for (int li=0; li<nLines; ++li) {
						string line = ReadLine(deltaReader);
						OutputLine(line,unpackStream);						
					}
				}
			}
		}


		static void TestPackText(string filename1, string filename2, string deltaFilename) {
			FileStream filestream1 = new FileStream(filename1,FileMode.Open);
			FileStream filestream2 = new FileStream(filename2,FileMode.Open);
			FileStream deltaStream = new FileStream(deltaFilename,FileMode.Create);
			PackText(filestream1,filestream2,deltaStream);
			filestream1.Close();
			filestream2.Close();
			deltaStream.Close();			
		}

		static void TestUnpackText(string sourceFilename, string deltaFilename, string unpackedFilename) {
			FileStream   sourceStream = new FileStream(sourceFilename,FileMode.Open);
			FileStream   deltaStream = new FileStream(deltaFilename,FileMode.Open);
			FileStream  unpackedStream = new FileStream(unpackedFilename,FileMode.Create);
			UnpackText(sourceStream,deltaStream,unpackedStream);
			sourceStream.Close();
			deltaStream.Close();
			unpackedStream.Close();
		}

		public static void TestText() {
			string dataDir = "c:\\";
			string filename1 = dataDir + "perf test text.rslt";
			string filename2 = dataDir + "perf test text 2.rslt";
			string deltaFilename = @"c:\perf test text delta.bin";
			string unpackedFilename = @"c:\perf text unpack.rslt";
			TestPackText(filename1, filename2, deltaFilename);
			TestUnpackText(filename1,deltaFilename,unpackedFilename);
		}
	}
}		
