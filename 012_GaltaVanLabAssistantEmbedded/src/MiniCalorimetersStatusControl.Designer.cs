namespace GaltaVan.LabAssistant.Embedded {
    using GaltaVan.LabAssistant.Util;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;
    using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;

    partial class MiniCalorimetersStatusControl {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose ( bool disposing ) {
            if ( disposing && components != null ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent () {
            this.signalsPanel = new System.Windows.Forms.Panel();
            this.multiCalSignalsControl = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalSignalsControl();
            this.signalsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // signalsPanel
            // 
            this.signalsPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.signalsPanel.Controls.Add(this.multiCalSignalsControl);
            this.signalsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.signalsPanel.Location = new System.Drawing.Point(0, 0);
            this.signalsPanel.Name = "signalsPanel";
            this.signalsPanel.Size = new System.Drawing.Size(690, 380);
            this.signalsPanel.TabIndex = 65;
            // 
            // multiCalSignalsControl
            // 
            this.multiCalSignalsControl.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.multiCalSignalsControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
            this.multiCalSignalsControl.ChannelsMargin = new System.Drawing.Size(2, 2);
            this.multiCalSignalsControl.ChannelTitleFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.multiCalSignalsControl.IndicateSignalStability = GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsLevel.Monthly;
            this.multiCalSignalsControl.InnerMargin = new System.Drawing.Size(4, 4);
            this.multiCalSignalsControl.Location = new System.Drawing.Point(11, 9);
            this.multiCalSignalsControl.Name = "multiCalSignalsControl";
            this.multiCalSignalsControl.ConfigType = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator.MiniCalGrouping.One;
            this.multiCalSignalsControl.OuterMargin = new System.Drawing.Size(4, 4);
            this.multiCalSignalsControl.Size = new System.Drawing.Size(663, 358);
            this.multiCalSignalsControl.TabIndex = 65;
            this.multiCalSignalsControl.Text = "multiCalSignalsControl1";
            // 
            // MiniCalorimetersStatusControl
            // 
            this.Controls.Add(this.signalsPanel);
            this.Name = "MiniCalorimetersStatusControl";
            this.Size = new System.Drawing.Size(690, 380);
            this.signalsPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.Panel signalsPanel;
        private GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalSignalsControl multiCalSignalsControl;
    }
}
