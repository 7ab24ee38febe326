namespace GaltaVan.LabAssistant.UI.Plots
{
	partial class InteractivePeakForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private void InitializeComponent() {
			this.gridFlowLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel3 = new System.Windows.Forms.Panel();
			this.msgLabel = new System.Windows.Forms.Label();
			this.plotLabel = new System.Windows.Forms.Label();
			this.peakDataLabel = new GaltaVan.UI.RichTextLabel();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// gridFlowLayout
			// 
			this.gridFlowLayout.AutoResizeTarget = GaltaVan.UI.AutoResize.Both;
			this.gridFlowLayout.BottomMargin = 2;
			this.gridFlowLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.gridFlowLayout.FillColumns = false;
			this.gridFlowLayout.FillRows = true;
			this.gridFlowLayout.FixedHeight = false;
			this.gridFlowLayout.FixedWidth = false;
			this.gridFlowLayout.FlowDirection = GaltaVan.UI.FlowDirection.LeftToRight;
			this.gridFlowLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
			this.gridFlowLayout.HorizontalGap = 4;
			this.gridFlowLayout.HorizontalMargin = 8;
			this.gridFlowLayout.MaxColumns = 1;
			this.gridFlowLayout.MaxRows = 0;
			this.gridFlowLayout.MinColumns = 2;
			this.gridFlowLayout.MinRows = 1;
			this.gridFlowLayout.Rows = new GaltaVan.UI.Layouts.GridRow[] {
        new GaltaVan.UI.Layouts.GridRow(GaltaVan.UI.VerticalAlignment.Top, true)};
			this.gridFlowLayout.Target = null;
			this.gridFlowLayout.TopMargin = 2;
			this.gridFlowLayout.TrimChildren = true;
			this.gridFlowLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Center;
			this.gridFlowLayout.VerticalGap = 1;
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.peakDataLabel);
			this.panel1.Controls.Add(this.panel3);
			this.panel1.Controls.Add(this.msgLabel);
			this.panel1.Controls.Add(this.plotLabel);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(220, 260);
			this.panel1.TabIndex = 1;
			this.panel1.Text = "panel1";
			this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
			// 
			// panel3
			// 
			this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel3.Location = new System.Drawing.Point(-17, 58);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(239, 1);
			this.panel3.TabIndex = 9;
			this.panel3.Text = "panel3";
			// 
			// msgLabel
			// 
			this.msgLabel.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.msgLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.msgLabel.Location = new System.Drawing.Point(6, 24);
			this.msgLabel.Name = "msgLabel";
			this.msgLabel.Size = new System.Drawing.Size(204, 34);
			this.msgLabel.TabIndex = 8;
			this.msgLabel.Text = "Peak analysis done, mark range of new peak";
			// 
			// plotLabel
			// 
			this.plotLabel.Location = new System.Drawing.Point(4, 4);
			this.plotLabel.Name = "plotLabel";
			this.plotLabel.Size = new System.Drawing.Size(136, 15);
			this.plotLabel.TabIndex = 4;
			this.plotLabel.Text = "<No plot>";
			this.plotLabel.UseMnemonic = false;
			// 
			// peakDataLabel
			// 
			this.peakDataLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
			this.peakDataLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.peakDataLabel.Location = new System.Drawing.Point(6, 68);
			this.peakDataLabel.Name = "peakDataLabel";
			this.peakDataLabel.Size = new System.Drawing.Size(206, 182);
			this.peakDataLabel.TabIndex = 10;
			this.peakDataLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.peakDataLabel.Click += new System.EventHandler(this.peakDataLabel_Click);
			// 
			// InteractivePeakForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Info;
			this.ClientSize = new System.Drawing.Size(220, 260);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InteractivePeakForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "InteractivePeakForm";
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		internal System.Windows.Forms.Label msgLabel;
		internal System.Windows.Forms.Label plotLabel;
		private GaltaVan.UI.Layouts.GridFlowLayout gridFlowLayout;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel3;
		internal GaltaVan.UI.RichTextLabel peakDataLabel;
	}
}
