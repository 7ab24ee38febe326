using System;
using System.IO;

namespace GaltaVan.Documents
{
	/// <summary>
	/// A handle to a file that holds a document: on disk, in the results database, or not yet
	/// stored anywhere. A handle is a value: methods that change it (SetRevisionId) return a new
	/// handle. A file holds one or more named streams; the main stream holds the document.
	/// </summary>
	[Serializable]
	public abstract class AbstractFile
	{
		private readonly Guid revisionId;

		protected AbstractFile(Guid revisionId)
		{
			this.revisionId = revisionId;
		}

		protected AbstractFile() : this(Guid.Empty)
		{
		}

		/// <summary>The revision of the content this handle points at; Guid.Empty for none.</summary>
		public Guid RevisionId
		{
			get { return revisionId; }
		}

		/// <summary>Name part of the path, with extension.</summary>
		public abstract string Name { get; }

		public virtual string NameWithoutExtension
		{
			get { return Path.GetFileNameWithoutExtension(Name); }
		}

		/// <summary>The extension with its leading dot, or "" when the name has none.</summary>
		public virtual string Extension
		{
			get { return Path.GetExtension(Name); }
		}

		/// <summary>The name including the path to the file.</summary>
		public virtual string FullName
		{
			get { return Name; }
		}

		/// <summary>The name of the stream that holds the document itself.</summary>
		public virtual string MainStreamName
		{
			get { return Name; }
		}

		public virtual bool HasStream(string streamName)
		{
			return streamName == MainStreamName;
		}

		/// <summary>Opens a named stream of the file for reading; FileNotFoundException when the file has no such stream.</summary>
		public abstract Stream OpenInputStream(string streamName);

		/// <summary>Opens the main stream for reading.</summary>
		public virtual Stream OpenInputStream()
		{
			return OpenInputStream(MainStreamName);
		}

		/// <summary>Returns a handle to the same file at the given revision.</summary>
		public abstract AbstractFile SetRevisionId(Guid revisionId);

		public abstract bool Equals(AbstractFile other);

		public override bool Equals(object obj)
		{
			return Equals(obj as AbstractFile);
		}

		public override int GetHashCode()
		{
			return GetType().GetHashCode() ^ revisionId.GetHashCode();
		}

		public override string ToString()
		{
			return FullName;
		}
	}
}
