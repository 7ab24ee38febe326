/*
 * Collects the data for a new local user in a fixed dialog. The OK handler checks the input and
 * sets the result only when it passes; the caller then calls CreateUserInfo and reads Password,
 * MustChangePassword and PasswordNeverExpires. "Must change password" starts checked and "never
 * expires" starts unchecked.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Asks for a new local user: login name, full name, description, the initial password
	/// (typed twice) and its options. A user must have a login name.
	/// </summary>
	public class AddUserForm : Form
	{
		private TextBox tbLoginName;
		private TextBox tbFullName;
		private TextBox tbDescription;
		private TextBox tbPassword;
		private TextBox tbConfirmPassword;
		private CheckBox cbMustChangePassword;
		private CheckBox cbPasswordNeverExpires;
		private Button okButton;
		private Button cancelButton;

		public AddUserForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Returned exactly as typed, without trimming; an empty password is accepted when both
		/// boxes are empty.
		/// </summary>
		public string Password
		{
			get { return tbPassword.Text; }
		}

		public bool MustChangePassword
		{
			get { return cbMustChangePassword.Checked; }
		}

		public bool PasswordNeverExpires
		{
			get { return cbPasswordNeverExpires.Checked; }
		}

		/// <summary>
		/// The new, active user with a new id.
		/// </summary>
		public UserInfo CreateUserInfo()
		{
			// Login and full names are trimmed but the description is kept as typed; each call
			// creates a new id, so calling it twice gives two different users.
			return new UserInfo(UserId.NewId(), tbLoginName.Text.Trim(), tbFullName.Text.Trim(), true, false,
				null, null, tbDescription.Text, null, null, null, null, null, null, null, null, null, null,
				ActiveDirectoryStatus.NonAdUser);
		}

		/// <summary>
		/// Adds a label and a box on the same row, with the label 3 pixels lower so its text lines
		/// up with the box, and returns the box.
		/// </summary>
		private TextBox AddField(string label, int top, bool password)
		{
			Label l = new Label();
			l.Location = new Point(12, top + 3);
			l.Size = new Size(120, 20);
			l.Text = label;
			TextBox box = new TextBox();
			box.Location = new Point(140, top);
			box.Size = new Size(200, 20);
			if(password)
				box.PasswordChar = '*';
			Controls.Add(l);
			Controls.Add(box);
			return box;
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.tbLoginName = AddField("Login name:", 12, false);
			this.tbLoginName.Name = "tbLoginName";
			this.tbFullName = AddField("Full name:", 40, false);
			this.tbFullName.Name = "tbFullName";
			this.tbDescription = AddField("Description:", 68, false);
			this.tbDescription.Name = "tbDescription";
			this.tbPassword = AddField("Password:", 96, true);
			this.tbPassword.Name = "tbPassword";
			this.tbConfirmPassword = AddField("Confirm password:", 124, true);
			this.tbConfirmPassword.Name = "tbConfirmPassword";

			this.cbMustChangePassword = new CheckBox();
			this.cbMustChangePassword.Location = new Point(12, 154);
			this.cbMustChangePassword.Size = new Size(328, 20);
			this.cbMustChangePassword.Text = "User must change password at next login";
			this.cbMustChangePassword.Checked = true;
			this.cbPasswordNeverExpires = new CheckBox();
			this.cbPasswordNeverExpires.Location = new Point(12, 176);
			this.cbPasswordNeverExpires.Size = new Size(328, 20);
			this.cbPasswordNeverExpires.Text = "Password never expires";

			this.okButton = new Button();
			this.okButton.Location = new Point(184, 206);
			this.okButton.Name = "okButton";
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(265, 206);
			this.cancelButton.Text = "Cancel";

			this.Controls.AddRange(new Control[] { this.cbMustChangePassword, this.cbPasswordNeverExpires,
				this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(352, 240);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddUserForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "New User";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// OK has no DialogResult of its own, so the dialog stays open until both checks pass.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			// Trimmed, so a login name of only spaces is rejected.
			if(tbLoginName.Text.Trim().Length == 0)
			{
				MessageBox.Show(this, "You must enter a login name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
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
