/*
 * A modal dialog that closes with OK only when both password boxes hold the same text. The caller
 * then reads CommonPassword, and MustChangePassword, which starts checked.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Asks for the password that every user gets when the security server turns from directory
	/// accounts to its own accounts, typed twice, and whether users must change it.
	/// </summary>
	public class SelectCommonPasswordForm : Form
	{
		private TextBox tbPassword;
		private TextBox tbConfirmPassword;
		private CheckBox cbMustChangePassword;
		private Button okButton;
		private Button cancelButton;

		public SelectCommonPasswordForm()
		{
			InitializeComponent();
		}

		public string CommonPassword
		{
			get { return tbPassword.Text; }
		}

		public bool MustChangePassword
		{
			get { return cbMustChangePassword.Checked; }
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			Label message = new Label();
			message.Location = new Point(12, 12);
			message.Size = new Size(328, 30);
			message.Text = "All users will get this password.";
			Label l1 = new Label();
			l1.Location = new Point(12, 51);
			l1.Size = new Size(120, 20);
			l1.Text = "Password:";
			this.tbPassword = new TextBox();
			this.tbPassword.Location = new Point(140, 48);
			this.tbPassword.Size = new Size(200, 20);
			this.tbPassword.PasswordChar = '*';
			Label l2 = new Label();
			l2.Location = new Point(12, 79);
			l2.Size = new Size(120, 20);
			l2.Text = "Confirm password:";
			this.tbConfirmPassword = new TextBox();
			this.tbConfirmPassword.Location = new Point(140, 76);
			this.tbConfirmPassword.Size = new Size(200, 20);
			this.tbConfirmPassword.PasswordChar = '*';
			this.cbMustChangePassword = new CheckBox();
			this.cbMustChangePassword.Location = new Point(12, 106);
			this.cbMustChangePassword.Size = new Size(328, 20);
			this.cbMustChangePassword.Text = "Users must change password at next login";
			this.cbMustChangePassword.Checked = true;

			this.okButton = new Button();
			this.okButton.Location = new Point(184, 136);
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(265, 136);
			this.cancelButton.Text = "Cancel";

			this.Controls.AddRange(new Control[] { message, l1, this.tbPassword, l2, this.tbConfirmPassword,
				this.cbMustChangePassword, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(352, 170);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectCommonPasswordForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Common Password";
			this.ResumeLayout(false);
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// Only equality is tested here: two empty boxes pass, and no length rule applies in
			// this dialog.
			if(tbPassword.Text != tbConfirmPassword.Text)
			{
				MessageBox.Show(this, "The password and its confirmation do not match.", Text,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
