/*
 * Shows a modal dialog in which the user of the current session re-enters their password to sign a
 * results document, optionally listing other users who were involved. The constructor builds the
 * controls and then refreshes the message, the meaning list and the change-users panel. The
 * DocumentName, SigningType, ChangeUsers and MandatorySignature setters each refresh their own
 * part of the form right away. Each of the three buttons sets signatureResult and closes the
 * dialog with DialogResult.OK, and Sign does so only after a signature was created. Callers read
 * SignatureResult and Signature after the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using GaltaVan.LabAssistant.Core;
using GaltaVan;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// A form that can be used by UI components to request a signature from the user.
	/// </summary>
	public class SigningForm : Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.TextBox tbName;
		private System.Windows.Forms.TextBox tbPassword;
		/// <summary>
		/// Keeps this value when the dialog closes without any button handler running, for example
		/// through the title bar when signing is optional.
		/// </summary>
		private SignatureResult signatureResult = SignatureResult.Cancelled;
		private bool mandatorySignature = false;
		private System.Windows.Forms.ComboBox cbMeaning;
		private System.Windows.Forms.TextBox tbDetails;
		private System.Windows.Forms.Button showResultsButton;
		private SigningType signingType = SigningType.Signing;
		private Signature signature;
		private System.Windows.Forms.Label lblChangeUsers;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label lblChangeUsersTitle;
		private System.Windows.Forms.Panel changeUsersPanel;
		private UserId[] changeUsers = null;
		/// <summary>
		/// Records whether the panel's height is currently counted in the form height. It starts
		/// true because the designer layout shows the panel, so the constructor's first refresh
		/// with no users shrinks the form.
		/// </summary>
		private bool changeUsersVisible = true;
		private System.Windows.Forms.Label messageLabel;
		private string documentName = null;

		/// <summary>
		/// Initializes a new instance of <see cref="SigningForm"/>.
		/// </summary>
		public SigningForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// These calls write to controls, so they must come after InitializeComponent. Clearing
			// cbMeaning.Text makes UpdateMeaning select the first item instead of keeping the
			// designer's placeholder text.
			UpdateMessage();
			cbMeaning.Text = "";
			UpdateMeaning();
			UpdateChangeUsers();
		}

		/// <summary>
		/// Overridden <see cref="Control.OnLoad"/> method.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			// The name comes from the signed-in session. tbName is read-only, so if no token or
			// account info is found it stays empty and CreateSignature receives an empty name.
			SessionId sessionId = SessionTracker.CurrentSession;
			AccessToken token = UserManagerProxy.Current.GetAccessToken(sessionId);
			if( token != null )
			{
				DomainEntityInfo info = UserManagerProxy.Current.GetDomainEntityInfo(token.UserId);
				if( info != null )
					tbName.Text = info.AccountName;
			}
		}

		private void UpdateChangeUsers()
		{
			// A null array and an empty array both hide the panel.
			if( changeUsers != null && changeUsers.Length > 0 )
			{
				System.Text.StringBuilder builder = new System.Text.StringBuilder();
				foreach( UserId id in changeUsers )
				{
					// Adds the separator only between names, so two users give "A, B".
					if( builder.Length > 0 )
						builder.Append(", ");
					DomainEntityInfo info = UserManagerProxy.Current.GetDomainEntityInfo(id);
					if( info != null )
						builder.Append(info.Name);
					else
						builder.Append("<Unknown: " + id.ToString() + ">" );
				}
				lblChangeUsers.Text = builder.ToString();
				// The flag stops the height change being applied twice. With the designer's panel
				// height of 90, hiding shrinks the form by 90 once and showing adds those 90 back
				// once.
				if( !changeUsersVisible )
				{
					changeUsersPanel.Visible = true;
					this.Height += changeUsersPanel.Height;
					changeUsersVisible = true;
				}
			}
			else
			{
				if( changeUsersVisible )
				{
					changeUsersPanel.Visible = false;
					this.Height -= changeUsersPanel.Height;
					changeUsersVisible = false;
				}
			}
		}

		private void UpdateMessage()
		{
			string name = documentName;
			if( name == null )
				name = "<Unknown>";

			string messageText = String.Format("A results document for the experiment \"{0}\" has been created. You need to sign the document before it can be committed to the results database.", name);
			messageLabel.Text = messageText;
		}

		private void UpdateMeaning()
		{
			switch( signingType )
			{
				case SigningType.Signing:
				{
					// In Signing mode the text the user typed or chose survives the list being
					// rebuilt, and DropDown allows a free-text meaning. Empty text falls back to
					// the first item.
					string oldText = cbMeaning.Text;
					cbMeaning.Items.Clear();
					cbMeaning.Items.AddRange(new object[] {
						"I attest to the accuracy and integrity of this document",
						"I have reviewed this document",
						"I am approving this document"});
					cbMeaning.DropDownStyle = ComboBoxStyle.DropDown;
					if( oldText.Length > 0 )
						cbMeaning.Text = oldText;
					else
						cbMeaning.SelectedIndex = 0;
					break;
				}
				case SigningType.Creation:
				{
					cbMeaning.Items.Clear();
					cbMeaning.Items.AddRange(new object[] {
						"I am the creator of this document"});
					// Creation uses DropDownList with one fixed item, so the user cannot type
					// their own meaning.
					cbMeaning.DropDownStyle = ComboBoxStyle.DropDownList;
					cbMeaning.SelectedIndex = 0;
					break;
				}
				case SigningType.Change:
				{
					cbMeaning.Items.Clear();
					cbMeaning.Items.AddRange(new object[] {
						"I am the author of the change of this document"});
					cbMeaning.DropDownStyle = ComboBoxStyle.DropDownList;
					cbMeaning.SelectedIndex = 0;
					break;
				}
			}
		}

		/// <summary>
		/// Gets or sets whether it is mandatory to enter a signature.
		/// </summary>
		/// <value>
		/// Is <c>true</c> if it is mandatory to enter a signature, otherwise <c>false</c>.
		/// The default is <c>false</c>.
		/// </value>
		public bool MandatorySignature 
		{
			get{ return mandatorySignature; }
			set
			{
				mandatorySignature = value;
				// A mandatory signature also disables "Do not sign", and OnClosing refuses the
				// other ways of closing.
				cancelButton.Enabled = !value;
			}
		}

		/// <summary>
		/// Gets or sets the type of signature that should be logged.
		/// </summary>
		/// <value>
		/// A <see cref="SigningType"/> enumeration that specifies what
		/// type of signature that should be logged.
		/// </value>
		public SigningType SigningType
		{
			get{ return signingType; }
			set
			{
				signingType = value;
				UpdateMeaning();
			}
		}

		/// <summary>
		/// Gets or sets the document name.
		/// </summary>
		/// <value>
		/// The name of the document that is subject to the signature/change/creation.
		/// </value>
		public string DocumentName
		{
			get{ return documentName; }
			set
			{
				documentName = value;
				UpdateMessage();
			}
		}

		/// <summary>
		/// Gets the <see cref="SigningInfo"/> that contains the
		/// information about the signature.
		/// </summary>
		/// <value>
		/// A <see cref="SigningInfo"/> if the user successfully
		/// entered a valid signature, otherwise <c>null</c>.
		/// </value>
		public SigningInfo Signature
		{
			// Builds a new SigningInfo on each read from the current meaning and details text. It
			// is null until a Sign click has produced a signature.
			get{ return signature != null ? new SigningInfo(signature, signingType, 
				cbMeaning.Text, tbDetails.Text) : null; }
		}

		/// <summary>
		/// Gets the result of the signature dialog.
		/// </summary>
		/// <value>
		/// A <see cref="SignatureResult"/> that specifies the result of the signature dialog.
		/// </value>
		public SignatureResult SignatureResult
		{
			get{ return signatureResult; }
		}

		/// <summary>
		/// Gets or sets the users that have also been involved in the
		/// experiment.
		///	</summary>
		/// <value>
		/// An array of <see cref="UserId"/> of the users that have
		/// also been involved in the experiment. The signing user
		/// should check that he wants to vouch for what these users
		/// did.
		/// </value>
		public UserId[] ChangeUsers
		{
			get{ return changeUsers; }
			set
			{
				// The comparison is by reference, so assigning the same array again after editing
				// its elements does not refresh the label.
				if( changeUsers != value )
				{
					changeUsers = value;
					UpdateChangeUsers();
				}
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.tbName = new System.Windows.Forms.TextBox();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.cbMeaning = new System.Windows.Forms.ComboBox();
			this.tbDetails = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.messageLabel = new System.Windows.Forms.Label();
			this.showResultsButton = new System.Windows.Forms.Button();
			this.changeUsersPanel = new System.Windows.Forms.Panel();
			this.lblChangeUsers = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.lblChangeUsersTitle = new System.Windows.Forms.Label();
			this.changeUsersPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(6, 70);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 16);
			this.label1.TabIndex = 13;
			this.label1.Text = "User name:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(6, 100);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(80, 16);
			this.label2.TabIndex = 0;
			this.label2.Text = "Password:";
			// 
			// tbName
			// 
			this.tbName.Location = new System.Drawing.Point(126, 70);
			this.tbName.Name = "tbName";
			this.tbName.ReadOnly = true;
			this.tbName.Size = new System.Drawing.Size(168, 20);
			this.tbName.TabIndex = 14;
			this.tbName.Text = "";
			// 
			// tbPassword
			// 
			this.tbPassword.Location = new System.Drawing.Point(126, 96);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Size = new System.Drawing.Size(168, 20);
			this.tbPassword.TabIndex = 1;
			this.tbPassword.Text = "";
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.label3.Location = new System.Drawing.Point(8, 224);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(116, 23);
			this.label3.TabIndex = 5;
			this.label3.Text = "Meaning of signature:";
			// 
			// cbMeaning
			// 
			this.cbMeaning.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.cbMeaning.Items.AddRange(new object[] {
																														 "I am the creator of this results document",
																														 "I am the author of the change of this document",
																														 "I attest to the accuracy and integrity of this document",
																														 "I have reviewed this document",
																														 "I am approving this document"});
			this.cbMeaning.Location = new System.Drawing.Point(128, 220);
			this.cbMeaning.Name = "cbMeaning";
			this.cbMeaning.Size = new System.Drawing.Size(272, 21);
			this.cbMeaning.TabIndex = 6;
			this.cbMeaning.Text = "I am the creator of the results";
			// 
			// tbDetails
			// 
			this.tbDetails.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.tbDetails.Location = new System.Drawing.Point(10, 266);
			this.tbDetails.Multiline = true;
			this.tbDetails.Name = "tbDetails";
			this.tbDetails.PasswordChar = '*';
			this.tbDetails.Size = new System.Drawing.Size(390, 86);
			this.tbDetails.TabIndex = 8;
			this.tbDetails.Text = "";
			// 
			// label4
			// 
			this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.label4.Location = new System.Drawing.Point(8, 250);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(80, 16);
			this.label4.TabIndex = 7;
			this.label4.Text = "Details:";
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.okButton.Location = new System.Drawing.Point(244, 362);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 10;
			this.okButton.Text = "Sign";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(324, 362);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 11;
			this.cancelButton.Text = "Do not sign";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// messageLabel
			// 
			this.messageLabel.Location = new System.Drawing.Point(8, 16);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(372, 42);
			this.messageLabel.TabIndex = 12;
			this.messageLabel.Text = "A results document for the experiment \"Ampoule test\" has been created. You need" +
				" to sign the document before it can be committed to the results database.";
			// 
			// showResultsButton
			// 
			this.showResultsButton.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.showResultsButton.Location = new System.Drawing.Point(10, 362);
			this.showResultsButton.Name = "showResultsButton";
			this.showResultsButton.Size = new System.Drawing.Size(96, 23);
			this.showResultsButton.TabIndex = 9;
			this.showResultsButton.Text = "Show Results";
			this.showResultsButton.Click += new System.EventHandler(this.showResultsButton_Click);
			// 
			// changeUsersPanel
			// 
			this.changeUsersPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																																									this.lblChangeUsers,
																																									this.label7,
																																									this.lblChangeUsersTitle});
			this.changeUsersPanel.Location = new System.Drawing.Point(8, 124);
			this.changeUsersPanel.Name = "changeUsersPanel";
			this.changeUsersPanel.Size = new System.Drawing.Size(388, 90);
			this.changeUsersPanel.TabIndex = 15;
			// 
			// lblChangeUsers
			// 
			this.lblChangeUsers.Location = new System.Drawing.Point(-2, 22);
			this.lblChangeUsers.Name = "lblChangeUsers";
			this.lblChangeUsers.Size = new System.Drawing.Size(384, 26);
			this.lblChangeUsers.TabIndex = 6;
			this.lblChangeUsers.Text = "Jane Doe, John Smith";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(-2, 56);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(384, 26);
			this.label7.TabIndex = 7;
			this.label7.Text = "Make sure that you know in what way they were involved before signing this docume" +
				"nt.";
			// 
			// lblChangeUsersTitle
			// 
			this.lblChangeUsersTitle.Location = new System.Drawing.Point(-2, 2);
			this.lblChangeUsersTitle.Name = "lblChangeUsersTitle";
			this.lblChangeUsersTitle.Size = new System.Drawing.Size(384, 18);
			this.lblChangeUsersTitle.TabIndex = 5;
			this.lblChangeUsersTitle.Text = "The following users have also been involved in running the experiment:";
			// 
			// SigningForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(408, 392);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																																 this.changeUsersPanel,
																																 this.showResultsButton,
																																 this.messageLabel,
																																 this.cancelButton,
																																 this.okButton,
																																 this.tbDetails,
																																 this.tbPassword,
																																 this.tbName,
																																 this.label4,
																																 this.cbMeaning,
																																 this.label3,
																																 this.label2,
																																 this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SigningForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Signature";
			this.changeUsersPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// CreateSignature checks the password. When it returns null the dialog stays open and
			// shows a message, and the user can try again.
			signature = UserManagerProxy.CreateSignature(UserManagerProxy.Current, tbName.Text, tbPassword.Text);
			if( signature != null )
			{
				signatureResult = SignatureResult.Sign;
				DialogResult = DialogResult.OK;
			}
			else
				MessageBox.Show(this, "Failed to validate signature, please make sure that you have entered the correct password.", LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}

		private void showResultsButton_Click(object sender, System.EventArgs e)
		{
			// Closes with OK so a mandatory dialog still lets it through. Callers tell this apart
			// from signing only by SignatureResult.
			signatureResult = SignatureResult.ShowResults;
			DialogResult = DialogResult.OK;
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			// Overrides the button's Cancel result with OK, so when signing is optional "Do not
			// sign" closes normally and is reported as DontSign.
			signatureResult = SignatureResult.DontSign;
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Overridden <see cref="Control.OnClosing"/> method.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing (e);
			// With a mandatory signature, any close that the button handlers did not mark OK is
			// refused, including the title-bar close button and Alt+F4.
			if( DialogResult != DialogResult.OK && mandatorySignature )
			{
				MessageBox.Show(this, "You must add a signature to the results before closing this form.", LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				e.Cancel = true;
			}
		}
	}
}
