namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
    partial class PeltierOutputOffsetCalibrationForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pageMeasurementSelection = new GaltaVan.LabAssistant.UI.WizardPage();
            this.radioAmpere = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.radioVolt = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.pageU0 = new GaltaVan.LabAssistant.UI.WizardPage();
            this.richTextLabel1 = new GaltaVan.UI.RichTextLabel();
            this.editU0 = new GaltaVan.UI.FormattedEdit();
            this.label3 = new System.Windows.Forms.Label();
            this.pageU1 = new GaltaVan.LabAssistant.UI.WizardPage();
            this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
            this.editU1 = new GaltaVan.UI.FormattedEdit();
            this.label4 = new System.Windows.Forms.Label();
            this.pageI0 = new GaltaVan.LabAssistant.UI.WizardPage();
            this.richTextLabel3 = new GaltaVan.UI.RichTextLabel();
            this.editI0 = new GaltaVan.UI.FormattedEdit();
            this.label5 = new System.Windows.Forms.Label();
            this.pageI1 = new GaltaVan.LabAssistant.UI.WizardPage();
            this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
            this.editI1 = new GaltaVan.UI.FormattedEdit();
            this.label6 = new System.Windows.Forms.Label();
            this.timerOutputSetter = new System.Windows.Forms.Timer(this.components);
            this.pageMeasurementSelection.SuspendLayout();
            this.pageU0.SuspendLayout();
            this.pageU1.SuspendLayout();
            this.pageI0.SuspendLayout();
            this.pageI1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pageMeasurementSelection
            // 
            this.pageMeasurementSelection.Controls.Add(this.radioAmpere);
            this.pageMeasurementSelection.Controls.Add(this.label1);
            this.pageMeasurementSelection.Controls.Add(this.radioVolt);
            this.pageMeasurementSelection.Controls.Add(this.label2);
            this.pageMeasurementSelection.Location = new System.Drawing.Point(0, 0);
            this.pageMeasurementSelection.Name = "pageMeasurementSelection";
            this.pageMeasurementSelection.Size = new System.Drawing.Size(492, 242);
            this.pageMeasurementSelection.TabIndex = 4;
            this.pageMeasurementSelection.Visible = false;
            // 
            // radioAmpere
            // 
            this.radioAmpere.AutoSize = true;
            this.radioAmpere.Location = new System.Drawing.Point(26, 89);
            this.radioAmpere.Name = "radioAmpere";
            this.radioAmpere.Size = new System.Drawing.Size(432, 17);
            this.radioAmpere.TabIndex = 11;
            this.radioAmpere.TabStop = true;
            this.radioAmpere.Text = "The multimeter is connected to the current regulator box and is set to measure amp" +
                "ere.";
            this.radioAmpere.UseVisualStyleBackColor = true;
            this.radioAmpere.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(461, 30);
            this.label1.TabIndex = 8;
            this.label1.Text = "The purpose of this wizard is to aid calculating the value \"Output I-offset\" and op" +
                "tionally the value \"DA I-span\". ";
            // 
            // radioVolt
            // 
            this.radioVolt.AutoSize = true;
            this.radioVolt.Location = new System.Drawing.Point(26, 66);
            this.radioVolt.Name = "radioVolt";
            this.radioVolt.Size = new System.Drawing.Size(365, 17);
            this.radioVolt.TabIndex = 10;
            this.radioVolt.TabStop = true;
            this.radioVolt.Text = "The multimeter is connected to the DA output and is set to measure volt.";
            this.radioVolt.UseVisualStyleBackColor = true;
            this.radioVolt.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 50);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(274, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "First you should specify how the multimeter is connected.";
            // 
            // pageU0
            // 
            this.pageU0.Controls.Add(this.richTextLabel1);
            this.pageU0.Controls.Add(this.editU0);
            this.pageU0.Controls.Add(this.label3);
            this.pageU0.Location = new System.Drawing.Point(0, 0);
            this.pageU0.Name = "pageU0";
            this.pageU0.Size = new System.Drawing.Size(492, 242);
            this.pageU0.TabIndex = 5;
            this.pageU0.Visible = false;
            // 
            // richTextLabel1
            // 
            this.richTextLabel1.Location = new System.Drawing.Point(30, 45);
            this.richTextLabel1.Name = "richTextLabel1";
            this.richTextLabel1.RTF = "U{\\sub 0}:";
            this.richTextLabel1.Size = new System.Drawing.Size(28, 14);
            this.richTextLabel1.TabIndex = 6;
            // 
            // editU0
            // 
            this.editU0.BackColor = System.Drawing.Color.Transparent;
            this.editU0.DefaultPrefix = "m";
            this.editU0.EditColor = System.Drawing.SystemColors.Window;
            this.editU0.Format = "#.###";
            this.editU0.Location = new System.Drawing.Point(76, 43);
            this.editU0.Name = "editU0";
            this.editU0.Size = new System.Drawing.Size(58, 20);
            this.editU0.TabIndex = 5;
            this.editU0.UsePrefix = true;
            this.editU0.WantedUnit = "V";
            this.editU0.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(468, 31);
            this.label3.TabIndex = 0;
            this.label3.Text = "Note the current multimeter readout and enter it. Note that digits down to about " +
                "0.1mV may affect the quality of the regulation.";
            // 
            // pageU1
            // 
            this.pageU1.Controls.Add(this.richTextLabel2);
            this.pageU1.Controls.Add(this.editU1);
            this.pageU1.Controls.Add(this.label4);
            this.pageU1.Location = new System.Drawing.Point(0, 0);
            this.pageU1.Name = "pageU1";
            this.pageU1.Size = new System.Drawing.Size(492, 242);
            this.pageU1.TabIndex = 6;
            this.pageU1.Visible = false;
            // 
            // richTextLabel2
            // 
            this.richTextLabel2.Location = new System.Drawing.Point(30, 45);
            this.richTextLabel2.Name = "richTextLabel2";
            this.richTextLabel2.RTF = "U{\\sub 1}:";
            this.richTextLabel2.Size = new System.Drawing.Size(28, 14);
            this.richTextLabel2.TabIndex = 9;
            // 
            // editU1
            // 
            this.editU1.BackColor = System.Drawing.Color.Transparent;
            this.editU1.EditColor = System.Drawing.SystemColors.Window;
            this.editU1.Format = "#.###";
            this.editU1.Location = new System.Drawing.Point(76, 43);
            this.editU1.Name = "editU1";
            this.editU1.Size = new System.Drawing.Size(58, 20);
            this.editU1.TabIndex = 8;
            this.editU1.UsePrefix = true;
            this.editU1.WantedUnit = "V";
            this.editU1.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(468, 31);
            this.label4.TabIndex = 7;
            this.label4.Text = "Note the current multimeter readout and enter it.";
            // 
            // pageI0
            // 
            this.pageI0.Controls.Add(this.richTextLabel3);
            this.pageI0.Controls.Add(this.editI0);
            this.pageI0.Controls.Add(this.label5);
            this.pageI0.Location = new System.Drawing.Point(0, 0);
            this.pageI0.Name = "pageI0";
            this.pageI0.Size = new System.Drawing.Size(492, 242);
            this.pageI0.TabIndex = 7;
            this.pageI0.Visible = false;
            // 
            // richTextLabel3
            // 
            this.richTextLabel3.Location = new System.Drawing.Point(30, 45);
            this.richTextLabel3.Name = "richTextLabel3";
            this.richTextLabel3.RTF = "I{\\sub 0}:";
            this.richTextLabel3.Size = new System.Drawing.Size(28, 14);
            this.richTextLabel3.TabIndex = 9;
            // 
            // editI0
            // 
            this.editI0.BackColor = System.Drawing.Color.Transparent;
            this.editI0.DefaultPrefix = "m";
            this.editI0.EditColor = System.Drawing.SystemColors.Window;
            this.editI0.Format = "#.###";
            this.editI0.Location = new System.Drawing.Point(76, 43);
            this.editI0.Name = "editI0";
            this.editI0.Size = new System.Drawing.Size(58, 20);
            this.editI0.TabIndex = 8;
            this.editI0.UsePrefix = true;
            this.editI0.WantedUnit = "A";
            this.editI0.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(12, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(468, 31);
            this.label5.TabIndex = 7;
            this.label5.Text = "Note the current multimeter readout and enter it. Note that digits down to about " +
                "0.1mV may affect the quality of the regulation.";
            // 
            // pageI1
            // 
            this.pageI1.Controls.Add(this.richTextLabel4);
            this.pageI1.Controls.Add(this.editI1);
            this.pageI1.Controls.Add(this.label6);
            this.pageI1.Location = new System.Drawing.Point(0, 0);
            this.pageI1.Name = "pageI1";
            this.pageI1.Size = new System.Drawing.Size(492, 242);
            this.pageI1.TabIndex = 8;
            this.pageI1.Visible = false;
            // 
            // richTextLabel4
            // 
            this.richTextLabel4.Location = new System.Drawing.Point(30, 45);
            this.richTextLabel4.Name = "richTextLabel4";
            this.richTextLabel4.RTF = "I{\\sub 1}:";
            this.richTextLabel4.Size = new System.Drawing.Size(28, 14);
            this.richTextLabel4.TabIndex = 12;
            // 
            // editI1
            // 
            this.editI1.BackColor = System.Drawing.Color.Transparent;
            this.editI1.DefaultPrefix = "m";
            this.editI1.EditColor = System.Drawing.SystemColors.Window;
            this.editI1.Format = "#.###";
            this.editI1.Location = new System.Drawing.Point(76, 43);
            this.editI1.Name = "editI1";
            this.editI1.Size = new System.Drawing.Size(58, 20);
            this.editI1.TabIndex = 11;
            this.editI1.UsePrefix = true;
            this.editI1.WantedUnit = "A";
            this.editI1.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(12, 9);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(468, 31);
            this.label6.TabIndex = 10;
            this.label6.Text = "Note the current multimeter readout and enter it.";
            // 
            // timerOutputSetter
            // 
            this.timerOutputSetter.Interval = 1000;
            this.timerOutputSetter.Tick += new System.EventHandler(this.timerOutputSetter_Tick);
            // 
            // PeltierOutputOffsetCalibrationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 282);
            this.Controls.Add(this.pageMeasurementSelection);
            this.Controls.Add(this.pageU0);
            this.Controls.Add(this.pageU1);
            this.Controls.Add(this.pageI0);
            this.Controls.Add(this.pageI1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PeltierOutputOffsetCalibrationForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Calibrate Output I-offset";
            this.Controls.SetChildIndex(this.pageI1, 0);
            this.Controls.SetChildIndex(this.pageI0, 0);
            this.Controls.SetChildIndex(this.pageU1, 0);
            this.Controls.SetChildIndex(this.pageU0, 0);
            this.Controls.SetChildIndex(this.pageMeasurementSelection, 0);
            this.pageMeasurementSelection.ResumeLayout(false);
            this.pageMeasurementSelection.PerformLayout();
            this.pageU0.ResumeLayout(false);
            this.pageU1.ResumeLayout(false);
            this.pageI0.ResumeLayout(false);
            this.pageI1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private GaltaVan.LabAssistant.UI.WizardPage pageMeasurementSelection;
        private System.Windows.Forms.RadioButton radioAmpere;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioVolt;
        private System.Windows.Forms.Label label2;
        private GaltaVan.LabAssistant.UI.WizardPage pageU0;
        private GaltaVan.LabAssistant.UI.WizardPage pageU1;
        private System.Windows.Forms.Label label3;
        private GaltaVan.LabAssistant.UI.WizardPage pageI0;
        private GaltaVan.LabAssistant.UI.WizardPage pageI1;
        private GaltaVan.UI.RichTextLabel richTextLabel1;
        private GaltaVan.UI.FormattedEdit editU0;
        private GaltaVan.UI.RichTextLabel richTextLabel2;
        private GaltaVan.UI.FormattedEdit editU1;
        private System.Windows.Forms.Label label4;
        private GaltaVan.UI.RichTextLabel richTextLabel3;
        private GaltaVan.UI.FormattedEdit editI0;
        private System.Windows.Forms.Label label5;
        private GaltaVan.UI.RichTextLabel richTextLabel4;
        private GaltaVan.UI.FormattedEdit editI1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Timer timerOutputSetter;
    }
}
