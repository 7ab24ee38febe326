/*
 * Dialog that lets the user choose which TAMAir device the thermostat contains and writes that
 * choice back to the thermostat on OK. The constructor builds the combo box list from the
 * thermostat's friend devices, always with a None entry at index 0, and then selects the currently
 * contained device. While the list or the selection is being filled, _updatingDevices is raised so
 * that TransferContainedDevice does nothing during those updates. The form watches the currently
 * contained device for name changes, which rebuild the list, and disposing the form drops that
 * subscription.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using GaltaVan.Core;
    using GaltaVan.LabAssistant.Core;
    using GaltaVan.LabAssistant.Devices;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;
    using GaltaVan.LabAssistant.ExternalProcesses;
    using GaltaVan.LabAssistant.Security;
    using GaltaVan.Util;

    #endregion
    public class ContainedDeviceForm : Form
    {
        private System.ComponentModel.IContainer components;
        private Label label2;
        private ComboBox comboBoxContainedDevice;
        private Button buttonOK;
        private Button buttonCancel;

        private TextBox textBox1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // Passing an empty set removes the NameChanged handler from the watched device, so
                // it no longer calls into the disposed form.
                MonitorDevices(new Device[0]);
            }
            base.Dispose(disposing);
        }


        // <remarks>
        // The following procedure is required by the Windows Form Designer.  
        // It can be modified using the Windows Form Designer.  
        // DO NOT modify it using the code editor.
        // </remarks>
        private void InitializeComponent()
        {
            label2 = new Label();
            comboBoxContainedDevice = new ComboBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            textBox1 = new TextBox();
            SuspendLayout();
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(34, 69);
            label2.Name = "label2";
            label2.Size = new Size(93, 13);
            label2.TabIndex = 1;
            label2.Text = "Contained device:";
            // 
            // comboBoxContainedDevice
            // 
            comboBoxContainedDevice.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxContainedDevice.FormattingEnabled = true;
            comboBoxContainedDevice.Location = new Point(133, 66);
            comboBoxContainedDevice.Name = "comboBoxContainedDevice";
            comboBoxContainedDevice.Size = new Size(236, 21);
            comboBoxContainedDevice.TabIndex = 2;
            comboBoxContainedDevice.SelectedIndexChanged += new EventHandler(comboBoxContainedDevice_SelectedIndexChanged);
            // 
            // buttonOK
            // 
            buttonOK.Location = new Point(124, 113);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(75, 23);
            buttonOK.TabIndex = 3;
            buttonOK.Text = "&OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += new EventHandler(buttonOK_Click);
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(204, 113);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "&Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // textBox1
            // 
            textBox1.BorderStyle = BorderStyle.None;
            textBox1.Location = new Point(37, 16);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.Size = new Size(332, 50);
            textBox1.TabIndex = 5;
            textBox1.Text = "Before you can import a new calibration file, you must first set a contained device which will be used as a template to link the new calorimeter block with the thermostat.";
            // 
            // ContainedDeviceForm
            // 
            AcceptButton = buttonOK;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(399, 152);
            Controls.Add(textBox1);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOK);
            Controls.Add(comboBoxContainedDevice);
            Controls.Add(label2);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ContainedDeviceForm";
            Text = "Set Contained Device";
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Entries currently shown in the combo box, with None first. A freshly built list is
        /// compared against it to skip needless rebuilds.
        /// </summary>
        private List<ListEntry> _currentDeviceSet = new List<ListEntry>();
        /// <summary>
        /// Devices whose NameChanged event this form has subscribed to; MonitorDevices only uses
        /// the first entry.
        /// </summary>
        private Device[] _monitoredDevices = new Device[0];
        private TAMAirThermostatDevice _device;
        private TAMAirThermostatDeviceCache _deviceCache;
        /// <summary>
        /// A nesting counter, not a flag: UpdateDeviceLists raises it and then calls
        /// UpdateDeviceSelection, which raises it again, so it reaches 2 during that nested update.
        /// </summary>
        private int _updatingDevices;

        /// <summary>
        /// Initializes a new instance of <see cref="ContainedDeviceForm"/>.
        /// </summary>
        /// <param name="owner">The owner of the form.</param>
        /// <param name="device">The device for which to create the form.</param>
        public ContainedDeviceForm(Form owner, TAMAirThermostatDevice device)
        {
            Owner = owner;
            _device = device;
            _deviceCache = (TAMAirThermostatDeviceCache)DeviceCacheManager.GetDeviceCache(device);
            InitializeComponent();
            // OK starts disabled and is enabled only by the combo box handler once a real device
            // is selected.
            buttonOK.Enabled = false;
            // UpdateDeviceLists already ends with UpdateDeviceSelection, so the selection is
            // applied twice during construction.
            UpdateDeviceLists();
            UpdateDeviceSelection();
        }

        /// <summary>
        /// Occurs if the user presses the OK button. Indicates that the current
        /// settings of this form should be transferred to the associated 
        /// device.
        /// </summary>
        /// <param name="sender">The button object.</param>
        /// <param name="e">Event arguments.</param>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The transfer runs before the dialog closes. An UnauthorizedAccessException inside it
            // is shown to the user, but the dialog still closes with OK.
            TransferContainedDevice();
            DialogResult = DialogResult.OK;
            Close();
        }


        /// <summary>
        /// Occurs if the selected index is changed in the contained device
        /// combo box. If a device is selected, the OK button
        /// is enabled; otherwise the OK button is disabled.
        /// </summary>
        /// <param name="sender">ComboBox object.</param>
        /// <param name="e">Event Arguments.</param>
        private void comboBoxContainedDevice_SelectedIndexChanged(object sender,
            EventArgs e)
        {
            // Index 0 is the None entry, so choosing None keeps OK disabled. Example: with items
            // [None, A, B], picking B gives index 2 and enables OK.
            buttonOK.Enabled = comboBoxContainedDevice.SelectedIndex > 0;
        }

        private void Device_ContainedDeviceSetChanged(object source, DeviceSetEventArgs e)
        {
            UpdateDeviceLists();
        }

        private void DeviceTracker_DeviceSetChanged(object source, EventArgs e)
        {
            UpdateDeviceLists();
        }

        private void Device_NameChanged(object source, DeviceNameEventArgs e)
        {
            // A name change alters the entry's name, which makes the rebuilt list unequal to the
            // current one, so the combo box is refilled.
            UpdateDeviceLists();
        }

        private void SetSelectedDevice(ComboBox deviceList, Device device)
        {
            if (device != null)
            {
                // The scan starts at 1 to skip the None entry. If device is null or not in the
                // list, the selection is left unchanged.
                for (int index = 1; index < deviceList.Items.Count; index++)
                {
                    if (((ListEntry)deviceList.Items[index]).device == device)
                    {
                        deviceList.SelectedIndex = index;
                        return;
                    }
                }
            }
        }



        private void UpdateDeviceSelection()
        {
            _updatingDevices++;

            try
            {
                Device device = _device.GetContainedDevice();
                // The contained device becomes the only watched device, even when it is null.
                this.MonitorDevices(new Device[] { device });

                // Select none
                comboBoxContainedDevice.SelectedIndex = 0;
                // Because index 0 was set first, a contained device that is missing from the list
                // shows as None instead of leaving an old choice selected.
                SetSelectedDevice(this.comboBoxContainedDevice, device);
            }
            catch (Exception e)
            {
                // Any failure is passed to DeviceExceptionManager and swallowed, so the counter
                // below is still lowered.
                DeviceExceptionManager.UpdateFailed(e);
            }

            _updatingDevices--;
        }

        /// <summary>
        /// Compares entry by entry with ListEntry.Equals, so two lists are equal when they hold the
        /// same names on the same device objects in the same order.
        /// </summary>
        private static bool ArrayEquals(List<ListEntry> op1, List<ListEntry> op2)
        {
            if (op1.Count != op2.Count)
            {
                return false;
            }

            for (int i = 0; i < op1.Count; i++)
            {
                if (!op1[i].Equals(op2[i]))
                {
                    return false;
                }
            }

            return true;
        }


        private void UpdateDeviceLists()
        {
            _updatingDevices++;

            Device[] friendDevices = DeviceContaineeUtil.GetFriendDevices(this._device);

            List<ListEntry> deviceSet = new List<ListEntry>();

            // First add the None entry
            deviceSet.Add(new ListEntry(null));

            for (int i = 0; i < friendDevices.Length; i++)
            {
                Device device = friendDevices[i];
                // Only TAMAir devices among the friend devices are offered, and the thermostat
                // itself is excluded.
                if ((device is TAMAirDevice) && device != this._device)
                {
                    deviceSet.Add(new ListEntry(device));
                }
            }

            // The combo box is cleared and refilled only when the list actually changed, so an
            // unchanged list keeps its items.
            if (!ArrayEquals(deviceSet, this._currentDeviceSet))
            {
                this._currentDeviceSet = deviceSet;
                this.comboBoxContainedDevice.Items.Clear();
                for (int i = 0; i < deviceSet.Count; i++)
                {
                    this.comboBoxContainedDevice.Items.Add(deviceSet[i]);
                }
              }
            
            // The selection is reapplied on every call, whether or not the items were rebuilt.
            UpdateDeviceSelection();

            _updatingDevices--;
        }

        private sealed class ListEntry
        {
            internal Device device;
            internal String name;

            internal ListEntry(Device device)
            {
                this.device = device;

                if (this.device != null)
                {
                    // The cached name is preferred; the device's own Name is used only when no
                    // cache exists.
                    DeviceCache cache = DeviceCacheManager.GetDeviceCache(device);
                    if (cache != null)
                    {
                        name = cache.Name;
                    }
                    else
                    {
                        name = device.Name;
                    }
                }
                else
                {
                    name =
                        LabAssistantResources.GetDefaultString("t2cf_noDevice");
                }
            }

            public override String ToString()
            {
                if (device == null)
                {
                    return name;
                }

                // Example: a device named Block with IdDevice 7 is displayed as Block (7).
                return name + " (" + device.IdDevice + ")";
            }

            public override int GetHashCode()
            {
                // Hashing on name alone stays consistent with Equals, because equal entries always
                // have equal names.
                return name.GetHashCode();
            }

            public override bool Equals(Object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                if (obj.GetType() != GetType())
                {
                    return false;
                }

                ListEntry other = (ListEntry)obj;

                if (!String.Equals(other.name, name))
                {
                    return false;
                }

                // Devices are compared by reference.
                if (other.device != device)
                {
                    return false;
                }
                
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

        /// <summary>
        /// Monitor the specified device set
        /// </summary>
        /// <param name="deviceSet">The device set</param>
        private void MonitorDevices(Device[] deviceSet)
        {
            // Math.Min(1, ...) limits both loops to the first device, so at most one NameChanged
            // subscription is held at a time.
            for (int i = 0; i < Math.Min(1, this._monitoredDevices.Length); i++)
            {
                if (this._monitoredDevices[i] != null)
                {
                    this._monitoredDevices[i].NameChanged.Remove(new DeviceNameEventHandler(this.Device_NameChanged));
                }
            }

            // The array is cloned, so later changes to the caller's array cannot change which
            // device is unsubscribed next time.
            this._monitoredDevices = (Device[])deviceSet.Clone();

            for (int i = 0; i < Math.Min(1, this._monitoredDevices.Length); i++)
            {
                if (this._monitoredDevices[i] != null)
                {
                    this._monitoredDevices[i].NameChanged.AddMainThread(new DeviceNameEventHandler(this.Device_NameChanged));
                }
            }
        }

        private void TransferContainedDevice()
        {
            // If the updatingDevices is non-zero, we should not set back the 
            // device.
            if (_updatingDevices > 0)
            {
                return;
            }

            Device contained = null;
            // Index 0 leaves contained as null; any higher index takes the device from the
            // selected ListEntry.
            if (this.comboBoxContainedDevice.SelectedIndex > 0)
            {
                contained =
                    ((ListEntry)this.comboBoxContainedDevice.SelectedItem).
                        device;
            }

            try
            {
                Device oldContained = this._device.GetContainedDevice();
                // Short names are updated from the old contained device to the new one before the
                // thermostat is switched to the new device.
                DeviceContaineeUtil.SetContaineeShortNames(new Device[] { oldContained }, new Device[] { contained }, null);
                this._device.SetContainedDevice(contained);
            }
            catch (UnauthorizedAccessException ex)
            {
                // An access refusal is shown as a security message instead of propagating to
                // buttonOK_Click.
                SecurityMessage.UnauthorizedAccess(ex);
            }
        }
    }
}
