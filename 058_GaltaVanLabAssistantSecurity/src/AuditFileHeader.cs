/*
 * Represents the fixed header at the start of every audit file: a format identifier, version,
 * flags, a 64-bit last entry number, a 16-byte file guid, a length-prefixed audit name and four
 * section offsets. A committed file has all four offsets nonzero, and a part file has exactly one.
 * The header is read from disk or built from values. Each later open re-reads the file, checks it
 * still matches, and refuses files not flagged complete.
 */
using System;
using System.IO;
using System.Text;
using GaltaVan.Util;
namespace GaltaVan.LabAssistant.Security
{
	// just a helper class that has the file id.
	internal sealed class AuditFileHeader
	{
		internal const int FileIdentifier = 2142904273;

		private string filePath;
		private string auditName;
		private int version;
		private long lastEntryNo;
		private Guid fileId;
		private int entriesDataOffset;
		private int stringIndicesOffset;
		private int stringDataOffset;
		private int guidsOffset;
		private bool isCommitted;

		/// <summary>
		/// Reads the header in field order. Throws IOException for a wrong identifier, a missing
		/// FileComplete flag or an offset combination that CheckOffsets rejects.
		/// </summary>
		internal AuditFileHeader( string filePath )
		{
			this.filePath = filePath;
			using ( BinaryReader reader = new BinaryReader( new FileStream( filePath, FileMode.Open, FileAccess.Read, FileShare.Read ) ) )
			{
				if ( reader.ReadInt32() != FileIdentifier )
					throw new IOException( "Illegal file format." );
				this.version = reader.ReadInt32();
				AuditFile.FileFlags flags = (AuditFile.FileFlags) reader.ReadInt32();
				if ( ( flags & AuditFile.FileFlags.FileComplete ) == 0 )
					throw new IOException( "AuditFile is not completely written." );
				this.lastEntryNo = reader.ReadInt64();
				this.fileId = new Guid( reader.ReadBytes( 16 ) );
				this.auditName = reader.ReadString();
				this.entriesDataOffset = reader.ReadInt32();
				this.stringIndicesOffset = reader.ReadInt32();
				this.stringDataOffset = reader.ReadInt32();
				this.guidsOffset = reader.ReadInt32();
				CheckOffsets();
			}
		}

		internal AuditFileHeader( string filePath, string auditName, int version, long lastEntryNo, Guid fileId,
			int entriesDataOffset, int stringIndicesOffset, int stringDataOffset, int guidsOffset )
		{
			this.filePath = filePath;
			this.auditName = auditName;
			this.version = version;
			this.lastEntryNo = lastEntryNo;
			this.fileId = fileId;
			this.entriesDataOffset = entriesDataOffset;
			this.stringIndicesOffset = stringIndicesOffset;
			this.stringDataOffset = stringDataOffset;
			this.guidsOffset = guidsOffset;
			CheckOffsets();
		}

		private void CheckOffsets()
		{
			// The file is committed when all four offsets are nonzero; otherwise exactly one must
			// be nonzero. For example, offsets 0, 0, 40, 0 pass and 40, 40, 0, 0 throw.
			this.isCommitted = this.entriesDataOffset != 0 && this.stringIndicesOffset != 0 &&
				this.stringDataOffset != 0 && this.guidsOffset != 0;

			if ( !this.isCommitted )
			{

				int dataParts = 0;
				if ( this.entriesDataOffset != 0 )
					dataParts++;
				if ( this.stringIndicesOffset != 0 )
					dataParts++;
				if ( this.stringDataOffset != 0 )
					dataParts++;
				if ( this.guidsOffset != 0 )
					dataParts++;
				if ( dataParts != 1 )
					throw new IOException( "Unexpected contents in AuditFile" );
			}
		}

		private void FileInvalid()
		{
			throw new IOException( "Audit file has changed unexpectedly." );
		}

		/// <summary>
		/// Re-reads the fields up to the audit name and compares them with the stored values,
		/// leaving the stream just after the name. The offsets are not compared.
		/// </summary>
		private void Validate( BinaryReader reader )
		{
			if ( ( reader.ReadInt32() != FileIdentifier ) )
				throw new IOException( "Illegal file format." );
			if ( this.version != reader.ReadInt32() )
				FileInvalid();
			AuditFile.FileFlags flags = (AuditFile.FileFlags) reader.ReadInt32();
			if ( ( flags & AuditFile.FileFlags.FileComplete ) == 0 )
				throw new IOException( "AuditFile is not completely written." );
			if ( this.lastEntryNo != reader.ReadInt64() )
				FileInvalid();
			Guid readFileId = new Guid( reader.ReadBytes( 16 ) );
			if ( this.fileId != readFileId )
				FileInvalid();
			if ( this.auditName != reader.ReadString() )
				FileInvalid();
		}

		internal BinaryReader ValidateAndOpenReader()
		{
			bool ok = false;
			BinaryReader reader = new BinaryReader( new FileStream( filePath, FileMode.Open, FileAccess.Read, FileShare.Read ), Encoding.UTF8 );
			try
			{
				Validate( reader );
				ok = true;
				return reader;
			}
			finally
			{
				if ( !ok )
				{
					reader.Close();
				}
			}
		}

		/// <summary>
		/// Opens the file read-write with no sharing, validates through a reader on the same
		/// stream, and returns a writer on that stream. On success the reader is left unclosed,
		/// because closing it would close the shared stream.
		/// </summary>
		internal BinaryWriter ValidateAndOpenWriter()
		{
			bool ok = false;
			FileStream stream = new FileStream( filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None );
			BinaryReader reader = new BinaryReader( stream, Encoding.UTF8 );
			try
			{
				Validate( reader );
				ok = true;
				BinaryWriter writer = new BinaryWriter( stream, Encoding.UTF8 );
				return writer;
			}
			finally
			{
				if ( !ok )
				{
					if ( reader != null ) reader.Close();
					if ( stream != null ) stream.Close();
				}
			}
		}

		#region properties
		internal string FilePath
		{
			get
			{
				return filePath;
			}
		}

		internal Guid FileId
		{
			get
			{
				return fileId;
			}
		}

		/// <summary>
		/// ActiveAuditFile sets this after writing the new value into the file, so Validate's
		/// comparison keeps matching.
		/// </summary>
		internal long LastEntryNo
		{
			get
			{
				return lastEntryNo;
			}
			set
			{
				lastEntryNo = value;
			}
		}

		internal int EntriesHeaderOffset
		{
			get
			{
				return entriesDataOffset;
			}
		}

		internal int StringIndicesHeaderOffset
		{
			get
			{
				return stringIndicesOffset;
			}
		}

		internal int StringDataHeaderOffset
		{
			get
			{
				return stringDataOffset;
			}
		}

		internal int GuidsHeaderOffset
		{
			get
			{
				return guidsOffset;
			}
		}

		internal string AuditName
		{
			get
			{
				return auditName;
			}
		}

		internal int Version
		{
			get
			{
				return version;
			}
		}

		/// <summary>
		/// Evaluates the same test as CheckOffsets afresh on each call.
		/// </summary>
		internal bool IsCommitted
		{
			get
			{
				return this.entriesDataOffset != 0 && this.stringIndicesOffset != 0 &&
					this.stringDataOffset != 0 && this.guidsOffset != 0;
			}
		}
		#endregion properties
	}
}
