/*
 * Both UserManager and UserInfo must be set before the dialog is shown. The UserInfo setter fills
 * the controls and makes the detail boxes read-only and the password options disabled for
 * directory users, and OnLoad reads the stored password options of a local user. After OK the
 * caller reads the edited user and uses the Changed properties to see what to send back. Those
 * properties stay false while no user was set, and for password options while none were loaded.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Shows and edits a user: the details (not the login name), whether the account is active or
	/// locked out, and the password options. The caller reads back what changed.
	/// </summary>
	public class UserPropertiesForm : Form
	{
		private TextBox tbLoginName;
		private TextBox tbFullName;
		private TextBox tbDescription;
		private TextBox tbEMail;
		private TextBox tbTitle;
		private TextBox tbDepartment;
		private CheckBox cbActive;
		private CheckBox cbLockedOut;
		private CheckBox cbMustChangePassword;
		private CheckBox cbPasswordNeverExpires;
		private Button okButton;
		private Button cancelButton;

		/// <summary>
		/// The user as it was set; the getter copies the fields this dialog does not show, such as
		/// address, phone and company, from it unchanged.
		/// </summary>
		private UserInfo userInfo;
		private IUserManager userManager;
		/// <summary>
		/// Stays null for directory users or when no user manager is set, which keeps
		/// PasswordOptionsChanged false.
		/// </summary>
		private PasswordOptions passwordOptions;

		public UserPropertiesForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The user shown; read back, the user with the edited details.
		/// </summary>
		public UserInfo UserInfo
		{
			get
			{
				if(userInfo == null)
					return null;
				// Id, login name and directory status always come from the stored user, so editing
				// in this dialog can never change them.
				return new UserInfo(userInfo.UserId, userInfo.LoginName, tbFullName.Text, cbActive.Checked,
					cbLockedOut.Checked, tbTitle.Text, tbEMail.Text, tbDescription.Text, userInfo.Location,
					userInfo.StreetAddress, userInfo.PoBox, userInfo.City, userInfo.State, userInfo.PostalCode,
					userInfo.Country, userInfo.PhoneNo, userInfo.Company, tbDepartment.Text, userInfo.ActiveDirectoryStatus);
			}
			set
			{
				// value must not be null: every following line reads from it.
				userInfo = value;
				tbLoginName.Text = value.LoginName;
				tbFullName.Text = value.FullName;
				tbDescription.Text = value.Description;
				tbEMail.Text = value.EMail;
				tbTitle.Text = value.Title;
				tbDepartment.Text = value.Department;
				cbActive.Checked = value.Active;
				cbLockedOut.Checked = value.LockedOut;
				// Only local (NonAdUser) accounts may have their details and password options
				// edited here; for directory accounts Active and Locked out stay editable.
				bool local = value.ActiveDirectoryStatus == ActiveDirectoryStatus.NonAdUser;
				tbFullName.ReadOnly = tbDescription.ReadOnly = tbEMail.ReadOnly = !local;
				tbTitle.ReadOnly = tbDepartment.ReadOnly = !local;
				cbMustChangePassword.Enabled = cbPasswordNeverExpires.Enabled = local;
			}
		}

		/// <summary>
		/// The user manager that the password options are read from.
		/// </summary>
		public IUserManager UserManager
		{
			get { return userManager; }
			set { userManager = value; }
		}

		public bool UserActive
		{
			get { return cbActive.Checked; }
		}

		public bool UserActiveChanged
		{
			get { return userInfo != null && cbActive.Checked != userInfo.Active; }
		}

		public bool UserLockedOut
		{
			get { return cbLockedOut.Checked; }
		}

		public bool UserLockedOutChanged
		{
			get { return userInfo != null && cbLockedOut.Checked != userInfo.LockedOut; }
		}

		public bool MustChangePassword
		{
			get { return cbMustChangePassword.Checked; }
		}

		public bool PasswordNeverExpires
		{
			get { return cbPasswordNeverExpires.Checked; }
		}

		public bool PasswordOptionsChanged
		{
			get
			{
				return passwordOptions != null && (passwordOptions.MustChange != cbMustChangePassword.Checked ||
					passwordOptions.NeverExpires != cbPasswordNeverExpires.Checked);
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if(userManager != null && userInfo != null && userInfo.ActiveDirectoryStatus == ActiveDirectoryStatus.NonAdUser)
			{
				// Done in OnLoad rather than in a setter, so the order in which UserManager and
				// UserInfo are set does not matter; the loaded values also become the baseline
				// that PasswordOptionsChanged compares against.
				passwordOptions = userManager.GetPasswordOptions(userInfo.UserId);
				cbMustChangePassword.Checked = passwordOptions.MustChange;
				cbPasswordNeverExpires.Checked = passwordOptions.NeverExpires;
			}
		}

		private TextBox AddField(string label, int top)
		{
			Label l = new Label();
			// The label sits 3 pixels lower than its box so the texts line up; InitializeComponent
			// places the rows 28 pixels apart.
			l.Location = new Point(12, top + 3);
			l.Size = new Size(100, 20);
			l.Text = label;
			TextBox box = new TextBox();
			box.Location = new Point(120, top);
			box.Size = new Size(220, 20);
			Controls.Add(l);
			Controls.Add(box);
			return box;
		}

		private CheckBox AddCheckBox(string text, int top)
		{
			CheckBox box = new CheckBox();
			box.Location = new Point(12, top);
			box.Size = new Size(328, 20);
			box.Text = text;
			Controls.Add(box);
			return box;
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.tbLoginName = AddField("Login name:", 12);
			this.tbLoginName.ReadOnly = true;
			this.tbFullName = AddField("Full name:", 40);
			this.tbDescription = AddField("Description:", 68);
			this.tbEMail = AddField("E-mail:", 96);
			this.tbTitle = AddField("Title:", 124);
			this.tbDepartment = AddField("Department:", 152);
			this.cbActive = AddCheckBox("Account is active", 182);
			this.cbLockedOut = AddCheckBox("Account is locked out", 204);
			this.cbMustChangePassword = AddCheckBox("User must change password at next login", 226);
			this.cbPasswordNeverExpires = AddCheckBox("Password never expires", 248);

			this.okButton = new Button();
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(184, 280);
			this.okButton.Name = "okButton";
			this.okButton.Text = "OK";
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(265, 280);
			this.cancelButton.Text = "Cancel";
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(352, 314);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UserPropertiesForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "User Properties";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
