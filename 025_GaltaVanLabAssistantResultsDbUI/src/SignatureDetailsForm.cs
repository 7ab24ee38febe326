/*
 * Read-only dialog listing one row per signature of a named document, with each signer id turned
 * into a display name through the user manager. Lookup failures of the communication or
 * authorization kind fall back to the raw id rather than stopping the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb.UI
{
	/// <summary>
	/// Lists the signatures of a document: when, by whom, the meaning and details, and the
	/// revision signed.
	/// </summary>
	public class SignatureDetailsForm : Form
	{
		private ListView signaturesListView;
		private Button closeButton;

		public SignatureDetailsForm(string documentName, SignatureInfo[] signatures)
		{
			InitializeComponent();
			this.Text = "Signatures of " + documentName;
			// A null array leaves the list empty, but the title has already been set.
			if (signatures == null)
				return;
			foreach (SignatureInfo signature in signatures)
			{
				// The order of these five strings must match the column headers added in
				// InitializeComponent: Time, Signed by, Meaning, Details, Revision.
				ListViewItem item = new ListViewItem(new string[] {
					TimeConvert.AbsTimeToString(signature.Time, DateTimeFormat.Date | DateTimeFormat.Time),
					GetSignerName(signature.Signer),
					signature.Meaning,
					signature.Details,
					signature.Revision.ToString() });
				this.signaturesListView.Items.Add(item);
			}
		}

		/// <summary>
		/// The signer's full name (login name), or the user id where the user manager cannot say.
		/// </summary>
		private static string GetSignerName(UserId signer)
		{
			try
			{
				// Called once per row, so a list of n signatures makes n user manager calls.
				UserInfo info = UserManagerProxy.Current.GetUserInfo(signer);
				if (info != null)
					return info.FullName + " (" + info.LoginName + ")";
			}
			catch (Exception e)
			{
				// Any other exception leaves this method and the constructor.
				if (!ExceptionManager.IsCommunicationException(e) && !(e is UnauthorizedAccessException))
					throw;
			}
			// Also reached when GetUserInfo returns null.
			return signer.ToString();
		}

		private void InitializeComponent()
		{
			this.signaturesListView = new ListView();
			this.closeButton = new Button();
			this.SuspendLayout();
			//
			// signaturesListView
			//
			this.signaturesListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.signaturesListView.Columns.Add("Time", 130);
			this.signaturesListView.Columns.Add("Signed by", 140);
			this.signaturesListView.Columns.Add("Meaning", 120);
			this.signaturesListView.Columns.Add("Details", 160);
			this.signaturesListView.Columns.Add("Revision", 120);
			this.signaturesListView.FullRowSelect = true;
			this.signaturesListView.Location = new Point(12, 12);
			this.signaturesListView.Name = "signaturesListView";
			this.signaturesListView.Size = new Size(600, 220);
			this.signaturesListView.View = View.Details;
			//
			// closeButton
			//
			this.closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.closeButton.DialogResult = DialogResult.OK;
			this.closeButton.Location = new Point(537, 242);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new Size(75, 23);
			this.closeButton.Text = "Close";
			//
			// SignatureDetailsForm
			//
			this.AcceptButton = this.closeButton;
			this.CancelButton = this.closeButton;
			this.ClientSize = new Size(624, 277);
			this.Controls.Add(this.signaturesListView);
			this.Controls.Add(this.closeButton);
			this.MinimizeBox = false;
			this.Name = "SignatureDetailsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}
	}
}
