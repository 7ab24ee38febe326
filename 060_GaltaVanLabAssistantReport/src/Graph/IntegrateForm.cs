/*
 * A fixed tool window of options for an Integrator. A standard panel holds the message, result
 * group, integrals list and Done, Cancel and Settings buttons. A settings panel holds the unit
 * box, positive and negative area colors and checkboxes. The settings panel is shown or hidden by
 * resizing the client area around the two side-by-side panels rather than by visibility. The list,
 * Done and Cancel follow the "Perform multiple integrations" box through updateMultiple. Most
 * controls are internal, so code elsewhere in the assembly can read and set them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Report.Graph
{
	internal class IntegrateForm : System.Windows.Forms.Form
	{
		private bool showingSettings = false;
		internal int alpha = 128;
		private System.ComponentModel.Container components = null;

		internal System.Windows.Forms.GroupBox integralGroup;
		internal GaltaVan.UI.RichTextLabel integralLabel;
		private System.Windows.Forms.Panel stdPanel;
		internal Button settingsButton;
		private GaltaVan.UI.RichTextLabel richTextLabel1;
		private System.Windows.Forms.Panel settingsPanel;
		internal System.Windows.Forms.Button cancelButton;
		internal System.Windows.Forms.Label msgLabel;
		internal CheckBox performMultiple;
		internal CheckBox combineIntegrals;
		internal Button doneButton;
		internal TextBox wantedUnit;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel integralsPanel;
		private System.Windows.Forms.Label label2;
		internal ListBox integralList;
		internal CheckBox addToReport;
		internal ColorPicker positiveColor;
		internal ColorPicker negativeColor;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private Integrator integrator;
		internal GaltaVan.UI.RichTextLabel actualUnit;


		public IntegrateForm(Integrator integrator)
		{
			InitializeComponent();
			// Runs after InitializeComponent, replacing the designer's red and blue with pale
			// tints. The two update calls then size the form and set the multiple-integration
			// controls.
			positiveColor.Color = Color.FromArgb(255, 192, 192);
			negativeColor.Color = Color.FromArgb(192, 192, 255);
			this.integrator = integrator;
			updateSettings();
			updateMultiple();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && ( components != null ))
			{
				components.Dispose();
			}

			base.Dispose( disposing );
		}
        #region Component Designer generated code

        /// <summary>
        /// Setting this re-lays out the form at once.
        /// </summary>
        internal bool ShowSettings {
			get { return showingSettings; }
			set {
				showingSettings = value;
				updateSettings();
			}
		}

		private void updateSettings() {
			if (showingSettings) {
				settingsButton.Text = LabAssistantResources.GetDefaultString("btn_hideSettings");
				stdPanel.Location = new Point(0,0);
				// The settings panel sits right of the standard one: 166 + 177 gives 343 wide, and
				// max(169, 169) gives 169 high. When hidden, the 166-wide client area clips it
				// off.
				settingsPanel.Location = new Point(stdPanel.Width,0);
				ClientSize = new Size(stdPanel.Width + settingsPanel.Width, Math.Max(stdPanel.Height,settingsPanel.Height));
			} else {
				settingsButton.Text = LabAssistantResources.GetDefaultString("btn_showSettings");
				stdPanel.Location = new Point(0,0);
				ClientSize = new Size(stdPanel.Width, stdPanel.Height);
			}
		}

		internal void updateMultiple() {
			bool ck = performMultiple.Checked;
			// All four controls follow the checkbox's current state at the time of the call.
			combineIntegrals.Enabled = ck;
			integralsPanel.Visible = ck;
			doneButton.Visible = ck;
			cancelButton.Visible = ck;
		}


		private void settingsButton_click(object source, System.EventArgs e) {
			// Toggles the field directly and relays out, the same as flipping ShowSettings.
			showingSettings = !showingSettings;
			updateSettings();
		}

		private void listBox1_selectedIndexChanged(object source, System.EventArgs e) {
		}

		private void label3_click(object source, System.EventArgs e) {
		}

        private void InitializeComponent()
        {
            this.integralGroup = new System.Windows.Forms.GroupBox();
            this.integralLabel = new RichTextLabel();
            this.stdPanel = new System.Windows.Forms.Panel();
            this.integralsPanel = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.integralList = new System.Windows.Forms.ListBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.doneButton = new System.Windows.Forms.Button();
            this.settingsButton = new Button();
            this.msgLabel = new System.Windows.Forms.Label();
            this.richTextLabel1 = new RichTextLabel();
            this.settingsPanel = new System.Windows.Forms.Panel();
            this.actualUnit = new RichTextLabel();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.negativeColor = new ColorPicker();
            this.positiveColor = new ColorPicker();
            this.addToReport = new CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.wantedUnit = new TextBox();
            this.performMultiple = new CheckBox();
            this.combineIntegrals = new CheckBox();
            this.integralGroup.SuspendLayout();
            this.stdPanel.SuspendLayout();
            this.integralsPanel.SuspendLayout();
            this.settingsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // integralGroup
            // 
            this.integralGroup.Controls.AddRange(new System.Windows.Forms.Control[] {this.integralLabel});
            this.integralGroup.Location = new System.Drawing.Point(8, 6);
            this.integralGroup.Name = "integralGroup";
            this.integralGroup.Size = new System.Drawing.Size(152, 58);
            this.integralGroup.TabIndex = 1;
            this.integralGroup.TabStop = false;
            this.integralGroup.Text = "Integral";
            this.integralGroup.Visible = false;
            // 
            // integralLabel
            // 
            this.integralLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.integralLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Hide;
            this.integralLabel.Location = new System.Drawing.Point(14, 26);
            this.integralLabel.Name = "integralLabel";
            this.integralLabel.Size = new System.Drawing.Size(116, 23);
            this.integralLabel.TabIndex = 0;
            this.integralLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Hide;
            // 
            // stdPanel
            // 
            this.stdPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                        this.integralsPanel,
                                                                                        this.cancelButton,
                                                                                        this.doneButton,
                                                                                        this.settingsButton,
                                                                                        this.integralGroup,
                                                                                        this.msgLabel});
            this.stdPanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.stdPanel.Name = "stdPanel";
            this.stdPanel.Size = new System.Drawing.Size(166, 169);
            this.stdPanel.TabIndex = 1;
            this.stdPanel.Text = "panel1";
            // 
            // integralsPanel
            // 
            this.integralsPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                         this.label2,
                                                                                         this.integralList});
            this.integralsPanel.Location = new System.Drawing.Point(4, 74);
            this.integralsPanel.Name = "integralsPanel";
            this.integralsPanel.Size = new System.Drawing.Size(90, 92);
            this.integralsPanel.TabIndex = 3;
            this.integralsPanel.Text = "panel1";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(6, 4);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 16);
            this.label2.TabIndex = 0;
            this.label2.Text = "Integrals";
            // 
            // integralList
            // 
            this.integralList.Location = new System.Drawing.Point(4, 20);
            this.integralList.Name = "integralList";
            this.integralList.Size = new System.Drawing.Size(82, 69);
            this.integralList.TabIndex = 1;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(96, 116);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(66, 23);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "Cancel";
            // 
            // doneButton
            // 
            this.doneButton.Location = new System.Drawing.Point(96, 92);
            this.doneButton.Name = "doneButton";
            this.doneButton.Size = new System.Drawing.Size(66, 23);
            this.doneButton.TabIndex = 4;
            this.doneButton.Text = "Done";
            // 
            // settingsButton
            // 
            this.settingsButton.Location = new System.Drawing.Point(96, 140);
            this.settingsButton.Name = "settingsButton";
            this.settingsButton.Size = new System.Drawing.Size(66, 23);
            this.settingsButton.TabIndex = 0;
            this.settingsButton.Text = "Settings >>";
            this.settingsButton.Click += new System.EventHandler(this.settingsButton_click);
            // 
            // msgLabel
            // 
            this.msgLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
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
            this.settingsPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                         this.actualUnit,
                                                                                         this.label5,
                                                                                         this.label4,
                                                                                         this.negativeColor,
                                                                                         this.positiveColor,
                                                                                         this.addToReport,
                                                                                         this.label1,
                                                                                         this.wantedUnit,
                                                                                         this.performMultiple,
                                                                                         this.combineIntegrals});
            this.settingsPanel.Location = new System.Drawing.Point(167, 0);
            this.settingsPanel.Name = "settingsPanel";
            this.settingsPanel.Size = new System.Drawing.Size(177, 169);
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
            this.negativeColor.BorderStyle = GaltaVan.UI.ControlBorderStyle.Fixed3D;
            this.negativeColor.Color = System.Drawing.Color.Blue;
            this.negativeColor.Location = new System.Drawing.Point(112, 58);
            this.negativeColor.Name = "negativeColor";
            this.negativeColor.Size = new System.Drawing.Size(52, 21);
            this.negativeColor.TabIndex = 6;
            // 
            // positiveColor
            // 
            this.positiveColor.BackColor = System.Drawing.SystemColors.Window;
            this.positiveColor.BorderStyle = GaltaVan.UI.ControlBorderStyle.Fixed3D;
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
            this.addToReport.Text = "Add integral(s) to report";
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
            // performMultiple
            // 
            this.performMultiple.Location = new System.Drawing.Point(6, 114);
            this.performMultiple.Name = "performMultiple";
            this.performMultiple.Size = new System.Drawing.Size(168, 23);
            this.performMultiple.TabIndex = 1;
            this.performMultiple.Text = "Perform multiple integrations";
            // 
            // combineIntegrals
            // 
            this.combineIntegrals.Enabled = false;
            this.combineIntegrals.Location = new System.Drawing.Point(6, 134);
            this.combineIntegrals.Name = "combineIntegrals";
            this.combineIntegrals.Size = new System.Drawing.Size(138, 23);
            this.combineIntegrals.TabIndex = 0;
            this.combineIntegrals.Text = "Combine integrals";
            // 
            // IntegrateForm
            // 
            this.AcceptButton = this.doneButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(344, 169);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.settingsPanel,
                                                                          this.stdPanel,
                                                                          this.richTextLabel1});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IntegrateForm";
            this.ShowInTaskbar = false;
            this.Text = "Integrate";
            this.integralGroup.ResumeLayout(false);
            this.stdPanel.ResumeLayout(false);
            this.integralsPanel.ResumeLayout(false);
            this.settingsPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
