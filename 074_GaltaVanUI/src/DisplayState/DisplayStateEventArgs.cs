/*
 * Carries a visibility change to DisplayStateEventHandler subscribers: the control concerned and
 * whether it is now shown. Both values are fixed in the constructor and are read-only afterwards,
 * and the delegate receives the sender along with these arguments.
 */
using System;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    public delegate void DisplayStateEventHandler(object source, DisplayStateEventArgs e);

    /// <summary>A control came into view (Visible) or went out of it.</summary>
    public class DisplayStateEventArgs : EventArgs
    {
        private readonly Control control;
        private readonly bool visible;

        public DisplayStateEventArgs(Control control, bool visible)
        {
            this.control = control;
            this.visible = visible;
        }

        public Control Control
        {
            get { return control; }
        }

        public bool Visible
        {
            get { return visible; }
        }
    }
}
