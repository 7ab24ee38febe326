/*
 * Keeps an in-progress audit log in four separate part files (entries, string indices, string
 * data, guids), created in the same directory as a committed audit file, and periodically merges
 * them into that file. Writes run as BeginWrite, then WriteEntry once per entry, then EndWrite,
 * all under fileLock. Reads run between BeginRead and EndRead, which also hold fileLock until
 * released. Texts are deduplicated through an LRU cache that pairs a hashtable with a doubly
 * linked list and is seeded at construction from the newest entries. Guids get short ids from a
 * capped table. Flush writes a new file from the current reader info and swaps it in by renames,
 * and Commit flushes and then deletes the part files.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;

using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Util.TextConvert;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Security
{
	internal class ActiveAuditFile : AuditFile
	{
		/// <summary>
		/// Upper bound on the text LRU cache. AddTextToCache stops seeding at this count, and
		/// GetIdFromText evicts from the tail above it.
		/// </summary>
		private const int MaxCachedTexts = 1000;
		/// <summary>
		/// The complete file that Flush replaces and Commit returns. It is replaced with a fresh
		/// instance after each Flush that reaches a complete file.
		/// </summary>
		private CommittedAuditFile committedFile;

		/// <summary>
		/// Headers of the four part files. Commit nulls all four and Dispose nulls the entries
		/// header, and BeginRead and BeginWrite detect both cases through entriesFileHeader.
		/// </summary>
		private AuditFileHeader entriesFileHeader;
		private AuditFileHeader stringIndicesFileHeader;
		private AuditFileHeader stringDataFileHeader;
		private AuditFileHeader guidsFileHeader;

		/// <summary>
		/// These writers are open only between BeginWrite and EndWrite and are null otherwise,
		/// which Dispose checks.
		/// </summary>
		private BinaryWriter entriesWriter;
		private BinaryWriter stringIndicesWriter;
		private BinaryWriter stringDataWriter;
		private BinaryWriter guidsWriter;

		/// <summary>
		/// Node of the LRU list: the first node is the most recently used and the last is the
		/// eviction candidate. The id is the text's slot in the string index part.
		/// </summary>
		private class TextCacheEntry
		{
			internal int id;
			internal string text;
			internal TextCacheEntry next;
			internal TextCacheEntry prev;

			internal TextCacheEntry( int id, string text )
			{
				this.id = id;
				this.text = text;
			}
		}
		/// <summary>
		/// Maps text to its TextCacheEntry, and must hold the same entries as the linked list.
		/// </summary>
		private Hashtable cachedTexts = new Hashtable();
		private TextCacheEntry firstTextCacheEntry = null;
		private TextCacheEntry lastTextCacheEntry = null;

		/// <summary>
		/// Reopens an existing set of part files whose headers are already known. The header values
		/// are loaded before the caches are seeded, because UpdateCaches reads entries through
		/// those headers.
		/// </summary>
		internal ActiveAuditFile( CommittedAuditFile committedFile, AuditFileHeader entriesFileHeader, 
			AuditFileHeader stringIndicesFileHeader, AuditFileHeader stringDataFileHeader, AuditFileHeader guidsFileHeader )
		{
			this.committedFile = committedFile;
			this.entriesFileHeader = entriesFileHeader;
			this.stringIndicesFileHeader = stringIndicesFileHeader;
			this.stringDataFileHeader = stringDataFileHeader;
			this.guidsFileHeader = guidsFileHeader;

			InitFileData();
			UpdateCaches();
		}

		/// <summary>
		/// Starts a fresh set of part files beside the committed file. The committed file is held
		/// open for reading, so its name, id, first entry number and per-part reader info stay
		/// consistent while the four files are created.
		/// </summary>
		internal ActiveAuditFile( CommittedAuditFile committedFile )
		{
			committedFile.BeginRead( ReadDirection.Forward );
			try
			{
				this.committedFile = committedFile;
				string auditName = committedFile.AuditName;
				Guid fileGuid = committedFile.FileId;
				long firstEntryNo = committedFile.FirstEntryNo;
				string dirName = Path.GetDirectoryName( committedFile.FilePath );

				// create file for each auditFile part.
				string filename = FileUtilities.CreateUniqueFilePath( dirName, auditName + "Entries", ".laud" );
				// Each part file is created with only its own kind of reader info and null for the
				// other three. AuditFileHeader accepts a non-committed file only when exactly one
				// of its four offsets is nonzero.
				this.entriesFileHeader = CreateAuditFile( filename, auditName, fileGuid, firstEntryNo, committedFile.EntriesReaderInfo, null, null, null );
				filename = FileUtilities.CreateUniqueFilePath( dirName, auditName + "StringIndices", ".laud" );
				this.stringIndicesFileHeader = CreateAuditFile( filename, auditName, fileGuid, firstEntryNo, null, committedFile.StringIndicesReaderInfo, null, null );
				filename = FileUtilities.CreateUniqueFilePath( dirName, auditName + "StringData", ".laud" );
				this.stringDataFileHeader = CreateAuditFile( filename, auditName, fileGuid, firstEntryNo, null, null, committedFile.StringDataReaderInfo, null );
				filename = FileUtilities.CreateUniqueFilePath( dirName, auditName + "Guids", ".laud" );
				this.guidsFileHeader = CreateAuditFile( filename, auditName, fileGuid, firstEntryNo, null, null, null, committedFile.GuidsReaderInfo );

				InitFileData();
				UpdateCaches();
			}
			finally
			{
				committedFile.EndRead();
			}
		}

		//Returns true if the caches are full
		private bool AddTextToCache( int textId )
		{
			if ( textId >= 0 )
			{
				string text = GetTextFromId( textId );
				if ( !cachedTexts.Contains( text ) )
				{
					TextCacheEntry cacheEntry = new TextCacheEntry( textId, text );

					if ( lastTextCacheEntry != null )
					{
						lastTextCacheEntry.next = cacheEntry;
						cacheEntry.prev = lastTextCacheEntry;
					}

					if ( firstTextCacheEntry == null )
						firstTextCacheEntry = cacheEntry;

					cachedTexts.Add( text, cacheEntry );
					lastTextCacheEntry = cacheEntry;
				}
			}
			return cachedTexts.Count >= MaxCachedTexts;
		}

		//Adds as many as MaxCachedTexts to the cache
		private void UpdateCaches()
		{
			BeginRead( ReadDirection.Backward );
			try
			{
				int entryId = EntriesCount;
				CompactEntry entry;
				while ( --entryId >= 0 )
				{
					ReadEntry( entryId, out entry );
					// The || short-circuits: if the entry's text fills the cache, its details text
					// is not added.
					if ( AddTextToCache( entry.TextId ) || AddTextToCache( entry.DetailsTextId ) )
						break;
				}
				UpdateCachedGuids();
			}
			finally
			{
				EndRead();
			}
		}

		/// <summary>
		/// Copies name, id and version from the entries part header. It then reads each part's own
		/// header at its offset: the entries header object, the string index count, the string data
		/// byte length and the guid count. EndWrite later writes these counters back.
		/// </summary>
		private void InitFileData()
		{
			this.auditName = entriesFileHeader.AuditName;
			this.fileId = entriesFileHeader.FileId;
			this.version = entriesFileHeader.Version;

			using ( BinaryReader entriesReader = entriesFileHeader.ValidateAndOpenReader() )
			{
				this.entriesHeaderOffset = entriesFileHeader.EntriesHeaderOffset;
				this.entriesHeader = new EntriesHeader( entriesReader, this.entriesHeaderOffset );
			}

			using ( BinaryReader stringIndicesReader = stringIndicesFileHeader.ValidateAndOpenReader() )
			{
				this.stringIndicesHeaderOffset = stringIndicesFileHeader.StringIndicesHeaderOffset;
				stringIndicesReader.BaseStream.Seek( this.stringIndicesHeaderOffset, SeekOrigin.Begin );
				this.stringIndicesCount = stringIndicesReader.ReadInt32();
			}

			using ( BinaryReader stringDataReader = stringDataFileHeader.ValidateAndOpenReader() )
			{
				this.stringDataHeaderOffset = stringDataFileHeader.StringDataHeaderOffset;
				stringDataReader.BaseStream.Seek( this.stringDataHeaderOffset, SeekOrigin.Begin );
				this.stringDataLength = stringDataReader.ReadInt32();
			}

			using ( BinaryReader guidsReader = guidsFileHeader.ValidateAndOpenReader() )
			{
				this.guidsHeaderOffset = guidsFileHeader.GuidsHeaderOffset;
				guidsReader.BaseStream.Seek( this.guidsHeaderOffset, SeekOrigin.Begin );
				this.guidsCount = guidsReader.ReadInt32();
			}
		}

		private static IDetailedLogger dbgLogger = LoggerManager.GetLogger( typeof( ActiveAuditFile ) );

		#region Read/Write
		/// <summary>
		/// Opens validated readers on all four parts and, on success, leaves fileLock held and the
		/// readers open until EndRead. On any failure it closes whatever was opened, clears the
		/// fields and releases the lock before the exception propagates.
		/// </summary>
		internal override void BeginRead( ReadDirection readDirection )
		{
			Monitor.Enter( fileLock );
			this.readDirection = readDirection;
			bool successful = false;
			try
			{
				// entriesFileHeader is null after Commit or Dispose.
				if ( entriesFileHeader == null )
					throw new ObjectDisposedException( "ActiveAuditFile" );
				entriesReader = entriesFileHeader.ValidateAndOpenReader();
				stringIndicesReader = stringIndicesFileHeader.ValidateAndOpenReader();
				stringDataReader = stringDataFileHeader.ValidateAndOpenReader();
				guidsReader = guidsFileHeader.ValidateAndOpenReader();
				successful = true;
			}
			finally
			{
				if ( !successful )
				{
					LabAssistantCore.StandardLogger.Error( "Failed to open active audit file." );

					if ( entriesReader != null )
						entriesReader.Close();
					if ( stringIndicesReader != null )
						stringIndicesReader.Close();
					if ( stringDataReader != null )
						stringDataReader.Close();
					if ( guidsReader != null )
						guidsReader.Close();

					entriesReader = null;
					stringIndicesReader = null;
					stringDataReader = null;
					guidsReader = null;
					Monitor.Exit( fileLock );
				}
			}
		}

		/// <summary>
		/// Must follow a successful BeginRead on the same thread, since it releases the Monitor
		/// that BeginRead entered.
		/// </summary>
		internal override void EndRead()
		{
			if ( entriesReader == null )
				throw new InvalidOperationException( "Cannot end reading without having called BeginRead" );

			entriesReader.Close();
			stringIndicesReader.Close();
			stringDataReader.Close();
			guidsReader.Close();
			entriesReader = null;
			stringIndicesReader = null;
			stringDataReader = null;
			guidsReader = null;
			Monitor.Exit( fileLock );
		}
		#endregion

		internal AuditFileHeader EntriesFileHeader
		{
			get
			{
				return entriesFileHeader;
			}
		}

		internal override void Delete()
		{
			//Should not matter that the fileLock is not locked while file is deleted
			SafeDelete( committedFile.FilePath );
			SafeDelete( entriesFileHeader.FilePath );
			SafeDelete( stringIndicesFileHeader.FilePath );
			SafeDelete( stringDataFileHeader.FilePath );
			SafeDelete( guidsFileHeader.FilePath );
		}

		/// <summary>
		/// Flushes pending entries into the committed file and then deletes the part files,
		/// deleting the committed file as well when it still has no entries. Afterwards all headers
		/// are null, so later reads or writes throw ObjectDisposedException. Delete failures are
		/// reported and swallowed. Returns the committed file, or null if it holds no entries.
		/// </summary>
		internal CommittedAuditFile Commit()
		{
			dbgLogger.Info( "Commit begin" );
			if ( EntriesCount > 0 )
				Flush();
			try
			{
				if ( committedFile.EntriesCount == 0 )
					SafeDelete( committedFile.FilePath );
				SafeDelete( entriesFileHeader.FilePath );
				SafeDelete( stringIndicesFileHeader.FilePath );
				SafeDelete( stringDataFileHeader.FilePath );
				SafeDelete( guidsFileHeader.FilePath );
			}
			catch ( Exception ex )
			{
				ExceptionManager.UnexpectedException( ex, true );
			}
			entriesFileHeader = null;
			stringIndicesFileHeader = null;
			stringDataFileHeader = null;
			guidsFileHeader = null;
			dbgLogger.Info( "Commit end" );
			return committedFile.EntriesCount > 0 ? committedFile : null;
		}

		/// <summary>
		/// Writes a new file from all four reader infos under BeginRead, then swaps it with the
		/// committed file. The original is renamed to a backup, the new file is renamed to the
		/// original path, and the backup is deleted. tempPath follows the path holding the latest
		/// complete file at each step, and the finally block rebuilds committedFile from it.
		/// </summary>
		internal void Flush()
		{
			dbgLogger.Info( "Flush begin" );

			BeginRead( ReadDirection.Forward );
			string originalPath = committedFile.FilePath;
			string tempPath = null;
			try
			{
				string newFilePath = FileUtilities.CreateUniqueFilePath( originalPath );
				try
				{
					CreateAuditFile( newFilePath, auditName, fileId, FirstEntryNo, EntriesReaderInfo,
						StringIndicesReaderInfo, StringDataReaderInfo, GuidsReaderInfo );
					tempPath = newFilePath;
				}
				catch
				{
					// If creating the new file fails, the partial file is removed and the original
					// exception is rethrown. committedFile stays unchanged because tempPath is
					// still null.
					try
					{
						File.Delete( newFilePath );
					}
					catch ( Exception ex )
					{
						ExceptionManager.UnexpectedException( ex, true );
					}
					throw;
				}
				string backupPath = FileUtilities.CreateUniqueFilePath( originalPath );
				try
				{
					File.Move( originalPath, backupPath );
					tempPath = backupPath;
				}
				catch ( Exception ex )
				{
					ExceptionManager.UnexpectedException( ex, true );
					// Returning here still runs the finally block, with tempPath naming the new
					// file.
					return;
				}

				// A failure here propagates while tempPath names the backup, which holds the
				// previous committed contents.
				File.Move( newFilePath, originalPath );
				tempPath = originalPath;

				try
				{
					File.Delete( backupPath );
				}
				catch ( Exception ex )
				{
					ExceptionManager.UnexpectedException( ex, true );
				}

			}
			finally
			{
				try
				{
					if ( tempPath != null )
					{
						AuditFileHeader fileHeader = new AuditFileHeader( tempPath );
						committedFile = new CommittedAuditFile( fileHeader );
					}
				}
				finally
				{
					EndRead();
				}
			}
			dbgLogger.Info( "Flush end" );
		}

		/// <summary>
		/// True when the guid table is full, or when the earliest entry time is at least
		/// commitInterval away from now. The earliest time comes from the committed file if it has
		/// entries, otherwise from this file. Times compare as doubles against TotalSeconds, so a
		/// 10 minute interval means 600.
		/// </summary>
		internal bool NeedsCommit( TimeSpan commitInterval )
		{
			if ( guidsCount >= MaxGuidsCount )
				return true;

			AbsTime now = AbsTime.SystemNow;
			if ( committedFile.EntriesCount > 0 )
				return Math.Abs( now.ToDouble() - committedFile.MinEntryTime.ToDouble() ) >= commitInterval.TotalSeconds;
			else if ( this.EntriesCount > 0 )
				return Math.Abs( now.ToDouble() - MinEntryTime.ToDouble() ) >= commitInterval.TotalSeconds;
			else
				return false;
		}

		/// <summary>
		/// Works like NeedsCommit, except that when the committed file has entries it asks for a
		/// flush only if this file holds entry numbers beyond the committed LastEntryNo.
		/// </summary>
		internal bool NeedsFlush( TimeSpan flushInterval )
		{
			if ( guidsCount >= MaxGuidsCount )
				return true;

			AbsTime now = AbsTime.SystemNow;
			if ( committedFile.EntriesCount > 0 )
				return committedFile.LastEntryNo < LastEntryNo ? Math.Abs( now.ToDouble() - committedFile.MinEntryTime.ToDouble() ) >= flushInterval.TotalSeconds : false;
			else if ( this.EntriesCount > 0 )
				return Math.Abs( now.ToDouble() - MinEntryTime.ToDouble() ) >= flushInterval.TotalSeconds;
			else
				return false;
		}

		#region Private Methods
		/// <summary>
		/// Returns the string index id for text, or -1 for null or empty text. A cached text is
		/// moved to the front of the LRU list. A new text is appended to the string data part, its
		/// byte offset is stored at slot stringIndicesCount of the index part, and its entry is
		/// linked in at the front. A text that was evicted is written again and gets a new id.
		/// </summary>
		private int GetIdFromText( string text )
		{
			if ( text == null || text.Length == 0 )
				return -1;

			// look for the element in string cache.
			TextCacheEntry cacheEntry = (TextCacheEntry) cachedTexts[text];

			if ( cacheEntry == null )
			{
				// element is not yet cached, lets add it.
				cacheEntry = new TextCacheEntry( stringIndicesCount, text );
				cachedTexts[text] = cacheEntry;

				// enforce the cache limit
				while ( cachedTexts.Count > MaxCachedTexts )
				{
					cachedTexts.Remove( lastTextCacheEntry.text );
					lastTextCacheEntry.prev.next = null;
					lastTextCacheEntry = lastTextCacheEntry.prev;
				}

				// write string data
				int indexData = stringDataLength;
				stringDataWriter.BaseStream.Seek( StringDataOffset + stringDataLength, SeekOrigin.Begin );
				stringDataWriter.Write( text );
				// BinaryWriter.Write(string) writes a length prefix plus the encoded bytes, so the
				// new length is read back from the stream position rather than computed from
				// text.Length.
				stringDataLength = (int) stringDataWriter.BaseStream.Position - StringDataOffset;

				// write string index in the index position
				stringIndicesWriter.BaseStream.Seek( StringIndicesOffset + stringIndicesCount * 4, SeekOrigin.Begin );
				stringIndicesWriter.Write( indexData );
				++stringIndicesCount;

				// update LRU order
				if ( firstTextCacheEntry != null )
					firstTextCacheEntry.prev = cacheEntry;
				cacheEntry.next = firstTextCacheEntry;
				firstTextCacheEntry = cacheEntry;
				if ( lastTextCacheEntry == null )
					lastTextCacheEntry = firstTextCacheEntry;
			}
			else if ( cacheEntry != firstTextCacheEntry )
			{
				// move element to the front of the LRU
				cacheEntry.prev.next = cacheEntry.next;
				if ( cacheEntry.next != null )
					cacheEntry.next.prev = cacheEntry.prev;
				else
					lastTextCacheEntry = cacheEntry.prev;

				cacheEntry.next = firstTextCacheEntry;
				cacheEntry.prev = null;
				firstTextCacheEntry.prev = cacheEntry;

				firstTextCacheEntry = cacheEntry;
			}
			return cacheEntry.id;
		}

		/// <summary>
		/// Returns the existing short id for guid, or allocates the next one and writes the guid's
		/// 16 bytes at GuidsOffset + 16 * id (id 3 lands at +48). Returns -1 once guidsCount equals
		/// MaxGuidsCount.
		/// </summary>
		private short CreateIdFromGuid( Guid guid )
		{
			short id = GetIdFromGuid( guid );
			if ( id >= 0 )
				return id;
			// if we have the max count. he will use the error id.
			if ( guidsCount == MaxGuidsCount )
				return -1;

			// add the guid
			id = (short) guidsCount++;
			AddCachedGuid( guid, id );
			guidsWriter.Seek( GuidsOffset + 16 * id, SeekOrigin.Begin ); // we must use the overload to have the correct offset!
			guidsWriter.Write( guid.ToByteArray() );
			return id;
		}
		#endregion

		#region BeginWrite, WriteEntry, EndWrite
		/// <summary>
		/// Takes fileLock and opens validated writers on all four parts, then marks every part
		/// incomplete before anything is written. EndWrite marks the parts complete only after all
		/// headers are updated. On success the lock stays held until EndWrite; on failure the
		/// writers are closed and the lock released.
		/// </summary>
		private void BeginWrite()
		{
			Monitor.Enter( fileLock );
			bool successful = false;
			try
			{
				if ( entriesFileHeader == null )
					throw new ObjectDisposedException( "ActiveAuditFile" );
				entriesWriter = entriesFileHeader.ValidateAndOpenWriter();
				stringIndicesWriter = stringIndicesFileHeader.ValidateAndOpenWriter();
				stringDataWriter = stringDataFileHeader.ValidateAndOpenWriter();
				guidsWriter = guidsFileHeader.ValidateAndOpenWriter();

				MarkFileIncomplete( entriesWriter );
				MarkFileIncomplete( stringIndicesWriter );
				MarkFileIncomplete( stringDataWriter );
				MarkFileIncomplete( guidsWriter );
				successful = true;
			}
			finally
			{
				if ( !successful )
				{
					if ( entriesWriter != null )
						entriesWriter.Close();
					if ( stringIndicesWriter != null )
						stringIndicesWriter.Close();
					if ( stringDataWriter != null )
						stringDataWriter.Close();
					if ( guidsWriter != null )
						guidsWriter.Close();

					entriesWriter = null;
					stringIndicesWriter = null;
					stringDataWriter = null;
					guidsWriter = null;
					Monitor.Exit( fileLock );
				}
			}
		}

		/// <summary>
		/// Offset 12 is where the 64-bit last entry number sits, after the 4-byte identifier,
		/// version and flags. The in-memory header is updated too, so the next Validate, which
		/// compares this value with the file, still passes.
		/// </summary>
		private void UpdateLastEntryNo( BinaryWriter writer, AuditFileHeader fileHeader )
		{
			writer.Seek( 12, SeekOrigin.Begin );
			writer.Write( entriesHeader.lastEntryNo );

			fileHeader.LastEntryNo = entriesHeader.lastEntryNo;
		}

		/// <summary>
		/// Writes the in-memory counters back to each part's header, updates the last entry number
		/// in every part, then marks all parts complete. The finally block closes each writer
		/// separately so an IOException on one does not leave the others open. It then clears the
		/// text cache and releases fileLock.
		/// </summary>
		private void EndWrite()
		{
			try
			{
				entriesWriter.Seek( entriesFileHeader.EntriesHeaderOffset, SeekOrigin.Begin );
				// An unset time is stored as 0.0.
				entriesWriter.Write( entriesHeader.minEntryTime.Valid ? entriesHeader.minEntryTime.ToDouble() : 0.0 );
				entriesWriter.Write( entriesHeader.maxEntryTime.Valid ? entriesHeader.maxEntryTime.ToDouble() : 0.0 );
				entriesWriter.Write( entriesHeader.lastEntryTime.Valid ? entriesHeader.lastEntryTime.ToDouble() : 0.0 );
				entriesWriter.Write( entriesHeader.firstEntryNo );
				entriesWriter.Write( entriesHeader.lastEntryNo );
				entriesWriter.Write( entriesHeader.entriesCount );
				stringIndicesWriter.Seek( stringIndicesFileHeader.StringIndicesHeaderOffset, SeekOrigin.Begin );
				stringIndicesWriter.Write( stringIndicesCount );
				stringDataWriter.Seek( stringDataFileHeader.StringDataHeaderOffset, SeekOrigin.Begin );
				stringDataWriter.Write( stringDataLength );
				guidsWriter.Seek( guidsFileHeader.GuidsHeaderOffset, SeekOrigin.Begin );
				guidsWriter.Write( guidsCount );

				UpdateLastEntryNo( entriesWriter, entriesFileHeader );
				UpdateLastEntryNo( stringIndicesWriter, stringIndicesFileHeader );
				UpdateLastEntryNo( stringDataWriter, stringDataFileHeader );
				UpdateLastEntryNo( guidsWriter, guidsFileHeader );

				MarkFileComplete( entriesWriter );
				MarkFileComplete( stringIndicesWriter );
				MarkFileComplete( stringDataWriter );
				MarkFileComplete( guidsWriter );

				if ( dbgLogger.IsInfoEnabled )
				{
					if ( entriesHeader.entriesCount > 0 )
						dbgLogger.Info( "WriteComplete: \r\n  minEntryTime: " + entriesHeader.minEntryTime.ToDateTime() + "\r\n  maxEntryTime: " + entriesHeader.maxEntryTime.ToDateTime() + "\r\n  lastEntryTime: " + entriesHeader.lastEntryTime.ToDateTime() + "\r\n  firstEntryNo: " + entriesHeader.firstEntryNo + "\r\n  lastEntryNo: " + entriesHeader.lastEntryNo + "\r\n  entriesCount: " + entriesHeader.entriesCount + "\r\n  stringIndicesCount: " + stringIndicesCount + "\r\n  stringDataLength: " + stringDataLength + "\r\n  guidsCount: " + guidsCount );
					else
						dbgLogger.Info( "WriteComplete: \r\n  firstEntryNo: " + entriesHeader.firstEntryNo + "\r\n  lastEntryNo: " + entriesHeader.lastEntryNo + "\r\n  entriesCount: " + entriesHeader.entriesCount + "\r\n  stringIndicesCount: " + stringIndicesCount + "\r\n  stringDataLength: " + stringDataLength + "\r\n  guidsCount: " + guidsCount );
				}
			}
			finally
			{
				try
				{
					entriesWriter.Close();
				}
				catch ( IOException ex )
				{
					ExceptionManager.UnexpectedException( ex, true );
				}
				try
				{
					stringIndicesWriter.Close();
				}
				catch ( IOException ex )
				{
					ExceptionManager.UnexpectedException( ex, true );
				}
				try
				{
					stringDataWriter.Close();
				}
				catch ( IOException ex )
				{
					ExceptionManager.UnexpectedException( ex, true );
				}
				try
				{
					guidsWriter.Close();
				}
				catch ( IOException ex )
				{
					ExceptionManager.UnexpectedException( ex, true );
				}
				entriesWriter = null;
				stringIndicesWriter = null;
				stringDataWriter = null;
				guidsWriter = null;

				ClearCache();

				Monitor.Exit( fileLock );
			}
		}

		/// <summary>
		/// Packs the object id type into the low five bits and the context from bit 5 up. For
		/// example, type 3 with context 2 gives 3 | 64 = 67.
		/// </summary>
		private static byte MergeIdTypeAndContext( ObjectIdType objectIdType, AuditEntryContext entryContext )
		{
			return (byte) (((int) objectIdType) | ((int) entryContext) << 5);
		}

		/// <summary>
		/// Resolves text and guid ids, updates the running header (times, entry numbers, count) and
		/// appends one compact entry at the end of the entries part. Returns false when any guid id
		/// is unavailable, in which case nothing is written to the entries part. Texts and guids
		/// already stored by the id lookups stay in their parts.
		/// </summary>
		private bool WriteEntry( FullAuditEntry entry )
		{
			dbgLogger.Info( "WriteEntry begin: " + entry.Text );

			int textId = GetIdFromText( entry.Text );
			int detailsId = GetIdFromText( entry.DetailsText );
			short categoryId = CreateIdFromGuid( entry.CategoryId );
			short userId = CreateIdFromGuid( entry.UserId.ToGuid() );
			short objectId = CreateIdFromGuid( entry.ObjectId );

			// if any id are -1, we cannot store this entry.
			if ( categoryId < 0 || userId < 0 || objectId < 0 )
			{
				dbgLogger.Warn( "WriteEntry no more ids" );
				return false;
			}

			// The first entry sets firstEntryNo and both time bounds, and later entries only widen
			// the bounds.
			if ( entriesHeader.entriesCount > 0 )
			{
				// update min and max time.
				if ( entry.TimeStamp > entriesHeader.maxEntryTime )
					entriesHeader.maxEntryTime = entry.TimeStamp;
				if ( entry.TimeStamp < entriesHeader.minEntryTime )
					entriesHeader.minEntryTime = entry.TimeStamp;
			}
			else
			{
				// this is the first entry so we set this directly.
				entriesHeader.firstEntryNo = entry.EntryNo;
				entriesHeader.minEntryTime = entry.TimeStamp;
				entriesHeader.maxEntryTime = entry.TimeStamp;
			}

			// update entryno and entrytime
			entriesHeader.lastEntryNo = entry.EntryNo;
			entriesHeader.lastEntryTime = entry.TimeStamp;

			// increase the total number of entries.
			entriesHeader.entriesCount++;

			// create the compact entry.
			CompactEntry compEntry = new CompactEntry( entry.TimeStamp.ToDouble(), (float) (
				entry.SourceTimeStamp.ToDouble() - entry.TimeStamp.ToDouble() ), (int) (
				entriesHeader.lastEntryNo - entriesHeader.firstEntryNo ), categoryId, userId, objectId,
				MergeIdTypeAndContext( entry.ObjectIdType, entry.EntryContext ),
				textId, detailsId, (byte) entry.Level);

			// Entries are always appended at the end, because the header and string writes move
			// the streams elsewhere.
			entriesWriter.Seek( 0, SeekOrigin.End );
			compEntry.Write( entriesWriter );

			dbgLogger.Info( "WriteEntry end" );

			return true;
		}

		/// <summary>
		/// Returns how many leading entries were written. That is 0 if the parts could not be
		/// opened, otherwise every entry up to the first one that runs out of guid ids. Once
		/// BeginWrite succeeds, EndWrite always runs, so counters and completion flags are written
		/// even when an entry throws.
		/// </summary>
		internal int WriteEntries( FullAuditEntry[] entries )
		{
			dbgLogger.Info( "WriteEntries begin" );
			try
			{
				BeginWrite();
			}
			catch ( UnauthorizedAccessException )
			{
				dbgLogger.Warn( "UnauthorizedAccessException caught when calling BeginWrite" );
				return 0;
			}
			catch ( Exception ex )
			{
				ExceptionManager.UnexpectedException( ex, true );
				return 0;
			}
			try
			{
				int i;
				for ( i = 0; i < entries.Length; ++i )
				{
					if ( !WriteEntry( entries[i] ) )
						break;
				}

				dbgLogger.Info( i + " entries written." );

				return i;
			}
			finally
			{
				EndWrite();

				dbgLogger.Info( "WriteEntries end" );
			}
		}
		#endregion

		/// <summary>
		/// Throws while a reader or writer is open. Otherwise it nulls entriesFileHeader so later
		/// BeginRead or BeginWrite calls throw ObjectDisposedException. base.Dispose runs before
		/// the check.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			Monitor.Enter( fileLock );
			try
			{
				if ( entriesReader != null || entriesWriter != null )
					throw new InvalidOperationException( "Cannot dispose an AuditFile while reading" );
				entriesFileHeader = null;
			}
			finally
			{
				Monitor.Exit( fileLock );
			}
		}
	}
}
