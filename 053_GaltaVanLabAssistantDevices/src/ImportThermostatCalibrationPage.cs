/*
 * Imports a thermostat calibration file into one device through a modal dialog. The Import button
 * stays disabled until the typed or browsed path passes IsPathValid. A click then runs ReadFile,
 * IdDeviceMatch, HasCalibrationData and MergeData in that order, sharing the parsed file and
 * calibration points through fields. A failed read or merge shows an error and stops. A device-id
 * mismatch or an empty calibration list asks the user to confirm before the merge goes on. Only a
 * successful merge sets DialogResult.OK and closes the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for ImportThermostatCalibrationPage.
	/// </summary>
	public class ImportThermostatCalibrationPage : System.Windows.Forms.Form
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button buttonImportBrowse;
        private System.Windows.Forms.Label labelImportPath;
        private System.Windows.Forms.TextBox textBoxImportPath;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button importBtn;
        private System.Windows.Forms.Button cancelBtn;
        private System.Windows.Forms.OpenFileDialog importFileDialog;

        /// <summary>
        /// Set by ReadFile, tested by HasCalibrationData and walked by MergeData; it stays null
        /// until a file is read successfully.
        /// </summary>
        private VectorValue _calibrationPoints = null;

        /// <summary>
        /// Holds the parsed file between ReadFile and the later IdDeviceMatch and MergeData calls,
        /// so those two must only run after a successful read.
        /// </summary>
        private GaltaVan.DataSets.HeadedValue.ReadHeadedValue _readHeadedValue;
        /// <summary>
        /// Resolved once in the constructor from the device passed in, and later cast to the
        /// thermostat device type to read its id and apply the import.
        /// </summary>
        private DeviceCache _deviceCache = null;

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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.buttonImportBrowse = new System.Windows.Forms.Button();
            this.labelImportPath = new System.Windows.Forms.Label();
            this.textBoxImportPath = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.importBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.importFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // buttonImportBrowse
            // 
            this.buttonImportBrowse.Location = new System.Drawing.Point(411, 40);
            this.buttonImportBrowse.Name = "buttonImportBrowse";
            this.buttonImportBrowse.Size = new System.Drawing.Size(75, 23);
            this.buttonImportBrowse.TabIndex = 12;
            this.buttonImportBrowse.Text = "&Browse";
            this.buttonImportBrowse.UseVisualStyleBackColor = true;
            this.buttonImportBrowse.Click += new System.EventHandler(this.buttonImportBrowse_Click);
            // 
            // labelImportPath
            // 
            this.labelImportPath.AutoSize = true;
            this.labelImportPath.Location = new System.Drawing.Point(39, 45);
            this.labelImportPath.Name = "labelImportPath";
            this.labelImportPath.Size = new System.Drawing.Size(32, 13);
            this.labelImportPath.TabIndex = 10;
            this.labelImportPath.Text = "Path:";
            // 
            // textBoxImportPath
            // 
            this.textBoxImportPath.Location = new System.Drawing.Point(77, 42);
            this.textBoxImportPath.Name = "textBoxImportPath";
            this.textBoxImportPath.Size = new System.Drawing.Size(327, 20);
            this.textBoxImportPath.TabIndex = 11;
            this.textBoxImportPath.TextChanged += new System.EventHandler(this.textBoxImportPath_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(25, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(395, 13);
            this.label1.TabIndex = 9;
            this.label1.Text = "Browse or type in the source path of the thermostat calibration device file to im" +
                "port.";
            // 
            // importBtn
            // 
            this.importBtn.Enabled = false;
            this.importBtn.Location = new System.Drawing.Point(173, 80);
            this.importBtn.Name = "importBtn";
            this.importBtn.Size = new System.Drawing.Size(75, 23);
            this.importBtn.TabIndex = 13;
            this.importBtn.Text = "&Import";
            this.importBtn.UseVisualStyleBackColor = true;
            this.importBtn.Click += new System.EventHandler(this.importBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(255, 80);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.TabIndex = 14;
            this.cancelBtn.Text = "&Cancel";
            this.cancelBtn.UseVisualStyleBackColor = true;
            // 
            // importFileDialog
            // 
            this.importFileDialog.DefaultExt = "dat";
            this.importFileDialog.FileName = "importFileDialog";
            this.importFileDialog.Filter = "*.dat|*.*";
            this.importFileDialog.Title = "Import Thermostat Calibration File";
            // 
            // ImportThermostatCalibrationPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(516, 121);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.buttonImportBrowse);
            this.Controls.Add(this.labelImportPath);
            this.Controls.Add(this.textBoxImportPath);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.importBtn);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ImportThermostatCalibrationPage";
            this.Text = "Import Thermostat Calibration Device File";
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        public ImportThermostatCalibrationPage(IWin32Window owner, Device device)
        {
            // The cast requires owner to be a Form or null; any other IWin32Window throws here.
            Owner = (Form)owner;

            StartPosition = ((null != owner) ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen);

            InitializeComponent();

            _deviceCache = DeviceCacheManager.GetDeviceCache(device);
            // Import starts disabled and is only enabled by a path change or a successful
            // ReadFile.
            importBtn.Enabled = false;
        }

        private bool IsPathValid()
        {
            // The result drives the Import button on every edit of the path box.
            return FF.FileExists(textBoxImportPath.Text);
        }


        private bool ReadFile()
        {
            // The button is disabled up front and only re-enabled on success, so after a failed
            // read it stays off until the path text changes again.
            importBtn.Enabled = false;
            GaltaVan.DataSets.DataSet dataSet = null;

            try
            {
                // Returns false when the read yields no value for the given header text, which the
                // caller reports as an unreadable file.
                _readHeadedValue = GaltaVan.DataSets.HeadedValue.readHeadedValue(textBoxImportPath.Text, "Lab Assistant Server Device");
                if (_readHeadedValue == null)
                    return false;

                dataSet = _readHeadedValue.HeadedValue.Value;

                string idDevice = dataSet.getString("publicData.idDevice");
                // The id check is case-insensitive by lowering it first; a file whose id lacks
                // this substring is rejected as unreadable rather than as a mismatch.
                if (idDevice.ToLower().Contains("tamairth") == false)
                    return false;

                _calibrationPoints = dataSet.getVector("privateData.temperatureCalibration.calibrationPoints");
            }
            catch (Exception)
            {
                // Any failure, including a missing key or a null id, is folded into a plain false.
                return false;
            }

            importBtn.Enabled = true;

            return true;
        }


        private bool IdDeviceMatch()
        {
            try
            {
                Implementations.Renbenex.TAMAirThermostat.TAMAirThermostatDevice device = (Implementations.Renbenex.TAMAirThermostat.TAMAirThermostatDevice)_deviceCache.Device;
                GaltaVan.DataSets.DataSet dataSet = _readHeadedValue.HeadedValue.Value;

                if (device == null || dataSet == null)
                    return false;

                string idDevice2 = dataSet.getString("publicData.idDevice");

                string idDevice1 = device.IdDevice;

                // Ids are compared after lowering both, so "ABC" and "abc" match; any exception,
                // such as a failed cast, yields false, which the caller treats as a mismatch to
                // confirm, not an error.
                return (idDevice1.ToLower().CompareTo(idDevice2.ToLower()) == 0);
            }
            catch (Exception) { }
            return false;
        }


        private bool HasCalibrationData()
        {
            // A null vector (file never read) and an empty one both count as having no data.
            return (_calibrationPoints != null && _calibrationPoints.Count > 0);
        }


        private bool MergeData()
        {
            Implementations.Renbenex.TAMAirThermostat.TAMAirThermostatDevice device = (Implementations.Renbenex.TAMAirThermostat.TAMAirThermostatDevice)_deviceCache.Device;
            GaltaVan.DataSets.DataSet dataSet = _readHeadedValue.HeadedValue.Value;

            if (device == null || dataSet == null)
                return false;

            bool useToleranceCorrection = false;

            double? calibratedUheater = null;
            double? calibratedRRef = null;

            // Each optional key is read in its own try so a missing one leaves its default and the
            // rest still import; heater voltage and reference resistance are applied to the device
            // as soon as they are read.
            try
            {
                useToleranceCorrection = dataSet.getRawBoolean("publicData.temperatureCalculation.useNonLinTemperatureCorrection");
            }
            catch (DataSetException) { }
            try { calibratedUheater = dataSet.getRawFloat("persistentData.publicData.hwCalibrationData.uHeaters"); device.SetCalibratedVoltage((double)calibratedUheater); }
            catch (DataSetException) { }
            try { calibratedRRef = dataSet.getRawFloat("persistentData.publicData.hwCalibrationData.rRef"); device.SetCalibratedResistance((double)calibratedRRef); }
            catch (DataSetException) { }

            // A missing name or short name keeps the device's current one.
            string assignedName = null, assignedShortName = null, deviceAcoId = null;
            try { assignedName = dataSet.getString("privateData.assignedName"); }
            catch (DataSetException) { }
            try { assignedShortName = dataSet.getString("privateData.assignedShortName"); }
            catch (DataSetException) { }
            try { deviceAcoId = dataSet.getString("privateData.deviceAcoId"); }
            catch (DataSetException) { }

            // Existing points are cleared first, so the file's list replaces rather than extends
            // the device's calibration; an empty list leaves the device with none.
            device.RemoveAllTemperatureCalibrationPoints();

            for (int i = 0; i < _calibrationPoints.Count; ++i)
            {
                GaltaVan.DataSets.DataSet calibrationPoint = (GaltaVan.DataSets.DataSet)_calibrationPoints[i];
                double calibrationPointTemperature = calibrationPoint.getRawFloat("temperature");
                AbsTime calibrationPointTime = calibrationPoint.GetTime("timeLastCalibration");
                double calibrationPointVoltage = calibrationPoint.getRawFloat("uSensor");
                // Each point gives its temperature, last calibration time and sensor voltage, read
                // from the keys "temperature", "timeLastCalibration" and "uSensor".
                device.AddTemperatureCalibrationPoint(calibrationPointTemperature, calibrationPointTime, calibrationPointVoltage);
            }

            device.UseNonLinearTemperatureCorrection = useToleranceCorrection;

            if (assignedName != null && assignedName.Length > 0)
            {
                if (device.Name != null)
                    device.Name = assignedName;
            }
            if (assignedShortName != null && assignedShortName.Length > 0)
            {
                if (device.ShortName != null)
                    device.ShortName = assignedShortName;
            }
            // Settings are saved only after all points and names are applied, then the transform
            // update is triggered.
            device.SaveSettingsNow();
            device.TrigTransformUpdate();
            return true;
        }

        private void textBoxImportPath_TextChanged(object sender, System.EventArgs e)
        {
            importBtn.Enabled = IsPathValid();
        }

        private void importBtn_Click(object sender, EventArgs e)
        {
            if (!ReadFile())
            {
                MessageBox.Show("File could not be read.", "Read File Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!IdDeviceMatch())
            {
                // Answering No stops the import with the file already read; Yes continues to the
                // data check.
                if (MessageBox.Show("The file you are importing was not calibrated for this thermostat.\n" +
                    "Are you sure you want to import it?", "File Confirmation", 
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return;
            }

            if (!HasCalibrationData())
            {
                if (MessageBox.Show("The file you are importing does not contain any calibration data.\n" +
                    "Are you sure you want to import it?", "File Confirmation",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return;
            }

            if (!MergeData())
            {
                MessageBox.Show("Import operation failed.", "Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show("Import operation was successful.", "Import Success", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Reached only after a successful merge; every earlier return leaves the form open.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonImportBrowse_Click(object sender, EventArgs e)
        {
            // Each browse starts in the user's Personal folder; setting the path text raises
            // TextChanged, which re-evaluates the Import button.
            importFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (DialogResult.OK == importFileDialog.ShowDialog())
                textBoxImportPath.Text = importFileDialog.FileName;
        }
    }
}
