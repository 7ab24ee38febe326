using System;

namespace GaltaVan.Documents
{
	/// <summary>
	/// A file that carries a persistent id of its own, which stays the same over all revisions of
	/// the file (a file in the results database). Guid.Empty: no id yet.
	/// </summary>
	[Serializable]
	public abstract class FileWithId : AbstractFile
	{
		protected FileWithId(Guid revisionId) : base(revisionId)
		{
		}

		protected FileWithId()
		{
		}

		public abstract Guid FileId { get; }

		/// <summary>Returns a handle to the file with the given id.</summary>
		public abstract FileWithId SetFileId(Guid fileId);

		public override int GetHashCode()
		{
			return base.GetHashCode() ^ FileId.GetHashCode();
		}
	}
}
