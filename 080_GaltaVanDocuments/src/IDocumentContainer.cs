namespace GaltaVan.Documents
{
	/// <summary>
	/// A window or control that shows a document.
	/// </summary>
	public interface IDocumentContainer
	{
		IDocument Document { get; }
	}
}
