/*
 * Keeps a toolbar listing every open report form in step with the document shower. The constructor
 * subscribes to the shower's DocumentFormShown event, collects report forms already shown, hooks
 * their Disposed and TextChanged events and pushes the list to the toolbar. Report forms shown
 * later are appended, disposed ones are removed and title changes refresh their entry text. The
 * listed forms themselves are the entries, so choosing one needs no new form; Dispose unhooks
 * every event hooked here.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Report
{
    public class ReportsExplorer : ControlToolBarExplorerBase<Form>
    {
        private static readonly Bitmap SmallReportImage = ImageLoader.loadBitmapFromResource(
            typeof(ReportsExplorer), "report_sm.bmp", true);

        private IDocumentFormShower documentShower;
        private Form[] currentEntries;

        public ReportsExplorer(ControlToolBar toolBar, IDocumentFormShower documentShower)
            : base(toolBar, documentShower)
        {
            this.documentShower = documentShower;
            // This subscription is removed in Dispose; otherwise the shower would keep this
            // explorer reachable and keep calling it.
            documentShower.DocumentFormShown += new DocumentFormShownEventHandler(documentShower_DocumentFormShown);

            // currentEntries is null until InitEntries runs, so it must come before UpdateToolBar.
            this.InitEntries();
            base.UpdateToolBar(currentEntries);
        }

        private void InitEntries()
        {
            ArrayList entries = new ArrayList();
            Form[] forms = documentShower.GetShownDocumentForms();
            for (int i = 0; i < forms.Length; ++i)
            {
                // Only ReportForm instances are listed; other document forms are skipped and never
                // hooked.
                if (forms[i] is ReportForm)
                {
                    forms[i].Disposed += reportForm_Disposed;
                    forms[i].TextChanged += reportForm_TextChanged;
                    entries.Add(forms[i]);
                }
            }

            // The ArrayList is copied into a typed Form[] for the base class; with no report forms
            // this is a zero-length array, not null.
            this.currentEntries = new Form[entries.Count];
            entries.CopyTo(this.currentEntries);
        }

        protected override Control CreateMiniViewer(Form entry)
        {
            return null;
        }

        protected override bool HasMiniViewer(Form entry)
        {
            return false;
        }

        /// <summary>
        /// The entry already is the shown form, so it is returned as is and nothing new is built.
        /// </summary>
        protected override Form CreateDocumentForm(Form entry)
        {
            return entry;
        }

        protected override string GetEntryText(Form entry)
        {
            return entry.Text;
        }

        protected override Image GetSmallImage(Form entry)
        {
            return SmallReportImage;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.documentShower.DocumentFormShown -= new DocumentFormShownEventHandler(documentShower_DocumentFormShown);

                // currentEntries holds exactly the forms hooked in InitEntries or
                // documentShower_DocumentFormShown, less disposed ones that already unhooked
                // themselves.
                foreach (Form currentForm in this.currentEntries)
                {
                    currentForm.Disposed -= reportForm_Disposed;
                    currentForm.TextChanged -= reportForm_TextChanged;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Detaches first (the base class disposes the closed form again, which raises Disposed
        /// again on Mono), then drops the form from the list and toolbar.
        /// </summary>
        private void reportForm_Disposed(object source, EventArgs e)
        {
            ((Form)source).Disposed -= reportForm_Disposed;
            ((Form)source).TextChanged -= reportForm_TextChanged;
            this.currentEntries = (Form[])ArrayUtilities.Remove(this.currentEntries, source);
            base.UpdateToolBar(this.currentEntries);
        }

        private void reportForm_TextChanged(object source, EventArgs e)
        {
            base.UpdateText((Form)source);
        }

        private void documentShower_DocumentFormShown(object source, DocumentFormShownEventArgs e)
        {
            ReportForm reportForm = e.DocumentForm as ReportForm;

            // The Contains check keeps a form shown twice from getting a second entry and a second
            // pair of handlers.
            if (reportForm != null && !ArrayUtilities.Contains(this.currentEntries, reportForm))
            {
                this.currentEntries = ArrayUtilities.Add(this.currentEntries, reportForm);
                base.UpdateToolBar(this.currentEntries);
                reportForm.Disposed += reportForm_Disposed;
                reportForm.TextChanged += reportForm_TextChanged;
                AssociateEntryWithForm(reportForm, reportForm);

                // Listeners of this explorer hear only about report forms that are new to the
                // list.
                OnDocumentFormShown(e);
            }
        }
    }
}
