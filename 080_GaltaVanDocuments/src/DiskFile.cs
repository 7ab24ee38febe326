using System;
using System.IO;

namespace GaltaVan.Documents
{
	/// <summary>
	/// A file on disk. Its main stream is the file itself; it has no other streams.
	/// </summary>
	[Serializable]
	public class DiskFile : AbstractFile
	{
		private readonly string filePath;

		public DiskFile(string filePath) : this(filePath, Guid.Empty)
		{
		}

		public DiskFile(string filePath, Guid revisionId) : base(revisionId)
		{
			if (filePath == null)
				throw new ArgumentNullException("filePath");
			this.filePath = filePath;
		}

		/// <summary>The path the file was given by.</summary>
		public string FilePath
		{
			get { return filePath; }
		}

		public override string Name
		{
			get { return Path.GetFileName(filePath); }
		}

		public override string FullName
		{
			get { return Path.GetFullPath(filePath); }
		}

		public override bool HasStream(string streamName)
		{
			return streamName == MainStreamName && File.Exists(filePath);
		}

		public override Stream OpenInputStream(string streamName)
		{
			if (streamName != MainStreamName)
				throw new FileNotFoundException("A disk file has no stream \"" + streamName + "\".", filePath);
			return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		/// <summary>Opens the file for writing, replacing what it held.</summary>
		public Stream OpenOutputStream()
		{
			return new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
		}

		public override AbstractFile SetRevisionId(Guid revisionId)
		{
			return new DiskFile(filePath, revisionId);
		}

		/// <summary>Same path (after expansion) and same revision.</summary>
		public override bool Equals(AbstractFile other)
		{
			DiskFile otherFile = other as DiskFile;
			if (otherFile == null || otherFile.GetType() != GetType())
				return false;
			return FullName == otherFile.FullName && RevisionId == otherFile.RevisionId;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() ^ FullName.GetHashCode();
		}
	}
}
