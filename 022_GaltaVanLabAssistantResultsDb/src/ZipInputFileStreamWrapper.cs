/*
 * Wraps the read stream of one zipped entry as a read-only, forward-only Stream. Length comes from
 * the entry's Size rather than from the underlying stream. Read blocks until the requested count
 * is filled or the data ends. Seek, Position, SetLength and Write all throw.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Xceed.FileSystem;
using Xceed.Zip;

namespace GaltaVan.LabAssistant.ResultsDb
{
	class ZipInputFileStreamWrapper : Stream
	{
		// The read-only stream obtained from ZipFile is not nice, because 
		// it has an unknown position and its length is impossible to check
		// This wrapper solves this.


		readonly ZippedFile zipFile;
		
		Stream baseStream;

		bool isClosed;

		public ZipInputFileStreamWrapper(ZippedFile zippedFile)
		{
			this.zipFile = zippedFile;
			this.baseStream = zippedFile.OpenRead();
		}

		public bool IsClosed {
			get { return isClosed; }
		}

		public override bool CanRead {
			get { return true; }
		}

		public override bool CanWrite  {
			get { return false; }
		}

		public override bool CanSeek {
			get { return false; }
		}

		public override int Read([In, Out] byte[] buffer, int offset, int count) {
			if (this.isClosed) {
				throw new ObjectDisposedException("Cannot read from a closed stream.");
			}
			int totalRead = 0;
			while (totalRead < count) {
				// Loops because one base read may return fewer bytes. Example: count 100, and the
				// base returns 60 and then 40, giving 100. The result is short only at end of
				// data.
				int bytesRead = baseStream.Read(buffer, offset + totalRead, count - totalRead);
				totalRead += bytesRead;
				if (bytesRead == 0)
					break;
			}
			return totalRead;
		}

		public override long Seek(long offset, SeekOrigin origin) {
			throw new InvalidOperationException("Cannot Seek in ZipFileStreamWrapper");
		}

		public override void SetLength(long value) {
			throw new InvalidOperationException("Cannot SetLength in ZipFileStreamWrapper");
		}

		public override void Write(byte[] buffer, int offset, int count) {
			throw new InvalidOperationException("Cannot Write to ZipInputFileStreamWrapper");
		}

		public override long Length {
			get { return zipFile.Size; }
		}

		public override long Position  {
			get { throw new InvalidOperationException("Cannot get Position of ZipFileStreamWrapper"); }
			set { throw new InvalidOperationException("Cannot set Position of ZipFileStreamWrapper"); }
		}

		public override void Flush() {
		}

		/// <summary>
		/// Closing twice is harmless. After closing, Read throws ObjectDisposedException.
		/// </summary>
		public override void Close() {
			if (!isClosed) {
				this.baseStream.Close();
				this.baseStream = null;
				this.isClosed = true;
			}
		}
	}

	
}
