/*
 * Reads an audit file that is finished and only read. The constructor copies the part offsets from
 * the header and reads the leading value of each part once: the entries header, the string index
 * count, the string data length and the guid count. BeginRead then opens one reader that all four
 * parts share and holds fileLock until EndRead. Each BeginRead must therefore be paired with
 * exactly one EndRead on the same thread.
 */
using System;
using System.IO;
using System.Threading;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// An audit file whose four parts are in one file, no longer written to: it is read under the
	/// file lock with one reader for all parts.
	/// </summary>
	internal class CommittedAuditFile : AuditFile
	{
		private AuditFileHeader fileHeader;
		private bool guidsCached;

		internal CommittedAuditFile(AuditFileHeader fileHeader)
		{
			this.fileHeader = fileHeader;
			this.auditName = fileHeader.AuditName;
			this.fileId = fileHeader.FileId;
			this.version = fileHeader.Version;
			this.entriesHeaderOffset = fileHeader.EntriesHeaderOffset;
			this.stringIndicesHeaderOffset = fileHeader.StringIndicesHeaderOffset;
			this.stringDataHeaderOffset = fileHeader.StringDataHeaderOffset;
			this.guidsHeaderOffset = fileHeader.GuidsHeaderOffset;

			// This reader is closed again before the constructor returns; every later read opens
			// its own.
			using(BinaryReader reader = fileHeader.ValidateAndOpenReader())
			{
				this.entriesHeader = new EntriesHeader(reader, entriesHeaderOffset);
				reader.BaseStream.Seek(stringIndicesHeaderOffset, SeekOrigin.Begin);
				this.stringIndicesCount = reader.ReadInt32();
				reader.BaseStream.Seek(stringDataHeaderOffset, SeekOrigin.Begin);
				this.stringDataLength = reader.ReadInt32();
				reader.BaseStream.Seek(guidsHeaderOffset, SeekOrigin.Begin);
				this.guidsCount = reader.ReadInt32();
			}
		}

		/// <summary>
		/// Creates a new, empty committed file with a new file id.
		/// </summary>
		internal CommittedAuditFile(string filePath, string auditName)
			: this(CreateAuditFile(filePath, auditName, Guid.NewGuid(), 0,
				new ReaderInfo(null, 0, 0, 0, new EntriesHeader()), new ReaderInfo(null, 0, 0, 0, null),
				new ReaderInfo(null, 0, 0, 0, null), new ReaderInfo(null, 0, 0, 0, null)))
		{
		}

		internal string FilePath
		{
			get { return fileHeader.FilePath; }
		}

		internal override void BeginRead(ReadDirection readDirection)
		{
			Monitor.Enter(fileLock);
			try
			{
				this.readDirection = readDirection;
				BinaryReader reader = fileHeader.ValidateAndOpenReader();
				entriesReader = reader;
				stringIndicesReader = reader;
				stringDataReader = reader;
				guidsReader = reader;
				// The guids are cached on the first read only; later reads reuse the cache.
				if(!guidsCached)
				{
					UpdateCachedGuids();
					guidsCached = true;
				}
			}
			catch
			{
				// On failure the reader is closed, the fields are cleared and the lock is released
				// before rethrowing, so a failed BeginRead needs no EndRead; entriesReader is the
				// one reader that all four fields share.
				if(entriesReader != null)
					entriesReader.Close();
				entriesReader = stringIndicesReader = stringDataReader = guidsReader = null;
				Monitor.Exit(fileLock);
				throw;
			}
		}

		internal override void EndRead()
		{
			// A null entriesReader means no read is open, and throwing here keeps Monitor.Exit
			// from running on a lock that this thread does not hold.
			if(entriesReader == null)
				throw new InvalidOperationException("Cannot end reading without having called BeginRead");
			entriesReader.Close();
			entriesReader = stringIndicesReader = stringDataReader = guidsReader = null;
			Monitor.Exit(fileLock);
		}

		internal override void Delete()
		{
			SafeDelete(FilePath);
		}
	}
}
