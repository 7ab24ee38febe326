/*
 * Collects what is needed to sign a results file in a modal dialog. The login name is prefilled
 * from the logged-in user, if any. On OK, the server is asked through UserManagerProxy for a
 * signature from the login name and password. A success is wrapped in a Custom SigningInfo with
 * the meaning and details, and the dialog closes with OK. A failure shows the exception message
 * and leaves the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Signs a results file: the user's login name and password (checked by the security server,
    /// which makes the signature), the meaning of the signature and any details. Signature holds
    /// the result after OK.
    /// </summary>
    public class AddSignatureForm : Form
    {
        private readonly TextBox loginNameBox = new TextBox();
        private readonly TextBox passwordBox = new TextBox();
        private readonly TextBox meaningBox = new TextBox();
        private readonly TextBox detailsBox = new TextBox();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();
        /// <summary>
        /// Stays null until an OK succeeds, so callers read it only after DialogResult.OK.
        /// </summary>
        private SigningInfo signature;

        public AddSignatureForm()
        {
            Text = LabAssistantResources.GetDefaultString("addSignature");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 160);
            // Rows sit 28 px apart, at 8, 36, 64 and 92, and each label sits 3 px lower so it
            // lines up with its box's text.
            addRow("Login name:", loginNameBox, 8);
            addRow("Password:", passwordBox, 36);
            addRow("Meaning:", meaningBox, 64);
            addRow("Details:", detailsBox, 92);
            passwordBox.UseSystemPasswordChar = true;
            if (LoginManager.CurrentUser != null)
                loginNameBox.Text = LoginManager.CurrentUser.LoginName;
            okButton.Text = "OK";
            okButton.SetBounds(132, 128, 75, 24);
            // OK carries no DialogResult of its own, so Enter and clicks both run the handler, and
            // the form closes only when the handler sets DialogResult.
            okButton.Click += okButton_Click;
            cancelButton.Text = "Cancel";
            cancelButton.SetBounds(215, 128, 75, 24);
            cancelButton.DialogResult = DialogResult.Cancel;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void addRow(string text, TextBox box, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(8, top + 3, 100, 16);
            box.SetBounds(110, top, 180, 20);
            Controls.Add(label);
            Controls.Add(box);
        }

        public SigningInfo Signature
        {
            get { return signature; }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                Signature created = UserManagerProxy.CreateSignature(UserManagerProxy.Current, loginNameBox.Text, passwordBox.Text);
                // The meaning and details boxes go in unchecked, so empty text gives an empty
                // meaning or details.
                signature = new SigningInfo(created, SigningType.Custom, meaningBox.Text, detailsBox.Text);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // The dialog stays open, so the user can correct the password and try again.
                MessageBox.Show(this, "The file was not signed: " + ex.Message, Text);
            }
        }
    }
}
