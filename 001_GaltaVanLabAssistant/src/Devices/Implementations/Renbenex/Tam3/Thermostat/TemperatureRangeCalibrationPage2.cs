/*
 * Declares a form whose designer code sets only font-based autoscaling, a 635 by 489 client size,
 * and its name and title.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Remoting.Lifetime;
using System.Windows.Forms;

using CalorimetryEngines;
using RequestResponses=CalorimetryEngines.MP150.Requests;
using GaltaVan;
using GaltaVan.Actions;
using GaltaVan.Configuration;
using GaltaVan.DataSets;
using GaltaVan.Drawing;
using GaltaVan.LabAssistant.ActionsClient;
using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Communication;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.MP150;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.UI;
using GaltaVan.LabAssistant.Plugins;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Plots;
using GaltaVan.Plots.Axes;
using GaltaVan.UI;
using GaltaVan.Util;

using MultiCalControl = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl;
using TemperatureRangeCalibrationForm = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.TemperatureRangeCalibrationForm;
using TemperatureRangeCalibrationPage2 = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.TemperatureRangeCalibrationPage2;
using TemperatureRangeCalibrationPage3 = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.TemperatureRangeCalibrationPage3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    #region TemperatureRangeCalibrationPage2

    /// <summary>
    /// Summary description for TemperatureRangeCalibrationPage2.
    /// </summary>
    public class TemperatureRangeCalibrationPage2:System.Windows.Forms.Form
    {
        /// <summary>
        /// Designer component container, disposed together with the form when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Builds the form through InitializeComponent alone, so a new instance has no child
        /// controls until a caller adds some.
        /// </summary>
        public TemperatureRangeCalibrationPage2()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Components are disposed only on an explicit Dispose, not on the finalizer path where
            // disposing is false; the base form is disposed in both cases.
            if( disposing )
            {
                if(components != null)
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
            this.SuspendLayout();
            // 
            // TemperatureRangeCalibrationPage2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(635, 489);
            this.Name = "TemperatureRangeCalibrationPage2";
            this.Text = "TemperatureRangeCalibrationPage2";
            this.ResumeLayout(false);

        }
        #endregion

    }

    #endregion

}
