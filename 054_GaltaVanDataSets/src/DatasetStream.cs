/*
 * Writes dataset markup as typed binary records into an in-memory BuildBuffer. DatasetStream
 * defines the block-type codes. DatasetOutputStream declares the write API and adds shared state:
 * object tag tables, a one-shot key/value store, and the value server and client.
 * BinaryDatasetOutputStream puts a marker byte before each value. It flushes to an optional Stream
 * when endLine is called and the buffer has grown large enough. It keeps a running checksum over
 * the bytes written while checksumming is enabled, using stream positions that include bytes
 * already flushed.
 */
using System;
using System.IO;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.DataSets {
	/**
	 * Specification for a sequential stream of dataset markup elements.
	 */
	public class DatasetStream {
		/// <summary>
		/// Block-type codes passed to beginBlock and endBlock are powers of two. The binary writer
		/// maps each single code to its own byte, and NONE or any other value to 0.
		/// </summary>
		public const int NONE = 0;
		public const int DATA = 1;
		public const int COMMENT = 2;
		public const int INDEX = 4;
		public const int QUOTE = 8;

		public DatasetStream() {
		}
	}

	/**
	 * Stream that allow output of dataset markup elements.
	 */
	public abstract class DatasetOutputStream : DatasetStream {
		#region Fields

		/// <summary>
		/// Set only by the binary constructors that take a server or client, and those constructors
		/// also turn recursion off.
		/// </summary>
		protected ValueServer valueServer;
		protected ValueClient valueClient;

		protected bool recurse = true;
		/// <summary>
		/// There are three independent identity tables. tagTable hands out tags, while initedTable
		/// and multipleWriteTable only record that an object was added.
		/// </summary>
		private IntegerTagTable initedTable = new IntegerTagTable();
		private IntegerTagTable multipleWriteTable = new IntegerTagTable();
		private IntegerTagTable tagTable = new IntegerTagTable();

		#endregion

		#region Methods

		protected DatasetOutputStream() {
		}

		public abstract void writeChar(char value);
		public abstract void writeInt32(int value);
		public abstract void writeInteger(CInteger value);
		public abstract void writeLong(LongEx value);
		public abstract void writeBoolean(CBoolean value);
		public abstract void writeDouble(DoubleEx value);
		public virtual void writeTime(DoubleEx value) {
			// By default a time is written exactly like a double.
			this.writeDouble(value);
		}
		/** Dump a double, but do not care about un-definedness. */
		public virtual void writeRawDouble(double value) {
			// A NaN is written as DoubleEx.Undefined, so readers see it as undefined rather than
			// as a NaN number.
			if(double.IsNaN(value))
				this.writeDouble(DoubleEx.Undefined);
			else
				this.writeDouble(new DoubleEx(value));
		}

		public virtual void writeRawDouble(double value, int precision, bool fixedDecimals) {
			// Precision and fixedDecimals are ignored here and the plain raw write is used.
			this.writeRawDouble(value);
		}
		/** Dump a time, but do not care about un-definedness. */
		public virtual void writeRawTime(double time) {
			if (double.IsNaN(time))
				this.writeTime(DoubleEx.Undefined);
			else
				this.writeTime(new DoubleEx(time));
		}

		public virtual void writeRawTime(double value, int nDecimals) {
			this.writeRawTime(value);
		}
		/** Dump a boolean, but do not care about un-definedness. */
		public virtual void writeRawBoolean(bool value) {
			this.writeBoolean(new CBoolean(value));
		}
		public abstract void writeToken(string token);
		public abstract void writeBlock(DatasetInputStream streamedBlock);
		public virtual void writeQuote(string quote) {
			this.writeToken(quote);
		}
		public int allocateTag(object _object) {
			return tagTable.allocateTag(_object);
		}
		public int getTag(object _object) {
			return tagTable.getTag(_object);
		}
		public void setInited(object _object) {
			initedTable.allocateTag(_object);
		}
		public bool isInited(object _object) {
			// A tag of 0 counts as "not recorded", so isInited relies on the table never handing
			// out 0 for an added object.
			return initedTable.getTag(_object) != 0;
		}
		public void setMultipleWrite(object _object) {
			multipleWriteTable.allocateTag(_object);
		}
		public bool isMultipleWrite(object _object) {
			return multipleWriteTable.getTag(_object) != 0;
		}
		public abstract void beginBlock(int blockType);
		public abstract void endBlock(int blockType);

		public abstract void WriteSourceQuote(ISourceQuote sourceQuote);
		public abstract void writeDecoration(string str);
		public abstract void space();
		public abstract void tab();
		public abstract void endLine();
		public abstract void addTabPrefix();
		public abstract void removeTabPrefix();
		public abstract void setEnableChecksumming(bool enable);
		public abstract int getChecksum();
		public abstract int getPosition();
		public virtual void flush() {
		} // default
		public bool Recurse {
			get {
				return recurse;
			}
		}

		public ValueServer getValueServer() {
			return valueServer;
		}

		public ValueClient getValueClient() {
			return valueClient;
		}

        /// <summary>
        /// Created lazily on the first Store.
        /// </summary>
        private Hashtable tmpHashtable;

        public void Store(Object key, Object val)
        {
            if (tmpHashtable == null)
                tmpHashtable = new Hashtable();

            // Hashtable.Add throws on a duplicate key, so a key must be fetched before it can be
            // stored again.
            tmpHashtable.Add(key, val);
        }
        public Object Fetch(Object key)
        {
            // Fetch is one-shot: it returns the entry and removes it, and a missing key yields
            // null. Store must have run at least once before Fetch, since the table is only
            // created there.
            Object obj = tmpHashtable[key];
            tmpHashtable.Remove(key);
            return obj;
        }

		#endregion
	}

	/** Output stream in binary format. */
	public class BinaryDatasetOutputStream : DatasetOutputStream {
		#region Fields
		/// <summary>
		/// Buffered byte count above which endLine triggers a flush.
		/// </summary>
		const int FLUSH_INTERVAL = 4 * 1024;
		GaltaVan.Com.BuildBuffer destination;
		/// <summary>
		/// Counts bytes already written to outputStream, so getPosition keeps growing across
		/// flushes instead of restarting at the buffer size.
		/// </summary>
		int currentOffset;
		Stream outputStream;

		/// <summary>
		/// Stream position up to which bytes have already been fed to the checksummer.
		/// </summary>
		private int checksumPosition;
		Checksummer checksummer = new SimpleChecksummer();
		bool isChecksummingEnabled = true;
		
		#endregion

		#region Methods
		
		public BinaryDatasetOutputStream() {
			destination = new BuildBuffer();
		}

		public BinaryDatasetOutputStream(BuildBuffer destination) {
			this.destination = destination;
		}

		public BinaryDatasetOutputStream(Stream outputStream) {
			this.destination = new BuildBuffer();
			this.outputStream = outputStream;
			// Only this constructor sets outputStream, so only streams built this way ever flush;
			// the others keep everything in the buffer for ToPacket.
			destination.DefaultBufferSize = 6 * 1024;
		}

        public BinaryDatasetOutputStream(ValueServer valueServer)
		{
			destination = new BuildBuffer();
			this.valueServer = valueServer;
			recurse = false;
		}
		
		public BinaryDatasetOutputStream(ValueClient valueClient) 
		{
			destination = new BuildBuffer();
			this.valueClient = valueClient;
			recurse = false;
		}

		public void setRecurse(bool recurse) {
			this.recurse = recurse;
		}
		
		public override void flush() {
			// With no target stream the data simply stays buffered.
			if (outputStream == null) { //nothing to flush
				return;
			}

			//Store checksum in memory before flushing
			if (isChecksummingEnabled) {
				// Pending bytes must be folded into the checksum before toPacketAndFlush empties
				// the buffer, or they would leave uncounted.
				addToChecksum();
			}

			using (Packet packet = destination.toPacketAndFlush()) {

				byte[] buffer = packet.Data;
				outputStream.Write(buffer, packet.start, packet.Length);
				// Advances the flushed-byte offset so positions stay continuous after the buffer
				// is emptied.
				currentOffset += packet.Length;

			}
		}

		private void checkFlush() {
			// Strictly greater than: 4096 buffered bytes do not flush, 4097 do.
			if (destination.Size > FLUSH_INTERVAL) {
				flush();
			}
		}

		public override void writeChar(char value) {
			// Written as two bytes with no marker byte in front, unlike every other value write.
			destination.appendInt16((short)value);
		}

		public override void writeInt32(int value) {
			destination.appendByte(7);
			destination.appendInt32(value);
		}
		
		public override void writeInteger(CInteger value) {
			if (value != null) {
				destination.appendByte(7);
				destination.appendInt32(value.intValue());
			}
			else {
				// Byte 2 is the shared marker for a null or undefined value, also used for longs,
				// doubles and booleans.
				destination.appendByte(2);
			}
		}

		public override void writeLong(LongEx value) {
			if(value.Valid) {
				destination.appendByte(11);
				destination.appendLong64(value.Value);
			} else {
				destination.appendByte(2);
			}
		}

		public override void writeBoolean(CBoolean value) {
			byte code = 2;
			if (value != null) {
				code = value.booleanValue() ? (byte)9 : (byte)8;
			}
			destination.appendByte(code);
		}

		public override void writeDouble(DoubleEx value) {
			if (value.Valid) {
				destination.appendByte(6);
				destination.appendDouble(value.Value);
			} else {
				destination.appendByte(2);
			}
		}

		/** If possible, use writeRawTime instead. */ //actually, use neither.
		override public void writeTime(DoubleEx value) {
			this.writeDouble(value);
		}
		/** Dump a double, but do not care about un-definedness. */
		override public void writeRawDouble(double value, int precision, bool fixedDecimals) {
			// The raw overrides write NaN as-is under marker 6 instead of the undefined marker,
			// and ignore precision and decimals.
			destination.appendByte(6);
			destination.appendDouble(value);
		}
		override public void writeRawDouble(double value) {
			destination.appendByte(6);
			destination.appendDouble(value);
		}

		/** Dump a time, but do not care about un-definedness. */
		override public void writeRawTime(double time, int nDecimals) {
			destination.appendByte(6);
			destination.appendDouble(time);
		}
		override public void writeRawTime(double time) {
			destination.appendByte(6);
			destination.appendDouble(time);
		}

		/** Dump a boolean, but do not care about un-definedness. */
		override public void writeRawBoolean(Boolean value) {
			// Uses the same two bytes as writeBoolean, but has no null case.
			destination.appendByte(value ? 9 : 8);
		}

		override public void writeQuote(string quote) {
			destination.appendByte(10);
			destination.appendString(quote);
		}

		public override void writeToken(string token) {
			destination.appendByte(3);
			destination.appendString(token);
		}

		public override void writeBlock(DatasetInputStream streamedBlock) {
			throw new InternalErrorException("Not yet implemented");
		}

		public override void beginBlock(int blockType) {
			// A block opens with byte 4 followed by a per-type byte and closes with byte 5 and a
			// matching byte. QUOTE uses 34 for both ends.
			destination.appendByte(4);
			byte b = 0;
			switch (blockType) {
				case DatasetStream.DATA:
					b = 123;
					break;
				case DatasetStream.COMMENT:
					b = 40;
					break;
				case DatasetStream.INDEX:
					b = 91;
					break;
				case DatasetStream.QUOTE:
					b = 34;
					break;
			}
			destination.appendByte(b);
		}

		public override void endBlock(int blockType) {
			destination.appendByte(5);
			byte b = 0;
			switch (blockType) {
				case DatasetStream.DATA:
					b = 125;
					break;
				case DatasetStream.COMMENT:
					b = 41;
					break;
				case DatasetStream.INDEX:
					b = 93;
					break;
				case DatasetStream.QUOTE:
					b = 34;
					break;
			}
			destination.appendByte(b);
		}

		public override void WriteSourceQuote(ISourceQuote sourceQuote) {
			// Only binary quotes are accepted; their stored bytes are copied verbatim into the
			// buffer.
			if (!(sourceQuote is BinaryDataSetStreamCommon.BinQuote)) {
				throw new DatasetStreamException("Can only quote binary to binary");
			}
			BinaryDataSetStreamCommon.BinQuote binQuote = (BinaryDataSetStreamCommon.BinQuote)sourceQuote;
			destination.add(binQuote.BinArray);
		}

		/// <summary>
		/// Layout calls have no effect in binary output.
		/// </summary>
		public override void writeDecoration(string str) {
		}
		public override void space() {
		}
		public override void tab() {
		}

		public override void endLine() {
			// endLine is the only point where automatic flushing happens.
			this.checkFlush();
		}

		public override void addTabPrefix() {
		}

		public override void removeTabPrefix() {
		}

		public void setTimeOrigin(double timeOrigin) {
		}

		private void addToChecksum() {
			// Folds the bytes written since checksumPosition. For example, with checksumPosition
			// 100, position 150 and packet end 80, the offset is 80-(150-100)=30 and the length is
			// 50, so bytes 30..79 are added and checksumPosition becomes 150.
			int currentPosition = this.getPosition();
		   
			using (Packet currentPacket = destination.toPacket()) {
                byte[] data = currentPacket.Data;

				int offset = currentPacket.end - (currentPosition - checksumPosition);
				int length = currentPacket.end - offset;

				checksummer.add(data, offset, length);
				checksumPosition += length;
			}
		}

		public override void setEnableChecksumming(bool enable) {
			// Turning checksumming off first folds what is pending.
			if (isChecksummingEnabled && !enable) { //Save the current checksum before shutting off
				addToChecksum();
			}
			if ((!isChecksummingEnabled) && enable) {
				// Turning it back on moves the start mark to the current position, so bytes
				// written while it was disabled are never counted.
				checksumPosition = this.getPosition();
			}
			this.isChecksummingEnabled = enable;
		}

		public override int getChecksum() {
			// Folds pending bytes first, so the result covers everything counted up to now.
			if (isChecksummingEnabled) {
				addToChecksum();
			}
			return checksummer.getChecksum();
		}

		public override int getPosition() {
			// Bytes still buffered plus bytes already flushed.
			return destination.size() + currentOffset;
		}

		public override string ToString() {
			throw new InternalErrorException("Not yet implemented");
		}
		
		public Packet ToPacket() {
			// Returns the buffered bytes without flushing them or advancing currentOffset.
			return destination.toPacket();
		}

		#endregion
	}



}
