/*
 * A modal dialog that loads every value from the static DatabaseSettings in its constructor. It
 * keeps the SQL user and password boxes disabled while integrated security is checked. On OK it
 * validates the folder, the server and the database, writes every value back and closes with OK;
 * Cancel writes nothing.
 */
namespace GaltaVan.LabAssistant.ResultsDb
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	using GaltaVan.Util;

	/// <summary>
	/// Sets up the results database service of this machine: the folder of its files, the SQL
	/// server and database it keeps its data in, how it logs on there, and its remoting port. The
	/// settings are written when the dialog closes with OK.
	/// </summary>
	public class LocalResultsDbConfigurationForm : Form
	{
		private TextBox tbFolder;
		private TextBox tbHost;
		private TextBox tbDatabase;
		private CheckBox cbIntegratedSecurity;
		private TextBox tbUser;
		private TextBox tbPassword;
		private NumericUpDown nudPort;
		private Button okButton;
		private Button cancelButton;

		public LocalResultsDbConfigurationForm()
		{
			InitializeComponent();
			tbFolder.Text = DatabaseSettings.DbFilesRoot;
			tbHost.Text = DatabaseSettings.DbHost;
			tbDatabase.Text = DatabaseSettings.DbDatabaseName;
			cbIntegratedSecurity.Checked = DatabaseSettings.DbIntegratedSecurity;
			tbUser.Text = DatabaseSettings.DbUser;
			tbPassword.Text = DatabaseSettings.DbPassword;
			// InitializeComponent must run first, because the boxes must exist and the port range
			// 1 to 65535 must already be set; a stored port outside that range makes this
			// assignment throw.
			nudPort.Value = DatabaseSettings.DbRemotingPort;
			// Brings the logon boxes in line with the loaded check box, whichever value it was
			// given.
			UpdateLogonFields();
		}

		private TextBox AddField(string label, int top)
		{
			Label l = new Label();
			l.Location = new Point(12, top + 3);
			l.Size = new Size(120, 20);
			l.Text = label;
			TextBox box = new TextBox();
			box.Location = new Point(140, top);
			box.Size = new Size(220, 20);
			Controls.Add(l);
			Controls.Add(box);
			return box;
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.tbFolder = AddField("Files folder:", 12);
			this.tbHost = AddField("SQL server:", 40);
			this.tbDatabase = AddField("Database:", 68);
			this.cbIntegratedSecurity = new CheckBox();
			this.cbIntegratedSecurity.Location = new Point(12, 96);
			this.cbIntegratedSecurity.Size = new Size(348, 20);
			this.cbIntegratedSecurity.Text = "Log on with the service's account (integrated security)";
			this.cbIntegratedSecurity.CheckedChanged += new EventHandler(this.cbIntegratedSecurity_CheckedChanged);
			this.Controls.Add(this.cbIntegratedSecurity);
			this.tbUser = AddField("SQL user:", 120);
			this.tbPassword = AddField("SQL password:", 148);
			this.tbPassword.PasswordChar = '*';
			Label portLabel = new Label();
			portLabel.Location = new Point(12, 179);
			portLabel.Size = new Size(120, 20);
			portLabel.Text = "Remoting port:";
			this.nudPort = new NumericUpDown();
			this.nudPort.Location = new Point(140, 176);
			this.nudPort.Size = new Size(100, 20);
			this.nudPort.Minimum = 1;
			this.nudPort.Maximum = 65535;
			this.Controls.Add(portLabel);
			this.Controls.Add(this.nudPort);

			this.okButton = new Button();
			this.okButton.Location = new Point(204, 212);
			this.okButton.Text = "OK";
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(285, 212);
			this.cancelButton.Text = "Cancel";
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(372, 246);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LocalResultsDbConfigurationForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Results Database Settings";
			this.ResumeLayout(false);
		}

		private void UpdateLogonFields()
		{
			tbUser.Enabled = tbPassword.Enabled = !cbIntegratedSecurity.Checked;
		}

		private void cbIntegratedSecurity_CheckedChanged(object sender, EventArgs e)
		{
			UpdateLogonFields();
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// ValidateFolderPath returns the folder to keep, or null when the path is invalid; the
			// returned value, not the typed text, is what gets saved.
			string folder = FileUtilities.ValidateFolderPath(tbFolder.Text, true);
			if(folder == null)
			{
				MessageBox.Show(this, "The files folder specified is not valid.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			if(tbHost.Text.Trim().Length == 0 || tbDatabase.Text.Trim().Length == 0)
			{
				MessageBox.Show(this, "You must name the SQL server and the database.", Text,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			DatabaseSettings.DbFilesRoot = folder;
			DatabaseSettings.DbHost = tbHost.Text.Trim();
			DatabaseSettings.DbDatabaseName = tbDatabase.Text.Trim();
			DatabaseSettings.DbIntegratedSecurity = cbIntegratedSecurity.Checked;
			// The user and password are saved as typed even while integrated security is on, so
			// they come back if it is later turned off.
			DatabaseSettings.DbUser = tbUser.Text;
			DatabaseSettings.DbPassword = tbPassword.Text;
			DatabaseSettings.DbRemotingPort = (int)nudPort.Value;
			DialogResult = DialogResult.OK;
		}
	}
}
