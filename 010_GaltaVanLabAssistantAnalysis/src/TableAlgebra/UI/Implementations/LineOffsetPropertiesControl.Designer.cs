namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
	partial class LineOffsetPropertiesControl
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.radioUnitOverHour = new System.Windows.Forms.RadioButton();
			this.radioUnitOverSecond = new System.Windows.Forms.RadioButton();
			this.radioSpecdCoordOrigin = new System.Windows.Forms.RadioButton();
			this.radioSourceCoordOrigin = new System.Windows.Forms.RadioButton();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.panelCheckBoxContainer = new System.Windows.Forms.Panel();
			this.checkboxFunction = new System.Windows.Forms.CheckBox();
			this.checkboxSource = new System.Windows.Forms.CheckBox();
			this.panelToolBar = new System.Windows.Forms.Panel();
			this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
			this.integralLabel = new GaltaVan.UI.RichTextLabel();
			this.editSlope = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editOffset = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.plot = new GaltaVan.UI.Plots.PlotControl();
			this.panelCoordEdit = new System.Windows.Forms.Panel();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.panelCheckBoxContainer.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(14, 30);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(52, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "C (offset):";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(14, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(50, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "k (slope):";
			// 
			// radioUnitOverHour
			// 
			this.radioUnitOverHour.AutoSize = true;
			this.radioUnitOverHour.Location = new System.Drawing.Point(3, 3);
			this.radioUnitOverHour.Name = "radioUnitOverHour";
			this.radioUnitOverHour.Size = new System.Drawing.Size(43, 17);
			this.radioUnitOverHour.TabIndex = 4;
			this.radioUnitOverHour.TabStop = true;
			this.radioUnitOverHour.Text = "X/h";
			this.radioUnitOverHour.UseVisualStyleBackColor = true;
			this.radioUnitOverHour.CheckedChanged += new System.EventHandler(this.radioUnitOverHour_CheckedChanged);
			// 
			// radioUnitOverSecond
			// 
			this.radioUnitOverSecond.AutoSize = true;
			this.radioUnitOverSecond.Location = new System.Drawing.Point(57, 3);
			this.radioUnitOverSecond.Name = "radioUnitOverSecond";
			this.radioUnitOverSecond.Size = new System.Drawing.Size(42, 17);
			this.radioUnitOverSecond.TabIndex = 5;
			this.radioUnitOverSecond.TabStop = true;
			this.radioUnitOverSecond.Text = "X/s";
			this.radioUnitOverSecond.UseVisualStyleBackColor = true;
			// 
			// radioSpecdCoordOrigin
			// 
			this.radioSpecdCoordOrigin.AutoSize = true;
			this.radioSpecdCoordOrigin.Location = new System.Drawing.Point(10, 26);
			this.radioSpecdCoordOrigin.Name = "radioSpecdCoordOrigin";
			this.radioSpecdCoordOrigin.Size = new System.Drawing.Size(14, 13);
			this.radioSpecdCoordOrigin.TabIndex = 12;
			this.radioSpecdCoordOrigin.TabStop = true;
			this.radioSpecdCoordOrigin.UseVisualStyleBackColor = true;
			// 
			// radioSourceCoordOrigin
			// 
			this.radioSourceCoordOrigin.AutoSize = true;
			this.radioSourceCoordOrigin.Location = new System.Drawing.Point(10, 3);
			this.radioSourceCoordOrigin.Name = "radioSourceCoordOrigin";
			this.radioSourceCoordOrigin.Size = new System.Drawing.Size(151, 17);
			this.radioSourceCoordOrigin.TabIndex = 13;
			this.radioSourceCoordOrigin.TabStop = true;
			this.radioSourceCoordOrigin.Text = "Coordinate origin of source";
			this.radioSourceCoordOrigin.UseVisualStyleBackColor = true;
			this.radioSourceCoordOrigin.CheckedChanged += new System.EventHandler(this.radioCoordOrigin_CheckedChanged);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.radioUnitOverHour);
			this.panel1.Controls.Add(this.radioUnitOverSecond);
			this.panel1.Location = new System.Drawing.Point(216, 50);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(133, 26);
			this.panel1.TabIndex = 15;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.panelCoordEdit);
			this.panel2.Controls.Add(this.radioSpecdCoordOrigin);
			this.panel2.Controls.Add(this.radioSourceCoordOrigin);
			this.panel2.Location = new System.Drawing.Point(62, 81);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(469, 46);
			this.panel2.TabIndex = 16;
			// 
			// panelCheckBoxContainer
			// 
			this.panelCheckBoxContainer.Controls.Add(this.checkboxFunction);
			this.panelCheckBoxContainer.Controls.Add(this.checkboxSource);
			this.panelCheckBoxContainer.Location = new System.Drawing.Point(72, 130);
			this.panelCheckBoxContainer.Name = "panelCheckBoxContainer";
			this.panelCheckBoxContainer.Size = new System.Drawing.Size(535, 27);
			this.panelCheckBoxContainer.TabIndex = 18;
			// 
			// checkboxFunction
			// 
			this.checkboxFunction.AutoSize = true;
			this.checkboxFunction.Location = new System.Drawing.Point(66, 7);
			this.checkboxFunction.Name = "checkboxFunction";
			this.checkboxFunction.Size = new System.Drawing.Size(67, 17);
			this.checkboxFunction.TabIndex = 1;
			this.checkboxFunction.Text = "Residual";
			this.checkboxFunction.UseVisualStyleBackColor = true;
			// 
			// checkboxSource
			// 
			this.checkboxSource.AutoSize = true;
			this.checkboxSource.Location = new System.Drawing.Point(0, 7);
			this.checkboxSource.Name = "checkboxSource";
			this.checkboxSource.Size = new System.Drawing.Size(60, 17);
			this.checkboxSource.TabIndex = 0;
			this.checkboxSource.Text = "Source";
			this.checkboxSource.UseVisualStyleBackColor = true;
			// 
			// panelToolBar
			// 
			this.panelToolBar.Location = new System.Drawing.Point(72, 157);
			this.panelToolBar.Name = "panelToolBar";
			this.panelToolBar.Size = new System.Drawing.Size(532, 30);
			this.panelToolBar.TabIndex = 19;
			// 
			// richTextLabel1
			// 
			this.richTextLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.richTextLabel1.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.richTextLabel1.Location = new System.Drawing.Point(17, 82);
			this.richTextLabel1.Name = "richTextLabel1";
			this.richTextLabel1.RTF = "x{\\sub 0}:";
			this.richTextLabel1.Size = new System.Drawing.Size(22, 19);
			this.richTextLabel1.TabIndex = 11;
			this.richTextLabel1.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			// 
			// integralLabel
			// 
			this.integralLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.integralLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.integralLabel.Location = new System.Drawing.Point(6, 4);
			this.integralLabel.Name = "integralLabel";
			this.integralLabel.RTF = "f(x) = s(x) - C - k\\bullet (x-x{\\sub 0})";
			this.integralLabel.Size = new System.Drawing.Size(200, 19);
			this.integralLabel.TabIndex = 7;
			this.integralLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.integralLabel.Click += new System.EventHandler(this.integralLabel_Click);
			// 
			// editSlope
			// 
			this.editSlope.BackColor = System.Drawing.Color.Transparent;
			this.editSlope.DataSetKey = "slope";
			this.editSlope.EditColor = System.Drawing.SystemColors.Window;
			this.editSlope.ExtractValueUnit = false;
			this.editSlope.Format = "#####.";
			this.editSlope.Location = new System.Drawing.Point(72, 52);
			this.editSlope.Name = "editSlope";
			this.editSlope.ReadOnlyDefault = false;
			this.editSlope.Size = new System.Drawing.Size(86, 20);
			this.editSlope.TabIndex = 3;
			this.editSlope.TabStop = false;
			this.editSlope.UsePrefix = true;
			this.editSlope.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// editOffset
			// 
			this.editOffset.BackColor = System.Drawing.Color.Transparent;
			this.editOffset.DataSetKey = "offset";
			this.editOffset.EditColor = System.Drawing.SystemColors.Window;
			this.editOffset.ExtractValueUnit = false;
			this.editOffset.Format = "#####.";
			this.editOffset.Location = new System.Drawing.Point(72, 26);
			this.editOffset.Name = "editOffset";
			this.editOffset.ReadOnlyDefault = false;
			this.editOffset.Size = new System.Drawing.Size(86, 20);
			this.editOffset.TabIndex = 1;
			this.editOffset.TabStop = false;
			this.editOffset.UsePrefix = true;
			this.editOffset.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// plot
			// 
			this.plot.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.plot.AutoScaleX = false;
			this.plot.AutoScaleY = false;
			this.plot.BackColor = System.Drawing.Color.Black;
			this.plot.BoundingRectColor = System.Drawing.Color.White;
			this.plot.HasHorizontalScroller = true;
			this.plot.HasVerticalScroller = true;
			this.plot.Location = new System.Drawing.Point(72, 184);
			this.plot.MajorGridLineColor = System.Drawing.Color.Green;
			this.plot.MajorTickColor = System.Drawing.Color.White;
			this.plot.MinorGridLineColor = System.Drawing.Color.Green;
			this.plot.MinorTickColor = System.Drawing.Color.White;
			this.plot.Name = "plot";
			this.plot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Zoom;
			this.plot.Size = new System.Drawing.Size(538, 258);
			this.plot.TabIndex = 29;
			this.plot.TickTextColor = System.Drawing.Color.White;
			this.plot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.plot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// panelCoordEdit
			// 
			this.panelCoordEdit.Location = new System.Drawing.Point(30, 21);
			this.panelCoordEdit.Name = "panelCoordEdit";
			this.panelCoordEdit.Size = new System.Drawing.Size(296, 23);
			this.panelCoordEdit.TabIndex = 36;
			// 
			// LineOffsetPropertiesControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.plot);
			this.Controls.Add(this.panelToolBar);
			this.Controls.Add(this.panelCheckBoxContainer);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.richTextLabel1);
			this.Controls.Add(this.integralLabel);
			this.Controls.Add(this.editSlope);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.editOffset);
			this.Controls.Add(this.label1);
			this.Name = "LineOffsetPropertiesControl";
			this.Size = new System.Drawing.Size(610, 442);
			this.Load += new System.EventHandler(this.LineOffsetPropertiesControl_Load);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.panelCheckBoxContainer.ResumeLayout(false);
			this.panelCheckBoxContainer.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editOffset;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editSlope;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.RadioButton radioUnitOverHour;
		private System.Windows.Forms.RadioButton radioUnitOverSecond;
		internal GaltaVan.UI.RichTextLabel integralLabel;
		internal GaltaVan.UI.RichTextLabel richTextLabel1;
		private System.Windows.Forms.RadioButton radioSpecdCoordOrigin;
		private System.Windows.Forms.RadioButton radioSourceCoordOrigin;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.Panel panelCheckBoxContainer;
		private System.Windows.Forms.CheckBox checkboxFunction;
		private System.Windows.Forms.CheckBox checkboxSource;
		private System.Windows.Forms.Panel panelToolBar;
		private GaltaVan.UI.Plots.PlotControl plot;
		private System.Windows.Forms.Panel panelCoordEdit;
	}
}
