/*
 * Writes primitive values and strings to a sectored-file data block at the block's current
 * position. Each value is serialized through a shared BuildBuffer, and the resulting packet is
 * written to the block. Every write runs under the block's monitor, the same object
 * ActiveBlockBinaryInput locks, so reads and writes on one block do not interleave.
 */
using GaltaVan.Com;
using GaltaVan.LabAssistant.Diagnostics;
using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.LabAssistant.Util.Test;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
	class ActiveBlockBinaryOutput : BinaryOutput {
		SectoredFileSystem.ActiveDataBlock dest;
		TrackedMonitor syncRootObject;

		BuildBuffer buildBuffer = new BuildBuffer();
		byte[] tmpByteArray = new byte[1];

		internal ActiveBlockBinaryOutput(SectoredFileSystem.ActiveDataBlock dest) {
			this.dest = dest;
			this.syncRootObject = dest.SyncRootObject;
		}

		public TrackedMonitor SyncRoot {
			get { return syncRootObject; }
		}

		public void Seek(long position) {
			dest.Seek(position);
		}

		public void WriteByte(int val) {
			lock (syncRootObject) {
				// The cast keeps only the low 8 bits in an unchecked context, so 300 is written as
				// 44.
				tmpByteArray[0] = (byte) val;
				dest.Write(tmpByteArray, 0, 1);
			}
		}

		public void WriteInt32(int val) {
			lock (syncRootObject) {
				BuildBuffer bb = buildBuffer;
				bb.appendInt32(val);
				// The packet's Data is written from start for Length bytes. The same BuildBuffer
				// is reused by the next call.
				Packet p = bb.toPacketAndFlush();
				dest.Write(p.Data, p.start, p.Length);
			}
		}

		public void WriteLong64(long val) {
			lock (syncRootObject) {
				BuildBuffer bb = buildBuffer;
				bb.appendLong64(val);
				Packet p = bb.toPacketAndFlush();
				dest.Write(p.Data, p.start, p.Length);
			}
		}

		public void WriteDouble(double val) {
			lock (syncRootObject) {
				BuildBuffer bb = buildBuffer;
				bb.appendDouble(val);
				Packet p = bb.toPacketAndFlush();
				dest.Write(p.Data, p.start, p.Length);
			}
		}

		public void WriteFloat(float val) {
			lock (syncRootObject) {
				BuildBuffer bb = buildBuffer;
				bb.appendFloat(val);
				Packet p = bb.toPacketAndFlush();
				dest.Write(p.Data, p.start, p.Length);
			}
		}

		public void WriteString(string str) {
			lock (syncRootObject) {
				BuildBuffer bb = buildBuffer;
				bb.AppendWideString(str);
				Packet p = bb.toPacketAndFlush();
				dest.Write(p.Data, p.start, p.Length);
			}
		}

		public long Position {
			get {
				return dest.Position;
			}
		}
	}
}
