/*
 * Shows a small dialog of read-only fields for a thermostat's rT constants: the seebeck
 * coefficient, a time constant and a U offset. Each field is a SubscriberEdit that follows the
 * value under its data set key, so the form itself reads nothing. The constructor builds the
 * controls first and then keeps the device it was given.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

    /// <summary>
    /// Summary description for BathRTSettingsForm.
    /// </summary>
    internal class BathRTSettingsForm : Form
    {
        #region Constructors
        /// <summary>
        /// The device is stored only after InitializeComponent, so it is still null while the
        /// controls are being built.
        /// </summary>
        public BathRTSettingsForm(TAM3ThermostatDevice device)
        {
            //
            // Required for Windows Form Designer support
            //
            this.InitializeComponent();
            this.device = device;
        }
        #endregion

        #region Private methods
        private void setADOffset_click(object sender, EventArgs e)
        {
        }

        private void setRTContants_click(object sender, EventArgs e)
        {
        }
        #endregion

        #region Dispose control
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never creates components, so this check keeps Dispose from
            // throwing; base.Dispose disposes the child controls.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit10 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label23 = new System.Windows.Forms.Label();
            this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label21 = new System.Windows.Forms.Label();
            this.groupBox6.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.label1,
                                                                                    this.subscriberEdit1,
                                                                                    this.subscriberEdit10,
                                                                                    this.label23,
                                                                                    this.subscriberEdit3,
                                                                                    this.label21});
            this.groupBox6.Location = new System.Drawing.Point(14, 8);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(178, 110);
            this.groupBox6.TabIndex = 0;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Current rT constants";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(10, 78);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 14);
            this.label1.TabIndex = 1;
            this.label1.Text = "U Offset";
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.AllowFocus = false;
            this.subscriberEdit1.DataSetKey = "volatileData.publicData.postDetectorDynPars.rtUOffset";
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit1.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.subscriberEdit1.Format = "#.000p";
            this.subscriberEdit1.Location = new System.Drawing.Point(82, 74);
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.NumberType = GaltaVan.UI.NumberType.FloatingPoint;
            this.subscriberEdit1.ReadOnly = true;
            this.subscriberEdit1.Size = new System.Drawing.Size(58, 20);
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 3;
            this.subscriberEdit1.Text = "0";
            // 
            // subscriberEdit10
            // 
            this.subscriberEdit10.AllowFocus = false;
            this.subscriberEdit10.DataSetKey = "volatileData.publicData.postDetectorDynPars.tau";
            this.subscriberEdit10.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit10.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.subscriberEdit10.Format = "#.00";
            this.subscriberEdit10.Location = new System.Drawing.Point(82, 50);
            this.subscriberEdit10.Name = "subscriberEdit10";
            this.subscriberEdit10.ReadOnly = true;
            this.subscriberEdit10.Size = new System.Drawing.Size(58, 20);
            this.subscriberEdit10.Subscribe = true;
            this.subscriberEdit10.TabIndex = 5;
            this.subscriberEdit10.Text = "0";
            this.subscriberEdit10.WantedUnit = "s";
            // 
            // label23
            // 
            this.label23.Font = new System.Drawing.Font("Symbol", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
            this.label23.Location = new System.Drawing.Point(10, 48);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(12, 24);
            this.label23.TabIndex = 4;
            this.label23.Text = "t";
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.AllowFocus = false;
            this.subscriberEdit3.DataSetKey = "volatileData.publicData.postDetectorDynPars.seebeck";
            this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit3.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.subscriberEdit3.Format = "#.00p";
            this.subscriberEdit3.Location = new System.Drawing.Point(82, 28);
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ReadOnly = true;
            this.subscriberEdit3.Size = new System.Drawing.Size(58, 20);
            this.subscriberEdit3.Subscribe = true;
            this.subscriberEdit3.TabIndex = 2;
            this.subscriberEdit3.Text = "0";
            this.subscriberEdit3.WantedUnit = "V/K";
            this.subscriberEdit3.UsePrefix = true;
            // 
            // label21
            // 
            this.label21.Location = new System.Drawing.Point(10, 30);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(48, 14);
            this.label21.TabIndex = 0;
            this.label21.Text = "seebeck";
            // 
            // BathRTSettingsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(379, 221);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.groupBox6});
            this.Name = "BathRTSettingsForm";
            this.Text = "BathRTSettingsForm";
            this.groupBox6.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region Datamembers
        //device that we are controlling
        private TAM3ThermostatDevice device;

        private System.ComponentModel.Container components;
        private System.Windows.Forms.GroupBox groupBox6;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
        private System.Windows.Forms.Label label21;
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit3;
        private System.Windows.Forms.Label label23;
        /// <summary>
        /// Holds tau in seconds; label23 shows "t" in the Symbol font, which draws it as a Greek
        /// tau.
        /// </summary>
        private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit10;
        private System.Windows.Forms.Label label1;
        #endregion
    }
}
