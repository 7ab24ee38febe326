using System;
using System.IO;

namespace GaltaVan.Com {
	public class DataWriter
	{
		private Stream stream;
		/// <summary>
		/// Reused for every write; each write is framed by beginWrite and endWrite.
		/// </summary>
		private BuildBuffer buildBuffer = new BuildBuffer();

		public DataWriter(Stream stream)
		{
			this.stream = stream;
		}

		//*******************************************************************
		// flushBuildBuffer
		//*******************************************************************
		/// <summary>
		/// Writes out all the data in the build buffer
		/// </summary>
		private void flushBuildBuffer() {
			Packet packet = buildBuffer.toPacketAndFlush();
			// Empty buffers are skipped so that no zero-length Write reaches the stream.
			if(packet.end>packet.start) {
				stream.Write(packet.Data, packet.start, packet.end-packet.start);
			}
		}

		//*******************************************************************
		// beginWrite
		//*******************************************************************
		/// <summary>
		/// Retrieves the build buffer with the current state
		/// </summary>
		public BuildBuffer beginWrite() {
			// Anything left from a write that was never ended is sent first, so bytes keep their
			// order.
			flushBuildBuffer();
			return buildBuffer;
		}
		
		//*******************************************************************
		// endWrite
		//*******************************************************************
		/// <summary>
		/// Writes out all content of the buildBuffer
		/// </summary>
		public void endWrite() {
			flushBuildBuffer();
		}

		//*******************************************************************
		// add
		//*******************************************************************
		/// <summary>
		/// Eeasily appends a packet to be sent
		/// </summary>
		public void add(Byte[] array, int start, int count) {
			// Goes straight to the stream, bypassing the build buffer; a pending beginWrite must
			// be ended before this call or the order changes.
			stream.Write(array, start, count);
		}

		public void add(Byte[] array) {
			add(array, 0, array.Length);
		}

		public void writeInt32(Int32 val) {
			BuildBuffer buffer = beginWrite();
			buffer.appendInt32(val);
			endWrite();
		}

		public void writeInt16(Int32 val) {
			BuildBuffer buffer = beginWrite();
			buffer.appendInt16(val);
			endWrite();
		}

		public void writeDouble(Double val) {
			BuildBuffer buffer = beginWrite();
			buffer.appendDouble(val);
			endWrite();
		}

		public void writeString(String str) {
			// Format: an Int32 char count followed by one 16-bit value per UTF-16 code unit, so
			// "ab" takes 4 + 2*2 = 8 bytes.
			writeInt32(str.Length);
			BuildBuffer buffer = beginWrite();
			for(int i=0;i<str.Length;i++) {
				buffer.appendInt16(str[i]);
			}
			endWrite();
		}
	}
}
