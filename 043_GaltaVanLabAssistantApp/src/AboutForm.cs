/*
 * Shows a fixed-size dialog with the application name and the version of the running assembly,
 * closed by a single OK button.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.App
{
    /// <summary>The about box: the application's name and version.</summary>
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "About " + LabAssistantCore.ApplicationName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 100);

            Label label = new Label();
            label.SetBounds(12, 12, 276, 44);
            label.Text = LabAssistantCore.ApplicationName + Environment.NewLine
                + "Version " + Assembly.GetExecutingAssembly().GetName().Version;
            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.SetBounds(213, 68, 75, 24);
            okButton.DialogResult = DialogResult.OK;
            Controls.Add(label);
            Controls.Add(okButton);
            // The OK button is both the accept and the cancel button, so Enter and Esc both close
            // the dialog with DialogResult.OK.
            AcceptButton = okButton;
            CancelButton = okButton;
        }
    }
}
