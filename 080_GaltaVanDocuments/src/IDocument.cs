namespace GaltaVan.Documents
{
	/// <summary>
	/// A document: content that is read from a file by an <see cref="IDocumentReader"/> and
	/// written to one by an <see cref="IDocumentWriter"/>.
	/// </summary>
	public interface IDocument
	{
		/// <summary>The file the document was read from or last saved to.</summary>
		AbstractFile File { get; }

		/// <summary>The name of the document's file.</summary>
		string Name { get; }

		string NameWithoutExtension { get; }

		/// <summary>True while the document holds changes that are not saved.</summary>
		bool IsDirty { get; }

		/// <summary>True once the document has been written to or read from a stored file.</summary>
		bool IsCommitted { get; }

		/// <summary>The writer that <see cref="Commit"/> uses.</summary>
		IDocumentWriter Writer { get; }

		/// <summary>Writes the document to its own file with its writer.</summary>
		void Commit();

		/// <summary>Writes the document to another file with the given writer; the document then belongs to that file.</summary>
		void SaveAs(AbstractFile file, IDocumentWriter writer);

		/// <summary>Drops the document with its unsaved changes.</summary>
		void Discard();
	}
}
