/*
 * Modal dialog, built on DialogForm with its OK button relabelled "Start", that collects three
 * reference resistances in ohms (A, B and X) for a heater A/D calibration. Each edit starts at 50,
 * and internal properties let callers read the entered values.
 */
using System.ComponentModel;
using System.Drawing;

using System.Windows.Forms;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Summary description for HeaterADCalibrationForm.
	/// </summary>
	public class HeaterADCalibrationForm : DialogForm
	{
        private RichTextLabel richTextLabel1;
        private Label label1;
        private FormattedEdit editRefResA;
        private RichTextLabel richTextLabel2;
        private RichTextLabel richTextLabel3;
        private FormattedEdit editRefResB;
        private FormattedEdit editRefResX;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public HeaterADCalibrationForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            // Defaults are set after InitializeComponent, because the edit controls exist only
            // once it has run.
            editRefResA.Value = 50.0;
            editRefResB.Value = 50.0;
            editRefResX.Value = 50.0;
		}

        /// <summary>
        /// Returns the edit's current value directly, with no range check, as do RefResB and
        /// RefResX.
        /// </summary>
        internal double RefResA
        {
            get
            {
                return editRefResA.Value;
            }
        }

        internal double RefResB
        {
            get
            {
                return editRefResB.Value;
            }
        }

        internal double RefResX
        {
            get
            {
                return editRefResX.Value;
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are released only on explicit disposal; base disposal runs in
			// both cases.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.editRefResA = new GaltaVan.UI.FormattedEdit();
            this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
            this.label1 = new System.Windows.Forms.Label();
            this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
            this.editRefResB = new GaltaVan.UI.FormattedEdit();
            this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
            this.editRefResX = new GaltaVan.UI.FormattedEdit();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(244, 172);
            this.okButton.Name = "okButton";
            this.okButton.Text = "Start";
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(324, 172);
            this.cancelButton.Name = "cancelButton";
            // 
            // editRefResA
            // 
            this.editRefResA.Format = "######.";
            this.editRefResA.Location = new System.Drawing.Point(66, 58);
            this.editRefResA.Name = "editRefResA";
            this.editRefResA.Size = new System.Drawing.Size(58, 20);
            this.editRefResA.TabIndex = 2;
            this.editRefResA.UsePrefix = true;
            this.editRefResA.WantedUnit = "ohm";
            // 
            // richTextLabel1
            // 
            this.richTextLabel1.Location = new System.Drawing.Point(20, 60);
            this.richTextLabel1.Name = "richTextLabel1";
            this.richTextLabel1.RTF = "R{\\sub A}:";
            this.richTextLabel1.Size = new System.Drawing.Size(28, 14);
            this.richTextLabel1.TabIndex = 4;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(390, 30);
            this.label1.TabIndex = 5;
            this.label1.Text = "Make sure an HP34401A multimeter is connected according to the manual, enter ref" +
                "erence resistances and press start.";
            // 
            // richTextLabel2
            // 
            this.richTextLabel2.Location = new System.Drawing.Point(20, 86);
            this.richTextLabel2.Name = "richTextLabel2";
            this.richTextLabel2.RTF = "R{\\sub B}:";
            this.richTextLabel2.Size = new System.Drawing.Size(28, 14);
            this.richTextLabel2.TabIndex = 7;
            // 
            // editRefResB
            // 
            this.editRefResB.Format = "######.";
            this.editRefResB.Location = new System.Drawing.Point(66, 84);
            this.editRefResB.Name = "editRefResB";
            this.editRefResB.ParsePrefix = false;
            this.editRefResB.Size = new System.Drawing.Size(58, 20);
            this.editRefResB.TabIndex = 6;
            this.editRefResB.WantedUnit = "ohm";
            // 
            // richTextLabel3
            // 
            this.richTextLabel3.Location = new System.Drawing.Point(20, 112);
            this.richTextLabel3.Name = "richTextLabel3";
            this.richTextLabel3.RTF = "R{\\sub X}:";
            this.richTextLabel3.Size = new System.Drawing.Size(28, 14);
            this.richTextLabel3.TabIndex = 9;
            // 
            // editRefResX
            // 
            this.editRefResX.Format = "######.";
            this.editRefResX.Location = new System.Drawing.Point(66, 110);
            this.editRefResX.Name = "editRefResX";
            this.editRefResX.ParsePrefix = false;
            this.editRefResX.Size = new System.Drawing.Size(58, 20);
            this.editRefResX.TabIndex = 8;
            this.editRefResX.WantedUnit = "ohm";
            // 
            // HeaterADCalibrationForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(410, 204);
            this.Controls.Add(this.richTextLabel3);
            this.Controls.Add(this.editRefResX);
            this.Controls.Add(this.richTextLabel2);
            this.Controls.Add(this.editRefResB);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.richTextLabel1);
            this.Controls.Add(this.editRefResA);
            this.Name = "HeaterADCalibrationForm";
            this.Text = "HeaterADCalibrationForm";
            this.Controls.SetChildIndex(this.editRefResA, 0);
            this.Controls.SetChildIndex(this.richTextLabel1, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.okButton, 0);
            this.Controls.SetChildIndex(this.cancelButton, 0);
            this.Controls.SetChildIndex(this.editRefResB, 0);
            this.Controls.SetChildIndex(this.richTextLabel2, 0);
            this.Controls.SetChildIndex(this.editRefResX, 0);
            this.Controls.SetChildIndex(this.richTextLabel3, 0);
            this.ResumeLayout(false);

        }
		#endregion
	}
}
