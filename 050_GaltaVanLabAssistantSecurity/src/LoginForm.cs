/*
 * Logs a user in to the security server through UserManagerProxy.LoginUser and keeps the resulting
 * session. The dialog starts with only name and password; a PasswordExpiredException reveals the
 * new-password fields, and the next OK sends the new password along with the old one. Other login
 * failures are shown in a message box and leave the dialog open. Exceptions of other types are not
 * caught here.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Logs a user in to a security server: asks for the name and password and, where the server
	/// says the password has expired or must be changed, for a new password. Session holds the
	/// login session once the dialog closes with OK.
	/// </summary>
	public class LoginForm : Form
	{
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;
		private TextBox tbName;
		private TextBox tbPassword;
		private TextBox tbNewPassword;
		private TextBox tbConfirmPassword;
		private Label messageLabel;
		private Button okButton;
		private Button cancelButton;

		private UserManagerProxy userManager;
		private LoginSession session;
		/// <summary>
		/// True while the new-password fields are shown; OK sends a new password only then.
		/// </summary>
		private bool changePassword;

		public LoginForm()
		{
			InitializeComponent();
			// The new-password fields start hidden and the buttons move up.
			ShowChangePassword(false);
		}

		public UserManagerProxy UserManager
		{
			get { return userManager; }
			set { userManager = value; }
		}

		/// <summary>
		/// The session of the user who logged in; null until then.
		/// </summary>
		public LoginSession Session
		{
			get { return session; }
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.label2 = new Label();
			this.label3 = new Label();
			this.label4 = new Label();
			this.tbName = new TextBox();
			this.tbPassword = new TextBox();
			this.tbNewPassword = new TextBox();
			this.tbConfirmPassword = new TextBox();
			this.messageLabel = new Label();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();

			this.label1.Location = new Point(12, 15);
			this.label1.Size = new Size(110, 20);
			this.label1.Text = "User name:";
			this.tbName.Location = new Point(130, 12);
			this.tbName.Size = new Size(200, 20);
			this.tbName.Name = "tbName";
			this.tbName.TabIndex = 0;

			this.label2.Location = new Point(12, 43);
			this.label2.Size = new Size(110, 20);
			this.label2.Text = "Password:";
			this.tbPassword.Location = new Point(130, 40);
			this.tbPassword.Size = new Size(200, 20);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.TabIndex = 1;

			this.messageLabel.Location = new Point(12, 70);
			this.messageLabel.Size = new Size(318, 30);
			this.messageLabel.Text = "Your password has expired or must be changed. Enter a new password.";

			this.label3.Location = new Point(12, 106);
			this.label3.Size = new Size(110, 20);
			this.label3.Text = "New password:";
			this.tbNewPassword.Location = new Point(130, 103);
			this.tbNewPassword.Size = new Size(200, 20);
			this.tbNewPassword.Name = "tbNewPassword";
			this.tbNewPassword.PasswordChar = '*';
			this.tbNewPassword.TabIndex = 2;

			this.label4.Location = new Point(12, 134);
			this.label4.Size = new Size(110, 20);
			this.label4.Text = "Confirm password:";
			this.tbConfirmPassword.Location = new Point(130, 131);
			this.tbConfirmPassword.Size = new Size(200, 20);
			this.tbConfirmPassword.Name = "tbConfirmPassword";
			this.tbConfirmPassword.PasswordChar = '*';
			this.tbConfirmPassword.TabIndex = 3;

			this.okButton.Location = new Point(174, 165);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(255, 165);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(342, 200);
			this.Controls.AddRange(new Control[] { this.label1, this.tbName, this.label2, this.tbPassword,
				this.messageLabel, this.label3, this.tbNewPassword, this.label4, this.tbConfirmPassword,
				this.okButton, this.cancelButton });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LoginForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Log In";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void ShowChangePassword(bool show)
		{
			changePassword = show;
			messageLabel.Visible = label3.Visible = label4.Visible = show;
			tbNewPassword.Visible = tbConfirmPassword.Visible = show;
			// Buttons sit at 165 with the fields shown and at 70 without; the height is top plus
			// 35, so 200 or 105.
			int top = show ? 165 : 70;
			okButton.Top = cancelButton.Top = top;
			ClientSize = new Size(ClientSize.Width, top + 35);
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// Stays null unless the new-password fields are shown.
			string newPassword = null;
			if(changePassword)
			{
				if(tbNewPassword.Text != tbConfirmPassword.Text)
				{
					MessageBox.Show(this, "The new password and its confirmation do not match.", Text,
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				newPassword = tbNewPassword.Text;
			}

			try
			{
				session = UserManagerProxy.LoginUser(userManager, tbName.Text, tbPassword.Text, newPassword);
				// If LoginUser returns null, the dialog stays open and shows no message.
				if(session != null)
					DialogResult = DialogResult.OK;
			}
			catch(PasswordExpiredException)
			{
				// The fields stay shown from now on, so every later OK sends a new password.
				ShowChangePassword(true);
				tbNewPassword.Focus();
			}
			catch(InvalidPasswordException ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			catch(UnauthorizedAccessException ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			catch(ProxyDisconnectedException)
			{
				MessageBox.Show(this, "Could not connect to the security server.", Text,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
	}
}
