/*
 * A SourceFileInterface over a DiskFile: copies can go only to other disk files, through their
 * output stream, Create wraps a destination disk file in a new interface with the same extension
 * and description, and Delete removes the file from disk.
 */
using System;
using System.IO;

namespace GaltaVan.Documents
{
	/// <summary>
	/// A document's source that is a file on disk.
	/// </summary>
	public class DiskSourceFileInterface : SourceFileInterface
	{
		public DiskSourceFileInterface(DiskFile sourceFile, string extension, string filesDescription)
			: base(sourceFile, extension, filesDescription)
		{
		}

		private DiskFile DiskFile
		{
			get { return (DiskFile) SourceFile; }
		}

		protected override Stream CreateOutputStream(AbstractFile destFile, string streamName)
		{
			DiskFile diskFile = destFile as DiskFile;
			// Any other destination type fails with NotSupportedException naming that type;
			// streamName is not used here.
			if (diskFile == null)
				throw new NotSupportedException("Cannot copy a disk file to a file of type " + destFile.GetType());
			return diskFile.OpenOutputStream();
		}

		protected override SourceFileInterface Create(AbstractFile destFile)
		{
			// The cast throws InvalidCastException when the destination is not a DiskFile.
			return new DiskSourceFileInterface((DiskFile) destFile, Extension, FilesDescription);
		}

		public override void Delete()
		{
			System.IO.File.Delete(DiskFile.FilePath);
		}
	}
}
