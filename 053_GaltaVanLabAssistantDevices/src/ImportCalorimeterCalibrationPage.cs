/*
 * Runs a modal form that imports a calorimeter calibration file and attaches it to a chosen
 * thermostat. The constructor fills the thermostat list from the friend devices of the cache's
 * device. Typing or browsing a path runs ValidImportPath, which reads the headed-value file, fills
 * the serial number, infers the calorimeter type and decides whether Import is enabled;
 * RefreshImportGroup then enables or disables the serial number controls to match. Import works
 * out the target idDevice, and ImportCalibrationFile rewrites identity fields, stamps the type,
 * writes the file into the Router\Devices folder and sets the thermostat's containee. After a
 * successful import the application exits.
 */
using System;
using System.Windows.Forms;
using GaltaVan.DataSets;
using static GaltaVan.DataSets.HeadedValue;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using System.Drawing;

namespace GaltaVan.LabAssistant.Devices
{
	public class ImportCalorimeterCalibrationPage : Form
	{
        /// <summary>
        /// Header text passed both when reading the source file and when writing the destination
        /// file, so the two ends use the same header.
        /// </summary>
        private const string c_serverDeviceFileHeader = "Lab Assistant Server Device";
        /// <summary>
        /// Minimum serial number length checked by IsSerialNumberValid; a two-character serial such
        /// as "AB" keeps Import disabled.
        /// </summary>
        private const int c_requiredSerialNumberLength = 3;
		private System.ComponentModel.IContainer components;
		private GroupBox groupBoxImportDevice;
		private GroupBox groupBoxCalType;
		private RadioButton radioButton3Channel;
		private RadioButton radioButton8Channel;
		private RadioButton radioButtonUnknown;
		private Button buttonImportBrowse;
		private Label labelSerialNumber;
		private Label labelEnterSerialNumber;
		private TextBox textBoxSerialNumber;
		private Label labelImportPath;
		private TextBox textBoxImportPath;
		private Label label1;
		private Button importBtn;
		private ComboBox comboBoxThermostats;
		private Label labelThermostats;
        private OpenFileDialog importFileDialog;
        private Button buttonCancel;
        /// <summary>
        /// Its Device is the root for finding friend devices, and its IdDevice is the fallback
        /// target id when several TAM Air devices exist and the thermostat has no calorimeter
        /// containee.
        /// </summary>
        private DeviceCache _deviceCache;

        /// <summary>
        /// Releases the designer container when disposing, then lets the base form release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout, with the serial number controls, calorimeter type radio buttons and
        /// Import button starting disabled. It wires the path, serial and browse events that drive
        /// validation. The file filter shows "*.dat" but uses the pattern "*.*", so all files are
        /// listed.
        /// </summary>
        private void InitializeComponent()
        {
            groupBoxImportDevice = new System.Windows.Forms.GroupBox();
            buttonCancel = new System.Windows.Forms.Button();
            groupBoxCalType = new System.Windows.Forms.GroupBox();
            radioButton3Channel = new System.Windows.Forms.RadioButton();
            radioButton8Channel = new System.Windows.Forms.RadioButton();
            radioButtonUnknown = new System.Windows.Forms.RadioButton();
            buttonImportBrowse = new System.Windows.Forms.Button();
            labelSerialNumber = new System.Windows.Forms.Label();
            labelEnterSerialNumber = new System.Windows.Forms.Label();
            textBoxSerialNumber = new System.Windows.Forms.TextBox();
            labelImportPath = new System.Windows.Forms.Label();
            textBoxImportPath = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            importBtn = new System.Windows.Forms.Button();
            comboBoxThermostats = new System.Windows.Forms.ComboBox();
            labelThermostats = new System.Windows.Forms.Label();
            importFileDialog = new System.Windows.Forms.OpenFileDialog();
            groupBoxImportDevice.SuspendLayout();
            groupBoxCalType.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxImportDevice
            // 
            groupBoxImportDevice.Controls.Add(buttonCancel);
            groupBoxImportDevice.Controls.Add(groupBoxCalType);
            groupBoxImportDevice.Controls.Add(buttonImportBrowse);
            groupBoxImportDevice.Controls.Add(labelSerialNumber);
            groupBoxImportDevice.Controls.Add(labelEnterSerialNumber);
            groupBoxImportDevice.Controls.Add(textBoxSerialNumber);
            groupBoxImportDevice.Controls.Add(labelImportPath);
            groupBoxImportDevice.Controls.Add(textBoxImportPath);
            groupBoxImportDevice.Controls.Add(label1);
            groupBoxImportDevice.Controls.Add(importBtn);
            groupBoxImportDevice.Location = new System.Drawing.Point(15, 65);
            groupBoxImportDevice.Name = "groupBoxImportDevice";
            groupBoxImportDevice.Size = new System.Drawing.Size(577, 207);
            groupBoxImportDevice.TabIndex = 3;
            groupBoxImportDevice.TabStop = false;
            groupBoxImportDevice.Text = "Import calorimeter calibration file";
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            buttonCancel.Location = new System.Drawing.Point(283, 166);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(75, 23);
            buttonCancel.TabIndex = 9;
            buttonCancel.Text = "&Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // groupBoxCalType
            // 
            groupBoxCalType.Controls.Add(radioButton3Channel);
            groupBoxCalType.Controls.Add(radioButton8Channel);
            groupBoxCalType.Controls.Add(radioButtonUnknown);
            groupBoxCalType.Location = new System.Drawing.Point(389, 76);
            groupBoxCalType.Name = "groupBoxCalType";
            groupBoxCalType.Size = new System.Drawing.Size(169, 89);
            groupBoxCalType.TabIndex = 7;
            groupBoxCalType.TabStop = false;
            groupBoxCalType.Text = "Calorimeter type";
            // 
            // radioButton3Channel
            // 
            radioButton3Channel.AutoSize = true;
            radioButton3Channel.Enabled = false;
            radioButton3Channel.Location = new System.Drawing.Point(17, 60);
            radioButton3Channel.Name = "radioButton3Channel";
            radioButton3Channel.Size = new System.Drawing.Size(73, 17);
            radioButton3Channel.TabIndex = 2;
            radioButton3Channel.TabStop = true;
            radioButton3Channel.Text = "3 Channel";
            radioButton3Channel.UseVisualStyleBackColor = true;
            // 
            // radioButton8Channel
            // 
            radioButton8Channel.AutoSize = true;
            radioButton8Channel.Enabled = false;
            radioButton8Channel.Location = new System.Drawing.Point(17, 39);
            radioButton8Channel.Name = "radioButton8Channel";
            radioButton8Channel.Size = new System.Drawing.Size(73, 17);
            radioButton8Channel.TabIndex = 1;
            radioButton8Channel.TabStop = true;
            radioButton8Channel.Text = "8 Channel";
            radioButton8Channel.UseVisualStyleBackColor = true;
            // 
            // radioButtonUnknown
            // 
            radioButtonUnknown.AutoSize = true;
            radioButtonUnknown.Enabled = false;
            radioButtonUnknown.Location = new System.Drawing.Point(17, 18);
            radioButtonUnknown.Name = "radioButtonUnknown";
            radioButtonUnknown.Size = new System.Drawing.Size(71, 17);
            radioButtonUnknown.TabIndex = 0;
            radioButtonUnknown.TabStop = true;
            radioButtonUnknown.Text = "Unknown";
            radioButtonUnknown.UseVisualStyleBackColor = true;
            // 
            // buttonImportBrowse
            // 
            buttonImportBrowse.Location = new System.Drawing.Point(484, 40);
            buttonImportBrowse.Name = "buttonImportBrowse";
            buttonImportBrowse.Size = new System.Drawing.Size(75, 23);
            buttonImportBrowse.TabIndex = 3;
            buttonImportBrowse.Text = "&Browse";
            buttonImportBrowse.UseVisualStyleBackColor = true;
            buttonImportBrowse.Click += new System.EventHandler(this.buttonImportBrowse_Click);
            // 
            // labelSerialNumber
            // 
            labelSerialNumber.AutoSize = true;
            labelSerialNumber.Enabled = false;
            labelSerialNumber.Location = new System.Drawing.Point(45, 98);
            labelSerialNumber.Name = "labelSerialNumber";
            labelSerialNumber.Size = new System.Drawing.Size(30, 13);
            labelSerialNumber.TabIndex = 5;
            labelSerialNumber.Text = "S/N:";
            // 
            // labelEnterSerialNumber
            // 
            labelEnterSerialNumber.AutoSize = true;
            labelEnterSerialNumber.Enabled = false;
            labelEnterSerialNumber.Location = new System.Drawing.Point(28, 77);
            labelEnterSerialNumber.Name = "labelEnterSerialNumber";
            labelEnterSerialNumber.Size = new System.Drawing.Size(261, 13);
            labelEnterSerialNumber.TabIndex = 4;
            labelEnterSerialNumber.Text = "Enter an alphanumeric serial number (3 digits or more).";
            // 
            // textBoxSerialNumber
            // 
            textBoxSerialNumber.Enabled = false;
            textBoxSerialNumber.Location = new System.Drawing.Point(80, 95);
            textBoxSerialNumber.Name = "textBoxSerialNumber";
            textBoxSerialNumber.Size = new System.Drawing.Size(103, 20);
            textBoxSerialNumber.TabIndex = 6;
            textBoxSerialNumber.TextChanged += new System.EventHandler(this.textBoxSerialNumber_TextChanged);
            // 
            // labelImportPath
            // 
            labelImportPath.AutoSize = true;
            labelImportPath.Location = new System.Drawing.Point(42, 45);
            labelImportPath.Name = "labelImportPath";
            labelImportPath.Size = new System.Drawing.Size(32, 13);
            labelImportPath.TabIndex = 1;
            labelImportPath.Text = "Path:";
            // 
            // textBoxImportPath
            // 
            textBoxImportPath.Location = new System.Drawing.Point(80, 42);
            textBoxImportPath.Name = "textBoxImportPath";
            textBoxImportPath.Size = new System.Drawing.Size(398, 20);
            textBoxImportPath.TabIndex = 2;
            textBoxImportPath.TextChanged += new System.EventHandler(this.textBoxImportPath_TextChanged);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(28, 24);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(397, 13);
            label1.TabIndex = 0;
            label1.Text = "Browse or type in the source path of the calorimeter calibration device file to import.";
            // 
            // importBtn
            // 
            importBtn.Enabled = false;
            importBtn.Location = new System.Drawing.Point(187, 166);
            importBtn.Name = "importBtn";
            importBtn.Size = new System.Drawing.Size(75, 23);
            importBtn.TabIndex = 8;
            importBtn.Text = "&Import";
            importBtn.UseVisualStyleBackColor = true;
            importBtn.Click += new System.EventHandler(this.importBtn_Click);
            // 
            // comboBoxThermostats
            // 
            comboBoxThermostats.FormattingEnabled = true;
            comboBoxThermostats.Location = new System.Drawing.Point(35, 32);
            comboBoxThermostats.Name = "comboBoxThermostats";
            comboBoxThermostats.Size = new System.Drawing.Size(457, 21);
            comboBoxThermostats.TabIndex = 5;
            comboBoxThermostats.SelectedIndexChanged += new System.EventHandler(this.comboBoxThermostats_SelectedIndexChanged);
            // 
            // labelThermostats
            // 
            labelThermostats.AutoSize = true;
            labelThermostats.Location = new System.Drawing.Point(22, 15);
            labelThermostats.Name = "labelThermostats";
            labelThermostats.Size = new System.Drawing.Size(173, 13);
            labelThermostats.TabIndex = 4;
            labelThermostats.Text = "Thermostat containing new device.";
            // 
            // importFileDialog
            // 
            importFileDialog.DefaultExt = "dat";
            importFileDialog.FileName = "importFileDialog";
            importFileDialog.Filter = "*.dat|*.*";
            importFileDialog.Title = "Import calibration file";
            // 
            // ImportCalorimeterCalibrationPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(607, 289);
            this.Controls.Add(comboBoxThermostats);
            this.Controls.Add(labelThermostats);
            this.Controls.Add(groupBoxImportDevice);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ImportCalorimeterCalibrationPage";
            this.Text = "Import Calorimeter Calibration Device File";
            groupBoxImportDevice.ResumeLayout(false);
            groupBoxImportDevice.PerformLayout();
            groupBoxCalType.ResumeLayout(false);
            groupBoxCalType.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Product name inserted into the no-thermostat message and the restart messages.
        /// </summary>
        private string c_productName = LabAssistantSettings.ProductName;

        public ImportCalorimeterCalibrationPage(Form owner, DeviceCache deviceCache)
        {
            Owner = owner;
            // With no owner there is no parent form to center on, so the form centers on the
            // screen.
            StartPosition = (owner == null) ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

            _deviceCache = deviceCache;
            // Controls must exist before LoadThermostats fills the combo box.
            InitializeComponent();
            LoadThermostats();
        }

        /// <summary>
        /// Builds the thermostat combo box with a leading "no device" row, followed by every
        /// TAMAirThermostatDevice found among the friend devices. The item count then decides the
        /// default selection and whether the user can change it.
        /// </summary>
        private void LoadThermostats()
        {
            Device[] allDevices = DeviceContaineeUtil.GetFriendDevices(_deviceCache.Device);
            System.Collections.Generic.List<ListEntry> devices = new System.Collections.Generic.List<ListEntry>();

            //First entry will be none
            devices.Add(new ListEntry(null));

            for (int i = 0; i < allDevices.Length; i++)
            {
                Device device= allDevices[i];
                // Only thermostats are listed; calorimeters and other friend devices are skipped.
                if (device is TAMAirThermostatDevice)                               
                {	
                    devices.Add(new ListEntry(device));
                }
            }
            comboBoxThermostats.Items.Clear();
            for (int i = 0; i < devices.Count; i++)
            {
                comboBoxThermostats.Items.Add(devices[i]);             
            }
            	
            // The count includes the leading "no device" row: 1 means no thermostat was found, and
            // 2 means exactly one was found.
            switch(comboBoxThermostats.Items.Count)
            {
                case 1:
                {
                    //No devices available: present a blank list and disable any calibration activity
                    comboBoxThermostats.SelectedIndex=0;
                    comboBoxThermostats.Enabled=false;
                    break;
                }
                case 2:
                {
                    //Only one device available, so select this device and disallow changes
                    comboBoxThermostats.SelectedIndex=1;
                    comboBoxThermostats.Enabled=false;
                    break;
                }
                default:
                {
                    //Multiple devices available, so enable changes, and default the list to no selected device
                    comboBoxThermostats.SelectedIndex=0;
                    comboBoxThermostats.Enabled=true;
                    break;
                }
            }
            //Adjust the label appropriately
            labelThermostats.Enabled = comboBoxThermostats.Enabled;
        }

        /// <summary>
        /// Shows one error box for every character that is not a letter or digit, so "A#$1"
        /// produces two boxes. It then reruns path validation, which recomputes whether Import is
        /// enabled from the serial text.
        /// </summary>
        private void textBoxSerialNumber_TextChanged(object sender, EventArgs e)
        {
            foreach (char c in textBoxSerialNumber.Text)
            {
                if (!(char.IsLetterOrDigit(c)))
                {
                    MessageBox.Show(String.Format("Serial number is invalid.\n\nThe character '{0}' is an invalid alphanumeric character.", c),
                          "Serial Number Invalid", 
                         System.Windows.Forms.MessageBoxButtons.OK, 
                         MessageBoxIcon.Error);
                }
            }
            // ValidImportPath returns true only when the file exists and parses, so the serial
            // number controls stay disabled for a missing or unreadable file.
            RefreshImportGroup(ValidImportPath());
        }

        private void buttonImportBrowse_Click(object sender, EventArgs e)
        {
            // Opens in the user's Personal folder. Accepting a file sets the path text, whose
            // TextChanged handler then validates it.
            importFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (DialogResult.OK == importFileDialog.ShowDialog())
            {
                textBoxImportPath.Text = importFileDialog.FileName;
            }
        }

        private void textBoxImportPath_TextChanged(object sender, EventArgs e)
        {
            // Every edit of the path, typed or set by browsing, re-reads the file and resets the
            // type radio buttons and the Import button.
            RefreshImportGroup(ValidImportPath());
        
        }

        /// <summary>
        /// Returns the text box content as it stands, without applying IsSerialNumberValid.
        /// </summary>
        public string GetSerialNumber()
        {
            return this.textBoxSerialNumber.Text;
        }

        /// <summary>
        /// Uses the same 0 = 8 channel, 1 = 3 channel encoding as the file's calorimeterType field.
        /// Any state other than 8 Channel checked, including Unknown, returns 1.
        /// </summary>
        public int GetCalorimeterType()
        {
            if (radioButton8Channel.Checked)
            {
                return 0;
            }
            else // 3 channel
            {
                return 1;
            }
        }

        #region Import Group Validation and updating
        /// <summary>
        /// Enables or disables the serial number label, hint and text box as one group.
        /// </summary>
        private void RefreshImportGroup(bool bEnable)
        {
            labelSerialNumber.Enabled = bEnable;
            labelEnterSerialNumber.Enabled = labelSerialNumber.Enabled;
            textBoxSerialNumber.Enabled = labelSerialNumber.Enabled;
        }

        /// <summary>
        /// Validates the import file and updates the form from it, returning true only if the file
        /// exists and its headed value can be read. Before any checks it resets the radio buttons
        /// to a disabled Unknown and disables Import, so every early false return leaves that reset
        /// state.
        /// </summary>
        private bool ValidImportPath()
        {
            radioButtonUnknown.Enabled = false;
            radioButton8Channel.Enabled = radioButtonUnknown.Enabled;
            radioButton3Channel.Enabled = radioButtonUnknown.Enabled;
            radioButtonUnknown.Checked = true;
            importBtn.Enabled = false;

            if (!(FF.FileExists(textBoxImportPath.Text)))
            {
                return false;
            }
            DataSet publicData;
            ReadHeadedValue headedValue;
            try
            {
                // A null result or any exception while reading counts as an invalid file.
                headedValue = HeadedValue.readHeadedValue(textBoxImportPath.Text, c_serverDeviceFileHeader);
                if (headedValue == null)
                {
                    return false;
                }
                publicData = headedValue.HeadedValue.Value;
            }
            catch (Exception)
            {
                return false;
            }
            try
            {
                publicData.getString("publicData.idDevice");
            }
            catch (Exception)
            {
                //probably a bad import file
            }
            try
            {
                // A serial number read from the file is copied into the text box, and whether the
                // box is editable at this point depends on the user level.
                string serialNumber = publicData.getString("publicData.serialNumber");
                this.textBoxSerialNumber.Text = serialNumber;
                if (LabAssistantSettings.UserLevel == UserLevel.Developer)
                {
                    this.textBoxSerialNumber.Enabled = true;
                }
                else
                {
                    this.textBoxSerialNumber.Enabled = false;
                }
            }
            catch (Exception)
            {
                // A file with no readable serial number leaves the box editable so one can be
                // typed in.
                this.textBoxSerialNumber.Enabled = true;
            }

            // Keeps -1 as "not found" when the vector, its first entry or the calorimeterType
            // field is missing or fails to read.
            int calorimeterType = -1;
            VectorValue calorimeterHardwareDatas = null;
            DataSet calibrationDataSet= null;
            try
            {
                calorimeterHardwareDatas = publicData.getVector("publicData.calorimeterHardwareDatas");
                if (calorimeterHardwareDatas != null)
                {
                    // Only the first hardware entry is checked for an explicit calorimeterType.
                    calibrationDataSet = (DataSet)calorimeterHardwareDatas[0];
                }
                if (calibrationDataSet != null)
                {
                    calorimeterType = calibrationDataSet.getRawInteger("calorimeterType");
                }
            }
            catch (Exception)
            {
                //probably a bad import file
            }

            // An explicit type wins first. Failing that, the number of hardware entries decides: a
            // file with 8 entries and no calorimeterType selects 8 Channel, and 3 entries selects
            // 3 Channel.
            if (calorimeterType == 0)
            {
                radioButton8Channel.Checked = true;
            }
            else if (calorimeterType == 1)
            {
                radioButton3Channel.Checked = true;
            }
            else if (calorimeterHardwareDatas != null && calorimeterHardwareDatas.Count == 8)
            {
                this.radioButton8Channel.Checked = true;
            }
            else if (calorimeterHardwareDatas != null && calorimeterHardwareDatas.Count == 3)
            {
                this.radioButton3Channel.Checked = true;
            }
            else
            {
                // When the type can't be inferred, the radio buttons are enabled so the user must
                // choose; Import refuses to go on while Unknown stays checked.
                radioButtonUnknown.Checked = true;
                radioButtonUnknown.Enabled = true;
                radioButton8Channel.Enabled = radioButtonUnknown.Enabled;
                radioButton3Channel.Enabled = radioButtonUnknown.Enabled;
            }

            // Import is enabled only for a valid serial number. Note that this check can itself
            // show an error box for a bad character.
            importBtn.Enabled = IsSerialNumberValid(textBoxSerialNumber.Text);
            return true;
        }

        /// <summary>
        /// Collects the IdDevice of each TAMAirDevice among the friend devices. Its count chooses
        /// how importBtn_Click picks the target id.
        /// </summary>
        private System.Collections.Generic.List<string> GetPicoSerialNumbers()
        {
            System.Collections.Generic.List<string> serialNumbers = new System.Collections.Generic.List<string>();
            Device[] allDevices = DeviceContaineeUtil.GetFriendDevices(_deviceCache.Device);
            foreach(Device device in allDevices)
            {
                if (device != null && device is TAMAirDevice)
                {
                    serialNumbers.Add(device.IdDevice);
                }
            }
            return serialNumbers;
        }

        /// <summary>
        /// Accepts letters, digits, '-' and '_' with a length of at least 3. "AB-1" passes, while
        /// "AB" fails without any message. "A#12" shows an error naming '#' and fails at that
        /// character.
        /// </summary>
        private bool IsSerialNumberValid(string serialNumber)
        {
            if (serialNumber.Length < c_requiredSerialNumberLength)
            {
                return false;
            }
            for(int i = 0; i < serialNumber.Length; i++)
            {
                if (!char.IsLetterOrDigit(serialNumber[i]))
                {
                    switch (serialNumber[i])
                    {
                        case '-':
                        case '_':
                        {
                            break;
                        }
                        default:
                        {
                            MessageBox.Show(this, String.Format("Serial number is invalid.\n\nThe character '{0}' is an invalid alphanumeric character.", serialNumber[i]),
                                            "Serial Number Invalid",
                                            System.Windows.Forms.MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
                            
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Resolves the target thermostat, calorimeter type and target idDevice, then runs the
        /// import and, on success, shuts the application down.
        /// </summary>
        private void importBtn_Click(object sender, EventArgs e)
        {
            ListEntry listEntry=(ListEntry) comboBoxThermostats.SelectedItem;
            // The "no device" row holds a null device, so selecting it makes thermostat null and
            // the click does nothing.
            TAMAirThermostatDevice thermostat = listEntry.GetDevice() as TAMAirThermostatDevice;

            if (thermostat == null)
            {
                return;
            }
            
            int calorimeterType =-1;
            if (radioButton8Channel.Checked)
            {
                calorimeterType = 0;
            }
            else if (radioButton3Channel.Checked)
            {
                calorimeterType = 1;
            }
            else 
            {
                //you must know the channel type of a calibration file
                MessageBox.Show(this,"Cannot import file because the calorimeter type has not been specified.",
                    "Import Error", 
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);
                return;
            }
            //Get pico serial Numbers
            System.Collections.Generic.List<string> picoSerialNumbers = GetPicoSerialNumbers();
            // With no TAM Air device present there is no id to import under, so the user is told
            // to connect the hardware and restart.
            if (picoSerialNumbers.Count==0)
            {
                MessageBox.Show(this, 
                                String.Format("No TAM Air thermostat was detected.\n\nMake sure the device is turned on and connected to the computer. Then restart the {0} software.", c_productName),
                                "Import Error", 
                                System.Windows.Forms.MessageBoxButtons.OK, 
                                MessageBoxIcon.Error);
                return;

            } 
            string importIdDevice;
            // With exactly one TAM Air device, its id is used without asking. With several, the
            // thermostat's current containee decides.
            if (picoSerialNumbers.Count == 1)
            {
                importIdDevice = picoSerialNumbers[0];
            }
            else
            {
                Device containeeDevice = thermostat.GetContainedDevice();
                if ((containeeDevice != null) && (containeeDevice is TAMAirDevice))
                {
                    //Warning: There is a calorimeter containee, but its no the device we are loading to
                    //String.Compare(containeeDevice.IdDevice.ToLower(), thermostat.IdDevice.ToLower()) != 0 means:
                    //There is a containee that not the one we are importing, so ask to overwrite
                    if ((String.Compare(containeeDevice.IdDevice.ToLower(), thermostat.IdDevice.ToLower()) != 0)
                        && (DialogResult.No == MessageBox.Show(this,
                                                         string.Format("Warning!  The selected thermostat in the \'Thermostat containing new device\' field listed above currently contains calorimeter with idDevice \'{0}\'.\n\nAre you sure you want to change it?",containeeDevice.IdDevice),
                                                         "Import Warning",
                                                        System.Windows.Forms.MessageBoxButtons.YesNo,
                                                        MessageBoxIcon.Warning)))
                    {
                        return;
                    }
                    importIdDevice = containeeDevice.IdDevice;
                }
                else //or the thermostat does not contain an calorimeter
                {
                    // Without a calorimeter containee, the cache's own device id becomes the
                    // target.
                    importIdDevice = _deviceCache.Device.IdDevice;
                }
            }
            bool bSuccess=ImportCalibrationFile(thermostat, 
                            textBoxImportPath.Text, 
                            importIdDevice,
                            textBoxSerialNumber.Text,
                            calorimeterType);

            if (bSuccess)
            {
                MessageBoxEx.TextParam[] parameters = {new MessageBoxEx.TextParam("File successfully imported.\r\n\r\n", null, null, 10f, null),
                                                  new MessageBoxEx.TextParam(String.Format("{0} will now shutdown.\r\n\r\n", c_productName),Color.Red,null,15f,FontStyle.Underline),
                                                  new MessageBoxEx.TextParam(String.Format("Restart {0} to load the new file settings.", c_productName),Color.Red,null,15f,FontStyle.Underline)};

                MessageBoxEx.Show(null,
                            String.Format("Restart {0}", c_productName),
                            parameters,
                            MessageBoxEx.MB_ICONS.MB_ICONINFORMATION,
                            MessageBoxEx.MB_BTNS.MB_OK);

                // After the restart notice, the form shows a wait cursor and pauses for two
                // seconds before exiting the application.
                Cursor = Cursors.WaitCursor;

                //this is here for when calorimeter device is hosted offline.  It will need time so the import can occur 
                System.Threading.Thread.Sleep(2000); 

                Application.Exit();
                // Setting Cancel before closing means the caller sees Cancel even after a
                // successful import.
                DialogResult = DialogResult.Cancel;
                Close();  //effectively "cancels" the import by not doing anything since the user had to restart anyway
            }
        }

        /// <summary>
        /// Re-reads the headed value from the path text box and rejects a target id containing
        /// "tamairtherm", compared case-insensitively. It sets idDevice, serialNumber and
        /// assignedShortName, stamps calorimeterType into every hardware entry, writes the result
        /// and updates the thermostat. Any exception is reported in a message box and yields false.
        /// </summary>
        private bool ImportCalibrationFile(TAMAirThermostatDevice device, 
            string filename, 
            string idDevice, 
            string serialNumber, 
            int calorimeterType)
        {
            try
            {
                ReadHeadedValue headedValue = HeadedValue.readHeadedValue(textBoxImportPath.Text, c_serverDeviceFileHeader);
                if (headedValue==null)
                {
                    MessageBox.Show(this, "Could not read the calibration file", "Invalid File", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        MessageBoxIcon.Error);
                    return false;
                }

                //yes, this should never happen
                if (idDevice.ToLower().Contains("tamairtherm"))
                {
                    MessageBox.Show(this, String.Format("Illegal operation!\n\nYou are attempting to import a thermostat calibration file into a calorimeter device."),
                        "Invalid File", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        MessageBoxIcon.Error);
                    return false;
                }
                
                DataSet publicData =headedValue.HeadedValue.Value;
                new TamAirCalorimeterNode();
                
                //calibration file will NOT have a serial number of idDevice, so set it for the device:
                publicData.setString("publicData.idDevice",idDevice);
                publicData.setString("publicData.serialNumber", serialNumber);
                publicData.setString("privateData.assignedShortName", serialNumber);

                VectorValue calorimeterHardwareDatas = publicData.getVector("publicData.calorimeterHardwareDatas");
                if (calorimeterHardwareDatas==null)
                {
                    MessageBox.Show(this, "Could not find any calibration data within the calibration file", "Invalid File", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                    
                }
                // Every entry gets the type chosen in the dialog, overriding any value the file
                // already had. A null entry aborts the import before anything is written.
                for (int i = 0; i < calorimeterHardwareDatas.Count; i++)
                {
                    DataSet calibrationDataSet = (DataSet)calorimeterHardwareDatas[i];
                    if (calibrationDataSet == null)
                    {
                        MessageBox.Show(this, "Could not find any calibration data within the calibration file", "Invalid File", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    calibrationDataSet.setInteger("calorimeterType",calorimeterType);
                }

                // The serial number is appended in brackets only when it is non-empty. For
                // example, id "X1" with serial "ABC" gives "TAMAir X1[ABC].dat", and with an empty
                // serial gives "TAMAir X1.dat".
                string destinationFilenameOnly = String.Format("TAMAir {0}{1}.dat", idDevice, ((serialNumber == null) || (serialNumber.Length == 0)) ? "" : "[" + serialNumber + "]");
                string destinationOutputFilename = LabAssistantSettings.CommonApplicationDataFolder 
                                                    + "\\Router\\Devices\\" + destinationFilenameOnly;

                //An existing file was found and the new file will not overwrite, so return false
                if (FF.FileExists(destinationOutputFilename) && 
                    (MessageBox.Show(this, 
                                        String.Format("A calibration file configured with serial number '{0}' already exists.  Do you want to overwrite this file?",serialNumber),
                                        "Overwrite File",
                                        System.Windows.Forms.MessageBoxButtons.YesNo,
                                        System.Windows.Forms.MessageBoxIcon.Question) == DialogResult.No))
                {
                    return false;
                }
                
                
                // The file is written before the containee is set, so a failed write never reaches
                // the thermostat update.
                HeadedValue.WriteBinaryHeadedValue(destinationOutputFilename, headedValue.HeadedValue, c_serverDeviceFileHeader, true);

                //set the containee: the relationship is being rebuild...
                device.SetContainedDevice(idDevice, serialNumber);
                // Saves the thermostat settings immediately, so the new containee is stored before
                // the application exits.
                device.SaveSettingsNow();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, 
                    String.Format("Error importing file.\n\nException: '{0}'", error.Message), "Import Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Selection changes take no action here; importBtn_Click reads the selected item directly.
        /// </summary>
        private void comboBoxThermostats_SelectedIndexChanged(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Combo box item pairing a device with a display name. A null device stands for the "no
        /// device" row, whose name comes from the resource string.
        /// </summary>
        sealed class ListEntry
        {
            internal Device device;
            internal string name;

            internal ListEntry(Device device)
            {
                this.device = device;

                if (this.device != null)
                {
                    // When the device has a cache, the cache's name is preferred over the device's
                    // own name.
                    DeviceCache cache = DeviceCacheManager.GetDeviceCache(device);

                    if (cache != null)
                        this.name = cache.Name;
                    else
                        this.name = device.Name;
                }
                else
                    this.name = LabAssistantResources.GetDefaultString("t2cf_noDevice");
            }



            /// <summary>
            /// Device rows display as "Name (IdDevice)", and the "no device" row shows just its
            /// name.
            /// </summary>
            public override string ToString()
            {
                if (device == null)
                    return name;
                else
                    return name + " (" + device.IdDevice + ")";
            }

            /// <summary>
            /// Hashes by name only. This stays consistent with Equals, because equal entries always
            /// have equal names.
            /// </summary>
            public override int GetHashCode()
            {
                return name.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (obj.GetType() != this.GetType())
                    return false;

                ListEntry other = (ListEntry)obj;

                if (!string.Equals(other.name, this.name))
                    return false;

                // Devices are compared by reference, so two entries naming different device
                // objects are never equal.
                if (other.device != this.device)
                    return false;

                return true;
            }

            public bool IsDevice()
            {
                return device != null;
            }

            public Device GetDevice()
            {
                return device;
            }
        }
	}
}
