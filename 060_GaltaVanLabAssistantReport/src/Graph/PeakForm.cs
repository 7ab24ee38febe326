/*
 * Shows a fixed tool window for peak analysis: a main panel with a peak text area, a message label
 * and a settings button, and a settings panel beside it with an integral unit box, positive and
 * negative area colour pickers and an add-to-report checkbox. Callers reach these controls through
 * the internal fields. The settings panel is shown or hidden by resizing the client area; it is
 * never removed. Both the button and the ShowSettings property flip one flag and re-run
 * updateSettings.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Documents;

using GaltaVan.DataSets;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsCommon;

namespace GaltaVan.LabAssistant.Report.Graph
{
	internal class PeakForm : System.Windows.Forms.Form
	{
		internal int alpha = 128;
		private bool showingSettings = false;
		private PeakReportMode peakMode;
		
		internal RichTextLabel peakLabel;
	    /// <summary>
	    /// Required designer variable.
	    /// </summary>
	    private System.ComponentModel.Container components = null;
		internal System.Windows.Forms.GroupBox integralGroup;
		private System.Windows.Forms.Panel stdPanel;
		internal System.Windows.Forms.Button settingsButton;
		private RichTextLabel richTextLabel1;
		private System.Windows.Forms.Panel settingsPanel;
		internal System.Windows.Forms.Label msgLabel;
		internal System.Windows.Forms.TextBox wantedUnit;
		private System.Windows.Forms.Label label1;
		internal System.Windows.Forms.CheckBox addToReport;
		internal GaltaVan.UI.ColorPicker positiveColor;
		internal GaltaVan.UI.ColorPicker negativeColor;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		internal RichTextLabel actualUnit;

		public PeakForm(PeakReportMode peakMode)
		{
			// Must run first, because updateSettings reads the panel sizes and sets the button
			// text.
			InitializeComponent();

            // Replaces the designer's pure red and blue with lighter shades.
            this.positiveColor.Color = Color.FromArgb(255, 192, 192);
            this.negativeColor.Color = Color.FromArgb(192, 192, 255);

            this.peakMode = peakMode;
			// The flag starts false, so the window shrinks from the designer's 404 by 256 to the
			// main panel's 228 by 256.
			updateSettings();
		}


	    /// <summary>
	    /// Clean up any resources being used.
	    /// </summary>
	    protected override void Dispose( bool disposing )
	    {
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
	        base.Dispose( disposing );
	    }

		internal bool ShowSettings 
		{
			get
			{
				return showingSettings;
			}
			set
			{
				showingSettings = value;
				// Setting the property re-lays out the window at once.
				updateSettings();
			}
		}

		private void updateSettings() 
		{
			if (showingSettings) 
			{
				settingsButton.Text = LabAssistantResources.GetDefaultString("btn_hideSettings");
				stdPanel.Location = new Point(0,0);
				// Places the settings panel flush at x = 228, so the width becomes 228 + 178 = 406
				// and the height max(256, 256) = 256.
				settingsPanel.Location = new Point(this.stdPanel.Width, 0);
				ClientSize	= new Size(this.stdPanel.Width + this.settingsPanel.Width, 
					System.Math.Max(this.stdPanel.Height, this.settingsPanel.Height));
			}
			else 
			{
				settingsButton.Text = LabAssistantResources.GetDefaultString("btn_showSettings");
				stdPanel.Location = new Point(0,0);
				// The settings panel stays in place and is only clipped past the right edge.
				ClientSize	= new Size(this.stdPanel.Width, 
					this.stdPanel.Height);
			}
		}

		private void settingsButton_click(object source, EventArgs e) 
		{
			showingSettings = !showingSettings;
			updateSettings();
		}

		private void listBox1_selectedIndexChanged(object source, System.EventArgs e)
		{
		}

        private void label3_click(object source, System.EventArgs e)
        {

        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.integralGroup = new System.Windows.Forms.GroupBox();
			this.peakLabel = new GaltaVan.UI.RichTextLabel();
			this.stdPanel = new System.Windows.Forms.Panel();
			this.settingsButton = new System.Windows.Forms.Button();
			this.msgLabel = new System.Windows.Forms.Label();
			this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
			this.settingsPanel = new System.Windows.Forms.Panel();
			this.actualUnit = new GaltaVan.UI.RichTextLabel();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.negativeColor = new GaltaVan.UI.ColorPicker();
			this.positiveColor = new GaltaVan.UI.ColorPicker();
			this.addToReport = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.wantedUnit = new System.Windows.Forms.TextBox();
			this.integralGroup.SuspendLayout();
			this.stdPanel.SuspendLayout();
			this.settingsPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// integralGroup
			// 
			this.integralGroup.Controls.Add(this.peakLabel);
			this.integralGroup.Location = new System.Drawing.Point(8, 6);
			this.integralGroup.Name = "integralGroup";
			this.integralGroup.Size = new System.Drawing.Size(212, 214);
			this.integralGroup.TabIndex = 1;
			this.integralGroup.TabStop = false;
			this.integralGroup.Text = "Peak";
			this.integralGroup.Visible = false;
			// 
			// peakLabel
			// 
			this.peakLabel.Font = new System.Drawing.Font("Times New Roman", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.peakLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.peakLabel.Location = new System.Drawing.Point(12, 20);
			this.peakLabel.Name = "peakLabel";
			this.peakLabel.Size = new System.Drawing.Size(186, 180);
			this.peakLabel.TabIndex = 0;
			this.peakLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			// 
			// stdPanel
			// 
			this.stdPanel.Controls.Add(this.settingsButton);
			this.stdPanel.Controls.Add(this.integralGroup);
			this.stdPanel.Controls.Add(this.msgLabel);
			this.stdPanel.Location = new System.Drawing.Point(0, 0);
			this.stdPanel.Name = "stdPanel";
			this.stdPanel.Size = new System.Drawing.Size(228, 256);
			this.stdPanel.TabIndex = 1;
			this.stdPanel.Text = "panel1";
			// 
			// settingsButton
			// 
			this.settingsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.settingsButton.Location = new System.Drawing.Point(154, 226);
			this.settingsButton.Name = "settingsButton";
			this.settingsButton.Size = new System.Drawing.Size(66, 23);
			this.settingsButton.TabIndex = 0;
			this.settingsButton.Text = "Settings >>";
			this.settingsButton.Click += new System.EventHandler(this.settingsButton_click);
			// 
			// msgLabel
			// 
			this.msgLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.msgLabel.Location = new System.Drawing.Point(12, 10);
			this.msgLabel.Name = "msgLabel";
			this.msgLabel.Size = new System.Drawing.Size(146, 46);
			this.msgLabel.TabIndex = 2;
			this.msgLabel.Text = "Choose curve to integrate";
			this.msgLabel.Visible = false;
			// 
			// richTextLabel1
			// 
			this.richTextLabel1.Location = new System.Drawing.Point(14, 60);
			this.richTextLabel1.Name = "richTextLabel1";
			this.richTextLabel1.RTF = null;
			this.richTextLabel1.Size = new System.Drawing.Size(76, 16);
			this.richTextLabel1.TabIndex = 0;
			// 
			// settingsPanel
			// 
			this.settingsPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.settingsPanel.Controls.Add(this.actualUnit);
			this.settingsPanel.Controls.Add(this.label5);
			this.settingsPanel.Controls.Add(this.label4);
			this.settingsPanel.Controls.Add(this.negativeColor);
			this.settingsPanel.Controls.Add(this.positiveColor);
			this.settingsPanel.Controls.Add(this.addToReport);
			this.settingsPanel.Controls.Add(this.label1);
			this.settingsPanel.Controls.Add(this.wantedUnit);
			this.settingsPanel.Location = new System.Drawing.Point(226, 0);
			this.settingsPanel.Name = "settingsPanel";
			this.settingsPanel.Size = new System.Drawing.Size(178, 256);
			this.settingsPanel.TabIndex = 2;
			this.settingsPanel.Text = "panel1";
			// 
			// actualUnit
			// 
			this.actualUnit.Location = new System.Drawing.Point(124, 12);
			this.actualUnit.Name = "actualUnit";
			this.actualUnit.RTF = null;
			this.actualUnit.Size = new System.Drawing.Size(40, 16);
			this.actualUnit.TabIndex = 9;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(6, 60);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(106, 16);
			this.label5.TabIndex = 7;
			this.label5.Text = "Negative area color:";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(6, 40);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 8;
			this.label4.Text = "Positive area color:";
			// 
			// negativeColor
			// 
			this.negativeColor.BackColor = System.Drawing.SystemColors.Window;
			this.negativeColor.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.negativeColor.Color = System.Drawing.Color.Blue;
			this.negativeColor.Location = new System.Drawing.Point(112, 58);
			this.negativeColor.Name = "negativeColor";
			this.negativeColor.Size = new System.Drawing.Size(52, 21);
			this.negativeColor.TabIndex = 6;
			// 
			// positiveColor
			// 
			this.positiveColor.BackColor = System.Drawing.SystemColors.Window;
			this.positiveColor.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.positiveColor.Color = System.Drawing.Color.Red;
			this.positiveColor.Location = new System.Drawing.Point(112, 36);
			this.positiveColor.Name = "positiveColor";
			this.positiveColor.Size = new System.Drawing.Size(52, 21);
			this.positiveColor.TabIndex = 5;
			// 
			// addToReport
			// 
			this.addToReport.Checked = true;
			this.addToReport.CheckState = System.Windows.Forms.CheckState.Checked;
			this.addToReport.Location = new System.Drawing.Point(6, 94);
			this.addToReport.Name = "addToReport";
			this.addToReport.Size = new System.Drawing.Size(144, 23);
			this.addToReport.TabIndex = 3;
			this.addToReport.Text = "Add analysis to report";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(6, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(66, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "Integral unit:";
			// 
			// wantedUnit
			// 
			this.wantedUnit.Location = new System.Drawing.Point(74, 10);
			this.wantedUnit.Name = "wantedUnit";
			this.wantedUnit.Size = new System.Drawing.Size(44, 20);
			this.wantedUnit.TabIndex = 2;
			this.wantedUnit.Text = "";
			// 
			// PeakForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(404, 256);
			this.Controls.Add(this.settingsPanel);
			this.Controls.Add(this.stdPanel);
			this.Controls.Add(this.richTextLabel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.HelpButton = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PeakForm";
			this.ShowInTaskbar = false;
			this.Text = "Analyse peak";
			this.integralGroup.ResumeLayout(false);
			this.stdPanel.ResumeLayout(false);
			this.settingsPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
