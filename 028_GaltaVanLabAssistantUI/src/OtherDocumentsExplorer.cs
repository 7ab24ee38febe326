/*
 * Keeps a static list of open forms and shows them as toolbar entries on an "Other" page of an
 * Outlook-style tab control. The page is created when the first form arrives and removed when the
 * last one closes. TabControl must be set before AddDocumentForm, because UpdatePage uses the tab
 * control, toolbar and explorer that it creates. Caption changes and closes are tracked through
 * form events.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI {
	public class OtherDocumentsExplorer : ControlToolBarExplorerBase<Form> {
		static ArrayList openForms = new ArrayList();
		static OutlookTabControl tabControl;
		static OutlookTabPage page;
		static ControlToolBar toolBar;
		static OtherDocumentsExplorer explorer;

		private OtherDocumentsExplorer() : base(toolBar, BaseUIProvider.DocumentFormShower) {
		}

		public static void AddDocumentForm(Form form) {
			openForms.Add(form);

			form.TextChanged += new EventHandler(form_TextChanged);
			form.Closed += new EventHandler(form_Closed);

			UpdatePage();
			if (explorer!=null) {
				explorer.ShowEntry(form);			
			}

		}

		public static OutlookTabControl TabControl {
			get { return tabControl;}
			set { 
				if (tabControl!=null) {
					if (page!=null) {
						page.Dispose();
					}
					explorer.Dispose();
					explorer = null;
					page = null;
					toolBar = null;
				}				
				tabControl = value; 
				if (tabControl!=null) {
					
					// The toolbar must exist before the explorer is built, because the private
					// constructor passes the static toolBar to the base class.
					toolBar = new ControlToolBar();
					toolBar.AutoResize = AutoResize.Grow;

					explorer = new OtherDocumentsExplorer();	
				}
	
			}
		}

		private static void UpdatePage() {

			if (openForms.Count==0) {
				if (page!=null) {
					tabControl.Controls.Remove(page);
					toolBar.Parent = null;
					page.Dispose();
					page = null;
				}
			}
			else {  // open documents folder needs to be created;
				if (page==null) {
					page = new OutlookTabPage();
					page.Text = "Other";
					page.ImageIndex = -1;
					page.Controls.Add(toolBar);
					tabControl.Controls.Add(page);
				}
			}
			// The whole current list is copied and handed over each time, so the toolbar mirrors
			// openForms after every add or close.
			Form[] forms = new Form[openForms.Count];
			openForms.CopyTo(forms);

			explorer.UpdateToolBar(forms);
		}

		#region Event handlers

		private static void form_Closed(object source, EventArgs e) {
			openForms.Remove(source);
			// With no tab control the form is still removed from the list, but the page and
			// toolbar are left alone.
			if (tabControl!=null) {
				UpdatePage();
			}
		}

		private static void form_TextChanged(object source, EventArgs e) {
			if (explorer!=null) {
				explorer.UpdateText((Form) source);			
			}
		}
		#endregion
	
		#region ControlToolBarExplorerBase implementation
		protected override Control CreateMiniViewer(Form entry) {
			return null;
		}

		protected override bool HasMiniViewer(Form entry) {
			return false;
		}

		/// <summary>
		/// The entry is the form itself, returned as it is; no new form is created.
		/// </summary>
		protected override Form CreateDocumentForm(Form entry) {
			return entry;
		}

		protected override string GetEntryText(Form entry) {
			return entry.Text;
		}

		protected override Image GetSmallImage(Form entry) {
			return null;
		}
		#endregion
	}	
}
