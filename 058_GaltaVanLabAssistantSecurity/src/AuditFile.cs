using System;
using System.Collections;
using System.IO;
using System.Text;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// An audit file: the entries of one audit stream between two entry numbers, kept in four
	/// parts (fixed-size entries, string indices, string data and guids) that entries refer to by
	/// index. A committed file holds all four parts in one file; an active file keeps each part in
	/// a working file of its own (see ActiveAuditFile).
	/// </summary>
	/// <remarks>
	/// A file starts with the header that AuditFileHeader reads: identifier, version, flags, last
	/// entry number, file id, audit name and the offsets of the four parts (0 for a part the file
	/// does not hold). Each part starts with its own header: the entries header (times, first and
	/// last entry number, count), the number of string indices, the length of the string data, the
	/// number of guids; the part's data follows it.
	/// </remarks>
	internal abstract class AuditFile : IDisposable
	{
		internal const int Version = 1;

		/// <summary>
		/// Guid ids are shorts, so a file holds at most this many guids.
		/// </summary>
		internal const int MaxGuidsCount = short.MaxValue;

		[Flags]
		internal enum FileFlags
		{
			None = 0,
			FileComplete = 1
		}

		internal enum ReadDirection
		{
			Forward,
			Backward
		}

		/// <summary>
		/// One entry as it is stored: ids into the file's guids and strings, the entry number
		/// relative to the file's first entry, and the source time as a delta.
		/// </summary>
		internal struct CompactEntry
		{
			internal const int Size = 32;

			internal double TimeStamp;
			internal float SourceTimeStampDelta;
			internal int EntryNo;
			internal short CategoryId;
			internal short UserId;
			internal short ObjectId;
			internal byte ObjectIdTypeAndEntryContext;
			internal int TextId;
			internal int DetailsTextId;
			internal byte Level;

			internal CompactEntry(double timeStamp, float sourceTimeStampDelta, int entryNo, short categoryId,
				short userId, short objectId, byte objectIdTypeAndEntryContext, int textId, int detailsTextId, byte level)
			{
				this.TimeStamp = timeStamp;
				this.SourceTimeStampDelta = sourceTimeStampDelta;
				this.EntryNo = entryNo;
				this.CategoryId = categoryId;
				this.UserId = userId;
				this.ObjectId = objectId;
				this.ObjectIdTypeAndEntryContext = objectIdTypeAndEntryContext;
				this.TextId = textId;
				this.DetailsTextId = detailsTextId;
				this.Level = level;
			}

			internal CompactEntry(BinaryReader reader)
			{
				this.TimeStamp = reader.ReadDouble();
				this.SourceTimeStampDelta = reader.ReadSingle();
				this.EntryNo = reader.ReadInt32();
				this.CategoryId = reader.ReadInt16();
				this.UserId = reader.ReadInt16();
				this.ObjectId = reader.ReadInt16();
				this.ObjectIdTypeAndEntryContext = reader.ReadByte();
				this.TextId = reader.ReadInt32();
				this.DetailsTextId = reader.ReadInt32();
				this.Level = reader.ReadByte();
			}

			internal void Write(BinaryWriter writer)
			{
				writer.Write(TimeStamp);
				writer.Write(SourceTimeStampDelta);
				writer.Write(EntryNo);
				writer.Write(CategoryId);
				writer.Write(UserId);
				writer.Write(ObjectId);
				writer.Write(ObjectIdTypeAndEntryContext);
				writer.Write(TextId);
				writer.Write(DetailsTextId);
				writer.Write(Level);
			}
		}

		/// <summary>
		/// The header of the entries part. Times that are not set are stored as 0.0.
		/// </summary>
		internal sealed class EntriesHeader
		{
			internal const int Size = 44;

			internal AbsTime minEntryTime = AbsTime.Undefined;
			internal AbsTime maxEntryTime = AbsTime.Undefined;
			internal AbsTime lastEntryTime = AbsTime.Undefined;
			internal long firstEntryNo;
			internal long lastEntryNo;
			internal int entriesCount;

			internal EntriesHeader()
			{
			}

			internal EntriesHeader(BinaryReader reader, int offset)
			{
				reader.BaseStream.Seek(offset, SeekOrigin.Begin);
				minEntryTime = ReadTime(reader);
				maxEntryTime = ReadTime(reader);
				lastEntryTime = ReadTime(reader);
				firstEntryNo = reader.ReadInt64();
				lastEntryNo = reader.ReadInt64();
				entriesCount = reader.ReadInt32();
			}

			private static AbsTime ReadTime(BinaryReader reader)
			{
				double time = reader.ReadDouble();
				return time != 0.0 ? AbsTime.FromDouble(time) : AbsTime.Undefined;
			}

			internal void Write(BinaryWriter writer)
			{
				writer.Write(minEntryTime.Valid ? minEntryTime.ToDouble() : 0.0);
				writer.Write(maxEntryTime.Valid ? maxEntryTime.ToDouble() : 0.0);
				writer.Write(lastEntryTime.Valid ? lastEntryTime.ToDouble() : 0.0);
				writer.Write(firstEntryNo);
				writer.Write(lastEntryNo);
				writer.Write(entriesCount);
			}
		}

		/// <summary>
		/// Where to read one part of an open file from, to copy it into a new file: the reader, the
		/// offset of the part's data, its count and its length in bytes (and, for the entries
		/// part, its header). A part with no reader is empty.
		/// </summary>
		internal sealed class ReaderInfo
		{
			internal BinaryReader Reader;
			internal long DataOffset;
			internal int Count;
			internal int DataLength;
			internal EntriesHeader Header;

			internal ReaderInfo(BinaryReader reader, long dataOffset, int count, int dataLength, EntriesHeader header)
			{
				this.Reader = reader;
				this.DataOffset = dataOffset;
				this.Count = count;
				this.DataLength = dataLength;
				this.Header = header;
			}

			internal void CopyData(BinaryWriter writer)
			{
				if(DataLength == 0)
					return;
				Reader.BaseStream.Seek(DataOffset, SeekOrigin.Begin);
				byte[] data = Reader.ReadBytes(DataLength);
				if(data.Length != DataLength)
					throw new IOException("Audit file is shorter than its header says.");
				writer.Write(data);
			}
		}

		protected object fileLock = new object();
		protected ReadDirection readDirection;

		protected string auditName;
		protected Guid fileId;
		protected int version;

		protected int entriesHeaderOffset;
		protected EntriesHeader entriesHeader;
		protected int stringIndicesHeaderOffset;
		protected int stringIndicesCount;
		protected int stringDataHeaderOffset;
		protected int stringDataLength;
		protected int guidsHeaderOffset;
		protected int guidsCount;

		protected BinaryReader entriesReader;
		protected BinaryReader stringIndicesReader;
		protected BinaryReader stringDataReader;
		protected BinaryReader guidsReader;

		private Hashtable guidIds = new Hashtable();
		private ArrayList guids = new ArrayList();
		private Hashtable textsById = new Hashtable();

		/// <summary>
		/// Opens the file's readers and takes the file lock until EndRead.
		/// </summary>
		internal abstract void BeginRead(ReadDirection readDirection);
		internal abstract void EndRead();
		internal abstract void Delete();

		internal string AuditName
		{
			get { return auditName; }
		}

		internal Guid FileId
		{
			get { return fileId; }
		}

		internal int EntriesCount
		{
			get { return entriesHeader.entriesCount; }
		}

		internal long FirstEntryNo
		{
			get { return entriesHeader.firstEntryNo; }
		}

		internal long LastEntryNo
		{
			get { return entriesHeader.lastEntryNo; }
		}

		internal AbsTime MinEntryTime
		{
			get { return entriesHeader.minEntryTime; }
		}

		internal AbsTime MaxEntryTime
		{
			get { return entriesHeader.maxEntryTime; }
		}

		protected int EntriesOffset
		{
			get { return entriesHeaderOffset + EntriesHeader.Size; }
		}

		protected int StringIndicesOffset
		{
			get { return stringIndicesHeaderOffset + 4; }
		}

		protected int StringDataOffset
		{
			get { return stringDataHeaderOffset + 4; }
		}

		protected int GuidsOffset
		{
			get { return guidsHeaderOffset + 4; }
		}

		internal ReaderInfo EntriesReaderInfo
		{
			get { return new ReaderInfo(entriesReader, EntriesOffset, EntriesCount, EntriesCount * CompactEntry.Size, entriesHeader); }
		}

		internal ReaderInfo StringIndicesReaderInfo
		{
			get { return new ReaderInfo(stringIndicesReader, StringIndicesOffset, stringIndicesCount, stringIndicesCount * 4, null); }
		}

		internal ReaderInfo StringDataReaderInfo
		{
			get { return new ReaderInfo(stringDataReader, StringDataOffset, stringDataLength, stringDataLength, null); }
		}

		internal ReaderInfo GuidsReaderInfo
		{
			get { return new ReaderInfo(guidsReader, GuidsOffset, guidsCount, guidsCount * 16, null); }
		}

		/// <summary>
		/// Reads the entry with the given index (0 is the file's first entry); call between
		/// BeginRead and EndRead.
		/// </summary>
		internal void ReadEntry(int index, out CompactEntry entry)
		{
			entriesReader.BaseStream.Seek(EntriesOffset + (long)index * CompactEntry.Size, SeekOrigin.Begin);
			entry = new CompactEntry(entriesReader);
		}

		/// <summary>
		/// The text with the given string id; null for -1 (no text).
		/// </summary>
		internal string GetTextFromId(int id)
		{
			if(id < 0)
				return null;
			string text = (string)textsById[id];
			if(text == null)
			{
				stringIndicesReader.BaseStream.Seek(StringIndicesOffset + (long)id * 4, SeekOrigin.Begin);
				int dataOffset = stringIndicesReader.ReadInt32();
				stringDataReader.BaseStream.Seek(StringDataOffset + dataOffset, SeekOrigin.Begin);
				text = stringDataReader.ReadString();
				textsById[id] = text;
			}
			return text;
		}

		/// <summary>
		/// The id of a guid of this file, or -1 when the file does not hold it.
		/// </summary>
		internal short GetIdFromGuid(Guid guid)
		{
			object id = guidIds[guid];
			return id != null ? (short)id : (short)-1;
		}

		internal Guid GetGuidFromId(short id)
		{
			return id >= 0 && id < guids.Count ? (Guid)guids[id] : Guid.Empty;
		}

		protected void AddCachedGuid(Guid guid, short id)
		{
			guidIds[guid] = id;
			while(guids.Count <= id)
				guids.Add(Guid.Empty);
			guids[id] = guid;
		}

		/// <summary>
		/// Reads the file's guids into the cache that GetIdFromGuid and GetGuidFromId use.
		/// </summary>
		protected void UpdateCachedGuids()
		{
			guidIds.Clear();
			guids.Clear();
			guidsReader.BaseStream.Seek(GuidsOffset, SeekOrigin.Begin);
			for(int i = 0; i < guidsCount; i++)
				AddCachedGuid(new Guid(guidsReader.ReadBytes(16)), (short)i);
		}

		/// <summary>
		/// Forgets the texts read so far.
		/// </summary>
		protected void ClearCache()
		{
			textsById.Clear();
		}

		protected static void MarkFileIncomplete(BinaryWriter writer)
		{
			writer.Seek(8, SeekOrigin.Begin);
			writer.Write((int)FileFlags.None);
			writer.Flush();
		}

		protected static void MarkFileComplete(BinaryWriter writer)
		{
			writer.Seek(8, SeekOrigin.Begin);
			writer.Write((int)FileFlags.FileComplete);
			writer.Flush();
		}

		internal static ObjectIdType GetObjectIdType(byte objectIdTypeAndEntryContext)
		{
			return (ObjectIdType)(objectIdTypeAndEntryContext & 0x1f);
		}

		internal static AuditEntryContext GetAuditEntryContext(byte objectIdTypeAndEntryContext)
		{
			return (AuditEntryContext)(objectIdTypeAndEntryContext >> 5);
		}

		/// <summary>
		/// Writes a new audit file that holds the parts whose reader info is given, copied from
		/// the files they are read from. A part given as null is not in the file. The file is
		/// marked complete only once it is wholly written. The header's last entry number is that
		/// of the entries part, or firstEntryNo where the file holds no entries.
		/// </summary>
		internal static AuditFileHeader CreateAuditFile(string filePath, string auditName, Guid fileId, long firstEntryNo,
			ReaderInfo entries, ReaderInfo stringIndices, ReaderInfo stringData, ReaderInfo guids)
		{
			long lastEntryNo = entries != null && entries.Header.entriesCount > 0 ? entries.Header.lastEntryNo : firstEntryNo;
			int entriesOffset = 0, stringIndicesOffset = 0, stringDataOffset = 0, guidsOffset = 0;

			using(FileStream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
			using(BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
			{
				writer.Write(AuditFileHeader.FileIdentifier);
				writer.Write(Version);
				writer.Write((int)FileFlags.None);
				writer.Write(lastEntryNo);
				writer.Write(fileId.ToByteArray());
				writer.Write(auditName);
				long offsetsPosition = stream.Position;
				writer.Write(0);
				writer.Write(0);
				writer.Write(0);
				writer.Write(0);

				if(entries != null)
				{
					entriesOffset = (int)stream.Position;
					entries.Header.Write(writer);
					entries.CopyData(writer);
				}
				if(stringIndices != null)
				{
					stringIndicesOffset = (int)stream.Position;
					writer.Write(stringIndices.Count);
					stringIndices.CopyData(writer);
				}
				if(stringData != null)
				{
					stringDataOffset = (int)stream.Position;
					writer.Write(stringData.DataLength);
					stringData.CopyData(writer);
				}
				if(guids != null)
				{
					guidsOffset = (int)stream.Position;
					writer.Write(guids.Count);
					guids.CopyData(writer);
				}

				writer.Seek((int)offsetsPosition, SeekOrigin.Begin);
				writer.Write(entriesOffset);
				writer.Write(stringIndicesOffset);
				writer.Write(stringDataOffset);
				writer.Write(guidsOffset);
				writer.Flush();
				MarkFileComplete(writer);
			}

			return new AuditFileHeader(filePath, auditName, Version, lastEntryNo, fileId,
				entriesOffset, stringIndicesOffset, stringDataOffset, guidsOffset);
		}

		/// <summary>
		/// Deletes a file, reporting rather than throwing a failure (a file left behind is only
		/// deleted again at the next start).
		/// </summary>
		internal static void SafeDelete(string filePath)
		{
			try
			{
				if(File.Exists(filePath))
					File.Delete(filePath);
			}
			catch(IOException ex)
			{
				ExceptionManager.UnexpectedException(ex, true);
			}
			catch(UnauthorizedAccessException ex)
			{
				ExceptionManager.UnexpectedException(ex, true);
			}
		}

		public virtual void Dispose()
		{
			ClearCache();
		}
	}
}
