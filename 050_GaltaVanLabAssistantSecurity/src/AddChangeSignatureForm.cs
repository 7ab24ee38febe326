/*
 * A modal dialog in which the logged-in user signs a change to a document by re-entering their
 * password. OnLoad fills the read-only user name from the current session. The Sign button
 * validates that name and password and closes the dialog only on success. "Do not sign" closes it
 * too, and Cancel leaves the result at Cancelled. After the dialog closes, callers read
 * SignatureResult, and Signature pairs the created signature with the chosen meaning and details
 * text.
 */
namespace GaltaVan.LabAssistant.Security
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    using GaltaVan.LabAssistant.Core;
    
    public class AddChangeSignatureForm : Form
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Container components;
        private Button okButton;
        private Button cancelButton;
        private TextBox tbName;
        private TextBox tbPassword;
        private bool mandatorySignature;
        private ComboBox cbMeaning;
        private TextBox tbDetails;
        private Label label5;
        /// <summary>
        /// Stays Cancelled unless a button handler changes it, so closing through Cancel, Escape or
        /// the window frame reports Cancelled.
        /// </summary>
        private SignatureResult signatureResult = SignatureResult.Cancelled;
        private Signature signature;
        private Button dontSignButton;

        public AddChangeSignatureForm()
        {
            this.InitializeComponent();

            // Selects the single listed meaning, so cbMeaning.Text is not empty when Signature is
            // read.
            this.cbMeaning.SelectedIndex = 0;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad (e);

            SessionId sid = SessionTracker.CurrentSession;
            AccessToken token = UserManagerProxy.Current.GetAccessToken(sid);
            if(token != null)
            {
                // The account name is looked up only when the session has a token. Otherwise
                // tbName stays empty, and because it is read-only the user cannot fill it.
                DomainEntityInfo dei = UserManagerProxy.Current.GetDomainEntityInfo( token.UserId);
                if(dei != null)
                    tbName.Text = dei.AccountName;
            }
        }

        public bool MandatorySignature
        {
            get
            {
                return mandatorySignature;
            }
            set
            {
                mandatorySignature = value;
                // When true, the user is left with only Sign or Cancel.
                dontSignButton.Enabled = !value;
            }
        }

        public SigningInfo Signature
        {
            get
            {
                // Null until Sign succeeds. Each read builds a new SigningInfo from the combo box
                // and details text as they are at that moment.
                return signature == null ? null : new SigningInfo( signature, SigningType.Change, cbMeaning.Text, tbDetails.Text );
            }
        }

        public SignatureResult SignatureResult
        {
            get
            {
                return this.signatureResult;
            }
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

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
            this.label5 = new System.Windows.Forms.Label();
            this.dontSignButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(6, 70);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 16);
            this.label1.TabIndex = 9;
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
            this.tbName.TabIndex = 10;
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
            this.label3.Location = new System.Drawing.Point(6, 128);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(116, 23);
            this.label3.TabIndex = 2;
            this.label3.Text = "Meaning of signature:";
            // 
            // cbMeaning
            // 
            this.cbMeaning.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbMeaning.Items.AddRange(new object[] {
                                                           "I am the author of the change of this document"});
            this.cbMeaning.Location = new System.Drawing.Point(126, 124);
            this.cbMeaning.Name = "cbMeaning";
            this.cbMeaning.Size = new System.Drawing.Size(272, 21);
            this.cbMeaning.TabIndex = 3;
            // 
            // tbDetails
            // 
            this.tbDetails.Location = new System.Drawing.Point(8, 170);
            this.tbDetails.Multiline = true;
            this.tbDetails.Name = "tbDetails";
            this.tbDetails.PasswordChar = '*';
            this.tbDetails.Size = new System.Drawing.Size(390, 86);
            this.tbDetails.TabIndex = 5;
            this.tbDetails.Text = "";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(6, 154);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(80, 16);
            this.label4.TabIndex = 4;
            this.label4.Text = "Details:";
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(166, 266);
            this.okButton.Name = "okButton";
            this.okButton.TabIndex = 6;
            this.okButton.Text = "Sign";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(324, 266);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.TabIndex = 7;
            this.cancelButton.Text = "Cancel";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(8, 16);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(372, 42);
            this.label5.TabIndex = 8;
            this.label5.Text = "The changes of this document need to be signed before the document can be saved.";
            // 
            // dontSignButton
            // 
            this.dontSignButton.Location = new System.Drawing.Point(246, 266);
            this.dontSignButton.Name = "dontSignButton";
            this.dontSignButton.TabIndex = 11;
            this.dontSignButton.Text = "Do not sign";
            this.dontSignButton.Click += new System.EventHandler(this.dontSignButton_Click);
            // 
            // AddChangeSignatureForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(408, 296);
            this.Controls.Add(this.dontSignButton);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.tbDetails);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.tbName);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.cbMeaning);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddChangeSignatureForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Signature";
            this.ResumeLayout(false);

        }

        private void okButton_Click(object sender, System.EventArgs e)
        {
            // A null result means the password did not validate. The form stays open so the user
            // can retry.
            this.signature = UserManagerProxy.CreateSignature(UserManagerProxy.Current, tbName.Text, tbPassword.Text);

            if(signature != null)
            {
                this.signatureResult = SignatureResult.Sign;
                this.DialogResult = DialogResult.OK;
            }
            else
                MessageBox.Show( this, "Failed to validate signature, please make sure that you have entered the correct password.", 
                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void dontSignButton_Click(object sender, System.EventArgs e)
        {
            this.signatureResult = SignatureResult.DontSign;
            // This also returns OK, so callers tell Sign from DontSign through SignatureResult,
            // not DialogResult.
            this.DialogResult = DialogResult.OK;
        }
    }
}
