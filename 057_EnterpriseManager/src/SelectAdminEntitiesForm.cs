/*
 * Dialog that collects the initial administrative user or group, either picked through
 * BrowseUserForm or typed and parsed against Active Directory, and closes with OK only once at
 * least one entity has been resolved. The browse handler fills both the text box and
 * adminEntities, and the OK handler parses the text only when no entities are already selected.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.UI;

namespace EnterpriseManager
{
	/// <summary>
	/// Summary description for SelectAdminEntitiesForm.
	/// </summary>
	public class SelectAdminEntitiesForm : Form
	{
		private TextBox tbDefaultDomain;
		private TextBox tbAdministratorEntity;
		private Button browseEntityButton;
		private Label lblAdministratorEntity;
		private Label lblDefaultDomain;
		private Label label1;
        private Button button2;
        private Button okButton;
		/// <summary>
		/// Entities resolved so far; null or empty until a browse or a parse yields at least one.
		/// </summary>
		private DomainEntityInfo[] adminEntities;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components = null;

		public SelectAdminEntitiesForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
		private void InitializeComponent() {
            this.tbDefaultDomain = new System.Windows.Forms.TextBox();
            this.tbAdministratorEntity = new System.Windows.Forms.TextBox();
            this.browseEntityButton = new System.Windows.Forms.Button();
            this.lblAdministratorEntity = new System.Windows.Forms.Label();
            this.lblDefaultDomain = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tbDefaultDomain
            // 
            this.tbDefaultDomain.Enabled = false;
            this.tbDefaultDomain.Location = new System.Drawing.Point(16, 72);
            this.tbDefaultDomain.Name = "tbDefaultDomain";
            this.tbDefaultDomain.Size = new System.Drawing.Size(272, 20);
            this.tbDefaultDomain.TabIndex = 37;
            this.tbDefaultDomain.Text = "";
            // 
            // tbAdministratorEntity
            // 
            this.tbAdministratorEntity.Enabled = true;
            this.tbAdministratorEntity.Location = new System.Drawing.Point(16, 112);
            this.tbAdministratorEntity.Name = "tbAdministratorEntity";
            this.tbAdministratorEntity.Size = new System.Drawing.Size(272, 20);
            this.tbAdministratorEntity.TabIndex = 34;
            this.tbAdministratorEntity.Text = "";
            // 
            // browseEntityButton
            // 
            this.browseEntityButton.Enabled = true;
            this.browseEntityButton.Location = new System.Drawing.Point(296, 112);
            this.browseEntityButton.Name = "browseEntityButton";
            this.browseEntityButton.TabIndex = 36;
            this.browseEntityButton.Text = "Browse";
            this.browseEntityButton.Click += new System.EventHandler(this.browseEntityButton_Click);
            // 
            // lblAdministratorEntity
            // 
            this.lblAdministratorEntity.Enabled = false;
            this.lblAdministratorEntity.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lblAdministratorEntity.Location = new System.Drawing.Point(16, 96);
            this.lblAdministratorEntity.Name = "lblAdministratorEntity";
            this.lblAdministratorEntity.Size = new System.Drawing.Size(216, 16);
            this.lblAdministratorEntity.TabIndex = 35;
            this.lblAdministratorEntity.Text = "Define initial administrative user or group:";
            // 
            // lblDefaultDomain
            // 
            this.lblDefaultDomain.Enabled = false;
            this.lblDefaultDomain.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lblDefaultDomain.Location = new System.Drawing.Point(16, 56);
            this.lblDefaultDomain.Name = "lblDefaultDomain";
            this.lblDefaultDomain.Size = new System.Drawing.Size(216, 16);
            this.lblDefaultDomain.TabIndex = 38;
            this.lblDefaultDomain.Text = "Default domain:";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(360, 32);
            this.label1.TabIndex = 39;
            this.label1.Text = "You need to define the default Active Directory domain and select a user or group" +
                " to that will be the initial administrator.";
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(216, 144);
            this.okButton.Name = "okButton";
            this.okButton.TabIndex = 40;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(296, 144);
            this.button2.Name = "button2";
            this.button2.TabIndex = 41;
            this.button2.Text = "Cancel";
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // SelectAdminEntitiesForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(400, 182);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbDefaultDomain);
            this.Controls.Add(this.tbAdministratorEntity);
            this.Controls.Add(this.browseEntityButton);
            this.Controls.Add(this.lblAdministratorEntity);
            this.Controls.Add(this.lblDefaultDomain);
            this.Name = "SelectAdminEntitiesForm";
            this.Text = "SelectAdminEntitiesForm";
            this.ResumeLayout(false);

        }
		#endregion

		#region Event Dispatch

		private void okButton_Click(object sender, EventArgs e)
		{
			// Entities from a browse take precedence, so text edited after a browse is not parsed
			// again.
			if( adminEntities == null || adminEntities.Length == 0 )
			{
				if( tbAdministratorEntity.Text.Length > 0 )
				{
					// The typed text is parsed with the search limited to users.
					UsersTextParser parser = new UsersTextParser( new AdEntitySearcher(), tbAdministratorEntity.Text, SearchEntity.Users );
					adminEntities = parser.GetParsedEntities();
				}
			}

			if( adminEntities == null || adminEntities.Length == 0 )
			{
				MessageBox.Show( this, "You must select a user or group as an administrator.", LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				// Returning without setting DialogResult keeps the modal dialog open for another
				// try.
				return;
			}

			// Setting DialogResult on a modal form closes it and returns OK from ShowDialog.
			this.DialogResult = DialogResult.OK;
		}

		private void browseEntityButton_Click(object sender, System.EventArgs e)
		{
			using( BrowseUserForm form = new BrowseUserForm() )
			{
				form.EntitySearcher = new AdEntitySearcher();
				if( form.ShowDialog(this) == DialogResult.OK )
				{
					tbAdministratorEntity.Text = form.EntitiesText;
					// Cancelling the browse leaves the text and any earlier selection unchanged.
					adminEntities = form.GetSelectedEntities();
				}
			}
		}		
		#endregion

	}
}
