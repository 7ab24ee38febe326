/*
 * Window with a bold "Performing calibration" heading above a signal view anchored on all four
 * sides, so it grows with the form. The constructor builds the controls, then hands the signal
 * provider and state to the view.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
    public class PerformingCalibrationForm : System.Windows.Forms.Form
    {
        private GaltaVan.UI.RichTextLabel richTextLabel22;
        /// <summary>
        /// Anchored to every edge, so resizing the form resizes the plot area.
        /// </summary>
        private ShowSignalsControl showSignalsControl;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public PerformingCalibrationForm(IShowSignalsProvider showSignalsProvider, ShowSignalsState showSignalsState)
        {
            InitializeComponent();
            // Must follow InitializeComponent, because showSignalsControl is created there and
            // would still be null before it.
            showSignalsControl.Init(showSignalsProvider, showSignalsState);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Managed components are released only on explicit disposal. The base Form disposal
            // always runs afterwards.
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }




		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.richTextLabel22 = new GaltaVan.UI.RichTextLabel();
            this.showSignalsControl = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
            this.SuspendLayout();
            // 
            // richTextLabel22
            // 
            this.richTextLabel22.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
            this.richTextLabel22.Location = new System.Drawing.Point(10, 10);
            this.richTextLabel22.Name = "richTextLabel22";
            this.richTextLabel22.RTF = "Performing calibration";
            this.richTextLabel22.Size = new System.Drawing.Size(522, 16);
            this.richTextLabel22.TabIndex = 11;
            this.richTextLabel22.WordWrap = true;
            // 
            // showSignalsControl
            // 
            this.showSignalsControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.showSignalsControl.Location = new System.Drawing.Point(8, 32);
            this.showSignalsControl.MessageText = "{\\b NOTE!} The selection only applies to what is shown on this page. The conditio" +
                "ns must be met by all signals before the baseline is automatically started.";
            this.showSignalsControl.Name = "showSignalsControl";
            this.showSignalsControl.Size = new System.Drawing.Size(860, 428);
            this.showSignalsControl.TabIndex = 63;
            // 
            // PerformingCalibrationForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(876, 466);
            this.Controls.Add(this.showSignalsControl);
            this.Controls.Add(this.richTextLabel22);
            this.Name = "PerformingCalibrationForm";
            this.Text = "PerformingCalibrationForm";
            this.ResumeLayout(false);

        }
		#endregion
    }
}
