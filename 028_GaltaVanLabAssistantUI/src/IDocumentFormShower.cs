using System;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant {
	/// <summary>
	/// Shows document forms in the main window (BaseUIProvider.DocumentFormShower) and tells its
	/// listeners which document form became the active one.
	/// </summary>
	public interface IDocumentFormShower {
		event DocumentFormShownEventHandler DocumentFormShown;
		void ShowDocumentForm(Form documentForm);
		Form[] GetShownDocumentForms();
	}
}

namespace GaltaVan.LabAssistant.UI {
	public delegate void DocumentFormShownEventHandler(object source, DocumentFormShownEventArgs e);

	/// <summary>The document form that became active; null when none is.</summary>
	public class DocumentFormShownEventArgs : EventArgs {
		private readonly Form documentForm;

		public DocumentFormShownEventArgs(Form documentForm) {
			this.documentForm = documentForm;
		}

		public Form DocumentForm {
			get { return documentForm; }
		}
	}
}
