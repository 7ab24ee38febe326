/*
 * Shows a modal dialog that records a serial number and a calorimeter type (8 or 3 channel) for
 * the device held in a device cache, and attaches that device to a thermostat. The constructor
 * fills the thermostat list from the device's friend devices, keeping only thermostat devices and
 * putting a placeholder row first. Edits to the serial number and thermostat selection re-run
 * ValidateInput, which decides whether OK is enabled. On OK the thermostat and the device both get
 * the serial number and are saved, and the type is pushed to the device by reflection.
 */
namespace GaltaVan.LabAssistant.Devices {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Reflection;
    using System.Windows.Forms;

    using GaltaVan.LabAssistant.Core;
    public class TAMAirNewFileSettings : Form {

        /// <summary>
        /// The device being configured; its Device supplies the friend list and receives every
        /// write made on OK.
        /// </summary>
        DeviceCache _deviceCache;

        private IContainer components = null;
        private GroupBox groupBoxCalType;
        private RadioButton radioButton8Channel;
        private TextBox textBoxSerialNumber;
        private Label label1;
        private RadioButton radioButton3Channel;
        private Label labelInstructions;
        private Button buttonOk;
        private Button buttonCancel;
        private Label labelThermostats;
        private ComboBox comboBoxThermostats;

        /// <summary>
        /// One combo-box row: a thermostat device, or null for the placeholder row. The name comes
        /// from the device's cache when one exists, otherwise from the device itself.
        /// </summary>
        private sealed class ListEntry {
            internal Device device;
            internal string name;
            internal ListEntry(Device device) {
                this.device = device;
                if (this.device != null) {
                    DeviceCache devCache = DeviceCacheManager.GetDeviceCache(device);
                    if (devCache != null) {
                        this.name = devCache.Name;
                    } else {
                        this.name = device.Name;
                    }
                } else {
                    // The placeholder row always sits at index 0, which ValidateInput treats as
                    // "nothing chosen".
                    this.name = LabAssistantResources.GetDefaultString("t2cf_noDevice");
                }
            }
            /// <summary>
            /// The description of the device being shown.
            /// </summary>
            public override string ToString() {
                if (this.device == null) {
                    return this.name;
                } else {
                    // A device row shows as name plus id, for example "Name (id)".
                    return this.name + " (" + this.device.IdDevice + ")";
                }
            }
            /// <summary>
            /// Override
            /// </summary>
            public override int GetHashCode() {
                // Hashes only the name, which stays consistent with Equals because equal entries
                // must also have equal names.
                return this.name.GetHashCode();
            }
            /// <summary>
            /// Override
            /// </summary>
            public override bool Equals(object obj) {
                if (obj == null) {
                    return false;
                }
                if (obj.GetType() != this.GetType()) {
                    return false;
                }
                ListEntry other = (ListEntry)obj;
                if (!string.Equals(other.name, this.name)) {
                    return false;
                }
                // Devices are compared by reference, so two entries with the same name but
                // different device objects are not equal.
                if (other.device != this.device) {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Is device
            /// </summary>
            public bool IsDevice() {
                return this.device != null;
            }
            /// <summary>
            /// GetDevice
            /// </summary>
            public Device GetDevice() {
                return this.device;
            }
        }
        /// <summary>
        /// The owner must be a Form or null; a null owner centres the dialog on screen.
        /// InitializeComponent must run before the controls are touched, and LoadThermostats comes
        /// last because setting SelectedIndex fires SelectedIndexChanged, which reads the other
        /// controls.
        /// </summary>
        public TAMAirNewFileSettings(IWin32Window owner, DeviceCache deviceCache) {
            this.Owner = (Form)owner;
            this.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            _deviceCache = deviceCache;
            InitializeComponent();
            this.radioButton8Channel.Checked = true;
            // OK starts disabled and only ValidateInput turns it back on.
            this.buttonOk.Enabled = false;
            this.buttonCancel.Enabled = true;
            LoadThermostats();
        }

        /// <summary>
        /// Builds the rows, then picks a selection by count. With only the placeholder, the list is
        /// locked and OK can never be enabled. With one thermostat (count 2) it is preselected and
        /// locked. With two thermostats (count 3) the placeholder stays selected and the user must
        /// choose.
        /// </summary>
        void LoadThermostats() {
            Device[] friends = DeviceContaineeUtil.GetFriendDevices(_deviceCache.Device);
            List<ListEntry> entries = new List<ListEntry>();
            entries.Add(new ListEntry(null));
            for (int t = 0; t < friends.Length; t++) {
                Device device = friends[t];
                if (device is GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat.TAMAirThermostatDevice) {
                    entries.Add(new ListEntry(device));
                }
            }
            comboBoxThermostats.Items.Clear();
            for (int i = 0; i < entries.Count; i++) {
                comboBoxThermostats.Items.Add(entries[i]);
            }
            switch (comboBoxThermostats.Items.Count) {
                case 1:
                    comboBoxThermostats.SelectedIndex = 0;
                    comboBoxThermostats.Enabled = false;
                    break;
                case 2:
                    comboBoxThermostats.SelectedIndex = 1;
                    comboBoxThermostats.Enabled = false;
                    break;
                default:
                    comboBoxThermostats.SelectedIndex = 0;
                    comboBoxThermostats.Enabled = true;
                    break;
            }
            // The label is dimmed whenever the list is locked.
            labelThermostats.Enabled = comboBoxThermostats.Enabled;
        }

        /// <summary>
        /// Shows one error box for each character that is not a letter or digit but leaves the text
        /// as typed. For "A-1" one message appears, and the length check still counts all three
        /// characters.
        /// </summary>
        private void textBoxSerialNumber_TextChanged(object sender, EventArgs e) {
            char c;
            string serialNumber = textBoxSerialNumber.Text;
            for (int t = 0; t < serialNumber.Length; t++) {
                c = serialNumber[t];
                if (!(char.IsLetterOrDigit(c))) {
                    MessageBox.Show(
                        string.Format(
                            "Serial number is invalid.\n\nThe character '{0}' is an invalid alphanumeric character.",
                            c
                        ),
                        "Serial Number Invalid",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            ValidateInput();
            return;
        }

        /// <summary>
        /// Ensures that all of the input data is correctly inputted before enabling user to click 'OK'.
        /// </summary>
        void ValidateInput() {
            // Disabling first means every early return below leaves OK disabled.
            buttonOk.Enabled = false;
            if (radioButton8Channel.Checked == radioButton3Channel.Checked) {
                return;
            }
            // For example, "AB" keeps OK disabled and "AB1" passes.
            if (textBoxSerialNumber.Text.Length < 3) {
                return;
            }
            // Rejects both the placeholder row (index 0) and no selection (-1).
            if (comboBoxThermostats.SelectedIndex < 1) {
                return;
            }
            buttonOk.Enabled = true;
        }

        public string GetSerialNumber() {
            return this.textBoxSerialNumber.Text;
        }
        /// <summary>
        /// 0 means 8 channel and 1 means 3 channel; this same value is passed to
        /// SetCalorimeterType.
        /// </summary>
        public int GetCalorimeterType() {
            if (radioButton8Channel.Checked) {
                return 0;
            } else {
                return 1;
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e) {
        }

        /// <summary>
        /// buttonOk has DialogResult.OK, so the dialog closes after this handler even if an
        /// exception was reported.
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e) {
            try {
                ListEntry entry = (ListEntry)comboBoxThermostats.SelectedItem;
                Device tam = entry.GetDevice();
                // The placeholder row carries no device, so nothing is written.
                if (tam == null) {
                    return;
                }
                tam.SerialNumber = GetSerialNumber();
                string name = "8 Channel calorimeter";
                if (GetCalorimeterType() == 1) {
                    name = "3 Channel calorimeter";
                }
                _deviceCache.Device.Name = name;
                _deviceCache.Device.ShortName = GetSerialNumber().ToString();
                // Registers the device's id with the thermostat under the serial number before the
                // thermostat is saved.
                tam.SetContainedDevice(_deviceCache.Device.IdDevice, tam.SerialNumber);
                tam.SaveSettingsNow();

                _deviceCache.Device.SerialNumber = GetSerialNumber();
                _deviceCache.Device.SaveSettingsNow();
                Object[] args = new Object[1];
                args[0] = GetCalorimeterType();
                // Calls a method named SetCalorimeterType, public or non-public, on the device's
                // runtime type with the type as its single argument. If no such method exists, the
                // call throws and the catch below reports it.
                _deviceCache.Device.GetType().InvokeMember(
                    "SetCalorimeterType",
                    BindingFlags.Public
                        | BindingFlags.InvokeMethod
                        | BindingFlags.Instance
                        | BindingFlags.NonPublic,
                    null,
                    _deviceCache.Device,
                    args
                );
            } catch (Exception exception) {
                // The error box uses the dialog's owner as its parent.
                MessageBox.Show(
                    Owner,
                    string.Format("Exception occured.\n\nMessage={0}", exception.Message),
                    "Exception",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
            return;
        }

        private void comboBoxThermostats_SelectedIndexChanged(object sender, EventArgs e) {
            ValidateInput();
            return;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the controls and wires the TextChanged, SelectedIndexChanged and Click
        /// handlers. AcceptButton and CancelButton map Enter and Esc to OK and Cancel, and the 8
        /// channel button starts checked.
        /// </summary>
        private void InitializeComponent() {
            this.groupBoxCalType = new GroupBox();
            this.radioButton3Channel = new RadioButton();
            this.radioButton8Channel = new RadioButton();
            this.label1 = new Label();
            this.textBoxSerialNumber = new TextBox();
            this.labelInstructions = new Label();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();
            this.labelThermostats = new Label();
            this.comboBoxThermostats = new ComboBox();
            this.groupBoxCalType.SuspendLayout();
            this.SuspendLayout();
            //
            // groupBoxCalType
            //
            this.groupBoxCalType.Controls.Add(this.radioButton3Channel);
            this.groupBoxCalType.Controls.Add(this.radioButton8Channel);
            this.groupBoxCalType.Location = new Point(97, 126);
            this.groupBoxCalType.Name = "groupBoxCalType";
            this.groupBoxCalType.Size = new Size(165, 80);
            this.groupBoxCalType.TabIndex = 5;
            this.groupBoxCalType.TabStop = false;
            this.groupBoxCalType.Text = "TAMAir calorimeter type";
            //
            // radioButton3Channel
            //
            this.radioButton3Channel.AutoSize = true;
            this.radioButton3Channel.Location = new Point(25, 50);
            this.radioButton3Channel.Name = "radioButton3Channel";
            this.radioButton3Channel.Size = new Size(73, 17);
            this.radioButton3Channel.TabIndex = 1;
            this.radioButton3Channel.TabStop = true;
            this.radioButton3Channel.Text = "&3 Channel";
            this.radioButton3Channel.UseVisualStyleBackColor = true;
            //
            // radioButton8Channel
            //
            this.radioButton8Channel.AutoSize = true;
            this.radioButton8Channel.Checked = true;
            this.radioButton8Channel.Location = new Point(25, 27);
            this.radioButton8Channel.Name = "radioButton8Channel";
            this.radioButton8Channel.Size = new Size(73, 17);
            this.radioButton8Channel.TabIndex = 0;
            this.radioButton8Channel.TabStop = true;
            this.radioButton8Channel.Text = "&8 Channel";
            this.radioButton8Channel.UseVisualStyleBackColor = true;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new Point(95, 92);
            this.label1.Name = "label1";
            this.label1.Size = new Size(74, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "&Serial number:";
            //
            // textBoxSerialNumber
            //
            this.textBoxSerialNumber.Location = new Point(174, 90);
            this.textBoxSerialNumber.Name = "textBoxSerialNumber";
            this.textBoxSerialNumber.Size = new Size(89, 20);
            this.textBoxSerialNumber.TabIndex = 4;
            this.textBoxSerialNumber.TextChanged += new EventHandler(this.textBoxSerialNumber_TextChanged);
            //
            // labelInstructions
            //
            this.labelInstructions.AutoSize = true;
            this.labelInstructions.Location = new Point(55, 65);
            this.labelInstructions.Name = "labelInstructions";
            this.labelInstructions.Size = new Size(261, 13);
            this.labelInstructions.TabIndex = 2;
            this.labelInstructions.Text = "Enter an alphanumeric serial number (3 digits or more).";
            //
            // buttonOk
            //
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new Point(103, 221);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new Size(75, 23);
            this.buttonOk.TabIndex = 6;
            this.buttonOk.Text = "&OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
            //
            // buttonCancel
            //
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(182, 221);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 7;
            this.buttonCancel.Text = "&Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            //
            // labelThermostats
            //
            this.labelThermostats.AutoSize = true;
            this.labelThermostats.Location = new Point(16, 12);
            this.labelThermostats.Name = "labelThermostats";
            this.labelThermostats.Size = new Size(173, 13);
            this.labelThermostats.TabIndex = 0;
            this.labelThermostats.Text = "Thermostat containing new device.";
            //
            // comboBoxThermostats
            //
            this.comboBoxThermostats.FormattingEnabled = true;
            this.comboBoxThermostats.Location = new Point(29, 29);
            this.comboBoxThermostats.Name = "comboBoxThermostats";
            this.comboBoxThermostats.Size = new Size(309, 21);
            this.comboBoxThermostats.TabIndex = 1;
            this.comboBoxThermostats.SelectedIndexChanged += new EventHandler(this.comboBoxThermostats_SelectedIndexChanged);
            //
            // TAMAirNewFileSettings
            //
            this.AcceptButton = this.buttonOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.CausesValidation = false;
            this.ClientSize = new Size(369, 270);
            this.Controls.Add(this.comboBoxThermostats);
            this.Controls.Add(this.labelThermostats);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.labelInstructions);
            this.Controls.Add(this.groupBoxCalType);
            this.Controls.Add(this.textBoxSerialNumber);
            this.Controls.Add(this.label1);
            this.Name = "TAMAirNewFileSettings";
            this.Text = "TAMAir Calorimeter File Settings";
            this.TopMost = true;
            this.groupBoxCalType.ResumeLayout(false);
            this.groupBoxCalType.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
