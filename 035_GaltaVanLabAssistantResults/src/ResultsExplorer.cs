/*
 * Keeps the toolbar's list of open results windows in step with the windows themselves. It also
 * opens results files, reusing a window when one already shows the file. The entries start from
 * the forms the document shower already shows, grow in OnDocumentFormShown and shrink when a form
 * is disposed, and each change is pushed to the toolbar through UpdateToolBar; a title change only
 * refreshes that entry's text. ShowResults and GetResultsForm run the same lookup over the
 * entries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;


namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Toolbar explorer that lists the shown results forms.
	/// </summary>
	public class ResultsExplorer : ControlToolBarExplorerBase<ResultsForm>
	{
		private IDocumentFormShower documentShower;

		public ResultsExplorer(ControlToolBar toolBar, IDocumentFormShower documentShower) : base(toolBar, documentShower)
		{
			this.documentShower = documentShower;
            InitEntries();
			base.UpdateToolBar(currentEntries);
		}

		/// <summary>
		/// Returns the open form for the file after bringing it to the front, or else reads the
		/// file as a ResultsDocument and shows a new form. Returns null when the read does not
		/// yield a ResultsDocument or an IOException occurs.
		/// </summary>
		public ResultsForm ShowResults(GaltaVan.Documents.AbstractFile file, RequestedSignature requestedSignature)
		{
			try
			{
				ResultsForm resultsForm = null;
				// The loop stops at the first match. A form matches when its document's file
				// equals the given one or, for a FileWithId, when the document's FileId equals
				// that id, so the same stored file reached through another file object is still
				// found.
				for(int i = 0;i < currentEntries.Length && resultsForm == null;i++)
				{
					ResultsForm entry = currentEntries[i];
					if(entry.Document.File.Equals(file) == false)
					{
						FileWithId fileWithId = file as FileWithId;
						if(fileWithId != null)
						{
							if(fileWithId != null && ((ResultsDocument)entry.Document).FileId == fileWithId.FileId)
								resultsForm = entry;
						}
					}
					else
						resultsForm = entry;
				}

				if(resultsForm != null)
				{
					resultsForm.BringToFront();
					return resultsForm;
				}

					ResultsDocument newDoc = DocumentManager.ReadDocument(file, typeof(ResultsDocument)) as ResultsDocument;
					if(newDoc != null)
					{
						ResultsForm newForm = new ResultsForm(newDoc,requestedSignature);
						BaseUIProvider.DocumentFormShower.ShowDocumentForm(newForm);			
						return newForm;
					}
			} 
			catch(System.IO.IOException)
			{
			}

			return null;
		}

		public void ShowResults(GaltaVan.Documents.AbstractFile file)
		{
			ShowResults(file,RequestedSignature.Undefined);
		}

        /// <summary>
        /// Same lookup as in ShowResults, but it neither shows nor reads anything; returns null
        /// when no entry matches.
        /// </summary>
        public ResultsForm GetResultsForm(GaltaVan.Documents.AbstractFile file)
        {
            ResultsForm resultsForm = null;
            for (int i = 0; i < currentEntries.Length && resultsForm == null; i++)
            {
                ResultsForm entry = currentEntries[i];
                if (entry.Document.File.Equals(file) == false)
                {
                    FileWithId fileWithId = file as FileWithId;
                    if (fileWithId != null)
                    {
                        if (fileWithId != null && ((ResultsDocument)entry.Document).FileId == fileWithId.FileId)
                            resultsForm = entry;
                    }
                }
                else
                    resultsForm = entry;
            }
            return resultsForm;
        }

		private void InitEntries()
		{
			ArrayList list = new ArrayList();
			Form[] forms = documentShower.GetShownDocumentForms();
			for(int i = 0; i < forms.Length;i++)
			{
				if(forms[i] is ResultsForm)
				{
					// Forms that were shown before the explorer existed get the same handlers as
					// the ones reported later through OnDocumentFormShown.
					forms[i].Disposed += new EventHandler(resultsForm_Disposed);
					forms[i].TextChanged += new EventHandler(resultsForm_TextChanged);
					list.Add(forms[i]);
				}
			}
			currentEntries = new ResultsForm[list.Count];
			list.CopyTo(currentEntries);
		}


		/// <summary>
		/// Results entries offer no mini viewer, and HasMiniViewer agrees by returning false.
		/// </summary>
		protected override Control CreateMiniViewer(ResultsForm entry)
		{
			return null;
		}

		protected override bool HasMiniViewer(ResultsForm entry)
		{
			return false;
		}

		/// <summary>
		/// Entries are already forms, so the entry itself serves as its document form.
		/// </summary>
		protected override System.Windows.Forms.Form CreateDocumentForm(ResultsForm entry)
		{
			return entry;
		}

		protected override string GetEntryText(ResultsForm entry)
		{
			return entry.Text;
		}

		protected override Image GetSmallImage(ResultsForm entry)
		{
			return SmallResultsImage;
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				// Handlers are detached from the forms still open so they no longer call into a
				// disposed explorer. A new delegate removes the old one because delegates with the
				// same target and method compare equal.
				for(int i = 0;i < currentEntries.Length;i++)
				{
					currentEntries[i].Disposed -= new EventHandler(resultsForm_Disposed);
					currentEntries[i].TextChanged -= new EventHandler(resultsForm_TextChanged);
				}
			}
			base.Dispose (disposing);
		}

        /// <summary>
        /// Loaded once for the type and returned for every entry.
        /// </summary>
        internal static readonly Bitmap SmallResultsImage = ImageLoader.loadBitmapFromResource(typeof(ResultsExplorer), "results_sm.bmp", true);


        private void resultsForm_Disposed(object source, EventArgs e)
		{
			// A disposed form is dropped from the entries and the toolbar. Its handlers are
			// removed first: the toolbar update disposes the form's window again, and Mono raises
			// Disposed again for it.
			((Form)source).Disposed -= new EventHandler(resultsForm_Disposed);
			((Form)source).TextChanged -= new EventHandler(resultsForm_TextChanged);
			currentEntries = (ResultsForm[])ArrayUtilities.Remove(currentEntries,source);
			base.UpdateToolBar(currentEntries);
		}

		private void resultsForm_TextChanged(object source, EventArgs e)
		{
			base.UpdateText((ResultsForm)source);
		}

		private ResultsForm[] currentEntries;

		protected override void OnDocumentFormShown(DocumentFormShownEventArgs e)
		{
			ResultsForm resultsForm = e.DocumentForm as ResultsForm;
			if(resultsForm != null)
			{
				// The check keeps a form that is reported more than once from being listed or
				// subscribed twice.
				bool alreadyShown = ArrayUtilities.Contains(currentEntries,resultsForm);
				if(!alreadyShown)
				{
					currentEntries = ArrayUtilities.Add(currentEntries,resultsForm);
					UpdateToolBar(currentEntries);
					resultsForm.Disposed +=new EventHandler(resultsForm_Disposed);
					resultsForm.TextChanged += new EventHandler(resultsForm_TextChanged);
					AssociateEntryWithForm(resultsForm,resultsForm);
				}
			}
			base.OnDocumentFormShown (e);
		}
	}
}
