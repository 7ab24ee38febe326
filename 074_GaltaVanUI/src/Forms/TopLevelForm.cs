using System;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>
    /// A window of its own (not a document of the main window). Its display state is tracked,
    /// so that the display state listeners among its controls are told when they come into view
    /// and go out of it.
    /// </summary>
    public class TopLevelForm : Form
    {
        protected override void OnLoad(EventArgs e)
        {
            DisplayStateTracker.TrackForm(this);
            base.OnLoad(e);
        }
    }
}
