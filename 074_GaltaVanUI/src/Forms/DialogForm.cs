using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>A dialog window: fixed border, no minimize or maximize box, not in the task bar, centred on its owner.</summary>
    public class DialogForm : TopLevelForm
    {
        /// <summary>The OK button (the accept button, answers OK); subclasses place it.</summary>
        protected Button okButton;
        /// <summary>The Cancel button (the cancel button, answers Cancel); subclasses place it.</summary>
        protected Button cancelButton;

        public DialogForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            okButton = new Button();
            okButton.Name = "okButton";
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            cancelButton = new Button();
            cancelButton.Name = "cancelButton";
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }
    }
}
