/*
 * Shows a fixed-size dialog for editing two dynamic-correction time-constant values. Each value
 * has its own edit field, which is bound to a dataset key under
 * persistentData.publicData.dynamicCorrection, and the dialog closes through OK or Cancel. Path
 * lookups through IValueProvider are answered from the calorimeter's device cache, which the
 * constructor fetches once.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// As an IValueProvider, the dialog hands out values from the device cache and yields null for
	/// any path the cache does not hold.
	/// </summary>
	internal class DynCorrTimeConstantsDialog : DevExpress.XtraEditors.XtraForm, IValueProvider
	{
        private TAM3CalorimeterDevice device;
        private CalorimeterDeviceCache deviceCache;

        /// <summary>
        /// Internal rather than private, so other classes in the assembly can reach the two edit
        /// fields directly.
        /// </summary>
        internal GaltaVan.LabAssistant.UI.SubscriberEdit editTau1MulTau2;
        internal GaltaVan.LabAssistant.UI.SubscriberEdit editTau1PlusTau2;
        private GaltaVan.UI.RichTextLabel richTextLabel4;
        private GaltaVan.UI.RichTextLabel richTextLabel2;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public DynCorrTimeConstantsDialog(TAM3CalorimeterDevice device)
        {
            this.device = device;
            // The cast throws InvalidCastException if the cache manager returns a cache of any
            // other type for this device.
            deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            DisplayStateTracker.TrackForm(this);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #region IValueProvider Members

        /// <summary>
        /// HasValue is checked first, so an absent path produces null instead of reaching the
        /// cache's GetValue.
        /// </summary>
        public GaltaVan.DataSets.Value GetValue(string path)
        {
            if (!deviceCache.HasValue(path))
            {
                return null;
            }
            return deviceCache.GetValue(path);
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.editTau1MulTau2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editTau1PlusTau2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.richTextLabel4 = new GaltaVan.UI.RichTextLabel();
            this.richTextLabel2 = new GaltaVan.UI.RichTextLabel();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // editTau1MulTau2
            // 
            this.editTau1MulTau2.BackColor = System.Drawing.Color.Transparent;
            this.editTau1MulTau2.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1MulTau2";
            this.editTau1MulTau2.EditColor = System.Drawing.SystemColors.Window;
            this.editTau1MulTau2.Format = "##.00";
            this.editTau1MulTau2.Location = new System.Drawing.Point(72, 45);
            this.editTau1MulTau2.Name = "editTau1MulTau2";
            this.editTau1MulTau2.ParsePrefix = false;
            this.editTau1MulTau2.ReadOnlyDefault = false;
            this.editTau1MulTau2.Size = new System.Drawing.Size(62, 20);
            this.editTau1MulTau2.TabIndex = 12;
            this.editTau1MulTau2.TabStop = false;
            // 
            // editTau1PlusTau2
            // 
            this.editTau1PlusTau2.BackColor = System.Drawing.Color.Transparent;
            this.editTau1PlusTau2.DataSetKey = "persistentData.publicData.dynamicCorrection.tau1PlusTau2";
            this.editTau1PlusTau2.EditColor = System.Drawing.SystemColors.Window;
            this.editTau1PlusTau2.Format = "##.00";
            this.editTau1PlusTau2.Location = new System.Drawing.Point(72, 10);
            this.editTau1PlusTau2.Name = "editTau1PlusTau2";
            this.editTau1PlusTau2.ParsePrefix = false;
            this.editTau1PlusTau2.ReadOnlyDefault = false;
            this.editTau1PlusTau2.Size = new System.Drawing.Size(62, 20);
            this.editTau1PlusTau2.TabIndex = 13;
            this.editTau1PlusTau2.TabStop = false;
            // 
            // richTextLabel4
            // 
            this.richTextLabel4.Location = new System.Drawing.Point(12, 12);
            this.richTextLabel4.Name = "richTextLabel4";
            this.richTextLabel4.RTF = "{\\f1 t}{\\sub 1}+{\\f1 t}{\\sub 2}:";
            this.richTextLabel4.Size = new System.Drawing.Size(40, 16);
            this.richTextLabel4.TabIndex = 10;
            // 
            // richTextLabel2
            // 
            this.richTextLabel2.Location = new System.Drawing.Point(12, 47);
            this.richTextLabel2.Name = "richTextLabel2";
            this.richTextLabel2.RTF = "{\\f1 t}{\\sub 1}{\\f1 t}{\\sub 2}:";
            this.richTextLabel2.Size = new System.Drawing.Size(40, 16);
            this.richTextLabel2.TabIndex = 11;

            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(82, 96);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 14;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;

            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(163, 96);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 15;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;

            // 
            // DynCorrTimeConstantsDialog
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(250, 131);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.editTau1MulTau2);
            this.Controls.Add(this.editTau1PlusTau2);
            this.Controls.Add(this.richTextLabel4);
            this.Controls.Add(this.richTextLabel2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DynCorrTimeConstantsDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Edit time constants";
            this.ResumeLayout(false);

        }
        #endregion

    }
}
