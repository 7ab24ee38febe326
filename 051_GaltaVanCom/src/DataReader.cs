/*
 * Reads fixed-size binary values and length-prefixed strings from a stream, waiting and retrying
 * when a read returns no data. Every typed read goes through readBytes into one reused scratch
 * array, which the shared ExtractBuffer then decodes. A string is an Int32 length followed by that
 * many 16-bit characters.
 */
using System;

namespace GaltaVan.Com {
	public class DataReader
	{
		private System.IO.Stream stream;

		int sleepDurationBeforeRetry = 100;
		int nRetries = 10;

		byte[] tmpByteArray = new byte[4];
		ExtractBuffer extractBuffer = new ExtractBuffer();

		// Constructors
		public DataReader(System.IO.Stream stream)
		{
			this.stream = stream;
		}

		//*******************************************************************
		// SleepBeforeRetry
		//*******************************************************************
		public int SleepBeforeRetry {
			get { return sleepDurationBeforeRetry; }
			set {
				sleepDurationBeforeRetry = value;
			}
		}

		//*******************************************************************
		// NumRetries
		//*******************************************************************
		public int NumRetries {
			get { return nRetries; }
			set {
				nRetries = value;
			}
		}


		//*******************************************************************
		// readBytes
		//*******************************************************************
		public void readBytes(Byte[] byteArray, int start, int count) {
			int startIndex = 0;
			int retriesLeft = nRetries;
			// A read returning zero or less uses up one retry, and any successful read restores
			// the full count. With the defaults (10 retries, 100 ms) the stream may stall for
			// about one second in a row before the read fails.
			while(startIndex<count && retriesLeft>0) {
				int nRead = stream.Read(byteArray, startIndex+start, count-startIndex);
				if(nRead<=0) {
					try {
						System.Threading.Thread.Sleep(sleepDurationBeforeRetry);
					} catch(Exception) {
						throw new System.IO.IOException("Transfer interrupted");
					}
					retriesLeft--;
				} else {
					retriesLeft = nRetries;
					startIndex += nRead;
				}
			}
			// Reached when the retries ran out early; if NumRetries is zero or less the loop never
			// runs, so any nonzero count fails at once.
			if(startIndex!=count)
				throw new System.IO.IOException("Transfer failed");
		}

		//*******************************************************************
		// readBytes
		//*******************************************************************
		public void readBytes(Byte[] byteArray) {
			readBytes(byteArray, 0, byteArray.Length);
		}

		/// <summary>
		/// The array grows only when it is too small, and the same array is returned each time, so
		/// the next read overwrites it; decode it before reading again.
		/// </summary>
		private Byte[] readByteArray(int length) {
			if(tmpByteArray.Length<length) tmpByteArray = new Byte[length];
			readBytes(tmpByteArray, 0, length);
			return tmpByteArray;
		}

		//*******************************************************************
		// readInt16
		//*******************************************************************
		public Int32 readInt16() {
			try {
				Byte[] tmpBuffer = readByteArray(2);
				// The length is passed because the scratch array may be longer than this value.
				extractBuffer.setInput(tmpBuffer, 2);
				return extractBuffer.readInt16();
			} catch(System.IO.EndOfStreamException) {
				throw new System.IO.IOException();
			}
		}

		public char readChar() {
			return (char)readInt16();
		}

		//*******************************************************************
		// readInt32
		//*******************************************************************
		public Int32 readInt32() {
			Byte[] tmpBuffer = readByteArray(4);
			extractBuffer.setInput(tmpBuffer, 4);
			return extractBuffer.readInt32();
		}

		public Double readDouble() {
			Byte[] tmpBuffer = readByteArray(8);
			extractBuffer.setInput(tmpBuffer, 8);
			return extractBuffer.readDouble();
		}

		public String readString() {
			try {
				Int32 strLen = readInt32();
				// Capacity is capped at 1024 so a large claimed length does not allocate up front.
				if(strLen<0) throw new System.IO.IOException("Invalid string length");
				System.Text.StringBuilder builder = new System.Text.StringBuilder(Math.Min(strLen, 1024));
				// Each character is read as two bytes, so a string of n characters uses 4 + 2n
				// bytes.
				for(int i=0;i<strLen;i++) builder.Append(readChar());
				return builder.ToString();
			} catch(System.IO.EndOfStreamException) {
				throw new System.IO.IOException();
			}
		}
	}
}
