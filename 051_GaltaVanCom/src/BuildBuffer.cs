/*
 * Builds outgoing packet bytes by appending fields to a growable byte array, with multi-byte
 * values stored little-endian. Each append calls reserve first, which grows the array when needed,
 * and then writes at length and advances it. toPacket and toPacketAndFlush hand the array out
 * through a reused packet object without copying it. flush resets the write position and drops an
 * oversized array back to the default size, so anything handed out earlier must be finished with
 * before more bytes are appended.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.Com {

	/// <summary>
	/// A buffer that hasn't yet become a packet.
	/// </summary>
	public class BuildBuffer : IDisposable {

		public BuildBuffer() {
		}

		const int DefaultDefaultBufferSize = 150;
		const float positiveFloatZero = 0f;
		const double positiveDoubleZero = 0d;
		/// <summary>
		/// Sets the size flush shrinks back to; the first array is always 150 bytes, whatever this
		/// field is later set to.
		/// </summary>
		int defaultBufferSize = 150;
		/// <summary>
		/// One packet object is reused by every toPacket call, so each call returns the same
		/// instance.
		/// </summary>
		UnmanagedPacket packet = new UnmanagedPacket();
		byte[] data = new byte[150];
		int length;

		public int DefaultBufferSize {
			get {
				return defaultBufferSize;
			}

			set {
				defaultBufferSize = value;
			}
		}

		/// <summary>
		/// Call this before appending many bytes just to make sure we don't
		/// have to grow the buffer more than once.
		/// </summary>
		public void reserve(int dataLen) {
			// Growth makes room for more than the request: with a 150-byte array, length 148 and a
			// 4-byte reserve, 152 > 150, so the new size is 150*2 + 4 + 5 = 309.
			if (length + dataLen > data.Length) {
				data = MemUtilities.realloc(data, data.Length * 2 + dataLen + 5);
			}
		}

		public void add(byte[] data, int dataOffset, int dataLength) {
			this.reserve(dataLength);
			for (int i = 0; i < dataLength; i++) {
				this.data[length++] = data[dataOffset + i];
			}
		}

		public void add(byte[] data) {
			add(data, 0, data.Length);
		}

		public void appendByte(int value) {
			reserve(1);
			data[length++] = (byte) value;
		}

		public void appendBoolean(bool value) {
			appendByte(value ? 1 : 0);
		}

		/// <summary>
		/// Only the low 16 bits are written, low byte first, so appendUInt16 can share this method.
		/// </summary>
		public void appendInt16(int value) {
			reserve(2);
			data[length++] = (byte) value;
			data[length++] = (byte) (value >> 8);
		}

		public void appendUInt16(int value) {
			appendInt16(value);
		}

		public void appendInt32(int value) {
			reserve(4);
			data[length++] = (byte) (value);
			data[length++] = (byte) (value >> 8);
			data[length++] = (byte) (value >> 16);
			data[length++] = (byte) (value >> 24);
		}

		public void appendLong64(long value) {
			reserve(8);
			for (int i = 0; i < 8; i++) {
				// Shifts of 0, 8, …, 56 write the eight bytes low byte first, matching
				// appendInt32's order.
				data[length++] = (byte) (value >> (i << 3));
			}
		}

		public void appendFloat(float value) {
			// Make sure we don't use negative 0
			if (value == 0.0) value = positiveFloatZero;
			// -0.0 compares equal to 0.0, so the assignment above turns both zeros into positive
			// zero and they always encode the same.
			int v = CFloat.floatToIntBits(value);
			appendInt32(v);
		}

		public void appendDouble(double value) {
			// Make sure we don't use negative 0
			if (value == 0.0) value = positiveDoubleZero;
			long v = CDouble.doubleToLongBits(value);
			appendLong64(v);
		}

		public void appendString(String str) {
			if (str != null) {
				int len = str.Length;
				// Short strings get a 16-bit length. Longer ones get the marker -2 and then a
				// 32-bit length, so 40000 characters produce FE FF followed by 40 9C 00 00.
				if (len < 32768) { // (1 << 15)
					appendInt16(len);
				} else {
					appendInt16(-2);
					appendInt32(len);
				}
				// reserve might have already been done through the call to appendInt32
				// we do it again for when str.length < (1 << 15)
				reserve(len);
				for (int i = 0; i < len; i++) {
					// Only the low byte of each char is stored, so characters above 255 are not
					// kept intact.
					data[length++] = (byte) str[i];
				}
			} else {
				appendInt16(-1);
			}
		}

		/// <summary>
		/// Writes a 32-bit length, or -1 for null, and then each char as a little-endian 16-bit
		/// value.
		/// </summary>
		public void AppendWideString(String str) {
			if (str != null) {
				int len = str.Length;
				appendInt32(len);
				for (int i = 0; i < len; i++) {
					appendInt16(str[i]);
				}
			} else {
				appendInt32(-1);
			}
		}

		public void appendPackedInt(int value) {
			int w;

			// value+1 picks the size: -1..126 takes one byte (5 becomes 06), 127..16510 takes two
			// bytes with the top bit set (200 becomes 80 49), and larger values take four bytes
			// starting at C0 or above. Negative w, or a w too big for four bytes, is written as
			// 255 followed by the raw int32.
			w = (value + 1);
			bool neg = ((w & 0x80000000L) != 0);

			if (w < (1 << 7) && !neg) {
				appendByte(w);
			} else {

				w = w - (1 << 7);
				if (w < (1 << 14) && !neg) {
					w = w + (1 << 15);
					appendByte(w >> 8);
					appendByte(w);
				} else {

					w = w - (1 << 14);
					if (w < 0x3f000000 && !neg) {
						// Subtracting 1<<30 sets the two top bits, so 20000 becomes C0 00 0D A1
						// and its first byte can't be read as the one- or two-byte form.
						w = w - (1 << 30);

						appendByte(w >> 24);
						appendByte(w >> 16);
						appendByte(w >> 8);
						appendByte(w);
					} else {
						appendByte(255);
						appendInt32(value);
					}
				}
			}
		}

		/// <summary>
		/// Appends the contents of the packet.
		/// </summary>
		public void appendPacket(Packet packet) {
			add(packet.Data, packet.start, (packet.end - packet.start));
		}


		/// <summary>
		/// Makes it go back to default size
		/// </summary>
		public void flush() {
			this.length = 0;
			// Once the array has grown past the default size it is replaced rather than reused, so
			// a packet or array handed out earlier keeps the old bytes.
			if (data.Length > defaultBufferSize) {
				data = new byte[defaultBufferSize];
			}
		}

		public int size() {
			return length;
		}

		public int Size {
			get {
				return length;
			}
		}

		public Packet toPacket() {
			// The packet refers to the live array, so its bytes are only valid until the next
			// append or flush.
			packet.Data = data;
			packet.start = 0;
			packet.end = length;
			return packet;
		}

		public Packet toPacketAndFlush() {
			Packet tmpPacket = toPacket();
			flush();

			// If flush replaced the array, the returned packet is left with the old array and a
			// new packet object is made for later calls. Otherwise the buffer keeps sharing both
			// the array and the packet object with the caller.
			if (tmpPacket.Data.Length > defaultBufferSize) {
				packet = new UnmanagedPacket();
			}
			return tmpPacket;
		}

		public byte[] ToArray() {
			// Trims the array to exactly length and keeps the trimmed array as the buffer's own,
			// so the returned array is still the buffer's.
			if (length < data.Length)
				data = MemUtilities.realloc(data, length);
			return data;
		}

		public byte[] copyByteArrayAndFlush() {
			// The trimmed array is taken before flush, so the result survives the reset.
			byte[] result = MemUtilities.realloc(data, length);
			flush();
			return result;
		}

		#region IDisposable Members

		public virtual void Dispose() {
			flush();
		}

		#endregion
	}
}
