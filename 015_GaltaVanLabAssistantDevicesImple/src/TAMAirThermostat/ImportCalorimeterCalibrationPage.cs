/*
 * Builds a calorimeter calibration device file from an imported headed-value file, on a borderless
 * WinForms page. Changing the path text re-reads the file. That fills in the serial number and
 * works out the channel type from the calibration data; the type choice is enabled only when it
 * can't be worked out. The import button is enabled only while the serial number passes
 * validation. Clicking it picks the target device id from the thermostat's friend devices and
 * refuses while any experiment is running. It then writes id, serial number and type into the data
 * set, saves it under the common application data Router\Devices folder, stores the thermostat's
 * contained device and exits the application.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using GaltaVan.Util;
using System.Threading;
using System.IO;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using System.Drawing;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat {
  public class ImportCalorimeterCalibrationPage : Form {
        #region Constants
        /// <summary>
        /// Header passed both when reading the source file and when writing the new device file.
        /// </summary>
        private const String c_serverDeviceFileHeader = "Lab Assistant Server Device";
        /// <summary>
        /// Minimum serial number length: "A1" is rejected without a message, while "A1-" passes the
        /// length check.
        /// </summary>
        private const int    c_requiredSerialNumberLength = 3;
        #endregion

        #region Member variables
        /// <summary>
        /// Thermostat whose friend devices, contained device and settings are read and updated
        /// during import.
        /// </summary>
        private TAMAirThermostatDevice            _device = null;
        private TAMAirThermostatDeviceCache       _deviceCache = null;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBoxCalType;
        private System.Windows.Forms.RadioButton radioButton3Channel;
        private System.Windows.Forms.RadioButton radioButton8Channel;
        private System.Windows.Forms.RadioButton radioButtonUnknown;
        private System.Windows.Forms.Button buttonImportBrowse;
        private System.Windows.Forms.Label labelSerialNumber;
        private System.Windows.Forms.Label labelEnterSerialNumber;
        private System.Windows.Forms.TextBox textBoxSerialNumber;
        private System.Windows.Forms.Label labelImportPath;
        private System.Windows.Forms.TextBox textBoxImportPath;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button importBtn;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.OpenFileDialog importFileDialog;
        /// <summary>
        /// Product name inserted into the restart and error messages.
        /// </summary>
        private string c_productName = LabAssistantSettings.ProductName;
        #endregion

        #region Construction
        /// <summary>
        /// The device cache is fetched before the controls exist. Every handler touches controls,
        /// so InitializeComponent must finish before the form is shown.
        /// </summary>
        public ImportCalorimeterCalibrationPage(TAMAirThermostatDevice device) {
            _device      = device;
            _deviceCache = (TAMAirThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);
            InitializeComponent();
        }
      #endregion

      #region Private functions

      /// <summary>
      /// Enables or disables the serial number label, prompt and text box together. The path
      /// handler passes the result of ValidImportPath, so the serial number can only be edited once
      /// a file has been read.
      /// </summary>
      private void RefreshImportGroup(bool bEnable) {
        labelSerialNumber.Enabled      = bEnable;
        labelEnterSerialNumber.Enabled = labelSerialNumber.Enabled;
        textBoxSerialNumber.Enabled    = labelSerialNumber.Enabled;
      }
      /// <summary>
      /// Puts the type radios and import button into their locked state first, so every early
      /// return leaves the form unable to import. Returns true only when the path exists and a
      /// headed value with the expected header can be read from it.
      /// </summary>
      private bool ValidImportPath() {
        radioButtonUnknown.Enabled = false;
        radioButton8Channel.Enabled = radioButtonUnknown.Enabled;
        radioButton3Channel.Enabled = radioButtonUnknown.Enabled;
        // Checking Unknown first stops a selection left over from an earlier file from carrying
        // into this one.
        radioButtonUnknown.Checked = true; 

        importBtn.Enabled = false;

        // If the file name is valid first make sure all of the ui controls are set to valid state
        bool bFileExists = FF.FileExists(textBoxImportPath.Text);
        if (! bFileExists)
          return false;

        // Read the file and don't interfer with rest of UI if there is a problem with the file
        DataSet dataSet = null;
        HeadedValue.ReadHeadedValue headedValue;
        try {
          headedValue = HeadedValue.readHeadedValue(textBoxImportPath.Text, c_serverDeviceFileHeader);
          if (headedValue == null)
            return false;
          dataSet = headedValue.HeadedValue.Value;
        } catch (Exception) {
          // Couldn't read file
          return false;
        }

        string idDevice;
        // Read the idDevice entry if the file has one.
        try {
          idDevice = dataSet.getString("publicData.idDevice");
        } catch (Exception) {
        }

        string serialNumber;
        // Writing the file's serial number into the text box fires textBoxSerialNumber_TextChanged
        // when the text differs. If the read throws, the box keeps whatever text it already held.
        try {
          serialNumber = dataSet.getString("publicData.serialNumber");
          textBoxSerialNumber.Text = serialNumber;
        } catch (Exception) {
        }

        int calorimeterType = -1;
        VectorValue calHardwareData = null;
        DataSet  calData = null;
        // Only the first hardware entry is asked for calorimeterType. Any exception here, for
        // example from a missing key, leaves calorimeterType at -1 and falls through to the count
        // checks below.
        try {
          calHardwareData = dataSet.getVector("publicData.calorimeterHardwareDatas");
          if (calHardwareData != null)
             calData = (DataSet)calHardwareData[0];
          if (calData != null)
            calorimeterType = calData.getRawInteger("calorimeterType");
        } catch (Exception) {
          // This is an older file that doesn't have the "calorimeterType" entry. Continue on.
        }

        // An explicit type wins over the entry count. A file with 8 entries and no type selects 8
        // Channel. A file with 5 entries and no type leaves Unknown checked and enables all three
        // radios for the user to choose.
        if (calorimeterType == (int)EnumTamAirCalType.EightChannel) 
          radioButton8Channel.Checked = true;
        else if (calorimeterType == (int)EnumTamAirCalType.ThreeChannel) 
          radioButton3Channel.Checked = true;
        else if (calHardwareData !=null && calHardwareData.Count == 8) 
          radioButton8Channel.Checked = true;
        else if (calHardwareData != null &&  calHardwareData.Count == 3) 
          radioButton3Channel.Checked = true;
        else {
          radioButtonUnknown.Checked = true;
          // Enable the unknown radiobutton so the user can select the type before 
          // finishing the import operation.
          radioButtonUnknown.Enabled = true;
          radioButton8Channel.Enabled = radioButtonUnknown.Enabled;
          radioButton3Channel.Enabled = radioButtonUnknown.Enabled;
        }

        // If the serial number is valid then enable the import button. Otherwise import will 
        // be disabled until a valid serial number is entered.
        importBtn.Enabled = IsSerialNumberValid(textBoxSerialNumber.Text);

        return true;
      }
    /// <summary>
    /// Rejects strings shorter than the minimum silently, then accepts each character that is a
    /// letter, digit, '-' or '_'. Char.IsLetterOrDigit also accepts non-ASCII letters. "AB_12"
    /// passes. "AB 12" shows a dialog naming the space and returns false.
    /// </summary>
    private bool IsSerialNumberValid(string serialNumber) {
      // Make sure the serial number is specified and that all characters are 
      // valid alphanumeric symbols
      if (serialNumber.Length < c_requiredSerialNumberLength)
        return false;
      for (int i = 0; i < serialNumber.Length; i++) {
        // Numeric and Alphabetic characters only valid.
        if (! Char.IsLetterOrDigit(serialNumber[i])) {
          // The underscore and dash are also valid characters
          switch (serialNumber[i])  {
            case '-' : continue;
            case '_' : continue;
            default  :
              // We got an invalid serial number character, show an error dialog and return false.
              MessageBox.Show(this,
                              string.Format("Serial number is invalid.\n\nThe character '{0}' is an invalid alphanumeric character.",serialNumber[i]),
                              "Serial Number Invalid", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
              return false;
          }
        }
      }
      return true;
    }
    /// <summary>
    /// Returns the IdDevice of each TAMAirDevice among the thermostat's friend devices, skipping
    /// null entries and other device types.
    /// </summary>
    private List<string> GetPicoSerialNumbers() {
      var picoSrcNumbers = new List<string>();
      // Get the devices that are containees of the Tam Air therm device. 
      Device[] devices = DeviceContaineeUtil.GetFriendDevices(_device);

      foreach (Device device in devices) {
        // Collect the id of every TAM Air device that is not null.
        if (device != null && device is TAMAirDevice) {
          picoSrcNumbers.Add(device.IdDevice);
        }
      }
      return picoSrcNumbers;
    }
        #endregion

      #region Event Handlers
    /// <summary>
    /// Each edit of the path, typed or set by Browse, re-validates the file and enables or disables
    /// the serial number controls.
    /// </summary>
    private void textBoxImportPath_TextChanged(object sender, EventArgs e) {
      RefreshImportGroup(ValidImportPath());
    }

      /// <summary>
      /// Setting the path text fires textBoxImportPath_TextChanged, so the chosen file is validated
      /// without a further step. Cancelling leaves the path unchanged.
      /// </summary>
      private void buttonImportBrowse_Click(object sender, EventArgs e) {
        importFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        if (DialogResult.OK == importFileDialog.ShowDialog()) {
          textBoxImportPath.Text = importFileDialog.FileName;
        }
      }

      /// <summary>
      /// Re-checked on every keystroke, so typing a disallowed character shows the error dialog
      /// immediately and disables import.
      /// </summary>
      private void textBoxSerialNumber_TextChanged(object sender, EventArgs e) {
        importBtn.Enabled = IsSerialNumberValid(textBoxSerialNumber.Text);
      }
    /// <summary>
    /// Checks run in order: calorimeter type, target device id, running experiments. Each failure
    /// shows a message and returns before any file is written.
    /// </summary>
    private void importBtn_Click(object sender, EventArgs e) {
      // Make sure the calorimter type is acceptable before proceeding.
      int calType = -1;
      if (radioButton8Channel.Checked) {
        calType = (int)EnumTamAirCalType.EightChannel;
      } else if (radioButton3Channel.Checked) {
        calType = (int)EnumTamAirCalType.ThreeChannel;
      } else {
        MessageBox.Show(this, "Cannot import file because the calorimeter type has not been specified.", 
          "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      // Get the pico srcs and make sure we have at least one before proceeding.
      List<string> srcNumbers = GetPicoSerialNumbers(); 
      if (srcNumbers.Count == 0) {
        MessageBox.Show(this, string.Format(
                           "No TAM Air thermostat was detected.\n\nMake sure the device is turned on and connected to the computer. Then restart the {0} software.", c_productName),
                                            "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      string idDev;
      // With exactly one friend TAMAirDevice its id is used directly. With two or more, the
      // thermostat's contained device decides, and it must be set and be a TAMAirDevice.
      if (srcNumbers.Count == 1) {
        idDev = srcNumbers[0];
      } else {
        // If the container has more than one thing in it then it has a contained device and we get 
        // the IdDevice off of there instead based on a device containee relationship.
        Device containedDevice = _device.GetContainedDevice();
        if (containedDevice == null  ||  !(containedDevice is TAMAirDevice)) {
          MessageBox.Show(this, "The 'Device in thermostat' field listed above was not set.\n\nSet it to the last known contained device and then try the import operation again.", 
            "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
        // Get the contained device from the acquired list that matches this one.
        idDev = containedDevice.IdDevice;
      }

      // Make sure an experiment isn't running first so you don't mess up the experiment
      Experiment[] allCurrentExperiments = ExperimentTracker.Current.GetExperiments();
      // Any tracked experiment blocks the import, regardless of which device it uses.
      if (allCurrentExperiments.Length > 0) {
        MessageBoxEx.Show(this, "Experiment In Progress", 
          new MessageBoxEx.TextParam(
                           string.Format("You currently have an experiment running.  The import operation cannot be completed while an experiment is running."))
          ,MessageBoxEx.MB_ICONS.Exclamation, MessageBoxEx.MB_BTNS.OK);
        return;
      }
      
      // Now we try to actually import the file
      bool bCreateOk = ImportCalibrationFile(textBoxImportPath.Text, idDev, textBoxSerialNumber.Text, calType);
      // On success the user is told to restart. The wait cursor and two-second pause come before
      // Application.Exit, because the new file is only loaded at the next start.
      if (bCreateOk) {
        MessageBoxEx.Show(null, string.Format("Restart {0}", c_productName),
          new MessageBoxEx.TextParam("File successfully imported.\r\n\r\n", null, null, 10.0F, null),
          new MessageBoxEx.TextParam(string.Format("{0} will now shutdown.\r\n\r\n", c_productName), Color.Red, null, 15.0F, FontStyle.Underline),
          new MessageBoxEx.TextParam(string.Format("Restart {0} to load the new file settings.", c_productName), Color.Red, null, 15.0F, FontStyle.Underline)
        , MessageBoxEx.MB_ICONS.Information, MessageBoxEx.MB_BTNS.OK);
        Cursor = Cursors.WaitCursor;
        Thread.Sleep(2000);
        Application.Exit();
      }
    }

    #endregion

    #region Private Helper functions

    /// <summary>
    /// Re-reads the file from the path text box, stamps it with the chosen id, serial number and
    /// type, and writes it as a device file. Returns false after showing a message on any
    /// rejection, on a declined overwrite or on an exception.
    /// </summary>
    private bool ImportCalibrationFile(string filename, string idDevice, string serialNumber, int calorimeterType) {
      try {
        // Get the file and make sure it decodes to be a valid file
        HeadedValue.ReadHeadedValue tamHeadedValue = HeadedValue.readHeadedValue(textBoxImportPath.Text, c_serverDeviceFileHeader);
        if (tamHeadedValue == null) {
          MessageBox.Show(this, "Could not read the calibration file", "Invalid File", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return false;
        }

        // Make sure the device that is getting the file is a cal device. Otherwise changing settings is taking
        // place and that is an error condition and we shouldn't continue.
        if (idDevice.ToLower().Contains("tamairtherm")) {
          MessageBox.Show(this, "Illegal operation!\n\nYou are attempting to import a thermostat calibration file into a calorimeter device.", 
            "Invalid File", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return false;
        }

        DataSet dataSet = tamHeadedValue.HeadedValue.Value;

        TamAirCalorimeterNode tamNode = new TamAirCalorimeterNode();

        // Insert the idDevice and serial number we discovered when the mapping was made. 
        dataSet.setString("publicData.idDevice", idDevice);
        dataSet.setString("publicData.serialNumber", serialNumber);
        dataSet.setString("privateData.assignedShortName", serialNumber);

        // Set the calorimeter type on every calibration data entry in the vector.
        VectorValue calHardwareData = dataSet.getVector("publicData.calorimeterHardwareDatas");
        if (calHardwareData == null) {
          MessageBox.Show(this, "Could not find any calibration data within the calibration file",
              "Invalid File", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return false;
        }
        // Every hardware entry gets the chosen type. A null entry aborts before anything is
        // written to disk, although earlier entries have already been changed in memory.
        for (int i = 0; i < calHardwareData.Count; i++) {
          DataSet calData = (DataSet)calHardwareData[i];
          if (calData == null) {
            MessageBox.Show(this, "Could not find any calibration data within the calibration file",
              "Invalid File", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
          }
          calData.setInteger("calorimeterType", calorimeterType);
        }

        // Do we have an existing device file to replace?
        string szNewTamAirDeviceFileName = string.Format("TAMAir {0}{1}.dat", idDevice, serialNumber == null || serialNumber.Length == 0 ? "" : "[" + serialNumber + "]");
        string szNewTamAirDeviceFilePath = LabAssistantSettings.CommonApplicationDataFolder + "\\Router\\Devices\\" + szNewTamAirDeviceFileName; 

        // The question is asked only when the target file already exists, because &&
        // short-circuits. Answering No aborts, and Yes goes on to overwrite it.
        if (FF.FileExists(szNewTamAirDeviceFilePath) && 
            MessageBox.Show(this, string.Format("A calibration file configured with serial number '{0}' already exists.  Do you want to overwrite this file?", serialNumber),
                              "Overwrite File", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) {
          return false;
        }

        // Cool. At this point all we need to do is write a new file out.
        HeadedValue.WriteBinaryHeadedValue(szNewTamAirDeviceFilePath, tamHeadedValue.HeadedValue, c_serverDeviceFileHeader, true);

      // The new serial number should be updated. Otherwise the wrong device will be found if just restarting the client.
      _device.SetContainedDevice(idDevice, serialNumber);
      _device.SaveSettingsNow();

      } catch (Exception exception) {
        MessageBox.Show(this, string.Format("Error importing file.\n\nException: '{0}'", exception.Message),
          "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }
      return true;
    }
        #endregion

        #region Windows UI constructed initialization code
        /// <summary>
        /// Releases designer components along with the form.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing && components != null ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }
        /// <summary>
        /// Designer layout and event wiring. The type radios, serial number controls and import
        /// button all start disabled, leaving only the path box and Browse usable until a readable
        /// file is chosen.
        /// </summary>
        private void InitializeComponent() {
          this.groupBoxCalType = new System.Windows.Forms.GroupBox();
          this.radioButton3Channel = new System.Windows.Forms.RadioButton();
          this.radioButton8Channel = new System.Windows.Forms.RadioButton();
          this.radioButtonUnknown = new System.Windows.Forms.RadioButton();
          this.buttonImportBrowse = new System.Windows.Forms.Button();
          this.labelSerialNumber = new System.Windows.Forms.Label();
          this.labelEnterSerialNumber = new System.Windows.Forms.Label();
          this.textBoxSerialNumber = new System.Windows.Forms.TextBox();
          this.labelImportPath = new System.Windows.Forms.Label();
          this.textBoxImportPath = new System.Windows.Forms.TextBox();
          this.label1 = new System.Windows.Forms.Label();
          this.importBtn = new System.Windows.Forms.Button();
          this.label2 = new System.Windows.Forms.Label();
          this.importFileDialog = new System.Windows.Forms.OpenFileDialog();
          this.groupBoxCalType.SuspendLayout();
          this.SuspendLayout();
          // 
          // groupBoxCalType
          // 
          this.groupBoxCalType.Controls.Add(this.radioButton3Channel);
          this.groupBoxCalType.Controls.Add(this.radioButton8Channel);
          this.groupBoxCalType.Controls.Add(this.radioButtonUnknown);
          this.groupBoxCalType.Location = new System.Drawing.Point(402, 94);
          this.groupBoxCalType.Name = "groupBoxCalType";
          this.groupBoxCalType.Size = new System.Drawing.Size(169, 89);
          this.groupBoxCalType.TabIndex = 8;
          this.groupBoxCalType.TabStop = false;
          this.groupBoxCalType.Text = "Calorimeter type";
          // 
          // radioButton3Channel
          // 
          this.radioButton3Channel.AutoSize = true;
          this.radioButton3Channel.Enabled = false;
          this.radioButton3Channel.Location = new System.Drawing.Point(17, 60);
          this.radioButton3Channel.Name = "radioButton3Channel";
          this.radioButton3Channel.Size = new System.Drawing.Size(73, 17);
          this.radioButton3Channel.TabIndex = 2;
          this.radioButton3Channel.TabStop = true;
          this.radioButton3Channel.Text = "3 Channel";
          this.radioButton3Channel.UseVisualStyleBackColor = true;
          // 
          // radioButton8Channel
          // 
          this.radioButton8Channel.AutoSize = true;
          this.radioButton8Channel.Enabled = false;
          this.radioButton8Channel.Location = new System.Drawing.Point(17, 39);
          this.radioButton8Channel.Name = "radioButton8Channel";
          this.radioButton8Channel.Size = new System.Drawing.Size(73, 17);
          this.radioButton8Channel.TabIndex = 1;
          this.radioButton8Channel.TabStop = true;
          this.radioButton8Channel.Text = "8 Channel";
          this.radioButton8Channel.UseVisualStyleBackColor = true;
          // 
          // radioButtonUnknown
          // 
          this.radioButtonUnknown.AutoSize = true;
          this.radioButtonUnknown.Enabled = false;
          this.radioButtonUnknown.Location = new System.Drawing.Point(17, 18);
          this.radioButtonUnknown.Name = "radioButtonUnknown";
          this.radioButtonUnknown.Size = new System.Drawing.Size(71, 17);
          this.radioButtonUnknown.TabIndex = 0;
          this.radioButtonUnknown.TabStop = true;
          this.radioButtonUnknown.Text = "Unknown";
          this.radioButtonUnknown.UseVisualStyleBackColor = true;
          // 
          // buttonImportBrowse
          // 
          this.buttonImportBrowse.Location = new System.Drawing.Point(497, 58);
          this.buttonImportBrowse.Name = "buttonImportBrowse";
          this.buttonImportBrowse.Size = new System.Drawing.Size(75, 23);
          this.buttonImportBrowse.TabIndex = 4;
          this.buttonImportBrowse.Text = "&Browse";
          this.buttonImportBrowse.UseVisualStyleBackColor = true;
          this.buttonImportBrowse.Click += new System.EventHandler(this.buttonImportBrowse_Click);
          // 
          // labelSerialNumber
          // 
          this.labelSerialNumber.AutoSize = true;
          this.labelSerialNumber.Enabled = false;
          this.labelSerialNumber.Location = new System.Drawing.Point(58, 116);
          this.labelSerialNumber.Name = "labelSerialNumber";
          this.labelSerialNumber.Size = new System.Drawing.Size(30, 13);
          this.labelSerialNumber.TabIndex = 6;
          this.labelSerialNumber.Text = "S/N:";
          // 
          // labelEnterSerialNumber
          // 
          this.labelEnterSerialNumber.AutoSize = true;
          this.labelEnterSerialNumber.Enabled = false;
          this.labelEnterSerialNumber.Location = new System.Drawing.Point(41, 95);
          this.labelEnterSerialNumber.Name = "labelEnterSerialNumber";
          this.labelEnterSerialNumber.Size = new System.Drawing.Size(261, 13);
          this.labelEnterSerialNumber.TabIndex = 5;
          this.labelEnterSerialNumber.Text = "Enter an alphanumeric serial number (3 digits or more).";
          // 
          // textBoxSerialNumber
          // 
          this.textBoxSerialNumber.Enabled = false;
          this.textBoxSerialNumber.Location = new System.Drawing.Point(93, 113);
          this.textBoxSerialNumber.Name = "textBoxSerialNumber";
          this.textBoxSerialNumber.Size = new System.Drawing.Size(103, 20);
          this.textBoxSerialNumber.TabIndex = 7;
          this.textBoxSerialNumber.TextChanged += new System.EventHandler(this.textBoxSerialNumber_TextChanged);
          // 
          // labelImportPath
          // 
          this.labelImportPath.AutoSize = true;
          this.labelImportPath.Location = new System.Drawing.Point(55, 63);
          this.labelImportPath.Name = "labelImportPath";
          this.labelImportPath.Size = new System.Drawing.Size(32, 13);
          this.labelImportPath.TabIndex = 2;
          this.labelImportPath.Text = "Path:";
          // 
          // textBoxImportPath
          // 
          this.textBoxImportPath.Location = new System.Drawing.Point(93, 60);
          this.textBoxImportPath.Name = "textBoxImportPath";
          this.textBoxImportPath.Size = new System.Drawing.Size(398, 20);
          this.textBoxImportPath.TabIndex = 3;
          this.textBoxImportPath.TextChanged += new System.EventHandler(this.textBoxImportPath_TextChanged);
          // 
          // label1
          // 
          this.label1.AutoSize = true;
          this.label1.Location = new System.Drawing.Point(41, 42);
          this.label1.Name = "label1";
          this.label1.Size = new System.Drawing.Size(397, 13);
          this.label1.TabIndex = 1;
          this.label1.Text = "Browse or type in the source path of the calorimeter calibration device file to import.";
          // 
          // importBtn
          // 
          this.importBtn.Enabled = false;
          this.importBtn.Location = new System.Drawing.Point(264, 184);
          this.importBtn.Name = "importBtn";
          this.importBtn.Size = new System.Drawing.Size(75, 23);
          this.importBtn.TabIndex = 9;
          this.importBtn.Text = "&Import";
          this.importBtn.UseVisualStyleBackColor = true;
          this.importBtn.Click += new System.EventHandler(this.importBtn_Click);
          // 
          // label2
          // 
          this.label2.AutoSize = true;
          this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
          this.label2.Location = new System.Drawing.Point(26, 13);
          this.label2.Name = "label2";
          this.label2.Size = new System.Drawing.Size(411, 16);
          this.label2.TabIndex = 0;
          this.label2.Text = "Create a new calorimeter calibration device file from an imported file.";
          // 
          // importFileDialog
          // 
          this.importFileDialog.DefaultExt = "dat";
          this.importFileDialog.FileName = "importFileDialog";
          this.importFileDialog.Filter = "*.dat|*.*";
          this.importFileDialog.Title = "Import calibration file";
          // 
          // ImportCalorimeterCalibrationPage
          // 
          this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
          this.ClientSize = new System.Drawing.Size(603, 229);
          this.Controls.Add(this.label2);
          this.Controls.Add(this.groupBoxCalType);
          this.Controls.Add(this.buttonImportBrowse);
          this.Controls.Add(this.labelSerialNumber);
          this.Controls.Add(this.labelEnterSerialNumber);
          this.Controls.Add(this.textBoxSerialNumber);
          this.Controls.Add(this.labelImportPath);
          this.Controls.Add(this.textBoxImportPath);
          this.Controls.Add(this.label1);
          this.Controls.Add(this.importBtn);
          this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
          this.MaximizeBox = false;
          this.MinimizeBox = false;
          this.Name = "ImportCalorimeterCalibrationPage";
          this.ShowIcon = false;
          this.ShowInTaskbar = false;
          this.Text = "Import Calorimeter Calibration Device File";
          this.groupBoxCalType.ResumeLayout(false);
          this.groupBoxCalType.PerformLayout();
          this.ResumeLayout(false);
          this.PerformLayout();

      }
        #endregion
    }
}
