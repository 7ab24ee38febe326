#pragma warning disable 1591

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	partial class HeaterCalibrationForms
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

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
		private void InitializeComponent()
		{
			this.editIB1 = new GaltaVan.UI.FormattedEdit();
			this.editIB0 = new GaltaVan.UI.FormattedEdit();
			this.richTextLabel5 = new GaltaVan.UI.RichTextLabel();
			this.label4 = new System.Windows.Forms.Label();
			this.tabPageIB0 = new System.Windows.Forms.TabPage();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.tabPageUB1 = new System.Windows.Forms.TabPage();
			this.editUB1 = new GaltaVan.UI.FormattedEdit();
			this.richTextLabel8 = new GaltaVan.UI.RichTextLabel();
			this.label8 = new System.Windows.Forms.Label();
			this.tabPageUB0 = new System.Windows.Forms.TabPage();
			this.editUB0 = new GaltaVan.UI.FormattedEdit();
			this.richTextLabel7 = new GaltaVan.UI.RichTextLabel();
			this.label7 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.tabPageIB1 = new System.Windows.Forms.TabPage();
			this.richTextLabel6 = new GaltaVan.UI.RichTextLabel();
			this.editIA0 = new GaltaVan.UI.FormattedEdit();
			this.editIA1 = new GaltaVan.UI.FormattedEdit();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPageIA0 = new System.Windows.Forms.TabPage();
			this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
			this.tabPageIA1 = new System.Windows.Forms.TabPage();
			this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
			this.tabPageUA0 = new System.Windows.Forms.TabPage();
			this.editUA0 = new GaltaVan.UI.FormattedEdit();
			this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
			this.tabPageUA1 = new System.Windows.Forms.TabPage();
			this.editUA1 = new GaltaVan.UI.FormattedEdit();
			this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
			this.tabPageIB0.SuspendLayout();
			this.tabPageUB1.SuspendLayout();
			this.tabPageUB0.SuspendLayout();
			this.tabPageIB1.SuspendLayout();
			this.tabControl.SuspendLayout();
			this.tabPageIA0.SuspendLayout();
			this.tabPageIA1.SuspendLayout();
			this.tabPageUA0.SuspendLayout();
			this.tabPageUA1.SuspendLayout();
			this.SuspendLayout();
			// 
			// editIB1
			// 
			this.editIB1.Format = "#.#####";
			this.editIB1.Location = new System.Drawing.Point(62, 34);
			this.editIB1.Name = "editIB1";
			this.editIB1.Size = new System.Drawing.Size(54, 20);
			this.editIB1.TabIndex = 2;
			this.editIB1.Undefined = false;
			this.editIB1.UsePrefix = true;
			this.editIB1.WantedUnit = "A";
			// 
			// editIB0
			// 
			this.editIB0.Format = "#.#####";
			this.editIB0.Location = new System.Drawing.Point(62, 34);
			this.editIB0.Name = "editIB0";
			this.editIB0.Size = new System.Drawing.Size(54, 20);
			this.editIB0.TabIndex = 2;
			this.editIB0.Undefined = false;
			this.editIB0.UsePrefix = true;
			this.editIB0.WantedUnit = "A";
			// 
			// richTextLabel5
			// 
			this.richTextLabel5.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel5.Name = "richTextLabel5";
			this.richTextLabel5.RTF = @"I{\sub B0}:";
			this.richTextLabel5.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel5.TabIndex = 1;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(12, 14);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(334, 18);
			this.label4.TabIndex = 0;
			this.label4.Text = "Please measure voltage and enter the measured value";
			// 
			// tabPageIB0
			// 
			this.tabPageIB0.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editIB0,
            this.richTextLabel5,
            this.label5});
			this.tabPageIB0.Location = new System.Drawing.Point(4, 22);
			this.tabPageIB0.Name = "tabPageIB0";
			this.tabPageIB0.Size = new System.Drawing.Size(638, 222);
			this.tabPageIB0.TabIndex = 1;
			this.tabPageIB0.Text = "tabIB0";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(12, 14);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(334, 18);
			this.label5.TabIndex = 0;
			this.label5.Text = "Please measure current and enter the measured value";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(12, 14);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(330, 18);
			this.label6.TabIndex = 0;
			this.label6.Text = "Please measure current and enter the measured value";
			// 
			// tabPageUB1
			// 
			this.tabPageUB1.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editUB1,
            this.richTextLabel8,
            this.label8});
			this.tabPageUB1.Location = new System.Drawing.Point(4, 22);
			this.tabPageUB1.Name = "tabPageUB1";
			this.tabPageUB1.Size = new System.Drawing.Size(638, 222);
			this.tabPageUB1.TabIndex = 7;
			this.tabPageUB1.Text = "tabUB1";
			// 
			// editUB1
			// 
			this.editUB1.Format = "#.#####";
			this.editUB1.Location = new System.Drawing.Point(62, 34);
			this.editUB1.Name = "editUB1";
			this.editUB1.Size = new System.Drawing.Size(54, 20);
			this.editUB1.TabIndex = 2;
			this.editUB1.Undefined = false;
			this.editUB1.UsePrefix = true;
			this.editUB1.WantedUnit = "V";
			// 
			// richTextLabel8
			// 
			this.richTextLabel8.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel8.Name = "richTextLabel8";
			this.richTextLabel8.RTF = @"U{\sub B1}:";
			this.richTextLabel8.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel8.TabIndex = 1;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(12, 14);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(314, 18);
			this.label8.TabIndex = 0;
			this.label8.Text = "Please measure voltage and enter the measured value";
			// 
			// tabPageUB0
			// 
			this.tabPageUB0.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editUB0,
            this.richTextLabel7,
            this.label7});
			this.tabPageUB0.Location = new System.Drawing.Point(4, 22);
			this.tabPageUB0.Name = "tabPageUB0";
			this.tabPageUB0.Size = new System.Drawing.Size(638, 222);
			this.tabPageUB0.TabIndex = 5;
			this.tabPageUB0.Text = "tabUB0";
			// 
			// editUB0
			// 
			this.editUB0.Format = "#.#####";
			this.editUB0.Location = new System.Drawing.Point(62, 34);
			this.editUB0.Name = "editUB0";
			this.editUB0.Size = new System.Drawing.Size(54, 20);
			this.editUB0.TabIndex = 2;
			this.editUB0.Undefined = false;
			this.editUB0.UsePrefix = true;
			this.editUB0.WantedUnit = "V";
			// 
			// richTextLabel7
			// 
			this.richTextLabel7.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel7.Name = "richTextLabel7";
			this.richTextLabel7.RTF = @"U{\sub B0}:";
			this.richTextLabel7.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel7.TabIndex = 1;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(12, 14);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(320, 18);
			this.label7.TabIndex = 0;
			this.label7.Text = "Please measure voltage and enter the measured value";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 14);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(318, 18);
			this.label1.TabIndex = 0;
			this.label1.Text = "Please measure current and enter the measured value";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(12, 14);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(336, 18);
			this.label2.TabIndex = 0;
			this.label2.Text = "Please measure voltage and enter the measured value";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(12, 14);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(328, 18);
			this.label3.TabIndex = 0;
			this.label3.Text = "Please measure current and enter the measured value";
			// 
			// tabPageIB1
			// 
			this.tabPageIB1.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editIB1,
            this.richTextLabel6,
            this.label6});
			this.tabPageIB1.Location = new System.Drawing.Point(4, 22);
			this.tabPageIB1.Name = "tabPageIB1";
			this.tabPageIB1.Size = new System.Drawing.Size(638, 222);
			this.tabPageIB1.TabIndex = 3;
			this.tabPageIB1.Text = "tabIB1";
			// 
			// richTextLabel6
			// 
			this.richTextLabel6.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel6.Name = "richTextLabel6";
			this.richTextLabel6.RTF = @"I{\sub B1}:";
			this.richTextLabel6.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel6.TabIndex = 1;
			// 
			// editIA0
			// 
			this.editIA0.Format = "#.#####";
			this.editIA0.Location = new System.Drawing.Point(62, 34);
			this.editIA0.Name = "editIA0";
			this.editIA0.Size = new System.Drawing.Size(54, 20);
			this.editIA0.TabIndex = 2;
			this.editIA0.Undefined = false;
			this.editIA0.UsePrefix = true;
			this.editIA0.WantedUnit = "A";
			// 
			// editIA1
			// 
			this.editIA1.Format = "#.#####";
			this.editIA1.Location = new System.Drawing.Point(62, 34);
			this.editIA1.Name = "editIA1";
			this.editIA1.Size = new System.Drawing.Size(54, 20);
			this.editIA1.TabIndex = 2;
			this.editIA1.Undefined = false;
			this.editIA1.UsePrefix = true;
			this.editIA1.WantedUnit = "A";
			// 
			// tabControl
			// 
			this.tabControl.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.tabPageIA0,
            this.tabPageIB0,
            this.tabPageIA1,
            this.tabPageIB1,
            this.tabPageUA0,
            this.tabPageUB0,
            this.tabPageUA1,
            this.tabPageUB1});
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 7;
			this.tabControl.Size = new System.Drawing.Size(646, 248);
			this.tabControl.TabIndex = 0;
			this.tabControl.Text = "tabControl1";
			// 
			// tabPageIA0
			// 
			this.tabPageIA0.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editIA0,
            this.richTextLabel1,
            this.label1});
			this.tabPageIA0.Location = new System.Drawing.Point(4, 22);
			this.tabPageIA0.Name = "tabPageIA0";
			this.tabPageIA0.Size = new System.Drawing.Size(638, 222);
			this.tabPageIA0.TabIndex = 0;
			this.tabPageIA0.Text = "tabIA0";
			// 
			// richTextLabel1
			// 
			this.richTextLabel1.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel1.Name = "richTextLabel1";
			this.richTextLabel1.RTF = @"I{\sub A0}:";
			this.richTextLabel1.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel1.TabIndex = 1;
			// 
			// tabPageIA1
			// 
			this.tabPageIA1.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editIA1,
            this.richTextLabel3,
            this.label3});
			this.tabPageIA1.Location = new System.Drawing.Point(4, 22);
			this.tabPageIA1.Name = "tabPageIA1";
			this.tabPageIA1.Size = new System.Drawing.Size(638, 222);
			this.tabPageIA1.TabIndex = 2;
			this.tabPageIA1.Text = "tabIA1";
			// 
			// richTextLabel3
			// 
			this.richTextLabel3.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel3.Name = "richTextLabel3";
			this.richTextLabel3.RTF = @"I{\sub A1}:";
			this.richTextLabel3.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel3.TabIndex = 1;
			// 
			// tabPageUA0
			// 
			this.tabPageUA0.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editUA0,
            this.richTextLabel2,
            this.label2});
			this.tabPageUA0.Location = new System.Drawing.Point(4, 22);
			this.tabPageUA0.Name = "tabPageUA0";
			this.tabPageUA0.Size = new System.Drawing.Size(638, 222);
			this.tabPageUA0.TabIndex = 4;
			this.tabPageUA0.Text = "tabUA0";
			// 
			// editUA0
			// 
			this.editUA0.Format = "#.#####";
			this.editUA0.Location = new System.Drawing.Point(62, 34);
			this.editUA0.Name = "editUA0";
			this.editUA0.Size = new System.Drawing.Size(54, 20);
			this.editUA0.TabIndex = 2;
			this.editUA0.Undefined = false;
			this.editUA0.UsePrefix = true;
			this.editUA0.WantedUnit = "V";
			// 
			// richTextLabel2
			// 
			this.richTextLabel2.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel2.Name = "richTextLabel2";
			this.richTextLabel2.RTF = @"U{\sub A0}:";
			this.richTextLabel2.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel2.TabIndex = 1;
			// 
			// tabPageUA1
			// 
			this.tabPageUA1.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.editUA1,
            this.richTextLabel4,
            this.label4});
			this.tabPageUA1.Location = new System.Drawing.Point(4, 22);
			this.tabPageUA1.Name = "tabPageUA1";
			this.tabPageUA1.Size = new System.Drawing.Size(638, 222);
			this.tabPageUA1.TabIndex = 6;
			this.tabPageUA1.Text = "tabUA1";
			// 
			// editUA1
			// 
			this.editUA1.Format = "#.#####";
			this.editUA1.Location = new System.Drawing.Point(62, 34);
			this.editUA1.Name = "editUA1";
			this.editUA1.Size = new System.Drawing.Size(54, 20);
			this.editUA1.TabIndex = 2;
			this.editUA1.Undefined = false;
			this.editUA1.UsePrefix = true;
			this.editUA1.WantedUnit = "V";
			// 
			// richTextLabel4
			// 
			this.richTextLabel4.Location = new System.Drawing.Point(24, 38);
			this.richTextLabel4.Name = "richTextLabel4";
			this.richTextLabel4.RTF = @"U{\sub A1}:";
			this.richTextLabel4.Size = new System.Drawing.Size(26, 16);
			this.richTextLabel4.TabIndex = 1;
			// 
			// HeaterCalibrationForms
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(646, 248);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.tabControl});
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HeaterCalibrationForms";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "HeaterCalibrationForm";
			this.tabPageIB0.ResumeLayout(false);
			this.tabPageUB1.ResumeLayout(false);
			this.tabPageUB0.ResumeLayout(false);
			this.tabPageIB1.ResumeLayout(false);
			this.tabControl.ResumeLayout(false);
			this.tabPageIA0.ResumeLayout(false);
			this.tabPageIA1.ResumeLayout(false);
			this.tabPageUA0.ResumeLayout(false);
			this.tabPageUA1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		internal System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabPageIA0;
		private System.Windows.Forms.Label label1;
		private GaltaVan.UI.RichTextLabel richTextLabel1;
		internal GaltaVan.UI.FormattedEdit editIA0;
		private System.Windows.Forms.TabPage tabPageUA0;
		private System.Windows.Forms.Label label2;
		private GaltaVan.UI.RichTextLabel richTextLabel2;
		internal GaltaVan.UI.FormattedEdit editUA0;
		private System.Windows.Forms.TabPage tabPageIA1;
		private System.Windows.Forms.Label label3;
		private GaltaVan.UI.RichTextLabel richTextLabel3;
		internal GaltaVan.UI.FormattedEdit editIA1;
		private System.Windows.Forms.TabPage tabPageUA1;
		private System.Windows.Forms.Label label4;
		private GaltaVan.UI.RichTextLabel richTextLabel4;
		internal GaltaVan.UI.FormattedEdit editUA1;
		private System.Windows.Forms.TabPage tabPageIB0;
		private System.Windows.Forms.TabPage tabPageUB0;
		private System.Windows.Forms.TabPage tabPageIB1;
		private System.Windows.Forms.TabPage tabPageUB1;
		private System.Windows.Forms.Label label5;
		private GaltaVan.UI.RichTextLabel richTextLabel5;
		internal GaltaVan.UI.FormattedEdit editIB0;
		private System.Windows.Forms.Label label6;
		private GaltaVan.UI.RichTextLabel richTextLabel6;
		internal GaltaVan.UI.FormattedEdit editIB1;
		private System.Windows.Forms.Label label7;
		private GaltaVan.UI.RichTextLabel richTextLabel7;
		internal GaltaVan.UI.FormattedEdit editUB0;
		private System.Windows.Forms.Label label8;
		private GaltaVan.UI.RichTextLabel richTextLabel8;
		internal GaltaVan.UI.FormattedEdit editUB1;
	}
}

#pragma warning restore 1591
