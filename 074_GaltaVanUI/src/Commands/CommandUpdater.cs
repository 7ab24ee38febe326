using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>
    /// Collects the state that a listener gives a command while it is updated. A command that no
    /// listener handles stays disabled.
    /// </summary>
    public class CommandUpdater
    {
        private UICommand command;
        private bool enabled;
        private CheckState checkState = CheckState.Unchecked;
        private string text;
        private string toolTipText;

        public CommandUpdater()
        {
        }

        public CommandUpdater(UICommand command)
        {
            this.command = command;
        }

        public UICommand getCommand()
        {
            return command;
        }

        internal void setCommand(UICommand command)
        {
            this.command = command;
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public void enable()
        {
            enabled = true;
        }

        public bool Checked
        {
            get { return checkState != CheckState.Unchecked; }
            set { checkState = value ? CheckState.Checked : CheckState.Unchecked; }
        }

        public CheckState CheckState
        {
            get { return checkState; }
            set { checkState = value; }
        }

        /// <summary>The text to show instead of the command's own; null keeps it.</summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>The tool tip to show instead of the command's own; null keeps it.</summary>
        public string ToolTipText
        {
            get { return toolTipText; }
            set { toolTipText = value; }
        }
    }
}
