/*
 * Binary reader and writer contracts over a seekable store, each carrying a TrackedMonitor for
 * synchronization. Input reads bytes, 32-bit and 64-bit integers, doubles and floats, and reports
 * an upper bound on its length. Output writes the same types and reports its position.
 */
namespace GaltaVan.LabAssistant.Util.HugeHistory {
	public interface BinaryInput {
		TrackedMonitor SyncRoot { get; }

		void Seek(long position);
		long LengthUpperBound { get; }

		int ReadByte();
		int ReadInt32();
		long ReadLong64();
		double ReadDouble();
		float ReadFloat();
	}

	public interface BinaryOutput {
		TrackedMonitor SyncRoot { get; }

		void Seek(long position);
		void WriteByte(int val);
		void WriteInt32(int val);
		void WriteLong64(long val);
		void WriteDouble(double val);
		void WriteFloat(float val);
		long Position { get; }
	}
}
