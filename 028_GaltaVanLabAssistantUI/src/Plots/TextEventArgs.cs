/*
 * Event data carrying one read-only text string.
 */
namespace GaltaVan.LabAssistant.UI.Plots {
    using System;

    public class TextEventArgs : EventArgs {
        public readonly string Text;

        public TextEventArgs(string text) {
            this.Text = text; 
        }
    }
}
