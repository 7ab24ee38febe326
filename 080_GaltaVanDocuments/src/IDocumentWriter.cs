namespace GaltaVan.Documents
{
	/// <summary>
	/// Writes documents of some kinds to their files, in one file format.
	/// </summary>
	public interface IDocumentWriter
	{
		/// <summary>Writes the document to its file (<see cref="IDocument.File"/>) and returns the written file as its new source.</summary>
		SourceFileInterface WriteDocument(IDocument document);

		/// <summary>Description of the file format, as shown in file dialogs.</summary>
		string FilesDescription { get; }

		/// <summary>Extension of the file format, without the dot.</summary>
		string Extension { get; }

		bool CanSaveDocument(IDocument document);

		bool CanExportDocument(IDocument document);
	}
}
