/*
 * Changes a user's password in a modal dialog. The caller sets UserManager and LoginName before
 * showing it. On OK, the new password is first compared with its confirmation, and only if they
 * match is the old and new pair sent through UserManagerProxy.SetUserPassword. A success closes
 * the dialog with OK. A mismatch or a refused change shows a message and keeps it open for another
 * try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Changes the password of a user (LoginName) on the security server (UserManager): the old
    /// password, and the new one typed twice. It stays open while the change is refused.
    /// </summary>
    public class ChangePasswordForm : Form
    {
        private readonly TextBox oldPasswordBox = new TextBox();
        private readonly TextBox newPasswordBox = new TextBox();
        private readonly TextBox confirmPasswordBox = new TextBox();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();
        private UserManagerProxy userManager;
        private string loginName;

        public ChangePasswordForm()
        {
            Text = LabAssistantResources.GetDefaultString("changePassword");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 132);
            addRow("Old password:", oldPasswordBox, 8);
            addRow("New password:", newPasswordBox, 36);
            addRow("Confirm password:", confirmPasswordBox, 64);
            okButton.Text = "OK";
            okButton.SetBounds(132, 100, 75, 24);
            okButton.Click += okButton_Click;
            cancelButton.Text = "Cancel";
            cancelButton.SetBounds(215, 100, 75, 24);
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
            label.SetBounds(8, top + 3, 110, 16);
            box.SetBounds(120, top, 170, 20);
            // All three rows are password rows, so addRow masks every box.
            box.UseSystemPasswordChar = true;
            Controls.Add(label);
            Controls.Add(box);
        }

        public UserManagerProxy UserManager
        {
            get { return userManager; }
            set { userManager = value; }
        }

        public string LoginName
        {
            get { return loginName; }
            set { loginName = value; }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // The comparison is exact and case-sensitive, and two empty boxes count as matching
            // and go on to the server.
            if (newPasswordBox.Text != confirmPasswordBox.Text)
            {
                MessageBox.Show(this, "The new password and its confirmation differ.", Text);
                return;
            }
            try
            {
                // userManager and loginName are passed as set, and stay null if the caller never
                // set them.
                UserManagerProxy.SetUserPassword(userManager, loginName, oldPasswordBox.Text, newPasswordBox.Text);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // The server's reason reaches the user through the exception message.
                MessageBox.Show(this, "The password was not changed: " + ex.Message, Text);
            }
        }
    }
}
