using System;
using System.IO;

namespace GaltaVan.Documents
{
	/// <summary>
	/// A file known by its name only: the file of a new document that has not been saved yet. It
	/// has no content to read.
	/// </summary>
	[Serializable]
	public class UnqualifiedFile : AbstractFile
	{
		private readonly string name;

		public UnqualifiedFile(string name) : this(name, Guid.Empty)
		{
		}

		private UnqualifiedFile(string name, Guid revisionId) : base(revisionId)
		{
			this.name = name;
		}

		public override string Name
		{
			get { return name; }
		}

		public override bool HasStream(string streamName)
		{
			return false;
		}

		public override Stream OpenInputStream(string streamName)
		{
			throw new FileNotFoundException("\"" + name + "\" has not been stored in a file.", name);
		}

		public override AbstractFile SetRevisionId(Guid revisionId)
		{
			return new UnqualifiedFile(name, revisionId);
		}

		public override bool Equals(AbstractFile other)
		{
			UnqualifiedFile otherFile = other as UnqualifiedFile;
			return otherFile != null && otherFile.name == name && otherFile.RevisionId == RevisionId;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() ^ (name == null ? 0 : name.GetHashCode());
		}
	}
}
