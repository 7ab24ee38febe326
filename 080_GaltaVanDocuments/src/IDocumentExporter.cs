using System.Windows.Forms;

namespace GaltaVan.Documents
{
	/// <summary>
	/// Exports documents to files of other formats (one format for each description).
	/// </summary>
	public interface IDocumentExporter
	{
		/// <summary>Writes the document to the file in the format at filterIndex of <see cref="DocumentDescriptions"/>.</summary>
		void ExportDocument(IWin32Window topLevelWindow, string destFileName, IDocument document, int filterIndex);

		bool CanExportDocument(IDocument document);

		string[] DocumentDescriptions { get; }

		/// <summary>Extensions (without the dot), one for each description.</summary>
		string[] DocumentExtensions { get; }
	}
}
