/*
 * Exposes one open FileStream as both a BinaryOutput and a BinaryInput, each a nested class built
 * over the same stream, so a seek or write through one moves the position seen by the other.
 * Writing is gated by the allowWrite flag given at construction. Commit flushes the stream and
 * Dispose closes it. The sync root is only handed out for callers to lock on; none of the methods
 * here take it.
 */
using System;
using System.IO;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
public class DiskFileWriter : VirtualFileWriter
    {
		internal DiskFileWriter(FileStream fileStream, bool allowWrite, TrackedMonitor syncRoot)
		{
			this.fileStream = fileStream;
			this.allowWrite = allowWrite;
			this.syncRoot = syncRoot;
			binaryOutput = new DiskBinaryOutput(this);
			binaryInput = new DiskBinaryInput(this);
            if (False) {
                AppendCountChanged.Invoke(null, EventArgs.Empty);
                ChangeCountChanged.Invoke(null, EventArgs.Empty);
            }
        }

        public TrackedMonitor SyncRoot
		{
			get { return syncRoot; }
		}

		public ITransactionInterface TransactionInferface
		{
			get {return null;}
		}

		public void Commit()
		{
			fileStream.Flush();
		}

		public BinaryOutput BinaryOutput
		{
			get {
				// Read-only writers reject access to the output with an IOException; BinaryInput
				// stays available either way.
				if (!allowWrite) throw new IOException("Write permission denied");
				return binaryOutput; }
		}

		public void Dispose()
		{
			// Closes the shared stream, which ends use of both the reader and the writer built
			// over it.
			fileStream.Close();
		}

		/// <summary>
		/// AppendCount and ChangeCount are both the constant 1 for a disk file.
		/// </summary>
		public int AppendCount
		{
			get {return 1;}
		}

		public int ChangeCount
		{
			get {return 1;}
		}

		public BinaryInput BinaryInput
		{
			get {return binaryInput;}
		}


        private static readonly bool False;

        #pragma warning disable 67
        public event EventHandler AppendCountChanged;
        public event EventHandler ChangeCountChanged;
        #pragma warning restore

        TrackedMonitor syncRoot;

        FileStream fileStream;
        bool allowWrite;

        class DiskBinaryOutput : BinaryOutput {
            public DiskBinaryOutput(DiskFileWriter owner) {
                this.owner = owner;
                // Writes go through this BinaryWriter onto the owner's stream and reach the file
                // once the FileStream buffer is flushed by Commit or closed by Dispose.
                binaryWriter = new BinaryWriter(owner.fileStream);
            }


            public TrackedMonitor SyncRoot {
                get {return owner.syncRoot;}
            }


            public void Seek(long position)
            {
                // Positions are absolute offsets from the start of the file.
                owner.fileStream.Seek(position, SeekOrigin.Begin);
            }


            public void WriteByte(int val)
            {
                // Only the low 8 bits are kept, e.g. 300 is written as 44.
                binaryWriter.Write((byte)val);
            }


            public void WriteInt32(int val)
            {
                binaryWriter.Write(val);
            }


            public void WriteLong64(long val)
            {
                binaryWriter.Write(val);
            }


            public void WriteDouble(double val)
            {
                binaryWriter.Write(val);
            }


            public void WriteFloat(float val)
            {
                binaryWriter.Write(val);
            }


            public long Position {
                get {return owner.fileStream.Position;}
            }

            private DiskFileWriter owner;
            private BinaryWriter binaryWriter;
        }

		DiskBinaryOutput binaryOutput;


        class DiskBinaryInput : BinaryInput {
            public DiskBinaryInput(DiskFileWriter owner) {
                this.owner = owner;
                fileStream = owner.fileStream;
                syncRoot = owner.syncRoot;
                // Shares its position with DiskBinaryOutput's writer, so a read continues wherever
                // the last write or seek left the stream.
                binaryReader = new BinaryReader(fileStream);
            }


            public TrackedMonitor SyncRoot {
                get {return syncRoot;}
            }


            public void Seek(long position) {
                fileStream.Seek(position, SeekOrigin.Begin);
            }


            /// <summary>
            /// The stream length is read on first access and cached, so bytes written after that
            /// are not counted.
            /// </summary>
            public long LengthUpperBound {
                get {
                    if (!knowFileLength) {
                        fileLength = fileStream.Length;
                        knowFileLength = true;
                    }
                    return fileLength;
                }
            }


            public int ReadByte() {
                return binaryReader.ReadByte();
            }


            public int ReadInt32() {
                return binaryReader.ReadInt32();
            }


            public long ReadLong64() {
                return binaryReader.ReadInt64();
            }


            public double ReadDouble() {
                return binaryReader.ReadDouble();
            }


            public float ReadFloat() {
                return binaryReader.ReadSingle();
            }

            DiskFileWriter owner;
            FileStream fileStream;
            TrackedMonitor syncRoot;
            BinaryReader binaryReader;

            bool knowFileLength;
            long fileLength;
        }


		DiskBinaryInput binaryInput;
    }
}
