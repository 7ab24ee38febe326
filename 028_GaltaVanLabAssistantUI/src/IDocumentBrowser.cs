using System;
using System.Windows.Forms;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// Lets the user pick documents of the given types (BaseUIProvider.DocumentBrowser) and opens
	/// them; settingsName names the remembered browse settings. Null or empty when cancelled.
	/// </summary>
	public interface IDocumentBrowser {
		IDocument[] BrowseAndOpenDocuments(IWin32Window owner, Type[] documentTypes, string settingsName);
		IDocument BrowseAndOpenDocument(IWin32Window owner, Type[] documentTypes, string settingsName);
	}
}
