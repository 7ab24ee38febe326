/*
 * Wizard page form for the critical temperature range watchdog. A checkbox bound to the watchdog's
 * enabled setting decides whether the group box holding the minimum and maximum edits, bound to
 * their own settings keys in °C, is enabled. The constructor builds the controls and then syncs
 * the enabled state once. Every later change of the checkbox syncs it again through the
 * CheckedChanged handler.
 */
using GaltaVan.LabAssistant.UI;
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{

    using System;
	using GaltaVan.UI;
	using System.Windows.Forms;
    using GaltaVan.ComponentModel;
	using System.ComponentModel;
    
   	public class CriticalTemperatureRangePage : System.Windows.Forms.Form
	{
        private readonly CalorimetricExperimentWizardClientCache m_wizardCache;

  		public CriticalTemperatureRangePage(CalorimetricExperimentWizardClientCache wizardCache)
			
		{	
            m_wizardCache=wizardCache;
            InitializeComponent();
            // Must follow InitializeComponent, because it reads the checkbox and group box created
            // there; it sets the starting state before any change event fires.
            UpdateEnable();
		}

        void UpdateEnable()
        {
            // The group box and its contents follow the checkbox state, so the range can only be
            // edited while the watchdog is enabled.
            bool bEnable = this.checkboxEnableRangeCheckOverride.Checked;
            UIUtil.setEnabledRecursive(this.groupBoxCriticalRange, bEnable);
        }

  	   	private System.ComponentModel.IContainer components;
        private SubscriberCheckbox checkboxEnableRangeCheckOverride;
        private System.Windows.Forms.GroupBox groupBoxCriticalRange;
        private SubscriberEdit editRangeCheckMax;
        private SubscriberEdit editRangeCheckMin;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label label19;
        private GaltaVan.UI.RichTextLabel richTextLabel30;
        private System.Windows.Forms.Label label1;
	   	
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

        private void checkboxEnableRangeCheckOverride_CheckedChanged(object sender, System.EventArgs e)
        {
            UpdateEnable();
        }
        
		#region Windows Forms Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CriticalTemperatureRangePage));
			this.checkboxEnableRangeCheckOverride = new SubscriberCheckbox();
			this.groupBoxCriticalRange = new System.Windows.Forms.GroupBox();
			this.label16 = new System.Windows.Forms.Label();
			this.label18 = new System.Windows.Forms.Label();
			this.richTextLabel30 = new GaltaVan.UI.RichTextLabel();
			this.editRangeCheckMax = new SubscriberEdit();
			this.editRangeCheckMin = new SubscriberEdit();
			this.label19 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBoxCriticalRange.SuspendLayout();
			this.SuspendLayout();
			// 
			// checkboxEnableRangeCheckOverride
			// 
			this.checkboxEnableRangeCheckOverride.DataSetKey = "wizSettings.temperatureWatchdogSettings.enabled";
			this.checkboxEnableRangeCheckOverride.Location = new System.Drawing.Point(33, 64);
			this.checkboxEnableRangeCheckOverride.Name = "checkboxEnableRangeCheckOverride";
			this.checkboxEnableRangeCheckOverride.ReadOnlyDefault = false;
			this.checkboxEnableRangeCheckOverride.Size = new System.Drawing.Size(188, 22);
			this.checkboxEnableRangeCheckOverride.TabIndex = 15;
			this.checkboxEnableRangeCheckOverride.Text = "Enable critical range watchdog";
			this.checkboxEnableRangeCheckOverride.ThreeState = true;
			this.checkboxEnableRangeCheckOverride.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ConvertToCtrlAlways;
			this.checkboxEnableRangeCheckOverride.CheckedChanged += checkboxEnableRangeCheckOverride_CheckedChanged;
			// 
			// groupBoxCriticalRange
			// 
			this.groupBoxCriticalRange.Controls.Add(this.editRangeCheckMax);
			this.groupBoxCriticalRange.Controls.Add(this.editRangeCheckMin);
			this.groupBoxCriticalRange.Controls.Add(this.label16);
			this.groupBoxCriticalRange.Controls.Add(this.label18);
			this.groupBoxCriticalRange.Controls.Add(this.label19);
			this.groupBoxCriticalRange.Location = new System.Drawing.Point(25, 68);
			this.groupBoxCriticalRange.Name = "groupBoxCriticalRange";
			this.groupBoxCriticalRange.Size = new System.Drawing.Size(564, 94);
			this.groupBoxCriticalRange.TabIndex = 17;
			this.groupBoxCriticalRange.TabStop = false;
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(12, 65);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(68, 12);
			this.label16.TabIndex = 12;
			this.label16.Text = "Max:";
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(12, 41);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(68, 12);
			this.label18.TabIndex = 11;
			this.label18.Text = "Min:";
			// 
			// richTextLabel30
			// 
			this.richTextLabel30.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel30.Location = new System.Drawing.Point(12, 12);
			this.richTextLabel30.Name = "richTextLabel30";
			this.richTextLabel30.RTF = "Define critical temperature range";
			this.richTextLabel30.Size = new System.Drawing.Size(272, 16);
			this.richTextLabel30.TabIndex = 20;
			this.richTextLabel30.WordWrap = true;
			// 
			// editRangeCheckMax
			// 
			this.editRangeCheckMax.AllowFocus = false;
			this.editRangeCheckMax.BackColor = System.Drawing.Color.Transparent;
			this.editRangeCheckMax.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editRangeCheckMax.DataSetKey = "wizSettings.temperatureWatchdogSettings.max";
			this.editRangeCheckMax.EditColor = System.Drawing.SystemColors.Window;
			this.editRangeCheckMax.Format = "#";
			this.editRangeCheckMax.Location = new System.Drawing.Point(110, 61);
			this.editRangeCheckMax.Name = "editRangeCheckMax";
			this.editRangeCheckMax.ParsePrefix = false;
			this.editRangeCheckMax.ReadOnlyDefault = false;
			this.editRangeCheckMax.Size = new System.Drawing.Size(74, 20);
			this.editRangeCheckMax.TabIndex = 14;
			this.editRangeCheckMax.TabStop = false;
			this.editRangeCheckMax.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ConvertToCtrlAlways;
			this.editRangeCheckMax.WantedUnit = "°C";
			// 
			// editRangeCheckMin
			// 
			this.editRangeCheckMin.AllowFocus = false;
			this.editRangeCheckMin.BackColor = System.Drawing.Color.Transparent;
			this.editRangeCheckMin.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.editRangeCheckMin.DataSetKey = "wizSettings.temperatureWatchdogSettings.min";
			this.editRangeCheckMin.EditColor = System.Drawing.SystemColors.Window;
			this.editRangeCheckMin.Format = "#";
			this.editRangeCheckMin.Location = new System.Drawing.Point(110, 37);
			this.editRangeCheckMin.Name = "editRangeCheckMin";
			this.editRangeCheckMin.ParsePrefix = false;
			this.editRangeCheckMin.ReadOnlyDefault = false;
			this.editRangeCheckMin.Size = new System.Drawing.Size(74, 20);
			this.editRangeCheckMin.TabIndex = 13;
			this.editRangeCheckMin.TabStop = false;
			this.editRangeCheckMin.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.ConvertToCtrlAlways;
			this.editRangeCheckMin.WantedUnit = "°C";
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(10, 17);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(548, 24);
			this.label19.TabIndex = 10;
			this.label19.Text = "When enabled, the system will immediately shut down if the temperature goes outsid" +
	"e the specified range.";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(22, 31);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(586, 34);
			this.label1.TabIndex = 21;
			this.label1.Text = resources.GetString("label1.Text");
			// 
			// CriticalTemperatureRangePage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(620, 400);
			this.Controls.Add(this.checkboxEnableRangeCheckOverride);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.richTextLabel30);
			this.Controls.Add(this.groupBoxCriticalRange);
			this.Name = "CriticalTemperatureRangePage";
			this.Text = "CriticalTemperatureRangePage";
			this.groupBoxCriticalRange.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	
		#endregion
	}
}
