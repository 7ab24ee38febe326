namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence {
	/// <summary>
	/// Summary description for ScanToTemperatureControl.
	/// </summary>
	public partial class ScanToTemperatureRelativeControl {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editTemperature;
		private GaltaVan.LabAssistant.UI.SubscriberRadioButton radioDuration;
		private GaltaVan.LabAssistant.UI.SubscriberRadioButton radioRate;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editDuration;
		private GaltaVan.LabAssistant.UI.SubscriberEdit editRate;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.label1 = new System.Windows.Forms.Label();
			this.editTemperature = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.radioDuration = new GaltaVan.LabAssistant.UI.SubscriberRadioButton();
			this.radioRate = new GaltaVan.LabAssistant.UI.SubscriberRadioButton();
			this.editDuration = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.editRate = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(3, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(94, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Delta temperature:";
			// 
			// editTemperature
			// 
			this.editTemperature.BackColor = System.Drawing.Color.Transparent;
			this.editTemperature.DataSetKey = "deltaTemperature";
			this.editTemperature.EditColor = System.Drawing.SystemColors.Window;
			this.editTemperature.Format = "###.";
			this.editTemperature.Location = new System.Drawing.Point(101, 8);
			this.editTemperature.Name = "editTemperature";
			this.editTemperature.ReadOnlyDefault = false;
			this.editTemperature.Size = new System.Drawing.Size(70, 20);
			this.editTemperature.TabIndex = 1;
			this.editTemperature.TabStop = false;
			this.editTemperature.UsePrefix = true;
			this.editTemperature.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Set;
			// 
			// radioDuration
			// 
			this.radioDuration.AutoSize = true;
			this.radioDuration.DataSetKey = "definingScanParameter";
			this.radioDuration.Location = new System.Drawing.Point(6, 36);
			this.radioDuration.Name = "radioDuration";
			this.radioDuration.ReadOnlyDefault = false;
			this.radioDuration.Size = new System.Drawing.Size(68, 17);
			this.radioDuration.TabIndex = 3;
			this.radioDuration.TabStop = true;
			this.radioDuration.Text = "Duration:";
			this.radioDuration.UseVisualStyleBackColor = true;
			this.radioDuration.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Set;
			this.radioDuration.CheckedChanged += new System.EventHandler(this.radioDuration_CheckedChanged);
			// 
			// radioRate
			// 
			this.radioRate.AutoSize = true;
			this.radioRate.DataSetKey = "definingScanParameter";
			this.radioRate.Location = new System.Drawing.Point(6, 62);
			this.radioRate.Name = "radioRate";
			this.radioRate.ReadOnlyDefault = false;
			this.radioRate.Size = new System.Drawing.Size(51, 17);
			this.radioRate.TabIndex = 4;
			this.radioRate.TabStop = true;
			this.radioRate.Text = "Rate:";
			this.radioRate.UseVisualStyleBackColor = true;
			this.radioRate.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Set;
			this.radioRate.CheckedChanged += new System.EventHandler(this.radioRate_CheckedChanged);
			// 
			// editDuration
			// 
			this.editDuration.BackColor = System.Drawing.Color.Transparent;
			this.editDuration.DataSetKey = "duration";
			this.editDuration.EditColor = System.Drawing.SystemColors.Window;
			this.editDuration.Format = "##d##h00m##s";
			this.editDuration.Location = new System.Drawing.Point(101, 34);
			this.editDuration.Name = "editDuration";
			this.editDuration.ParsePrefix = false;
			this.editDuration.ParseRelativeTime = true;
			this.editDuration.ReadOnlyDefault = false;
			this.editDuration.Size = new System.Drawing.Size(70, 20);
			this.editDuration.TabIndex = 5;
			this.editDuration.TabStop = false;
			this.editDuration.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Set;
			this.editDuration.TextChanged += new System.EventHandler(this.editDuration_TextChanged);
			// 
			// editRate
			// 
			this.editRate.BackColor = System.Drawing.Color.Transparent;
			this.editRate.DataSetKey = "rate";
			this.editRate.EditColor = System.Drawing.SystemColors.Window;
			this.editRate.Format = "###.";
			this.editRate.Location = new System.Drawing.Point(101, 60);
			this.editRate.Name = "editRate";
			this.editRate.ReadOnlyDefault = false;
			this.editRate.Size = new System.Drawing.Size(70, 20);
			this.editRate.TabIndex = 6;
			this.editRate.TabStop = false;
			this.editRate.UsePrefix = true;
			this.editRate.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Set;
			this.editRate.WantedUnit = "°C/h";
			this.editRate.TextChanged += new System.EventHandler(this.editRate_TextChanged);
			// 
			// ScanToTemperatureRelativeControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.editRate);
			this.Controls.Add(this.editDuration);
			this.Controls.Add(this.radioRate);
			this.Controls.Add(this.radioDuration);
			this.Controls.Add(this.editTemperature);
			this.Controls.Add(this.label1);
			this.Name = "ScanToTemperatureRelativeControl";
			this.Size = new System.Drawing.Size(198, 88);
			this.Load += new System.EventHandler(this.ScanToTemperatureRelativeControl_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
