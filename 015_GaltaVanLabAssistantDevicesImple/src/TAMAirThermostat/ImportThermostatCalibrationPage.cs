/*
 * A dialog that imports a thermostat calibration file into a cached device. The user browses for
 * or types a path, and the Import button is enabled only while that path exists. On Import,
 * ReadFile loads the file and fills the shared fields _readHeadedValue and _calibrationPoints;
 * IdDeviceMatch, HasCalibrationData and MergeData then read those fields, so ReadFile must succeed
 * first. Confirmation prompts follow, and the import is refused while any experiment is tracked.
 * MergeData then writes the file's values into the TAMAirThermostatDevice and saves its settings.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    public class ImportThermostatCalibrationPage : System.Windows.Forms.Form
    {
        void InitializeComponent()
        {  
            this.buttonImportBrowse = new System.Windows.Forms.Button();
            this.labelImportPath = new System.Windows.Forms.Label();
            this.textBoxImportPath = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.importBtn = new System.Windows.Forms.Button();
            this.importFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
             
            this.buttonImportBrowse.Location = new System.Drawing.Point(416, 41);
            this.buttonImportBrowse.Name = "buttonImportBrowse";
            this.buttonImportBrowse.Size = new System.Drawing.Size(75, 23);
            this.buttonImportBrowse.TabIndex = 18;
            this.buttonImportBrowse.Text = "&Browse";
            this.buttonImportBrowse.UseVisualStyleBackColor = true;
            this.buttonImportBrowse.Click += new System.EventHandler(this.buttonImportBrowse_Click);
         
            this.labelImportPath.AutoSize = true;
            this.labelImportPath.Location = new System.Drawing.Point(44, 46);
            this.labelImportPath.Name = "labelImportPath";
            this.labelImportPath.Size = new System.Drawing.Size(32, 13);
            this.labelImportPath.TabIndex = 16;
            this.labelImportPath.Text = "Path:";
         
            this.textBoxImportPath.Location = new System.Drawing.Point(82, 43);
            this.textBoxImportPath.Name = "textBoxImportPath";
            this.textBoxImportPath.Size = new System.Drawing.Size(327, 20);
            this.textBoxImportPath.TabIndex = 17;
            this.textBoxImportPath.TextChanged += new System.EventHandler(this.textBoxImportPath_TextChanged);
         
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(30, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(308, 13);
            this.label1.TabIndex = 15;
            this.label1.Text = "Browse or type in the source path of the calibration file to import.";
             
            this.importBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.importBtn.Enabled = false;
            this.importBtn.Location = new System.Drawing.Point(208, 80);
            this.importBtn.Name = "importBtn";
            this.importBtn.Size = new System.Drawing.Size(75, 23);
            this.importBtn.TabIndex = 19;
            this.importBtn.Text = "&Import";
            this.importBtn.UseVisualStyleBackColor = true;
            this.importBtn.Click += new System.EventHandler(this.importBtn_Click);
          
            this.importFileDialog.DefaultExt = "dat";
            this.importFileDialog.FileName = "importFileDialog";
            this.importFileDialog.Filter = "*.dat|*.*";
            this.importFileDialog.Title = "Import Thermostat Calibration File";
          
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(512, 124);
            this.Controls.Add(this.buttonImportBrowse);
            this.Controls.Add(this.labelImportPath);
            this.Controls.Add(this.textBoxImportPath);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.importBtn);
            this.Name = "ImportThermostatCalibrationPage";
            this.Text = "ImportThermostatCalibrationPage";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #region Overrides
        /// <summary>
        /// Standard dispose pattern: components is disposed only on an explicit Dispose call
        /// (disposing true), not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        IContainer components;

        /// <summary>
        /// Runs the import as a chain of checks, and any check that fails or is declined returns
        /// before MergeData. The order is read, ID check, data check, experiment check, then merge.
        /// </summary>
        private void importBtn_Click(object sender, System.EventArgs e)
        {
            // Read the import file.
            if (!ReadFile())
            {
                // Importation Failure.
                MessageBox.Show("File could not be read.", "Read File Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Return to Import Interface.
                return;  
            }

            // Verify Correct File.
            if (!IdDeviceMatch())
            {
                // A mismatched or unreadable ID does not block the import: answering Yes continues
                // with the other device's file.
                if (MessageBox.Show("The file you are importing was not calibrated for this thermostat.\nAre you sure you want to import it?", "File Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                {
                    return;  // Return to Import Interface.
                }
            }

            // Verify that we have new data to import.
            if (!HasCalibrationData())
            {
                // The user sees exactly one of these two prompts: this one when the file has no
                // points, the disruption warning when it has points.
                if (MessageBox.Show("The file you are importing does not contain any calibration data.\nWould you like to import it anyway?", "File Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                {
                    return;  // Return to Import Interface.
                }
            }
            else
            {
                if (MessageBox.Show("Importing the calibration will cause a temporary disruption in the thermostat signal stability. No restart of the software will be required.\nStart import?", "Verify Import", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.No)
                {
                    return;  // Return to Import Interface.
                }
            }


            // Inhibit importation while an experiment is running.
            GaltaVan.LabAssistant.Experiments.Experiment[] experiments = GaltaVan.LabAssistant.Experiments.ExperimentTracker.Current.GetExperiments();
            // Any experiment returned by the tracker blocks the import, whatever its state, and
            // the check runs only after the user has confirmed.
            if (experiments.Length > 0)
            {
                GaltaVan.LabAssistant.UI.MessageBoxEx.TextParam[] msgBoxParam = new GaltaVan.LabAssistant.UI.MessageBoxEx.TextParam[]
                {
                   new GaltaVan.LabAssistant.UI.MessageBoxEx.TextParam(string.Format("You currently have an experiment running.  The import operation cannot be completed while an experiment is running.")),
                };

               GaltaVan.LabAssistant.UI.MessageBoxEx.Show(this, "Experiment In Progress", msgBoxParam, (GaltaVan.LabAssistant.UI.MessageBoxEx.MB_ICONS)7, (GaltaVan.LabAssistant.UI.MessageBoxEx.MB_BTNS)2);

                // Return to Import Interface.
                return;  
            }

            // Do the data merge.
            if (!MergeData())
            {
                // Inform of Operation Failure.
                MessageBox.Show("Import operation failed.", "Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Return to Import Interface.
                return;  
            }


            // Clean up Import Interface.
            textBoxImportPath.Text = "";
            
            // Inform of Operation Success.
            MessageBox.Show("Import operation was successful.", "Import Success", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// A file picked here is written into the text box, which raises TextChanged and
        /// re-evaluates whether Import is enabled.
        /// </summary>
        private void buttonImportBrowse_Click(object sender, System.EventArgs e)
        {
            // Start browsing in the user's documents folder.
            importFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (System.Windows.Forms.DialogResult.OK == importFileDialog.ShowDialog())
                textBoxImportPath.Text = importFileDialog.FileName;
        }

        /// <summary>
        /// Fires on every keystroke as well as after browsing, so the button's state always follows
        /// the current text.
        /// </summary>
        private void textBoxImportPath_TextChanged(object sender, System.EventArgs e)
        {
            // If the import path is valid, allow import of file.
            importBtn.Enabled = IsPathValid();
        }


        private System.Windows.Forms.Button buttonImportBrowse;
        private System.Windows.Forms.Label labelImportPath;
        private System.Windows.Forms.TextBox textBoxImportPath;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button importBtn;
        private System.Windows.Forms.OpenFileDialog importFileDialog; 


        /// <summary>
        /// Set by ReadFile from the file's temperature calibration vector, then used by
        /// HasCalibrationData and the merge loop.
        /// </summary>
        private GaltaVan.DataSets.VectorValue _calibrationPoints;
        /// <summary>
        /// The parsed file kept from ReadFile; IdDeviceMatch and MergeData read its DataSet again
        /// instead of parsing the file a second time.
        /// </summary>
        private GaltaVan.DataSets.HeadedValue.ReadHeadedValue _readHeadedValue;
        /// <summary>
        /// Looked up once in the constructor; its Device is later cast to TAMAirThermostatDevice.
        /// </summary>
        private GaltaVan.LabAssistant.Devices.DeviceCache _deviceCache;

        public ImportThermostatCalibrationPage(GaltaVan.LabAssistant.Devices.Device device)
        {

            InitializeComponent();
            _deviceCache = GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device);
            importBtn.Enabled = false;
        }

        // ************* Helper Functions ************* //
        private bool IsPathValid()
        {
            return GaltaVan.Util.FF.FileExists(textBoxImportPath.Text);
        }

        /// <summary>
        /// Disables Import first, so a failed read leaves the button off until the path text
        /// changes again. It returns false when the parser yields null, when the file's device ID
        /// does not contain "tamairth" in any letter case, or when anything throws. For example, an
        /// ID of "TAMAirThermostat_7" lowercases to a string containing "tamairth" and passes.
        /// </summary>
        private bool ReadFile()
        {
            importBtn.Enabled = false;
            try
            {
                _readHeadedValue = GaltaVan.DataSets.HeadedValue.readHeadedValue(textBoxImportPath.Text, "Lab Assistant Server Device");
                if (null == _readHeadedValue)
                    return false;

                GaltaVan.DataSets.DataSet headedValue = _readHeadedValue.HeadedValue.Value;
                string idDevice = headedValue.getString("publicData.idDevice");
                if (!idDevice.ToLower().Contains("tamairth"))
                    return false;

                // Assigned only after the type check passes, so a file of the wrong type leaves
                // the previous points in place.
                _calibrationPoints = headedValue.getVector("privateData.temperatureCalibration.calibrationPoints");
            }
            catch (System.Exception)
            {
                return false;
            }
            importBtn.Enabled = true;
            return true;
        }

        /// <summary>
        /// Compares the full IDs without regard to case. A failed cast, a null ID or any other
        /// exception is caught and counts as a mismatch, which sends the user to the confirmation
        /// prompt rather than to an error.
        /// </summary>
        private bool IdDeviceMatch()
        {
            try
            {
                TAMAirThermostatDevice tamAirThermostat = (TAMAirThermostatDevice)_deviceCache.Device;
                GaltaVan.DataSets.DataSet headedValue = _readHeadedValue.HeadedValue.Value;
                if (tamAirThermostat == null || headedValue ==null)
                    return false;

                string importIdDevice = headedValue.getString("publicData.idDevice");
                string ourIdDevice = tamAirThermostat.IdDevice;
                return ourIdDevice.ToLower().CompareTo(importIdDevice.ToLower()) == 0 ;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        private bool HasCalibrationData()
        {
            // True only for a non-null vector with at least one element; an empty vector counts
            // the same as no data.
            return (null != _calibrationPoints && _calibrationPoints.Count > 0); 
        }

        /// <summary>
        /// Each optional field is read in its own try block, so a missing key raises
        /// DataSetException, leaves that field at its default, and the merge goes on. Only
        /// DataSetException is caught here; any other exception propagates to importBtn_Click.
        /// </summary>
        private bool MergeData()
        {

            // Extract the TAMAir Device.
            TAMAirThermostatDevice tamAirThermostat = (TAMAirThermostatDevice)_deviceCache.Device;
            GaltaVan.DataSets.DataSet headedValue = _readHeadedValue.HeadedValue.Value;
            if (tamAirThermostat == null || headedValue == null)
                return false;

            // Extract the new device information.
            bool uNonLin = false;
            try
            {
                // If the key is absent, uNonLin stays false and non-linear correction is switched
                // off at the end of the merge.
                uNonLin = headedValue.getRawBoolean("publicData.temperatureCalculation.useNonLinTemperatureCorrection");
            }
            catch (GaltaVan.DataSets.DataSetException)
            {
            }

            double? uHeaters = null;
            try
            {
                // The setter sits inside the same try, so it is skipped when the read throws, and
                // the device keeps its current voltage.
                uHeaters = headedValue.getRawFloat("persistentData.publicData.hwCalibrationData.uHeaters");
                tamAirThermostat.SetCalibratedVoltage((double)uHeaters);
            }
            catch (GaltaVan.DataSets.DataSetException)
            {
            }

            double? rRef = null;
            try
            {
                rRef = headedValue.getRawFloat("persistentData.publicData.hwCalibrationData.rRef");
                tamAirThermostat.SetCalibratedResistance((double)rRef);
            }
            catch (GaltaVan.DataSets.DataSetException)
            {
            }

            // A missing value leaves the current name or short name in place.
            string name = null;
            try
            {
                name = headedValue.getString("privateData.assignedName");
            }
            catch (GaltaVan.DataSets.DataSetException)
            {
            }
            string shortname = null;
            try
            {
                shortname = headedValue.getString("privateData.assignedShortName");
            }
            catch (GaltaVan.DataSets.DataSetException)
            {
            }
            try
            {
                headedValue.getString("privateData.deviceAcoId");
            }
            catch (GaltaVan.DataSets.DataSetException)
            {
            }



            // Update the temperature calibration points.
            tamAirThermostat.RemoveAllTemperatureCalibrationPoints();
            // All existing points are removed first, so the device ends up with exactly the file's
            // points, added in vector order.
            for (int i = 0; i < _calibrationPoints.Count; ++i)
            {
                GaltaVan.DataSets.DataSet calibrationPoint = (GaltaVan.DataSets.DataSet)_calibrationPoints[i];

                double temperature = calibrationPoint.getRawFloat("temperature");
                GaltaVan.Util.AbsTime timeLastCalibration = calibrationPoint.GetTime("timeLastCalibration");
                double uSensor = calibrationPoint.getRawFloat("uSensor");

                tamAirThermostat.AddTemperatureCalibrationPoint(temperature, timeLastCalibration, uSensor);
            }

            // Always applied, even when the file lacked the key, unlike the name fields below.
            tamAirThermostat.UseNonLinearTemperatureCorrection = uNonLin;
            
            // A new name is taken only if it is non-empty and the device already has a non-null
            // name; the same rule applies to the short name.
            if (null != name && name.Length > 0 && null != tamAirThermostat.Name)
                tamAirThermostat.Name = name;

            if (null != shortname && shortname.Length > 0 && null != tamAirThermostat.ShortName)
                tamAirThermostat.ShortName = shortname;

            // Called after every setter above, so the saved settings include all merged values.
            tamAirThermostat.SaveSettingsNow();
            tamAirThermostat.TrigTransformUpdate();

            return true;
        }

    }
}
