/*
 * Shows a compact window with a "Mixture" caption and a SubscriberLabel bound to the
 * "volatileData.publicData.currentRH" dataset key, formatted as "##.0" in percent. The constructor
 * takes a generic Device, casts it to FlowDevice and only then builds the controls. As an
 * IValueProvider, the form answers value lookups by handing each path straight to that device.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    /// <summary>
    /// Summary description for MassFlowMiniForm.
    /// </summary>
    public class MassFlowMiniForm : System.Windows.Forms.Form, IValueProvider
    {
        private FlowDevice device;
        private SubscriberLabel rhLabel;
        private Label label1;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        public MassFlowMiniForm(Device device)
        {
            // A Device of any other type makes this cast throw InvalidCastException, so
            // construction fails before any control is created.
            this.device = (FlowDevice)device;
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public Value GetValue(string path)
        {
            return device.GetValue(path);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.rhLabel = new GaltaVan.LabAssistant.UI.SubscriberLabel();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
            this.label1.Location = new System.Drawing.Point(4, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(38, 14);
            this.label1.TabIndex = 1;
            this.label1.Text = "Mixture";
            // 
            // rhLabel
            // 
            this.rhLabel.BackColor = System.Drawing.SystemColors.ControlDark;
            this.rhLabel.DataSetKey = "volatileData.publicData.currentRH";
            this.rhLabel.DefaultPrefix = null;
            this.rhLabel.ForeColor = System.Drawing.SystemColors.Window;
            this.rhLabel.Location = new System.Drawing.Point(58, 4);
            this.rhLabel.Name = "rhLabel";
            this.rhLabel.Size = new System.Drawing.Size(44, 18);
            this.rhLabel.Subscribe = true;
            this.rhLabel.TabIndex = 2;
            this.rhLabel.Text = "123.456789%";
            this.rhLabel.Undefined = false;
            this.rhLabel.Value = 123.456789D;
            this.rhLabel.Format = "##.0";
            this.rhLabel.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)((((GaltaVan.LabAssistant.UI.ValueTransfer.Subscribe | GaltaVan.LabAssistant.UI.ValueTransfer.CreateServer)
                | GaltaVan.LabAssistant.UI.ValueTransfer.Publish)
                | GaltaVan.LabAssistant.UI.ValueTransfer.Offer)));
            this.rhLabel.WantedUnit = "%";
            // 
            // MassFlowMiniForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(128, 22);
            this.Controls.Add(this.rhLabel);
            this.Controls.Add(this.label1);
            this.Name = "MassFlowMiniForm";
            this.ShowInTaskbar = false;
            this.Text = "MassFlowMiniForm";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
