/*
 * A Windows Forms dialog that copies one stored thermostat or calorimeter calibration record to a
 * file the user chooses. Each time it is shown, OnShow rebuilds the drop-down from the device map
 * and refreshes the controls. Selection changes, path edits, Browse and user-level changes all go
 * through UpdateExportControls, which decides which controls and the Export button are enabled.
 * Export reads the selected node's record under the server device header and writes it as text or
 * binary depending on the convert checkbox. The constructor subscribes to a static user-level
 * event, and Dispose unsubscribes from it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    public class ExportCalibrationPage : Form, IDisplayStateListener
    {
        /// <summary>
        /// Queried for the thermostat and calorimeter nodes that fill the drop-down.
        /// </summary>
        private TAMAirThermostatDevice _device;
        private TAMAirThermostatDeviceCache _deviceCache;

        #region constants
        private readonly string c_productName = LabAssistantSettings.ProductName;
        /// <summary>
        /// Used both to read the source record and to write the exported file, so the output
        /// carries the same header as the stored record.
        /// </summary>
        private const string c_serverDeviceFileHeader = "Lab Assistant Server Device";
        #endregion

        #region componentProperties
        private System.ComponentModel.IContainer components;
        private Label label6;
        private ComboBox comboBoxExportDevices;
        private CheckBox checkBoxConvert;
        private Button buttonExportBrowse;
        private Label labelExportPath;
        private TextBox textBoxExportPath;
        private Label labelPathInstructions;
        private Button exportBtn;
        private Label label1;
        private SaveFileDialog exportFileDialog;
        #endregion

        /// <summary>
        /// Unsubscribing here matters because UserLevelChanged is a static event; without it the
        /// event would keep this form alive and keep calling its handler after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null) this.components.Dispose();
                DisposeUserLevelEvent();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label6 = new System.Windows.Forms.Label();
            this.comboBoxExportDevices = new System.Windows.Forms.ComboBox();
            this.checkBoxConvert = new System.Windows.Forms.CheckBox();
            this.buttonExportBrowse = new System.Windows.Forms.Button();
            this.labelExportPath = new System.Windows.Forms.Label();
            this.textBoxExportPath = new System.Windows.Forms.TextBox();
            this.labelPathInstructions = new System.Windows.Forms.Label();
            this.exportBtn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.exportFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.SuspendLayout();
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(37, 45);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(88, 13);
            this.label6.TabIndex = 8;
            this.label6.Text = "Device to export:";
            // 
            // comboBoxExportDevices
            // 
            this.comboBoxExportDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxExportDevices.FormattingEnabled = true;
            this.comboBoxExportDevices.Location = new System.Drawing.Point(131, 43);
            this.comboBoxExportDevices.Name = "comboBoxExportDevices";
            this.comboBoxExportDevices.Size = new System.Drawing.Size(519, 21);
            this.comboBoxExportDevices.TabIndex = 9;
            this.comboBoxExportDevices.SelectedIndexChanged += new System.EventHandler(this.comboBoxExportDevices_SelectedIndexChanged);
            // 
            // checkBoxConvert
            // 
            this.checkBoxConvert.AutoSize = true;
            this.checkBoxConvert.Enabled = false;
            this.checkBoxConvert.Location = new System.Drawing.Point(91, 125);
            this.checkBoxConvert.Name = "checkBoxConvert";
            this.checkBoxConvert.Size = new System.Drawing.Size(149, 17);
            this.checkBoxConvert.TabIndex = 14;
            this.checkBoxConvert.Text = "Convert from binary to text";
            this.checkBoxConvert.UseVisualStyleBackColor = true;
            // 
            // buttonExportBrowse
            // 
            this.buttonExportBrowse.Enabled = false;
            this.buttonExportBrowse.Location = new System.Drawing.Point(575, 97);
            this.buttonExportBrowse.Name = "buttonExportBrowse";
            this.buttonExportBrowse.Size = new System.Drawing.Size(75, 23);
            this.buttonExportBrowse.TabIndex = 13;
            this.buttonExportBrowse.Text = "B&rowse";
            this.buttonExportBrowse.UseVisualStyleBackColor = true;
            this.buttonExportBrowse.Click += new System.EventHandler(this.buttonExportBrowse_Click);
            // 
            // labelExportPath
            // 
            this.labelExportPath.AutoSize = true;
            this.labelExportPath.Enabled = false;
            this.labelExportPath.Location = new System.Drawing.Point(51, 101);
            this.labelExportPath.Name = "labelExportPath";
            this.labelExportPath.Size = new System.Drawing.Size(32, 13);
            this.labelExportPath.TabIndex = 11;
            this.labelExportPath.Text = "Path:";
            // 
            // textBoxExportPath
            // 
            this.textBoxExportPath.Enabled = false;
            this.textBoxExportPath.Location = new System.Drawing.Point(89, 98);
            this.textBoxExportPath.Name = "textBoxExportPath";
            this.textBoxExportPath.Size = new System.Drawing.Size(480, 20);
            this.textBoxExportPath.TabIndex = 12;
            this.textBoxExportPath.TextChanged += new System.EventHandler(this.textBoxExportPath_TextChanged);
            // 
            // labelPathInstructions
            // 
            this.labelPathInstructions.AutoSize = true;
            this.labelPathInstructions.Enabled = false;
            this.labelPathInstructions.Location = new System.Drawing.Point(37, 80);
            this.labelPathInstructions.Name = "labelPathInstructions";
            this.labelPathInstructions.Size = new System.Drawing.Size(394, 13);
            this.labelPathInstructions.TabIndex = 10;
            this.labelPathInstructions.Text = "Browse or type in the destination path where you want to export the calibration file.";
            // 
            // exportBtn
            // 
            this.exportBtn.Enabled = false;
            this.exportBtn.Location = new System.Drawing.Point(294, 150);
            this.exportBtn.Name = "exportBtn";
            this.exportBtn.Size = new System.Drawing.Size(75, 23);
            this.exportBtn.TabIndex = 15;
            this.exportBtn.Text = "&Export";
            this.exportBtn.UseVisualStyleBackColor = true;
            this.exportBtn.Click += new System.EventHandler(this.exportBtn_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(27, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(278, 13);
            this.label1.TabIndex = 16;
            this.label1.Text = "Select a thermostat or calorimeter calibration file to export.";
            // 
            // exportFileDialog
            // 
            this.exportFileDialog.DefaultExt = "dat";
            this.exportFileDialog.Filter = "Text files|*.txt|Data files|*.dat|Backup files|*.bak";
            this.exportFileDialog.Title = "Export calibration file";
            // 
            // ExportCalibrationPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(679, 194);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.comboBoxExportDevices);
            this.Controls.Add(this.checkBoxConvert);
            this.Controls.Add(this.buttonExportBrowse);
            this.Controls.Add(this.labelExportPath);
            this.Controls.Add(this.textBoxExportPath);
            this.Controls.Add(this.labelPathInstructions);
            this.Controls.Add(this.exportBtn);
            this.Name = "ExportCalibrationPage";
            this.Text = "ExportCalibration";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public ExportCalibrationPage(TAMAirThermostatDevice device)
        {
            this._device = device;
            // The cast throws InvalidCastException if the returned cache is of another type, so
            // construction fails before any controls exist.
            this._deviceCache = (TAMAirThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);

            InitializeComponent();
            if (comboBoxExportDevices.Items.Count > 0) comboBoxExportDevices.SelectedIndex = 0;   // select first item
            // Paired with DisposeUserLevelEvent, which Dispose calls.
            LabAssistantSettings.UserLevelChanged += LabAssistantSettings_UserLevelChanged;
        }

        /// <summary>
        /// Index 0 is the "(none)" string, so a real node is selected only when SelectedIndex &gt;
        /// 0. Thermostat nodes are requested with reload true and calorimeter nodes with reload
        /// false; the empty strings are passed through as the lookup filters.
        /// </summary>
        public void PopulateExportComboBox()
        {
            comboBoxExportDevices.Items.Clear();
            TamAirThermostatNode[] tstats = GetDeviceMapTAMAirThermostatNodes("", "", "", true);
            TamAirCalorimeterNode[] calons = GetDeviceMapTAMAirCalorimeterNodes("", "", false);
            comboBoxExportDevices.Items.Add("(none)");
            foreach (TamAirThermostatNode ick in tstats) comboBoxExportDevices.Items.Add(ick);
            foreach (TamAirCalorimeterNode ick in calons) comboBoxExportDevices.Items.Add(ick);
            // Items.Clear leaves SelectedIndex at -1, so setting 0 changes the index and raises
            // SelectedIndexChanged, which runs UpdateExportControls.
            if (comboBoxExportDevices.Items.Count > 0) comboBoxExportDevices.SelectedIndex = 0;   // select first item
        }

        public void UpdateExportControls()
        {
            try
            {
                // "(none)" is a string, so the `as` cast yields null and the whole chain of path
                // controls below is disabled.
                TamAirNode node = comboBoxExportDevices.SelectedItem as TamAirNode;
                labelPathInstructions.Enabled = node != null;
                labelExportPath.Enabled = labelPathInstructions.Enabled;
                textBoxExportPath.Enabled = labelExportPath.Enabled;
                buttonExportBrowse.Enabled = textBoxExportPath.Enabled;
                checkBoxConvert.Enabled = textBoxExportPath.Enabled;
                // For non-developers the box is hidden and unchecked, so Export writes binary and
                // the Text filter is dropped from the save dialog.
                checkBoxConvert.Visible = LabAssistantSettings.UserLevel == UserLevel.Developer;    // can only convert if a developer
                checkBoxConvert.Checked = checkBoxConvert.Visible;     // auto checked for now
                exportFileDialog.Filter = checkBoxConvert.Visible ? 
                    "Text files|*.txt|Data files|*.dat|Backup files|*.bak" : 
                    "Data files|*.dat|Backup files|*.bak";
                // Scans the path up to the first illegal character and reports it in a message
                // box. Because TextChanged calls this method, typing such a character shows the
                // box on that keystroke.
                bool ok = true;
                for (int idx = 0; idx < textBoxExportPath.Text.Length; idx++)
                {
                    char c = textBoxExportPath.Text[idx];
                    switch (c)
                    {
                        case '/':
                        case '*':
                        case '"':
                        case '<':
                        case '>':
                        case '?':
                        case '|':
                            ok = false;
                            break;
                        case ':':
                            // A colon is allowed only at index 1, as in a drive prefix: "C:\x.dat"
                            // passes, while "D:a:b" fails at index 3.
                            if (idx != 1)
                                ok = false;
                            break;
                        case '\\':
                            // A doubled backslash fails anywhere, including a leading "\\server"
                            // prefix, where index 1 follows a backslash at index 0.
                            if ((idx > 0) && (textBoxExportPath.Text[idx - 1] == '\\'))
                                ok = false;
                            break;
                    }
                    if (ok == false) 
                    {
                        MessageBox.Show(this, String.Format("Character '{0}' is illegal!", c), "Path Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    }
                } 
                // Export needs a valid path, an enabled path box, a real node, more than three
                // characters, and both FF checks to pass. For example, "C:\" (length 3) is
                // rejected, while "C:\a" (length 4) gets past the length test.
                exportBtn.Enabled = ok  && textBoxExportPath.Enabled && (comboBoxExportDevices.SelectedIndex > 0) && !FF.DirExists(textBoxExportPath.Text) && (textBoxExportPath.Text.Length > 3) && !FF.EndSep(textBoxExportPath.Text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The dialog always opens in the user's Personal (Documents) folder. If the user cancels,
        /// the path is unchanged, but the controls are still refreshed.
        /// </summary>
        private void buttonExportBrowse_Click(object sender, EventArgs e)
        {
            exportFileDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            if (System.Windows.Forms.DialogResult.OK == exportFileDialog.ShowDialog())
            {
                // Setting Text also raises TextChanged, so UpdateExportControls runs again after
                // this.
                textBoxExportPath.Text = exportFileDialog.FileName;
            }
            UpdateExportControls();
        }

        private void comboBoxExportDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateExportControls();
        }

        private void textBoxExportPath_TextChanged(object sender, EventArgs e)
        {
            UpdateExportControls();
        }

        /// <summary>
        /// The checks run in a fixed order, and each one can stop the export before anything is
        /// written: overwrite confirmation, non-empty directory and file parts, directory creation,
        /// selected node, then reading the record.
        /// </summary>
        private void exportBtn_Click(object sender, EventArgs e)
        {
            try
            {
                string dirPath = FF.GetFilePath(textBoxExportPath.Text);
                string fileName = FF.GetFileName(textBoxExportPath.Text);

                if (FF.FileExists(textBoxExportPath.Text))
                {
                    DialogResult drFE = MessageBox.Show(this, String.Format("File '{0}' already exists.\n\nOverwrite?", textBoxExportPath.Text), "File Exists", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (drFE == DialogResult.No) return;
                }

                // An empty directory or file-name part from the FF split aborts the export, even
                // after the user has agreed to overwrite.
                if ((dirPath.Length == 0) || (fileName.Length == 0))
                {
                    MessageBox.Show(this, String.Format("Bad path or filename!"), "Path Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (!FF.DirExists(dirPath))
                {
                    DialogResult drDE = MessageBox.Show(this, String.Format("The directory path '{0}' does not exist.\n\nCreate directory?", dirPath), "Export", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (drDE == DialogResult.No) return;
                    // Only reached after the user agrees. If creation fails, the export stops with
                    // an error.
                    if (!FF.DirCreate(dirPath))
                    {
                        MessageBox.Show(this, String.Format("Could not create directory path '{0}'!", dirPath), "Create Directory", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                TamAirNode node = comboBoxExportDevices.SelectedItem as TamAirNode;
                if (node == null)
                {
                    MessageBox.Show(this, String.Format("Device is null!"), "Build filename", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The node's _path names the stored record. The header passed here must match the
                // one the record was saved with.
                HeadedValue.ReadHeadedValue rhv = HeadedValue.readHeadedValue(node._path, c_serverDeviceFileHeader);
                if (rhv == null)
                {
                    MessageBox.Show(this, String.Format("Could not read in device data!"), "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Checked means text output, and the box is only checked for developers; otherwise
                // the same record is written in binary form.
                if (checkBoxConvert.Checked)
                    HeadedValue.writeHeadedValue(textBoxExportPath.Text, rhv.HeadedValue, c_serverDeviceFileHeader, false);
                else
                    HeadedValue.WriteBinaryHeadedValue(textBoxExportPath.Text, rhv.HeadedValue, c_serverDeviceFileHeader, false);

                MessageBox.Show(this, String.Format("Successfully exported device to '{0}'", textBoxExportPath.Text), "Export Success", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Clearing the path raises TextChanged, which disables Export because an empty
                // path fails the length test.
                textBoxExportPath.Text = "";
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is reported here instead of propagating to
                // the button handler.
                Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// Forwards the filters unchanged to the device and returns null, instead of throwing, if
        /// the lookup fails.
        /// </summary>
        public TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes(string idDevice, string containedDevice, string serialNumber, bool reload)
        {
            try
            {
                TamAirThermostatNode[] nodes = _device  .GetDeviceMapTAMAirThermostatNodes(idDevice, containedDevice, serialNumber, reload);
                return nodes;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Same pattern as the thermostat lookup: exceptions are swallowed and null is returned.
        /// </summary>
        public TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes(string idDevice, string serialNumber, bool reload)
        {
            try
            {
                TamAirCalorimeterNode[] nodes = _device  .GetDeviceMapTAMAirCalorimeterNodes(idDevice, serialNumber, reload);
                return nodes;
            }
            catch (Exception)
            {
            }
            return null;
        }

        #region UserLevelSecurity

        /// <summary>
        /// Raised from the static settings event, so the convert checkbox's visibility and the file
        /// filter follow the current user level.
        /// </summary>
        void LabAssistantSettings_UserLevelChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }

        /// <summary>
        /// Update this dialog's security controls.
        /// </summary>
        private void UpdateSecurityUI()
        {
            UpdateExportControls();
        }

        /// <summary>
        /// Unsubscribe from the user level changed event.
        /// </summary>
        private void DisposeUserLevelEvent()
        {
            LabAssistantSettings.UserLevelChanged -= LabAssistantSettings_UserLevelChanged;
        }
        #endregion

        #region IDisplayStateListener Members

        /// <summary>
        /// The list is rebuilt on every show so it reflects the current device map. Failures go to
        /// DeviceExceptionManager.OnShowFailed rather than escaping.
        /// </summary>
        public void OnShow()
        {
            try
            {
                PopulateExportComboBox();
                UpdateExportControls();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnShowFailed(ex);
            }
        }

        /// <summary>
        /// Nothing is torn down on hide; the next OnShow rebuilds the list.
        /// </summary>
        public void OnHide()
        {
        }

        #endregion	// IDisplayStateListener Members
    }
}
