/*
 * Reads primitive values and length-prefixed strings from a sectored-file data block at the
 * block's current position. Each read copies raw bytes into a scratch array and decodes them
 * through a shared ExtractBuffer. All of this runs under the block's own monitor, so readers and
 * writers of the same block exclude each other.
 */
using System.IO;
using GaltaVan.Com;
using GaltaVan.LabAssistant.Diagnostics;
using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.LabAssistant.Util.Test;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
	class ActiveBlockBinaryInput : BinaryInput {
		SectoredFileSystem.ActiveDataBlock source;
		TrackedMonitor syncRootObject;

        /// <summary>
        /// Scratch decoding state shared by all reads. The lock in each method keeps concurrent
        /// calls from interleaving in it.
        /// </summary>
        ExtractBuffer extractBuffer = new ExtractBuffer();
        byte[] tmpByteArray = new byte[8];

		internal ActiveBlockBinaryInput(SectoredFileSystem.ActiveDataBlock source) {
			this.source = source;
			this.syncRootObject = source.SyncRootObject;
		}

		/// <summary>
		/// Throws IOException when the requested count exceeds what remains between Position and
		/// Length.
		/// </summary>
		void Ensure(long length) {
			long remLength = source.Length - source.Position;
			if (length > remLength) {
				throw new IOException("Read past end of file");
			}
		}

		public TrackedMonitor SyncRoot {
			get { return syncRootObject; }
		}

		public void Seek(long position) {
			source.Seek(position);
		}

		/// <summary>
		/// Returns the total block length, not the count remaining from the current position.
		/// </summary>
		public long LengthUpperBound {
			get { 
				return source.Length;
			}
		}

		public int ReadByte() {
		    lock (syncRootObject) {
		        source.Read(tmpByteArray, 0, 1);
		        int result = tmpByteArray[0];
		        return result;
		    }
		}

		public int ReadInt16() {
		    lock (syncRootObject) {

		        source.Read(tmpByteArray, 0, 2);

		        extractBuffer.setInput(tmpByteArray, 2, 0);
		        int result = extractBuffer.readInt16();
		        return result;
		    }
		}

		public int ReadInt32() {
		    lock (syncRootObject) {
		        source.Read(tmpByteArray, 0, 4);

		        extractBuffer.setInput(tmpByteArray, 4, 0);
		        int result = extractBuffer.readInt32();
		        return result;
		    }
		}

		public long ReadLong64() {
		    lock (syncRootObject) {
		        source.Read(tmpByteArray, 0, 8);

		        extractBuffer.setInput(tmpByteArray, 8, 0);
		        long result = extractBuffer.readLong64();
		        return result;
		    }
		}

		public double ReadDouble() {
		    lock (syncRootObject) {
		        source.Read(tmpByteArray, 0, 8);

		        extractBuffer.setInput(tmpByteArray, 8, 0);
		        double result = extractBuffer.readDouble();
		        return result;
		    }
		}

		public float ReadFloat() {
		    lock (syncRootObject) {
		        source.Read(tmpByteArray, 0, 4);

		        extractBuffer.setInput(tmpByteArray, 4, 0);
		        float result = extractBuffer.readFloat();
		        return result;
		    }
		}

		public string ReadString() {
			lock (syncRootObject) {
		        // The nested ReadInt32 takes the same monitor again, which a C# lock allows for
		        // the owning thread. A length prefix of -1 marks a null string.
		        int length = ReadInt32();

		        if (length == -1) {
					return null;
				} else if (length < 0) {
					throw new IOException("Illegal string format");
				} else {
					Ensure(length);
					// Each character occupies two bytes, decoded as one 16-bit value. A length of
					// 3 reads 6 bytes and yields 3 chars.
					byte[] tmpArr = new byte[length * 2];
					source.Read(tmpArr, 0, tmpArr.Length);

					extractBuffer.setInput(tmpArr, tmpArr.Length, 0);

					char[] charArr = new char[length];
					for (int i = 0; i < length; i++) {
						charArr[i] = (char) extractBuffer.readInt16();
					}

					return new string(charArr);
				}
			}
		}
	}
}
