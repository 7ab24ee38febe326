using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>Tells which document form is active: the active MDI child of the main form.</summary>
    public class MdiDocumentFormTracker
    {
        private readonly Form mdiParent;

        public MdiDocumentFormTracker(Form mdiParent)
        {
            this.mdiParent = mdiParent;
        }

        public Form ActiveDocumentForm
        {
            get { return mdiParent.IsDisposed ? null : mdiParent.ActiveMdiChild; }
        }
    }
}
