/*
 * Opens a stored fileset, which is a zip archive under the database files root, and loads its
 * metadata from the archive's "_indexer.dat" entry into the inherited fields. Entries are read
 * back through a wrapper chain that turns the zip entry stream into a seekable stream.
 * DbFileSetBuilder.Commit creates instances through the copy constructor, so metadata can also
 * arrive from a builder rather than from disk.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Xceed.Zip;
using Xceed.FileSystem;

using GaltaVan.Util;
using GaltaVan.Diagnostics;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// Contains information about a fileset in the database.
	/// </summary>
	public sealed class DbFileSet : DbFileSetBase {

		/// <summary>
		/// Contains the zip archive representing this file set.
		/// </summary>
		private ZipArchive filesetFile;

		/// <summary>
		/// The indexer is read before the project check because ReadIndexerData overwrites
		/// projectId with the stored value; the caller's id then replaces it whenever the two
		/// differ.
		/// </summary>
		internal DbFileSet(string fileName, DbProjectId projectId) {
			filesetFile = new ZipArchive(
				new DiskFile(Path.Combine(DatabaseSettings.DbFilesRoot, fileName)));
			this.fileName = fileName;
			using(Stream indexerStream = GetInputStream("_indexer.dat")) {
				ReadIndexerData(indexerStream);
			}
			if (this.projectId != projectId) {
				this.projectId = projectId;
			}
		}

		/// <summary>
		/// Metadata comes from the base copy, including fileName, so only the archive has to be
		/// reopened here.
		/// </summary>
		internal DbFileSet(DbFileSetBase other) :
			base(other) {
			filesetFile = new ZipArchive(
				new DiskFile(Path.Combine(DatabaseSettings.DbFilesRoot, fileName)));
		}

		/// <summary>
		/// The field order must match DbFileSetBuilder.WriteIndexerData exactly. Strings are
		/// length-prefixed UTF-16. A wrong magic header raises IOException before any field is
		/// read.
		/// </summary>
		private void ReadIndexerData(Stream istream) {
			using(BinaryReader reader = new BinaryReader(istream,Encoding.Unicode)) {
				byte[] buf = reader.ReadBytes(IndexerMagic.Length);
				for(int i = 0;i < IndexerMagic.Length;++i) {
					if(buf[i] != IndexerMagic[i])
						throw new IOException("Invalid file format");
				}
				int indexerVersion = reader.ReadInt32();
				entryName = reader.ReadString();
				entryId = new DbFileId(reader.ReadBytes(16));
				projectId = new DbProjectId(reader.ReadBytes(16));
				creationTime = AbsTime.FromDouble(reader.ReadDouble());
				modificationTime = AbsTime.FromDouble(reader.ReadDouble());
				hasCreationSignature = reader.ReadBoolean();
				idIndexer = reader.ReadString();
				int beginAdditionalData = reader.ReadInt32();
				// The blob is length-prefixed and -1 means no data. For example, 0 gives an empty
				// array while -1 gives null.
				if (beginAdditionalData >= 0) {
					additionalIndexerData = reader.ReadBytes(beginAdditionalData);
				}
				else {
					additionalIndexerData = null;
				}

				int additionalFilesCount = reader.ReadInt32();
				additionalFiles = new string[additionalFilesCount];
				for(int i = 0;i < additionalFilesCount;++i) {
					additionalFiles[i] = reader.ReadString();
				}

				int uploadedFilesCount = reader.ReadInt32();
				uploadedFiles = new string[uploadedFilesCount];
				for (int i = 0; i < uploadedFilesCount; ++i) {
					uploadedFiles[i] = reader.ReadString();
				}

				int revisionCount = reader.ReadInt32();
				revisions = new RevisionInfo[revisionCount];
				// Each revision is a 16-byte Guid, a time stored as a double, and a counted list
				// of stream names.
				for(int i = 0;i < revisionCount;++i) {
					Guid revisionId = new Guid(reader.ReadBytes(16));
					AbsTime revisionTime = AbsTime.FromDouble(reader.ReadDouble());
					int revisionSetCount = reader.ReadInt32();
					string[] revisionFiles = new string[revisionSetCount];
					for(int j = 0;j < revisionSetCount;++j) {
						revisionFiles[j] = reader.ReadString();
					}
					revisions[i] = new RevisionInfo(revisionId, revisionTime, revisionFiles);
				}
			}
		}

		/// <summary>
		/// Each call opens a fresh stream over the entry, which the caller must dispose.
		/// </summary>
		public Stream GetInputStream(string fileName) {
			ZippedFile zippedFile = filesetFile.GetFile(fileName) as ZippedFile;
			Stream zippedFileStream = new ZipInputFileStreamWrapper(zippedFile);
			return new SeekableInputStreamWrapper(DatabaseSettings.TemporaryFileNameManager,zippedFileStream);
		}
		
	}
}
