/*
 * Lets the user choose which calorimeter block the thermostat device contains. OnShow reads the
 * current contained device. If there is none, it assigns the only TAMAirDevice among the friend
 * devices, or asks through ContainedDeviceForm when there are zero or several. It then records the
 * original id and serial and fills the combo box. Choosing a different block asks for
 * confirmation; on OK the new block is stored and the application exits, and otherwise the
 * original selection is restored. The static UserLevelChanged subscription made in the constructor
 * is removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
using System.Threading;
using GaltaVan.LabAssistant.UI;
using System.Xml.Serialization;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    public class ChannelDefinitionsForm : System.Windows.Forms.Form, GaltaVan.UI.IDisplayStateListener
    {
        #region Controls declarations
        private System.ComponentModel.IContainer components;
        private ComboBox comboBoxContainedDevice;
        private Label label3;
        private Label label1;

        TAMAirThermostatDevice _device;
        TAMAirThermostatDeviceCache _deviceCache;

        /// <summary>
        /// Read once when the form is constructed and used in the restart prompt text.
        /// </summary>
        private string c_productName = LabAssistantSettings.ProductName;

        /// <summary>
        /// Display text of the node last selected while populating; the change handler compares it
        /// with the text of a non-node selection, such as the "(none)" entry, to decide whether
        /// anything changed.
        /// </summary>
        string _previousSelectedText = "";
        /// <summary>
        /// Id and serial recorded in OnShow before the combo is filled; used to tell a real change
        /// from a programmatic reselection and to restore the selection after Cancel.
        /// </summary>
        string _origContainedDeviceIdDevice = "";
        string _origContainedDeviceSerialNumber = "";
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // The static event holds a delegate referencing this form, so unsubscribing stops
                // calls after disposal and lets the form be collected.
                DisposeUserLevelEvent();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.comboBoxContainedDevice = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // comboBoxContainedDevice
            // 
            this.comboBoxContainedDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxContainedDevice.FormattingEnabled = true;
            this.comboBoxContainedDevice.Location = new System.Drawing.Point(151, 39);
            this.comboBoxContainedDevice.Name = "comboBoxContainedDevice";
            this.comboBoxContainedDevice.Size = new System.Drawing.Size(422, 21);
            this.comboBoxContainedDevice.TabIndex = 2;
            this.comboBoxContainedDevice.SelectedIndexChanged += new System.EventHandler(this.comboBoxContainedDevice_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(54, 42);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(91, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Calorimeter block:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(39, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(365, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Select which calorimeter block is contained in the thermostat.";
            // 
            // ChannelDefinitionsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(611, 285);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxContainedDevice);
            this.Controls.Add(this.label3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChannelDefinitionsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "ChannelDefinitionsPage";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #endregion Controls declarations

        #region Constructors
        /// <summary>
        /// Constructor 
        /// </summary>
        public ChannelDefinitionsForm(TAMAirThermostatDevice device)
        {
            this._device = device;
            _deviceCache = (TAMAirThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);

            InitializeComponent();

            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ShowInTaskbar = false;

            this.TopLevel = false;
            this.Dock = System.Windows.Forms.DockStyle.Fill;

            // Subscribed here and removed in DisposeUserLevelEvent; the removal works with a new
            // delegate because delegate equality compares target and method.
            LabAssistantSettings.UserLevelChanged += new EventHandler(LabAssistantSettings_UserLevelChanged);
        }
        #endregion Constructors

        /// <summary>
        /// Rebuilds the list: "(none)" at index 0, then each calorimeter node. Selection goes first
        /// to a node matching idDevice and serialNumber, then to the previously selected node, and
        /// finally to "(none)".
        /// </summary>
        private void PopulateContainedDeviceComboBox(string idDevice, string serialNumber)
        {
            TamAirCalorimeterNode previousSelection = null;
            bool selectedFound = false;
            if (comboBoxContainedDevice.SelectedItem != null &&
                comboBoxContainedDevice.SelectedItem is TamAirCalorimeterNode)
            {
                previousSelection = comboBoxContainedDevice.SelectedItem as TamAirCalorimeterNode;
            }

            comboBoxContainedDevice.Items.Clear();

            Device containedDevice = _device.GetContainedDevice();

            // Empty when no device is contained; passed as the id argument of the node lookup.
            string idDeviceToIgnore = containedDevice != null ? containedDevice.IdDevice : "";

            TamAirCalorimeterNode[] tamairCalos = 
                this.GetDeviceMapTAMAirCalorimeterNodes(idDeviceToIgnore, "", true);

            comboBoxContainedDevice.Items.Add("(none) - initialize calorimeter as a new device");
            foreach (TamAirCalorimeterNode entry in tamairCalos)
            {
                comboBoxContainedDevice.Items.Add(entry);
                bool addThis = false;

                // Id and serial are compared case-insensitively. When either serial is null, an id
                // match alone sets addThis. Example: target ("x","s1") with A("x", null) then
                // B("X","S1"): A selects and sets the text, then B matches the serial and is
                // selected.
                if (idDevice != null && idDevice.Length > 0 && entry._deviceId.ToLower().Equals(idDevice.ToLower()))
                {
                    if (serialNumber != null && entry._serialNumber != null)
                    {
                        addThis = entry._serialNumber.ToLower().Equals(serialNumber.ToLower());
                        // Once a serial match is found, later id-only matches no longer move the
                        // selection; before that, each id-only match overwrites the previous one.
                        if (selectedFound == false)
                        {
                            if (addThis)
                            {
                                selectedFound = true;
                                comboBoxContainedDevice.SelectedItem = entry;
                            }
                        }
                    }
                    else
                    {
                        addThis = true;
                    }
                }
                // Only id-only matches update _previousSelectedText; the serial-match branch above
                // selects without changing it.
                if (addThis && selectedFound == false)
                {
                    _previousSelectedText = entry.ToString();
                    comboBoxContainedDevice.SelectedItem = entry;
                }
            }

            // Falls back to the node selected before Clear, matched by id and serial ignoring
            // case.
            if (comboBoxContainedDevice.SelectedIndex < 0 && previousSelection != null)
            {
                foreach (object o in comboBoxContainedDevice.Items)
                {
                    if (o is TamAirCalorimeterNode)
                    {
                        TamAirCalorimeterNode tacParseNode = o as TamAirCalorimeterNode;

                        if (tacParseNode._deviceId.ToLower().Equals(previousSelection._deviceId.ToLower()) &&
                            tacParseNode._serialNumber.ToLower().Equals(previousSelection._serialNumber.ToLower()))
                        {
                            _previousSelectedText = o.ToString();
                            comboBoxContainedDevice.SelectedItem = o;
                            break;
                        }
                    }
                }
            }

            // Items always holds at least the "(none)" entry, so this selects index 0 when no node
            // matched.
            if (comboBoxContainedDevice.SelectedIndex < 0 && comboBoxContainedDevice.Items.Count > 0)
            {
                comboBoxContainedDevice.SelectedIndex = 0;      // want to force a selection, so...
            }
        }

        #region IDisplayStateListener Members
        /// <summary>
        /// This implementation determines the contained calorimeter block and refreshes 
        /// the calorimeter block selection.
        /// </summary>
        public void OnShow()
        {
            // Any exception here, including from populating the combo, is passed to
            // DeviceExceptionManager rather than rethrown.
            try
            {
                // Calls the device directly rather than through the null-returning wrapper below;
                // with no nodes the method returns, leaving the combo and recorded originals
                // unchanged.
                TamAirCalorimeterNode[] childDevices = _device.GetDeviceMapTAMAirCalorimeterNodes("", "", true);
                if (childDevices == null || childDevices.Length == 0) {return;}

                Device containedDevice = _device.GetContainedDevice();

                if (containedDevice == null || containedDevice.IdDevice.Length == 0)
                {
                    // Only TAMAirDevice friends count. Exactly one is assigned and stored through
                    // SetContainedDevice; zero or several open the chooser dialog.
                    Device[] friendDevices = DeviceContaineeUtil.GetFriendDevices(_device);
                    List<Device> devices = new List<Device>();

                    foreach (Device d in friendDevices)
                    {
                        if (d is TAMAirDevice)
                        {
                            devices.Add(d);
                        }
                    }

                    if (devices.Count == 1)
                    {
                        containedDevice = devices[0];
                        _device.SetContainedDevice(containedDevice.IdDevice, containedDevice.SerialNumber);
                    }
                    else
                    {
                        ContainedDeviceForm containedDeviceForm =
                            new ContainedDeviceForm(this, _device);
                        System.Windows.Forms.DialogResult dlg = containedDeviceForm.ShowDialog();
                        containedDeviceForm.Dispose();
                        // Cancel leaves the combo unpopulated. After any other result
                        // containedDevice is not re-read, so the values recorded below come from
                        // the earlier lookup.
                        if (dlg == System.Windows.Forms.DialogResult.Cancel)
                        {
                            return;
                        }
                    }
                }

                // Null values become empty strings. PopulateContainedDeviceComboBox then finds no
                // id to match, and the ToLower calls in the change handler have a value to work
                // on.
                _origContainedDeviceIdDevice = containedDevice != null && containedDevice.IdDevice != null?containedDevice.IdDevice:"";
                _origContainedDeviceSerialNumber = containedDevice != null && containedDevice.SerialNumber != null?containedDevice.SerialNumber:"";

                // The originals are set before populating, so a programmatic selection of the node
                // matching both values returns early in the change handler instead of prompting.
                PopulateContainedDeviceComboBox(_origContainedDeviceIdDevice, _origContainedDeviceSerialNumber);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnShowFailed(ex);
            }

        }

        /// <summary>
        /// This implementation does nothing.
        /// </summary>
        public void OnHide()
        {
        }
        #endregion

        private void comboBoxContainedDevice_SelectedIndexChanged(object sender, EventArgs e)
        {
            string idDevice = "";
            string serialNumber = "";

            object selectedObject = comboBoxContainedDevice.Items[comboBoxContainedDevice.SelectedIndex];

            // A node counts as changed when its id or serial differs from the recorded originals,
            // ignoring case. Example: originals "DEV1"/"S1" and node "dev1"/"s1" returns; node
            // "dev1"/"s2" prompts and would store "dev1","s2".
            if (selectedObject is TamAirCalorimeterNode)
            {
                TamAirCalorimeterNode tacParseNode = selectedObject as TamAirCalorimeterNode;

                string idDeviceNew = tacParseNode._deviceId != null?tacParseNode._deviceId:"";
                string serialNumberNew = tacParseNode._serialNumber != null?tacParseNode._serialNumber:"";

                if ((_origContainedDeviceIdDevice != null && !_origContainedDeviceIdDevice.ToLower().Equals(idDeviceNew.ToLower())) ||
                    (_origContainedDeviceSerialNumber != null && !_origContainedDeviceSerialNumber.ToLower().Equals(serialNumberNew.ToLower())))
                {
                    idDevice = idDeviceNew.ToLower();
                    serialNumber = serialNumberNew.ToLower();
                }
                else
                {
                    return;
                }
            }
            else
            {
                // For non-node entries the text is compared with _previousSelectedText, ignoring
                // case and any '{' or '}'; idDevice and serialNumber stay empty, so OK on "(none)"
                // stores an empty contained device.
                string previous = _previousSelectedText.ToLower().Replace("{", "");
                previous = previous.Replace("}", "");

                string selected = selectedObject.ToString().ToLower().Replace("{", "");
                selected = selected.Replace("}", "");

                if (previous.Equals(selected))
                {
                    return;
                }
            }

            MessageBoxEx.TextParam[] dFormat = 
                new MessageBoxEx.TextParam[] 
                        {
                             new MessageBoxEx.TextParam(String.Format(
                                    "You have changed the calorimeter block selection to use '{0}'.\r\n\r\n",
                                    selectedObject.ToString()), null, null, 10f, null)
                            ,new MessageBoxEx.TextParam(String.Format(
                                    "Click 'OK' to shutdown {0}.\r\n\r\n", c_productName), Color.Red, null, 15f, FontStyle.Underline)
                            ,new MessageBoxEx.TextParam(String.Format(
                                    "You will need to manually start {0} to " +
                                    "load the new file settings.", c_productName), Color.Red, null, 15f, FontStyle.Underline)
                        };

            MessageBoxEx.DlgResult dlgResult = MessageBoxEx.Show(this, String.Format("Restart {0}", c_productName),
                dFormat, MessageBoxEx.MB_ICONS.Information, MessageBoxEx.MB_BTNS.OK_CANCEL);

            if (dlgResult == MessageBoxEx.DlgResult.OK)
            {
                // The new block is stored before shutdown. The UI thread then blocks for two
                // seconds under a wait cursor before Application.Exit.
                _device.SetContainedDevice(idDevice, serialNumber);
                this.Cursor = Cursors.WaitCursor;
                Thread.Sleep(2000);
                Application.Exit();
            }

            // restore setting
            foreach (object o in comboBoxContainedDevice.Items)
            {
                if (o is TamAirCalorimeterNode)
                {
                    TamAirCalorimeterNode tacParseNode = o as TamAirCalorimeterNode;

                    if (tacParseNode._deviceId != null &&
                        tacParseNode._deviceId.ToLower().Equals(_origContainedDeviceIdDevice.ToLower()) &&
                        tacParseNode._serialNumber != null &&
                        tacParseNode._serialNumber.ToLower().Equals(_origContainedDeviceSerialNumber.ToLower()))
                    {
                        comboBoxContainedDevice.SelectedItem = o;
                    }
                }
            }
        }

        void Device_ContainedDeviceSetChanged(object source, DeviceSetEventArgs e)
        {
        }

        void DeviceTracker_DeviceSetChanged(object source, EventArgs e)
        {
        }

        void Device_NameChanged(object source, DeviceNameEventArgs e)
        {
        }

        /// <summary>
        /// Pairs a Device with a display name, taken from its cache when one exists and otherwise
        /// from the device. A null device shows the resource default string and no id.
        /// </summary>
        private sealed class ListEntry
        {
            internal Device device;
            internal string name;

            internal ListEntry(Device device)
            {
                this.device = device;
                if (this.device != null)
                {
                    DeviceCache cache = DeviceCacheManager.GetDeviceCache(device);
                    if (cache != null)
                    {
                        this.name = cache.Name;
                    }
                    else
                    {
                        this.name = device.Name;
                    }
                }
                else
                {
                    this.name = LabAssistantResources.GetDefaultString("t2cf_noDevice");
                }
            }

            public override string ToString()
            {
                if (this.device == null)
                {
                    return this.name;
                }
                return (this.name + " (" + this.device.IdDevice + ")");
            }

            public override int GetHashCode()
            {
                return this.name.GetHashCode();
            }

            /// <summary>
            /// Equal only for the same runtime type, equal names and the same Device reference;
            /// GetHashCode uses the name alone, which equal entries share.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (!obj.GetType().Equals(base.GetType()))
                {
                    return false;
                }
                ListEntry entry = (ListEntry)obj;
                if (!String.Equals(entry.name, this.name))
                {
                    return false;
                }
                if (!object.ReferenceEquals(entry.device, this.device))
                {
                    return false;
                }
                return true;
            }

            public bool IsDevice()
            {
                return (this.device != null);
            }

            public Device GetDevice()
            {
                return this.device;
            }
        }

        /// <summary>
        /// Delegates to the device and swallows any exception, returning null, so callers must
        /// accept a null array.
        /// </summary>
        public TamAirThermostatNode[] GetDeviceMapTAMAirThermostatNodes(string idDevice, string containedDevice, string serialNumber, bool reload)
        {
            try
            {
                TamAirThermostatNode[] thermostatNodes = 
                    _device.GetDeviceMapTAMAirThermostatNodes(idDevice, containedDevice, serialNumber, reload);

                return thermostatNodes;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Same swallow-and-return-null pattern; PopulateContainedDeviceComboBox uses this wrapper,
        /// while OnShow calls the device directly.
        /// </summary>
        public TamAirCalorimeterNode[] GetDeviceMapTAMAirCalorimeterNodes(string idDevice, string serialNumber, bool reload)
        {
            try
            {
                TamAirCalorimeterNode[] tamairNodes = 
                    _device.GetDeviceMapTAMAirCalorimeterNodes(idDevice, serialNumber, reload);

                return tamairNodes;
            }
            catch (Exception)
            {
            }

            return null;
        }

        void LabAssistantSettings_UserLevelChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }

        void UpdateSecurityUI()
        {
        }

        private void DisposeUserLevelEvent()
        {
            LabAssistantSettings.UserLevelChanged -= new EventHandler(LabAssistantSettings_UserLevelChanged);
        }
    }
}
