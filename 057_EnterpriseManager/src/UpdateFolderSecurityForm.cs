namespace GaltaVan.LabAssistant
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// What to do with a data folder that the service account cannot write to.
	/// </summary>
	public enum FolderSecurityAction
	{
		/// <summary>Leave the folder as it is; its access is seen to elsewhere.</summary>
		AddAccess,
		/// <summary>Give the service account write access, and only it, the administrators and the
		/// system full access.</summary>
		OnlyAllow
	}

	/// <summary>
	/// Tells that the service account cannot write to a data folder and asks what to do about it.
	/// </summary>
	public class UpdateFolderSecurityForm : Form
	{
		private Label messageLabel;
		private RadioButton rbOnlyAllow;
		private RadioButton rbAddAccess;
		private Button okButton;
		private Button cancelButton;
		private string accountName;

		public UpdateFolderSecurityForm()
		{
			InitializeComponent();
		}

		public string AccountName
		{
			get { return accountName; }
			set
			{
				accountName = value;
				messageLabel.Text = string.Format("The account '{0}' that the services run as cannot write to the folder.", value);
			}
		}

		public FolderSecurityAction SecurityAction
		{
			get { return rbOnlyAllow.Checked ? FolderSecurityAction.OnlyAllow : FolderSecurityAction.AddAccess; }
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.messageLabel = new Label();
			this.messageLabel.Location = new Point(12, 12);
			this.messageLabel.Size = new Size(360, 34);
			this.rbOnlyAllow = new RadioButton();
			this.rbOnlyAllow.Location = new Point(12, 52);
			this.rbOnlyAllow.Size = new Size(360, 20);
			this.rbOnlyAllow.Text = "Give the account write access (only it, administrators and the system)";
			this.rbOnlyAllow.Checked = true;
			this.rbAddAccess = new RadioButton();
			this.rbAddAccess.Location = new Point(12, 76);
			this.rbAddAccess.Size = new Size(360, 20);
			this.rbAddAccess.Text = "Leave the folder as it is; I will give the account access myself";
			this.okButton = new Button();
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(216, 108);
			this.okButton.Text = "OK";
			this.cancelButton = new Button();
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(297, 108);
			this.cancelButton.Text = "Cancel";
			this.Controls.AddRange(new Control[] { this.messageLabel, this.rbOnlyAllow, this.rbAddAccess,
				this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(384, 142);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UpdateFolderSecurityForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Folder Security";
			this.ResumeLayout(false);
		}
	}
}
