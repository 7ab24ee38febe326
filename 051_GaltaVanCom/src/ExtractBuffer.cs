/*
 * Reads the fields that BuildBuffer writes, in the same little-endian and packed formats, from a
 * byte array between a read index and an end position. Every read calls ensure first. When bytes
 * are short, ensure gives an optional handler a chance to supply more input, and throws
 * EndOfStreamException if the bytes are still missing. Buffers from ExtractBufferPool remember
 * their pool, so Dispose returns them there, and the pool then clears the data and disposes any
 * acquired packet.
 */
using System;
using System.IO;
using GaltaVan.Util;

namespace GaltaVan.Com {
	public class ExtractBuffer : IDisposable {
		
		int index;
		byte[] data;
		/// <summary>
		/// The end position in data, not a count: reads run from index up to this offset.
		/// </summary>
		int length;
		/// <summary>
		/// Owned after Acquire: it is disposed when another packet is acquired or when the buffer
		/// is flushed back to its pool.
		/// </summary>
		Packet acquiredPacket;
		ExtractBufferPool pool;
		internal bool isInPool;
		OutOfBufferHandler outOfBufferHandler;

		public ExtractBuffer() {
		}

		/// <summary>
		/// Deep copy constructor.
		/// </summary>
		public ExtractBuffer(ExtractBuffer src) {
			index = src.index;
			data = MemUtilities.copy(src.data);
			length = src.length;
		}

		public ExtractBuffer(Packet packet) {
			setInput(packet);
		}

		internal ExtractBufferPool Pool {
			get {
				return pool;
			}

			set {
				pool = value;
			}
		}

		public OutOfBufferHandler OutOfBufferHandler {
			get {
				return outOfBufferHandler;
			}

			set {
				outOfBufferHandler = value;
			}
		}

		public int Index {
			get {
				return index;
			}

			set {
				this.index = value;
			}
		}


		public void setInput(byte[] data, int length) {
			setInput(data, length, 0);
		}

		public void setInput(byte[] data, int numValidBytes, int offset) {
			this.data = data;
			// With offset 10 and 5 valid bytes, reading starts at 10 and stops at 15.
			length = numValidBytes + offset;
			index = offset;
		}

		public void setInput(Packet packet) {
			data = packet.Data;
			length = packet.end;
			index = packet.start;
		}

		public void Acquire(Packet packet) {
			if (acquiredPacket != null) {
				acquiredPacket.Dispose();
			}

			acquiredPacket = packet;
			data = packet.Data;
			index = packet.start;
			length = packet.end;
		}

		void ensure(int size) {
			if (index + size > length) {
				if (outOfBufferHandler != null) {
					// Passes the shortfall, for example 2 when index is 10, the read needs 4 bytes
					// and length is 12; the handler may call setInput to extend the input before
					// the check below.
					OutOfBufferHandler(this, new OutOfBufferEventArgs(index + size - length));
				}

				if (index + size > length) {
					throw new EndOfStreamException();
				}
			}
		}

		public void get(byte[] trg, int trgOffset, int trgLength) {
			ensure(trgLength);
			for (int i = 0; i < trgLength; i++) {
				trg[i + trgOffset] = data[index + i];
			}
			index += trgLength;
		}

		public void get(byte[] trg) {
			get(trg, 0, trg.Length);
		}

		/// <summary>
		/// Get the number of bytes remaining in this buffer.
		/// </summary>
		public int getRemainingSize() {
			return length - index;
		}

		public byte readByte() {
			ensure(1);
			return data[index++];
		}

		public bool readBoolean() {
			byte ch = readByte();
			return ch != 0;
		}

		public int readInt16() {  // readShort
			ensure(2);
			int temp;
			int temp2;
			temp = data[index++];
			// Only the high byte is sign-extended, so the value reads back as signed 16-bit and FF
			// FF gives -1, which readString needs for its -1 and -2 markers.
			temp2 = (sbyte) data[index++];
			return temp2 << 8 | temp;
		}

		public int readUInt16() {
			// The ushort cast undoes the sign: FF FF reads as 65535.
			return (ushort)readInt16();
		}

		public int readInt32() {
			ensure(4);
			int temp;
			int temp2;
			int temp3;
			int temp4;
			temp = data[index++];
			temp2 = data[index++];
			temp3 = data[index++];
			temp4 = data[index++];
			return temp4 << 24 | temp3 << 16 | temp2 << 8 | temp;
		}

		public long readLong64() {
			ensure(8);
			// Careful! The compiler is rigged to do arithmetical right shifts
			// for all signed types, including long.  We must mask to prevent
			// sign extension!
			uint lo1, lo2, lo3, lo4, lo;
			int hi1, hi2, hi3, hi4, hi;

			lo1 = data[index++];
			lo2 = data[index++];
			lo3 = data[index++];
			lo4 = data[index++];
			lo = lo1 | lo2 << 8 | lo3 << 16 | lo4 << 24;

			hi1 = data[index++];
			hi2 = data[index++];
			hi3 = data[index++];
			hi4 = data[index++];
			hi = hi1 | hi2 << 8 | hi3 << 16 | hi4 << 24;

			// Example: FF FF FF FF 00 00 00 00 gives lo 0xFFFFFFFF and hi 0, so the result is
			// 4294967295 and not -1.
			return (((long)hi) << 32) | lo;
		}


		public float readFloat() {
			ensure(4);
			// BitConverter reads in the machine's byte order, while readDouble assembles its value
			// through readLong64.
			float value = BitConverter.ToSingle(data, index);
			index += 4;
			return value;
		}

		public double readDouble() {
			long value = readLong64();
			return BitConverter.Int64BitsToDouble(value);
		}

		public String readString() {
			int length = readInt16();
			if (length == -1) { // -1 = null
				return null;
			}

			if (length == -2) { // -2 indicates length >= (1 << 15)
				length = readInt32();
			}

			if (length < 0) {
				throw new EndOfStreamException();
			}

			ensure(length);
			char[] trg = new char[length];

			for (int i = 0; i < length; i++) {
				// Each byte becomes one char, the reverse of appendString's narrowing.
				trg[i] = (char) data[index++];
			}

			return new String(trg);
		}

		public int readPackedInt() {
			int x = readByte();
			int x0 = (sbyte) x;
			// Below 0x80 is the one-byte form: byte 06 gives 5. From 0x80 to 0xBF two bytes are
			// read: 80 49 is 32841, and 32841 - 0x7f81 = 200.
			if (x < (1 << 7)) {
				return x0 - 0x01;
			} else {
				x0 = x;
				if (x < (1 << 7) + (1 << 6)) {
					int x1 = readByte();
					x0 = (x0 << 8) | x1;
					return x0 - 0x7f81;
				} else {
					if (x != 0xff) { // 255 indicates a full int follows
						int x1 = readByte();
						x1 = x1 << 16;
						int x2 = readByte();
						x2 = x2 << 8;
						int x3 = readByte();
						x0 = (x0 << 24) | x1 | x2 | x3;
						// C0 00 0D A1 forms the int 0xC0000DA1 = -1073738335, and adding
						// 0x4000407f = 1073758335 gives 20000, undoing the writer's offsets.
						return x0 + 0x4000407f;
					} else {
						return this.readInt32();
					}
				}
			}
		}

		public byte[] readByteArray(int length) {
			ensure(length);
			byte[] buf = new byte[length];
			this.get(buf);
			return buf;
		}

		/// <summary>
		/// Creates a sub extract buffer, starting from the current
		/// position, forwarding it to the specified length, leaving
		/// the parent extractbuffer at the end position.
		/// </summary>
		public ExtractBuffer CreateSubExtractBuffer(int length) {
			ensure(length);
			// The sub-buffer comes from the shared default pool and reads the same array from the
			// current index for length bytes. The parent skips past those bytes.
			ExtractBuffer subValue = ExtractBufferPool.StaticGetExtractBuffer();

			subValue.data = this.data;
			subValue.index = this.index;
			subValue.length = this.index + length;

			this.index += length;

			return subValue;
		}

		public Packet toPacket() {
			// Wraps the unread bytes, from index to length, in a pooled packet.
			PooledPacket packet = PacketPool.StaticGetPacket(length - index);
			packet.SetData(data, index, length - index);
			return packet;
		}

		internal void Flush() {
			// Called when the buffer goes back to its pool: drops the array and disposes any
			// packet taken by Acquire.
			data = null;
			if (acquiredPacket != null) {
				acquiredPacket.Dispose();
				acquiredPacket = null;
			}
		}


		#region IDisposable Members

		public void Dispose() {
			// Buffers made with new have no pool, so disposing one does nothing.
			if (pool != null) {
				pool.ReturnExtractBufferSynchronized(this);
			}
		}

		#endregion
	}

	public class OutOfBufferEventArgs : EventArgs {
		int numRequiredAdditionalBytes;


		internal OutOfBufferEventArgs(int numRequiredAdditionalBytes) {
			this.numRequiredAdditionalBytes = numRequiredAdditionalBytes;
		}

		public int NumRequiredAdditionalBytes {
			get {
				return numRequiredAdditionalBytes;
			}
		}
	}
}
