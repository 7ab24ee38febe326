/*
 * Builds a fixed-size tabbed window with General, Sample and Administrative pages. Each subscriber
 * control on those pages is tied to a data-set key, such as "administrative.project" or
 * "startTime". The constructor runs InitializeComponent, which creates the controls and sets their
 * layout, key and transfer mode. It then adds each control to its parent between paired
 * SuspendLayout and ResumeLayout calls. Dispose releases the components container before base
 * disposal. The form's Name and Text are set to "ExperimentInfoForm", not the class name.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Results
{
	public class TestForm : System.Windows.Forms.Form
	{
        private System.Windows.Forms.TabControl infoPages;
        private System.Windows.Forms.TabPage advancedPage;
        private System.Windows.Forms.TabPage admPage;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label10;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit organisationEdit;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit departmentEdit;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit addressEdit;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit phoneEdit;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit faxEdit;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit mailEdit;
        private System.Windows.Forms.Label label19;
        private GaltaVan.LabAssistant.UI.SubscriberComboBox _operator;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.Label label25;
        private GaltaVan.LabAssistant.UI.SubscriberDateTimePicker subscriberDateTimePicker5;
        private GaltaVan.LabAssistant.UI.SubscriberDateTimePicker subscriberDateTimePicker4;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.Label subProjectLabel;
        /// <summary>
        /// Created disabled, together with subProjectLabel, so the subproject value shows but
        /// cannot be edited here.
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit subProjectEdit;
        private GaltaVan.LabAssistant.UI.SubscriberTextEdit projectEdit;
        private System.Windows.Forms.TabPage samplePage;
        private System.Windows.Forms.GroupBox groupBox1;
		/// <summary>
		/// Stays null here, because InitializeComponent never assigns it.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TestForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The null check covers a components container that was never created, and the
			// disposing flag limits managed cleanup to explicit Dispose calls.
			if( disposing && components != null )
			{
				components.Dispose();
			}
			// Runs whether or not the container existed, so the form's own window resources are
			// always released.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.mailEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.subProjectEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.samplePage = new System.Windows.Forms.TabPage();
            this.infoPages = new System.Windows.Forms.TabControl();
            this.advancedPage = new System.Windows.Forms.TabPage();
            this.panel1 = new System.Windows.Forms.Panel();
            this.subscriberDateTimePicker4 = new GaltaVan.LabAssistant.UI.SubscriberDateTimePicker();
            this.subscriberDateTimePicker5 = new GaltaVan.LabAssistant.UI.SubscriberDateTimePicker();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.admPage = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.subProjectLabel = new System.Windows.Forms.Label();
            this.projectEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.label27 = new System.Windows.Forms.Label();
            this._operator = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label19 = new System.Windows.Forms.Label();
            this.faxEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.phoneEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.addressEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.departmentEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.organisationEdit = new GaltaVan.LabAssistant.UI.SubscriberTextEdit();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.samplePage.SuspendLayout();
            this.infoPages.SuspendLayout();
            this.advancedPage.SuspendLayout();
            this.panel1.SuspendLayout();
            this.admPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // mailEdit
            // 
            this.mailEdit.DataSetKey = "administrative.eMail";
            this.mailEdit.Location = new System.Drawing.Point(140, 304);
            this.mailEdit.Name = "mailEdit";
            this.mailEdit.Size = new System.Drawing.Size(182, 20);
            this.mailEdit.Subscribe = true;
            this.mailEdit.TabIndex = 18;
            this.mailEdit.Text = "";
            this.mailEdit.Value = null;
            this.mailEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // subProjectEdit
            // 
            this.subProjectEdit.DataSetKey = "administrative.subProject";
            this.subProjectEdit.Enabled = false;
            this.subProjectEdit.Location = new System.Drawing.Point(138, 34);
            this.subProjectEdit.Name = "subProjectEdit";
            this.subProjectEdit.Size = new System.Drawing.Size(226, 20);
            this.subProjectEdit.Subscribe = true;
            this.subProjectEdit.TabIndex = 3;
            this.subProjectEdit.Text = "";
            this.subProjectEdit.Value = null;
            this.subProjectEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // samplePage
            // 
            this.samplePage.Location = new System.Drawing.Point(4, 22);
            this.samplePage.Name = "samplePage";
            this.samplePage.Size = new System.Drawing.Size(601, 359);
            this.samplePage.TabIndex = 1;
            this.samplePage.Text = "Sample";
            // 
            // infoPages
            // 
            this.infoPages.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.advancedPage,
                                                                                    this.samplePage,
                                                                                    this.admPage});
            this.infoPages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoPages.Name = "infoPages";
            this.infoPages.SelectedIndex = 0;
            this.infoPages.Size = new System.Drawing.Size(609, 385);
            this.infoPages.TabIndex = 0;
            this.infoPages.Text = "tabControl1";
            // 
            // advancedPage
            // 
            this.advancedPage.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                       this.panel1});
            this.advancedPage.Location = new System.Drawing.Point(4, 22);
            this.advancedPage.Name = "advancedPage";
            this.advancedPage.Size = new System.Drawing.Size(601, 359);
            this.advancedPage.TabIndex = 0;
            this.advancedPage.Text = "General";
            // 
            // panel1
            // 
            this.panel1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                 this.subscriberDateTimePicker4,
                                                                                 this.subscriberDateTimePicker5,
                                                                                 this.groupBox3,
                                                                                 this.label26,
                                                                                 this.label25});
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(601, 70);
            this.panel1.TabIndex = 0;
            this.panel1.Text = "panel1";
            // 
            // subscriberDateTimePicker4
            // 
            this.subscriberDateTimePicker4.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.subscriberDateTimePicker4.DataSetKey = "endTime";
            this.subscriberDateTimePicker4.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.subscriberDateTimePicker4.Location = new System.Drawing.Point(108, 34);
            this.subscriberDateTimePicker4.Modified = false;
            this.subscriberDateTimePicker4.Name = "subscriberDateTimePicker4";
            this.subscriberDateTimePicker4.ReadOnly = true;
            this.subscriberDateTimePicker4.ShowCheckBox = true;
            this.subscriberDateTimePicker4.Size = new System.Drawing.Size(226, 20);
            this.subscriberDateTimePicker4.Subscribe = true;
            this.subscriberDateTimePicker4.TabIndex = 3;
            this.subscriberDateTimePicker4.TabStop = false;
            // 
            // subscriberDateTimePicker5
            // 
            this.subscriberDateTimePicker5.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.subscriberDateTimePicker5.DataSetKey = "startTime";
            this.subscriberDateTimePicker5.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.subscriberDateTimePicker5.Location = new System.Drawing.Point(108, 10);
            this.subscriberDateTimePicker5.Modified = false;
            this.subscriberDateTimePicker5.Name = "subscriberDateTimePicker5";
            this.subscriberDateTimePicker5.ReadOnly = true;
            this.subscriberDateTimePicker5.ShowCheckBox = true;
            this.subscriberDateTimePicker5.Size = new System.Drawing.Size(226, 20);
            this.subscriberDateTimePicker5.TabIndex = 1;
            this.subscriberDateTimePicker5.TabStop = false;
            this.subscriberDateTimePicker5.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                                                                           | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Location = new System.Drawing.Point(0, 62);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(741, 2);
            this.groupBox3.TabIndex = 4;
            this.groupBox3.TabStop = false;
            // 
            // label26
            // 
            this.label26.Location = new System.Drawing.Point(10, 36);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(90, 16);
            this.label26.TabIndex = 2;
            this.label26.Text = "Experiment end";
            // 
            // label25
            // 
            this.label25.Location = new System.Drawing.Point(10, 14);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(100, 14);
            this.label25.TabIndex = 0;
            this.label25.Text = "Experiment start";
            // 
            // admPage
            // 
            this.admPage.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                  this.groupBox1,
                                                                                  this.subProjectLabel,
                                                                                  this.subProjectEdit,
                                                                                  this.projectEdit,
                                                                                  this.label27,
                                                                                  this._operator,
                                                                                  this.label19,
                                                                                  this.mailEdit,
                                                                                  this.faxEdit,
                                                                                  this.phoneEdit,
                                                                                  this.addressEdit,
                                                                                  this.departmentEdit,
                                                                                  this.organisationEdit,
                                                                                  this.label10,
                                                                                  this.label9,
                                                                                  this.label8,
                                                                                  this.label7,
                                                                                  this.label6,
                                                                                  this.label5});
            this.admPage.Location = new System.Drawing.Point(4, 22);
            this.admPage.Name = "admPage";
            this.admPage.Size = new System.Drawing.Size(601, 359);
            this.admPage.TabIndex = 2;
            this.admPage.Text = "Administrative";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                                                                           | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Location = new System.Drawing.Point(0, 66);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(761, 2);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            // 
            // subProjectLabel
            // 
            this.subProjectLabel.Enabled = false;
            this.subProjectLabel.Location = new System.Drawing.Point(8, 38);
            this.subProjectLabel.Name = "subProjectLabel";
            this.subProjectLabel.Size = new System.Drawing.Size(68, 16);
            this.subProjectLabel.TabIndex = 2;
            this.subProjectLabel.Text = "Subproject:";
            // 
            // projectEdit
            // 
            this.projectEdit.DataSetKey = "administrative.project";
            this.projectEdit.Location = new System.Drawing.Point(138, 10);
            this.projectEdit.Name = "projectEdit";
            this.projectEdit.Size = new System.Drawing.Size(226, 20);
            this.projectEdit.Subscribe = true;
            this.projectEdit.TabIndex = 1;
            this.projectEdit.Text = "";
            this.projectEdit.Value = null;
            this.projectEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // label27
            // 
            this.label27.Location = new System.Drawing.Point(10, 14);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(44, 16);
            this.label27.TabIndex = 0;
            this.label27.Text = "Project:";
            // 
            // _operator
            // 
            this._operator.DataSetKey = "administrative.operator";
            this._operator.DropDownWidth = 182;
            this._operator.IntValue = -1;
            this._operator.Location = new System.Drawing.Point(140, 82);
            this._operator.Name = "_operator";
            this._operator.Size = new System.Drawing.Size(182, 21);
            this._operator.Subscribe = true;
            this._operator.TabIndex = 6;
            this._operator.Undefined = false;
            this._operator.Value = "-1";
            this._operator.WantReturn = false;
            // 
            // label19
            // 
            this.label19.Location = new System.Drawing.Point(10, 82);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(70, 16);
            this.label19.TabIndex = 5;
            this.label19.Text = "Operator:";
            // 
            // faxEdit
            // 
            this.faxEdit.DataSetKey = "administrative.fax";
            this.faxEdit.Location = new System.Drawing.Point(140, 280);
            this.faxEdit.Name = "faxEdit";
            this.faxEdit.Size = new System.Drawing.Size(182, 20);
            this.faxEdit.Subscribe = true;
            this.faxEdit.TabIndex = 16;
            this.faxEdit.Text = "";
            this.faxEdit.Value = null;
            this.faxEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // phoneEdit
            // 
            this.phoneEdit.DataSetKey = "administrative.phone";
            this.phoneEdit.Location = new System.Drawing.Point(140, 256);
            this.phoneEdit.Name = "phoneEdit";
            this.phoneEdit.Size = new System.Drawing.Size(182, 20);
            this.phoneEdit.Subscribe = true;
            this.phoneEdit.TabIndex = 14;
            this.phoneEdit.Text = "";
            this.phoneEdit.Value = null;
            this.phoneEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // addressEdit
            // 
            this.addressEdit.DataSetKey = "administrative.address";
            this.addressEdit.Location = new System.Drawing.Point(140, 176);
            this.addressEdit.Multiline = true;
            this.addressEdit.Name = "addressEdit";
            this.addressEdit.Size = new System.Drawing.Size(182, 74);
            this.addressEdit.Subscribe = true;
            this.addressEdit.TabIndex = 12;
            this.addressEdit.Text = "";
            this.addressEdit.Value = null;
            this.addressEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // departmentEdit
            // 
            this.departmentEdit.DataSetKey = "administrative.department";
            this.departmentEdit.Location = new System.Drawing.Point(140, 150);
            this.departmentEdit.Name = "departmentEdit";
            this.departmentEdit.Size = new System.Drawing.Size(182, 20);
            this.departmentEdit.Subscribe = true;
            this.departmentEdit.TabIndex = 10;
            this.departmentEdit.Text = "";
            this.departmentEdit.Value = null;
            this.departmentEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // organisationEdit
            // 
            this.organisationEdit.DataSetKey = "administrative.organisation";
            this.organisationEdit.Location = new System.Drawing.Point(140, 124);
            this.organisationEdit.Name = "organisationEdit";
            this.organisationEdit.Size = new System.Drawing.Size(182, 20);
            this.organisationEdit.Subscribe = true;
            this.organisationEdit.TabIndex = 8;
            this.organisationEdit.Text = "";
            this.organisationEdit.Value = null;
            this.organisationEdit.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Both;
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(10, 308);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(100, 14);
            this.label10.TabIndex = 17;
            this.label10.Text = "&E-mail:";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(10, 284);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(100, 14);
            this.label9.TabIndex = 15;
            this.label9.Text = "&Fax:";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(10, 260);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(100, 16);
            this.label8.TabIndex = 13;
            this.label8.Text = "&Phone:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(10, 152);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(100, 18);
            this.label7.TabIndex = 9;
            this.label7.Text = "&Department:";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(10, 178);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(48, 16);
            this.label6.TabIndex = 11;
            this.label6.Text = "&Address:";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(10, 126);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(126, 23);
            this.label5.TabIndex = 7;
            this.label5.Text = "&Organisation/company:";
            // 
            // TestForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(609, 385);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.infoPages});
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExperimentInfoForm";
            this.Text = "ExperimentInfoForm";
            this.samplePage.ResumeLayout(false);
            this.infoPages.ResumeLayout(false);
            this.advancedPage.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.admPage.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Has the standard event-handler signature and does nothing when raised.
        /// </summary>
        private void subscriberTextEdit1_TextChanged(object sender, System.EventArgs e)
        {
        
        }
	}

}
