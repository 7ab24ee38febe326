/*
 * Declares a document writer whose writes also take a signature and log details.
 */
namespace GaltaVan.LabAssistant.Security
{
	using GaltaVan.Security;
	using GaltaVan.Data;
	using GaltaVan.Documents;

	public interface ISignedDocumentWriter : IDocumentWriter
	{
		/// <summary>
		/// The new modifier hides an inherited WriteDocument member.
		/// </summary>
		new SourceFileInterface WriteDocument(IDocument doc, SigningInfo signature, string logDeltaDetails);
	}
}
