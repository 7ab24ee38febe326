/*
 * Writes a new fileset archive. The constructor can first copy the files of an earlier fileset,
 * and CreateOutputStream hands out one entry stream at a time while recording each name in the
 * uploaded or additional list. Commit writes "_indexer.dat" in the layout DbFileSet reads, marks
 * the builder committed and returns a DbFileSet. Write errors are stored rather than thrown, so
 * later streams degrade to Stream.Null and Commit rethrows the stored error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GaltaVan.Util;
using System.IO;
using System.Runtime.InteropServices;
using Xceed.Zip;
using Xceed.FileSystem;

namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// Contains a builder class for a DbFileSet.
	/// </summary>
	public sealed class DbFileSetBuilder : DbFileSetBase {

		/// <summary>
		/// The length of buffer used when copying between streams.
		/// </summary>
		private const int CopyBufferLength = 65536;
		
		/// <summary>
		/// An enum of fileset file types.
		/// </summary>
		public enum FileType {
			Uploaded,
			Additional
		}

		/// <summary>
		/// The zip archive.
		/// </summary>
		private ZipArchive zipFile;

		/// <summary>
		/// Creates a new DbFileSetBuilder.
		/// </summary>
		/// <param name="fileName">The filename of the fileset.</param>
		/// <param name="other">A previous version of the fileset, either by copy or as a base for change.</param>
		public DbFileSetBuilder(string fileName, DbFileSet other) :
			base(other) {
			// Set after the base copy so that the new archive name replaces the one copied from
			// the other fileset.
			this.fileName = fileName;
			string fullFileName = Path.Combine(DatabaseSettings.DbFilesRoot,fileName);
			zipFile = new ZipArchive(new DiskFile(fullFileName));

			// Copy information from the other fileset if it exists
			if (other != null) {
				string[] uploadedFiles = other.GetUploadedFiles();
				for (int i = 0; i < uploadedFiles.Length; ++i) {
					// Copying goes through CreateOutputStream, so each name is recorded in the
					// matching list just as for new files.
					CopyFile(other, uploadedFiles[i], FileType.Uploaded);
				}

				string[] additionalFiles = other.GetAdditionalFiles();
				for (int i = 0; i < additionalFiles.Length; ++i) {
					// Do not copy InfoFile since we already have one.
					if (additionalFiles[i] != "_indexer.dat") {
						CopyFile(other, additionalFiles[i], FileType.Additional);
					}
				}
			}
		}

		/// <summary>
		/// Creates a new DbFileSetBuilder.
		/// </summary>
		/// <param name="fileName">The filename.</param>
		/// <param name="hasCreationSignature">Whether the results have been machine generated.</param>
		public DbFileSetBuilder(string fileName, bool hasCreationSignature) :
			this(fileName, null) {
			// Chains with a null source, so nothing is copied.
			this.hasCreationSignature = hasCreationSignature;
		}

		/// <summary>
		/// Requires exactly the single current revision. For example, 3 previous revisions give an
		/// array of 4 with the current one last. Taking the previous creation time means Commit
		/// only updates the modification time, provided that time is valid.
		/// </summary>
		public void InitPreviousRevisions(DbFileSet prevFileSet) {
			if(revisions.Length != 1)
				throw new InvalidOperationException("Cannot add previous revisions when a file set already has revisions");
			RevisionInfo[] prevRevisions = prevFileSet.GetRevisions();
			RevisionInfo[] newRevisions = new RevisionInfo[prevRevisions.Length + 1];
			prevRevisions.CopyTo(newRevisions, 0);
			newRevisions[newRevisions.Length - 1] = revisions[0];
			revisions = newRevisions;
			creationTime = prevFileSet.CreationTime;
		}

		/// <summary>
		/// The stream used for writing in a FileSet.
		/// </summary>
		private class FileSetOutputStream : StreamWrapper {
			/// <summary>
			/// The file containing the temporary stream.
			/// </summary>
			private string tmpFileName;

			private Stream destStream;

			private bool isClosed;

			private IOException ioException;

			/// <summary>
			/// Initialized true and never set false in this class, so IO errors are stored instead
			/// of thrown.
			/// </summary>
			private bool useDelayedExceptions = true;

			/// <summary>
			/// Creates a new FileSetOutputStream.
			/// </summary>
			internal FileSetOutputStream(Stream destStream, string tmpFileName) :
				base(new FileStream(tmpFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
				this.tmpFileName = tmpFileName;
				this.destStream = destStream;
			}

			internal FileSetOutputStream(Stream destStream) :
				base(destStream) {
			}

			public override void Write(byte[] buffer, int offset, int count) {
				if (isClosed) {
					throw new ObjectDisposedException("Cannot write to a closed stream.");
				}
				else if (ioException != null) {
					// Once an error is stored, further writes are dropped silently.
					return;
				}

				try {
					base.Write(buffer, offset, count);
				}
				catch (IOException ex) {
					if (useDelayedExceptions) {
						ioException = ex;
					}
					else {
						throw;
					}
				}
			}

			public override long Seek(long offset, SeekOrigin origin) {
				if (isClosed) {
					throw new ObjectDisposedException("Cannot Seek in a closed stream.");
				}
				else if (ioException == null) {
					try {
						return base.Seek(offset, origin);
					}
					catch (IOException ex) {
						if (useDelayedExceptions) {
							ioException = ex;
						}
						else {
							throw;
						}
					}
				}

				// Reached after a stored error, so a failed seek reports position 0.
				return 0;
			}

			public override int Read([In, Out] Byte[] buffer, int offset, int count) {
				if (ioException != null) {
					// Reading surfaces the stored write error instead of returning partial data.
					throw ioException;
				}
				return base.Read(buffer, offset, count);
			}

			public bool IsClosed {
				get {
					return isClosed;
				}
			}

			internal IOException IOException {
				get {
					return ioException;
				}
			}

			public override void Close() {
				if (!isClosed) {
					try {
						// In buffered mode this closes the temporary file; in direct mode it
						// closes the zip entry stream itself.
						base.Close();
						isClosed = true;
						if (tmpFileName != null) {
							// The temporary data is copied only when no error occurred, but the
							// temporary file is deleted in either case.
							if (ioException == null) {
								using (FileStream tmpFileStream = new FileStream(tmpFileName, FileMode.Open, FileAccess.Read)) {
									byte[] buffer = new byte[CopyBufferLength];
									isClosed = true;
									int count;
									do {
										count = tmpFileStream.Read(buffer, 0, buffer.Length);
										if (count > 0) {
											destStream.Write(buffer, 0, count);
										}
									} while (count > 0);
									destStream.Close();
								}
							}
							File.Delete(tmpFileName);
						}
					}
					catch (IOException ex) {
						if (useDelayedExceptions) {
							if (ioException == null) {
								// Keeps the earliest error, so a close failure does not mask a
								// write failure.
								ioException = ex;
							}
						}
						else {
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// The current output stream.
		/// </summary>
		private FileSetOutputStream currOutputStream;

		/// <summary>
		/// Whether the fileset is committed.
		/// </summary>
		private bool isCommitted;

		/// <summary>
		/// Holds the first error met by the builder itself or taken from a stream it has dropped.
		/// </summary>
		private IOException ioException;

		/// <summary>
		/// Creates an output stream.
		/// </summary>
		public Stream CreateOutputStream(string fileName, FileType fileType, bool seekable) {
			if (fileName == null) {
				throw new ArgumentNullException("fileName");
			}

			fileName = fileName.Trim();

			// Rejects empty names, invalid path characters and the volume separator.
			if (fileName.Length == 0 ||
				fileName.IndexOfAny(Path.InvalidPathChars) != -1 ||
				fileName.IndexOf(Path.VolumeSeparatorChar) != -1) {
				throw new ArgumentException("Illegal filename supplied");
			}
			// Backslashes become forward slashes, so "dir\a.txt" is stored as "dir/a.txt";
			// HasInputStream must be given the normalized form.
			fileName = fileName.Replace('\\', '/');

			lock (this) {
				if (isCommitted) {
					throw new InvalidOperationException("Cannot create an output stream on a committed fileset.");
				}
				else if (currOutputStream != null && !currOutputStream.IsClosed) {
					throw new InvalidOperationException("Cannot create a new output stream before closing the previous.");
				}
				else if (fileType == FileType.Additional) {
					// The name is recorded before the archive entry is created, so it stays listed
					// even if creation fails and Stream.Null is returned.
					additionalFiles = ArrayUtilities.Add(additionalFiles, fileName);
				}
				else if (fileType == FileType.Uploaded) {
					uploadedFiles = ArrayUtilities.Add(uploadedFiles, fileName);
					RevisionInfo revInfo = revisions[revisions.Length - 1];
					// The last revision's stream names are replaced with the whole uploaded list,
					// keeping its id and time.
					revisions[revisions.Length - 1] = new RevisionInfo(revInfo.RevisionId, revInfo.Time, uploadedFiles);
				}
				else {
					throw new ArgumentException("Illegal filetype supplied.");
				}

				if (currOutputStream != null) {
					if (ioException == null) {
						// Carries over the finished stream's error before the reference is
						// dropped, so the error is not lost.
						ioException = currOutputStream.IOException;
					}
					currOutputStream = null;
				}

				if (ioException != null) {
					// Stream.Null discards writes, letting callers carry on; the error surfaces
					// later from Commit.
					return Stream.Null;
				}

				try {
					AbstractFile newFile = zipFile.CreateFile(fileName, true);

					Stream newFileStream = newFile.OpenWrite(true, FileShare.None);
					if (seekable && !newFileStream.CanSeek) {
						// Path.GetTempFileName creates an empty file, which the buffered stream
						// opens with OpenOrCreate.
						currOutputStream = new FileSetOutputStream(newFileStream, Path.GetTempFileName());
					}
					else {
						currOutputStream = new FileSetOutputStream(newFileStream);
					}
					return currOutputStream;
				}
				catch (IOException ex) {
					ioException = ex;
				}
				return Stream.Null;
			}
		}

		/// <summary>
		/// Returns an input stream.
		/// </summary>
		public Stream GetInputStream(string fileName) {
			// Reads from the archive being built, so it only sees entries already written.
			ZippedFile zippedFile = zipFile.GetFile(fileName) as ZippedFile;
			Stream zippedFileStream = new ZipInputFileStreamWrapper(zippedFile);
			return new SeekableInputStreamWrapper(DatabaseSettings.TemporaryFileNameManager, zippedFileStream);
		}

		/// <summary>
		/// Uses exact, case-sensitive matching against both lists.
		/// </summary>
		public bool HasInputStream(string fileName) {
			for (int i = 0; i < uploadedFiles.Length; i++) {
				if (uploadedFiles[i] == fileName)
					return true;
			}
			for (int i = 0; i < additionalFiles.Length; i++) {
				if (additionalFiles[i] == fileName)
					return true;
			}
			return false;
		}

		/// <summary>
		/// The builder's own error takes precedence over the current stream's error.
		/// </summary>
		private IOException IOException {
			get {
				if (ioException != null) {
					return ioException;
				}
				else if (currOutputStream != null && currOutputStream.IOException != null) {
					return currOutputStream.IOException;
				}
				return null;
			}
		}

		/// <summary>
		/// Copies a file from another fileset into this fileset.
		/// </summary>
		private void CopyFile(DbFileSet source, string filename, FileType fileType) {
			// A non-seekable request makes the copy write straight into the entry.
			using (Stream output = CreateOutputStream(filename, fileType,false))
			using (Stream input = source.GetInputStream(filename)) {
				byte[] buffer = new byte[CopyBufferLength];
				int count;
				do {
					count = input.Read(buffer, 0, buffer.Length);
					if (count > 0) {
						output.Write(buffer, 0, count);
					}
				} while (count > 0);
			}
		}

		/// <summary>
		/// Must stay in step with DbFileSet.ReadIndexerData. Because CreateOutputStream added
		/// "_indexer.dat" before this runs, the indexer lists its own name among the additional
		/// files.
		/// </summary>
		private void WriteIndexerData(Stream output) {
			using (BinaryWriter writer = new BinaryWriter(output,Encoding.Unicode)) {
				writer.Write(IndexerMagic);
				writer.Write(IndexerVersion);

				writer.Write(entryName);
				writer.Write(entryId.ToByteArray());
				writer.Write(projectId.ToByteArray());
				writer.Write(creationTime.ToDouble());
				writer.Write(modificationTime.ToDouble());
				writer.Write(hasCreationSignature);
				writer.Write(idIndexer);

				if (additionalIndexerData != null) {
					writer.Write(additionalIndexerData.Length);
					writer.Write(additionalIndexerData);
				}
				else {
					// -1 marks absent data, as opposed to a zero-length blob.
					writer.Write(-1);
				}
				writer.Write(additionalFiles.Length);
				for (int i = 0; i < additionalFiles.Length; ++i) {
					writer.Write(additionalFiles[i]);
				}

				writer.Write(uploadedFiles.Length);
				for (int i = 0; i < uploadedFiles.Length; ++i) {
					writer.Write(uploadedFiles[i]);
				}

				writer.Write(revisions.Length);
				for (int i = 0; i < revisions.Length; ++i) {
					RevisionInfo revInfo = revisions[i];
					writer.Write(revInfo.RevisionId.ToByteArray());
					writer.Write(revInfo.Time.ToDouble());
					string[] revisionStreams = revInfo.StreamNames;
					writer.Write(revisionStreams.Length);
					for (int j = 0; j < revisionStreams.Length; j++) {
						writer.Write(revisionStreams[j]);
					}
				}
			}
		}

		/// <summary>
		/// Commits the fileset and returns an immutable representation.
		/// </summary>
		public DbFileSet Commit() {
			lock (this) {
				// A valid creation time, for example one set by InitPreviousRevisions, is kept,
				// and only the modification time changes.
				if (!creationTime.Valid) {
					creationTime = AbsTime.Now;
					modificationTime = creationTime;
				}
				else {
					modificationTime = AbsTime.Now;
				}

				if (currOutputStream != null && !currOutputStream.IsClosed) {
					throw new InvalidOperationException("All created streams must be closed before committing the fileset.");
				}
				// The indexer is skipped after an error so that no metadata is written for an
				// incomplete archive.
				if (IOException == null) {
					using (Stream stream = CreateOutputStream("_indexer.dat", FileType.Additional,false)) {
						WriteIndexerData(stream);
					}
				}

				// Set even when an error follows, so a failed builder cannot be reused or changed.
				isCommitted = true;
				if (IOException != null) {
					throw IOException;
				}

				// The copy constructor takes this builder's metadata and reopens the archive from
				// disk.
				return new DbFileSet(this);
			}
		}

		private void CheckCommitted() {
			if (isCommitted) {
				throw new InvalidOperationException("Cannot change any properties on a committed fileset.");
			}
		}

		/// <summary>
		/// Sets the EntryName property.
		/// </summary>
		public string EntryName {
			set {
				CheckCommitted();
				if (value == null) {
					throw new ArgumentNullException("EntryName");
				}
				this.entryName = value;
			}
		}

		/// <summary>
		/// Gets or sets the Project property.
		/// </summary>
		public DbProjectId ProjectId {
			get { return projectId; }
			set {
				CheckCommitted();
				if(value == null) {
					throw new ArgumentNullException("Project");
				}
				this.projectId = value;
			}
		}

		/// <summary>
		/// Gets or sets the EntryId property.
		/// </summary>
		public DbFileId EntryId {
			get { return entryId; }
			set {
				CheckCommitted();
				this.entryId = value;
			}
		}

		private void UpdateRevisionInfo() {
		}

		/// <summary>
		/// Gets or sets the RevisionId property.
		/// </summary>
		/// <remarks>Because of the way the revision information
		/// has been stored, this entails changing a property in
		///  the RevisionInfo class.</remarks>
		public Guid RevisionId {
			get {
				return revisions[revisions.Length - 1].RevisionId;
			}
			set {
				CheckCommitted();
				RevisionInfo revInfo = revisions[revisions.Length - 1];
				// The Guid is replaced by rebuilding the last revision, keeping its time and
				// setting its stream names to the current uploaded files.
				revisions[revisions.Length - 1] = new RevisionInfo(value, revInfo.Time, GetUploadedFiles());
			}
		}

		/// <summary>
		/// Gets or sets the IdIndexer property.
		/// </summary>
		public string IdIndexer {
			get {
				return idIndexer;
			}
			set {
				CheckCommitted();
				if(value == null) {
					throw new ArgumentNullException("IdIndexer");
				}
				idIndexer = value;
			}
		}

		public void SetAdditionalIndexerData(byte[] value) {
			if(value == null) {
				additionalIndexerData = null;
			}
			else {
				// Cloned so that later changes to the caller's array do not alter what gets
				// written.
				additionalIndexerData = (byte[]) value.Clone();
			}
		}
	}
}
