/*
 * Shows a page, hosted inside another window, for a thermostat device. It lets the user choose
 * which TAMAir device the thermostat contains, add a temperature calibration point, switch
 * non-linear temperature correction on or off, and send voltage and reference-resistance
 * calibration values to the contained device. UpdateDeviceLists builds the combo box from the
 * device's friend devices and then calls UpdateDeviceSelection to select the current containee.
 * OnShow subscribes to device-set changes and OnHide removes those subscriptions and the rename
 * watch, so every change after OnShow rebuilds the list. The updatingDevices counter blocks
 * TransferContainedDevice while the code itself changes the combo box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

// Dialect and environment:
using GaltaVan.UI;

// Base functionality:
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    /// <summary>
    /// Advanced settings page
    /// </summary>
    public class AdvancedSettingsPage : Form, IDisplayStateListener
    {
        #region Private fields

        private TAMAirThermostatDevice device;
        private TAMAirThermostatDeviceCache deviceCache;
        /// <summary>
        /// Counts nested refreshes in progress; while it is above zero, selection-change events are
        /// ignored so they are not written back to the device. It is a counter rather than a flag
        /// because UpdateDeviceLists calls UpdateDeviceSelection, which raises it again.
        /// </summary>
        private int updatingDevices;
        private Label label1;
        private ComboBox comboBoxContainedDevice;
        private Button buttonManageCalibrationPoints;
        private GroupBox groupBox4;
        private SubscriberEdit subscriberEdit2;
        private Label label7;
        private Button buttonSetTemperature;
        private GroupBox groupBox3;
        private FormattedEdit editSetTemperature;
        private Label label9;
        private SubscriberCheckbox checkBoxUseNonLinTempCorr;
        private Button buttonSetUseNonLinTemperatureCorrection;
        private SubscriberCheckbox subscriberCheckbox1;
        private GroupBox groupBox2;
        private SubscriberEdit subscriberEdit1;
        private SubscriberEdit subscriberEdit3;
        private Label label3;
        private Label label4;
        private Button bnSetCalibrationData;
        private GroupBox groupBox1;
        private Label label2;
        private Label label5;
        private SubscriberEdit editRRef;
        private SubscriberEdit editVoltage;

        #endregion

        #region Private types

        /// <summary>
        /// Combo box item pairing a device with its display text; a null device stands for the "no
        /// device" choice.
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
                    DeviceCache deviceCache;
                    deviceCache = DeviceCacheManager.GetDeviceCache( device );

                    if (deviceCache != null)
                    {
                        // Uses the cache's names when a cache exists and the device's own names
                        // otherwise; a short name "T1" with name "Thermo" gives "T1[Thermo]", and
                        // an empty short name gives just "Thermo".
                        if (deviceCache.ShortName != null && deviceCache.ShortName.Length > 0)
                            this.name = deviceCache.ShortName + "[" + deviceCache.Name + "]";
                        else
                            this.name = deviceCache.Name;
                    }
                    else
                    {
                        if (device.ShortName != null && device.ShortName.Length > 0)
                            this.name = device.ShortName + "[" + device.Name + "]";
                        else
                            this.name = device.Name;
                    }
                }
                else
                    this.name = LabAssistantResources.GetDefaultString("t2cf_noDevice");
            }

            /// <summary>
            /// Summary description for ToString.
            /// </summary>
            public override string ToString()
            {
                return this.name;
            }

            /// <summary>
            /// Hashes the name only, which agrees with Equals because equal entries always have
            /// equal names.
            /// </summary>
            public override int GetHashCode()
            {
                return this.name.GetHashCode();
            }

            
            /// <summary>
            /// Entries match only when they have the exact same type, the same name and the same
            /// device reference, so a rename alone counts as a change in ArrayEquals.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                if (obj.GetType() != this.GetType()) return false;
                ListEntry other = (ListEntry)obj;
                if (!string.Equals(other.name, this.name)) return false;
                if (other.device != this.device) return false;
                return true;
            }
        }

        #endregion

        #region Private fields

        /// <summary>
        /// The unfiltered list from the last rebuild, including non-TAMAir devices left out of the
        /// combo box, so later comparisons see every friend device.
        /// </summary>
        private List<ListEntry> currentDeviceSet = new List<ListEntry>();
        /// <summary>
        /// Devices whose NameChanged event is subscribed; starts empty so the first MonitorDevices
        /// call has nothing to remove.
        /// </summary>
        private Device[] monitoredDevices = new Device[0];
        private IContainer components;

        #endregion


        #region Construction and destruction

        /// <summary>
        /// Summary description for AdvancedSettingsPage.
        /// </summary>
        public AdvancedSettingsPage(TAMAirThermostatDevice device)
        {
            this.device = device;
            this.deviceCache = (TAMAirThermostatDeviceCache)DeviceCacheManager.GetDeviceCache( device );
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Not top-level, so the form can be placed as a child control and fill its host.
            TopLevel = false;
            Dock = DockStyle.Fill;
            // Starts with an undefined temperature, so the next UpdateButtonStates call disables
            // the calibration button until a value is typed.
            editSetTemperature.Text = "";
            editSetTemperature.Undefined = true;

            this.UpdateDeviceLists();
            this.UpdateDeviceSelection();
        }

        #endregion

        #region IDisplayStateListener Members

        /// <summary>
        /// Summary description for OnShow.
        /// </summary>
        public void OnShow()
        {
            try
            {
                // While the page is visible, changes to the contained set or to the global device
                // set rebuild the list; OnHide removes both handlers.
                this.device.ContainedDeviceSetChanged.AddMainThread( this.Device_ContainedDeviceSetChanged );
                DeviceTracker.Current.DeviceSetChanged += this.DeviceTracker_DeviceSetChanged;

                // Refreshes on show, because changes made while hidden were not observed.
                this.UpdateDeviceLists();
                this.UpdateButtonStates();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnShowFailed( ex );
            }
        }

        /// <summary>
        /// Summary description for OnHide.
        /// </summary>
        public void OnHide()
        {
            try
            {
                // Stop listening to dynamic changes
                DeviceTracker.Current.DeviceSetChanged -= this.DeviceTracker_DeviceSetChanged;
                this.device.ContainedDeviceSetChanged.Remove( this.Device_ContainedDeviceSetChanged );

                // An empty set drops the rename subscription without adding a new one.
                this.MonitorDevices( new Device[0] );
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnHideFailed( ex );
            }
        }

        #endregion

        #region Private functions

        private void UpdateButtonStates()
        {
            // The button is enabled only when the field holds a defined value.
            bool setDatabasesDisabled = editSetTemperature.Undefined;

            this.buttonSetTemperature.Enabled = ( setDatabasesDisabled == false);
        }


        /// <summary>
        /// Starts at index 1 because index 0 is the "no device" entry; a null or unlisted device
        /// leaves the selection unchanged.
        /// </summary>
        private void SetSelectedDevice(ComboBox deviceList, Device device)
        {
            if (device != null)
            {
                for (int deviceIterator = 1; deviceIterator < deviceList.Items.Count; deviceIterator++)
                {
                    if (((ListEntry)deviceList.Items[deviceIterator]).device == device)
                    {
                        deviceList.SelectedIndex = deviceIterator;
                        break;
                    }
                }
            }
        }

        private void UpdateDeviceSelection()
        {
            // Raised so the selection changes below do not trigger TransferContainedDevice.
            this.updatingDevices++;
            try
            {
                Device containedDevice;
                containedDevice = this.device.GetContainedDevice();
                // Watches the containee's name so a rename rebuilds the list text.
                this.MonitorDevices( new Device[] { containedDevice } );
                // Resets to "no device" first, so a containee that is not in the combo box leaves
                // index 0 selected.
                this.comboBoxContainedDevice.SelectedIndex = 0;
                this.SetSelectedDevice( this.comboBoxContainedDevice, containedDevice );
            }
            catch (Exception e)
            {
                DeviceExceptionManager.UpdateFailed( e );
            }
            // Lowered after the catch, so a failed update still restores the counter.
            this.updatingDevices--;
        }

        /// <summary>
        /// Compares position by position, so the same entries in a different order count as
        /// different.
        /// </summary>
        private static bool ArrayEquals(List<ListEntry> op1, List<ListEntry> op2)
        {
            if (op1.Count != op2.Count) return false;
            for (int i = 0; i < op1.Count; i++)
            {
                if (op1[i].Equals(op2[i]) == false)
                    return false;
            }
            return true;
        }

        private void UpdateDeviceLists()
        {
            this.updatingDevices++;

            // The new list is the "no device" entry followed by every friend device except this
            // thermostat.
            Device[] deviceSet = DeviceContaineeUtil.GetFriendDevices(this.device);
            List<ListEntry> newDeviceSet = new List<ListEntry>();
            newDeviceSet.Add(new ListEntry(null));
            for (int deviceIterator = 0; deviceIterator < deviceSet.Length; deviceIterator++)
            {
                Device candidateDevice = deviceSet[deviceIterator];
                if (candidateDevice == this.device) continue;

                newDeviceSet.Add(new ListEntry(candidateDevice));
            }

            // Rebuilds the items only when the list changed; clearing raises selection events,
            // which the raised counter suppresses. Friends [self, A (TAMAir), B (other)] give the
            // list [none, A, B], but the combo box holds only [none, A].
            if (ArrayEquals(newDeviceSet, this.currentDeviceSet) == false)
            {
                this.currentDeviceSet = newDeviceSet;
                this.comboBoxContainedDevice.Items.Clear();
                for (int j = 0; j < newDeviceSet.Count; j++)
                {
                    ListEntry le = newDeviceSet[j];
                    if (le != null)
                    {
                        // Only the "no device" entry and TAMAirDevice instances are put into the combo box.
                        if( le.device == null || le.device is TAMAir.TAMAirDevice )
                        {
                            this.comboBoxContainedDevice.Items.Add(newDeviceSet[j]);
                        }
                    }
                }
            }

            // Restores the selection, which clearing the items would have lost.
            this.UpdateDeviceSelection();
            this.updatingDevices--;
        }

        private void MonitorDevices(Device[] deviceSet)
        {
            // Math.Min(1, …) limits the work to the first element at most, which covers the empty
            // and one-element arrays used here.
            for (int deviceIterator = 0; deviceIterator < Math.Min(1, this.monitoredDevices.Length); deviceIterator++)
            {
                if (this.monitoredDevices[deviceIterator] != null)
                {
                    this.monitoredDevices[deviceIterator].NameChanged.Remove(this.Device_NameChanged);
                }
            }

            // Cloned so later changes to the caller's array do not change which devices are
            // unsubscribed next time.
            this.monitoredDevices = (Device[])deviceSet.Clone();
            for (int deviceIterator = 0; deviceIterator < Math.Min(1, this.monitoredDevices.Length); deviceIterator++)
            {
                if (this.monitoredDevices[deviceIterator] != null)
                {
                    this.monitoredDevices[deviceIterator].NameChanged.AddMainThread(this.Device_NameChanged);
                }
            }
        }

        private void TransferContainedDevice()
        {
            // Ignores selection changes made by the refresh code.
            if (this.updatingDevices > 0) return;

            Device containee = null;
            // Index 0 leaves the containee null, which clears the containment.
            if (this.comboBoxContainedDevice.SelectedIndex > 0)
            {
                containee = ((ListEntry)this.comboBoxContainedDevice.SelectedItem).device;
            }

            try
            {
                Device previousContainee;
                previousContainee = this.device.GetContainedDevice();
                // Updates the short names of the old and new containees before the device switches
                // to the new one.
                DeviceContaineeUtil.SetContaineeShortNames(new Device[]{previousContainee}, new Device[]{containee}, null);
                this.device.SetContainedDevice(containee);


            }

            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
                // Only access-denied errors are handled here; any other exception leaves the
                // method.
                SecurityMessage.UnauthorizedAccess(unauthorizedAccessException);
            }
        }

        #endregion

        #region Protected functions

        /// <summary>
        /// Summary description for Dispose.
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

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxContainedDevice = new System.Windows.Forms.ComboBox();
            this.buttonManageCalibrationPoints = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label7 = new System.Windows.Forms.Label();
            this.buttonSetTemperature = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.editSetTemperature = new GaltaVan.UI.FormattedEdit();
            this.label9 = new System.Windows.Forms.Label();
            this.checkBoxUseNonLinTempCorr = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.buttonSetUseNonLinTemperatureCorrection = new System.Windows.Forms.Button();
            this.subscriberCheckbox1 = new GaltaVan.LabAssistant.UI.SubscriberCheckbox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.bnSetCalibrationData = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.editRRef = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.editVoltage = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label2 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox4.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(23, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Contained device:";
            // 
            // comboBoxContainedDevice
            // 
            this.comboBoxContainedDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxContainedDevice.FormattingEnabled = true;
            this.comboBoxContainedDevice.Location = new System.Drawing.Point(122, 6);
            this.comboBoxContainedDevice.Name = "comboBoxContainedDevice";
            this.comboBoxContainedDevice.Size = new System.Drawing.Size(200, 21);
            this.comboBoxContainedDevice.TabIndex = 2;
            this.comboBoxContainedDevice.SelectedIndexChanged += new System.EventHandler(this.comboBoxContainedDevice_SelectedIndexChanged);
            // 
            // buttonManageCalibrationPoints
            // 
            this.buttonManageCalibrationPoints.Location = new System.Drawing.Point(23, 106);
            this.buttonManageCalibrationPoints.Name = "buttonManageCalibrationPoints";
            this.buttonManageCalibrationPoints.Size = new System.Drawing.Size(134, 23);
            this.buttonManageCalibrationPoints.TabIndex = 10;
            this.buttonManageCalibrationPoints.Text = "Calibration points...";
            this.buttonManageCalibrationPoints.Click += new System.EventHandler(this.buttonManageCalibrationPoints_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.subscriberEdit2);
            this.groupBox4.Controls.Add(this.label7);
            this.groupBox4.Location = new System.Drawing.Point(299, 42);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(205, 48);
            this.groupBox4.TabIndex = 8;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Current temperature";
            // 
            // subscriberEdit2
            // 
            this.subscriberEdit2.AllowFocus = false;
            this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit2.DataSetKey = "volatileData.publicData.stateData.temperature";
            this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Info;
            this.subscriberEdit2.Format = "#.00000";
            this.subscriberEdit2.Location = new System.Drawing.Point(110, 18);
            this.subscriberEdit2.Name = "subscriberEdit2";
            this.subscriberEdit2.ParsePrefix = false;
            this.subscriberEdit2.ReadOnlyDefault = false;
            this.subscriberEdit2.Size = new System.Drawing.Size(74, 20);
            this.subscriberEdit2.Subscribe = true;
            this.subscriberEdit2.TabIndex = 0;
            this.subscriberEdit2.TabStop = false;
            this.subscriberEdit2.WantReturn = true;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(12, 20);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(84, 16);
            this.label7.TabIndex = 1;
            this.label7.Text = "Temperature:";
            // 
            // buttonSetTemperature
            // 
            this.buttonSetTemperature.Location = new System.Drawing.Point(244, 54);
            this.buttonSetTemperature.Name = "buttonSetTemperature";
            this.buttonSetTemperature.Size = new System.Drawing.Size(36, 26);
            this.buttonSetTemperature.TabIndex = 7;
            this.buttonSetTemperature.Text = "->";
            this.buttonSetTemperature.Click += new System.EventHandler(this.buttonSetTemperature_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.editSetTemperature);
            this.groupBox3.Controls.Add(this.label9);
            this.groupBox3.Location = new System.Drawing.Point(23, 42);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(207, 48);
            this.groupBox3.TabIndex = 9;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Calibration of temperature";
            // 
            // editSetTemperature
            // 
            this.editSetTemperature.BackColor = System.Drawing.Color.Transparent;
            this.editSetTemperature.EditColor = System.Drawing.SystemColors.Window;
            this.editSetTemperature.Location = new System.Drawing.Point(110, 18);
            this.editSetTemperature.Name = "editSetTemperature";
            this.editSetTemperature.ParsePrefix = false;
            this.editSetTemperature.Size = new System.Drawing.Size(74, 20);
            this.editSetTemperature.TabIndex = 1;
            this.editSetTemperature.Value = 0;
            this.editSetTemperature.TextChanged += new System.EventHandler(this.editSetTemperature_TextChanged);
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(12, 20);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(78, 16);
            this.label9.TabIndex = 0;
            this.label9.Text = "Temperature:";
            // 
            // checkBoxUseNonLinTempCorr
            // 
            this.checkBoxUseNonLinTempCorr.AutoSize = true;
            this.checkBoxUseNonLinTempCorr.DataSetKey = "persistentData.publicData.temperatureCalculation.useNonLinTemperatureCorrection";
            this.checkBoxUseNonLinTempCorr.Location = new System.Drawing.Point(23, 144);
            this.checkBoxUseNonLinTempCorr.Name = "checkBoxUseNonLinTempCorr";
            this.checkBoxUseNonLinTempCorr.ReadOnlyDefault = false;
            this.checkBoxUseNonLinTempCorr.Size = new System.Drawing.Size(203, 17);
            this.checkBoxUseNonLinTempCorr.TabIndex = 11;
            this.checkBoxUseNonLinTempCorr.Text = "Use non-linear temperature correction";
            this.checkBoxUseNonLinTempCorr.ThreeState = true;
            // 
            // buttonSetUseNonLinTemperatureCorrection
            // 
            this.buttonSetUseNonLinTemperatureCorrection.Location = new System.Drawing.Point(244, 139);
            this.buttonSetUseNonLinTemperatureCorrection.Name = "buttonSetUseNonLinTemperatureCorrection";
            this.buttonSetUseNonLinTemperatureCorrection.Size = new System.Drawing.Size(36, 26);
            this.buttonSetUseNonLinTemperatureCorrection.TabIndex = 12;
            this.buttonSetUseNonLinTemperatureCorrection.Text = "->";
            this.buttonSetUseNonLinTemperatureCorrection.Click += new System.EventHandler(this.buttonSetUseNonLinTemperatureCorrection_Click);
            // 
            // subscriberCheckbox1
            // 
            this.subscriberCheckbox1.AutoSize = true;
            this.subscriberCheckbox1.DataSetKey = "persistentData.publicData.temperatureCalculation.useNonLinTemperatureCorrection";
            this.subscriberCheckbox1.Location = new System.Drawing.Point(299, 144);
            this.subscriberCheckbox1.Name = "subscriberCheckbox1";
            this.subscriberCheckbox1.ReadOnlyDefault = true;
            this.subscriberCheckbox1.Size = new System.Drawing.Size(211, 17);
            this.subscriberCheckbox1.Subscribe = true;
            this.subscriberCheckbox1.TabIndex = 13;
            this.subscriberCheckbox1.Text = "Using non-linear temperature correction";
            this.subscriberCheckbox1.ThreeState = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.subscriberEdit1);
            this.groupBox2.Controls.Add(this.subscriberEdit3);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Location = new System.Drawing.Point(298, 177);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(205, 72);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Current calibration data";
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit1.DataSetKey = "persistentData.publicData.hwCalibrationData.rRef";
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit1.Format = "#.00";
            this.subscriberEdit1.Location = new System.Drawing.Point(93, 39);
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ReadOnlyDefault = true;
            this.subscriberEdit1.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 2;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.UsePrefix = true;
            this.subscriberEdit1.WantedUnit = "ohm";
            // 
            // subscriberEdit3
            // 
            this.subscriberEdit3.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit3.DataSetKey = "persistentData.publicData.hwCalibrationData.uHeaters";
            this.subscriberEdit3.EditColor = System.Drawing.SystemColors.Control;
            this.subscriberEdit3.Format = "#.000";
            this.subscriberEdit3.Location = new System.Drawing.Point(93, 16);
            this.subscriberEdit3.Name = "subscriberEdit3";
            this.subscriberEdit3.ReadOnlyDefault = true;
            this.subscriberEdit3.Size = new System.Drawing.Size(70, 20);
            this.subscriberEdit3.Subscribe = true;
            this.subscriberEdit3.TabIndex = 1;
            this.subscriberEdit3.TabStop = false;
            this.subscriberEdit3.UsePrefix = true;
            this.subscriberEdit3.WantedUnit = "V";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 43);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(78, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Ref resistance:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 20);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(46, 13);
            this.label4.TabIndex = 1;
            this.label4.Text = "Voltage:";
            // 
            // bnSetCalibrationData
            // 
            this.bnSetCalibrationData.Location = new System.Drawing.Point(243, 205);
            this.bnSetCalibrationData.Name = "bnSetCalibrationData";
            this.bnSetCalibrationData.Size = new System.Drawing.Size(37, 23);
            this.bnSetCalibrationData.TabIndex = 15;
            this.bnSetCalibrationData.Text = "->";
            this.bnSetCalibrationData.UseVisualStyleBackColor = true;
            this.bnSetCalibrationData.Click += new System.EventHandler(this.bnSetCalibrationData_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.editRRef);
            this.groupBox1.Controls.Add(this.editVoltage);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Location = new System.Drawing.Point(22, 177);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(205, 72);
            this.groupBox1.TabIndex = 14;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Set calibration data";
            // 
            // editRRef
            // 
            this.editRRef.BackColor = System.Drawing.Color.Transparent;
            this.editRRef.DataSetKey = "persistentData.publicData.hwCalibrationData.rRef";
            this.editRRef.EditColor = System.Drawing.SystemColors.Window;
            this.editRRef.Format = "#.00";
            this.editRRef.Location = new System.Drawing.Point(93, 39);
            this.editRRef.Name = "editRRef";
            this.editRRef.ReadOnlyDefault = false;
            this.editRRef.Size = new System.Drawing.Size(70, 20);
            this.editRRef.TabIndex = 2;
            this.editRRef.TabStop = false;
            this.editRRef.UsePrefix = true;
            this.editRRef.WantedUnit = "ohm";
            // 
            // editVoltage
            // 
            this.editVoltage.BackColor = System.Drawing.Color.Transparent;
            this.editVoltage.DataSetKey = "persistentData.publicData.hwCalibrationData.uHeaters";
            this.editVoltage.EditColor = System.Drawing.SystemColors.Window;
            this.editVoltage.Format = "#.000";
            this.editVoltage.Location = new System.Drawing.Point(93, 16);
            this.editVoltage.Name = "editVoltage";
            this.editVoltage.ReadOnlyDefault = false;
            this.editVoltage.Size = new System.Drawing.Size(70, 20);
            this.editVoltage.TabIndex = 1;
            this.editVoltage.TabStop = false;
            this.editVoltage.UsePrefix = true;
            this.editVoltage.WantedUnit = "V";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 43);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(78, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Ref resistance:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 20);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(46, 13);
            this.label5.TabIndex = 1;
            this.label5.Text = "Voltage:";
            // 
            // AdvancedSettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(619, 395);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.bnSetCalibrationData);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.subscriberCheckbox1);
            this.Controls.Add(this.buttonSetUseNonLinTemperatureCorrection);
            this.Controls.Add(this.checkBoxUseNonLinTempCorr);
            this.Controls.Add(this.buttonManageCalibrationPoints);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.buttonSetTemperature);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.comboBoxContainedDevice);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AdvancedSettingsPage";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "AdvancedSettingsPage";
            this.groupBox4.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private void comboBoxContainedDevice_SelectedIndexChanged( object sender, EventArgs e )
        {
		    // A user selection becomes the device's new containee.
		    this.TransferContainedDevice();
        }

        private void Device_ContainedDeviceSetChanged( object source, DeviceSetEventArgs e )
        {
            // Each of these handlers rebuilds the list and resyncs the selection.
            this.UpdateDeviceLists();
        }

        private void DeviceTracker_DeviceSetChanged( object source, EventArgs e )
        {
            this.UpdateDeviceLists();
        }

        private void Device_NameChanged( object source, DeviceNameEventArgs e )
        {
            this.UpdateDeviceLists();
        }

        #endregion

        private void buttonManageCalibrationPoints_Click(object sender, EventArgs e)
        {
            // The modal dialog is disposed as soon as it closes.
            using (ManageTempCalibrationsDialog dialog = new ManageTempCalibrationsDialog(this.device))
            {
                dialog.ShowDialog(this);
            }
        }

        private void buttonSetTemperature_Click(object sender, EventArgs e)
        {
            // Nothing is changed unless the user confirms with OK.
            DialogResult res = MessageBox.Show(this, "Are you sure that you want to add a " +
                "temperature calibration point?", LabAssistantCore.ApplicationName,
                MessageBoxButtons.OKCancel);

            if (res != DialogResult.OK)
                return;

            try
            {
                double val = this.editSetTemperature.Value;

                this.device.CalibratePtToMeasuredTemperature(val);

                // Clearing the field raises TextChanged, which disables the button until a new
                // value is entered.
                this.editSetTemperature.Text = "";
                this.editSetTemperature.Undefined = true;
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void editSetTemperature_TextChanged( object sender, EventArgs e )
        {
            this.UpdateButtonStates();
        }

        private void buttonSetUseNonLinTemperatureCorrection_Click(object sender, EventArgs e)
        {
            // With ThreeState on, a standard CheckBox also reports Checked as true in the
            // indeterminate state, so that state also turns the correction on.
            bool useNonLinTempCorr = this.checkBoxUseNonLinTempCorr.Checked;

            try
            {
                this.device.UseNonLinearTemperatureCorrection = useNonLinTempCorr;
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void bnSetCalibrationData_Click(object sender, EventArgs e)
        {
            try
            {
                // Writes both edits to the data set first, then parses the same texts and passes
                // them to the device as (voltage, resistance). A containee that is not a
                // TAMAirDevice makes the cast throw, which is reported as a failed action. A null
                // containee updates only the data set.
                this.editRRef.TransferToDataSet();
                this.editVoltage.TransferToDataSet();
                TAMAirDevice tamAir = (TAMAirDevice)this.device.GetContainedDevice();

                if (tamAir != null)
                    tamAir.TransferNewVoltageAndResistanceCalibrationValuesToCalorimeter(Double.Parse(editVoltage.Text), Double.Parse(editRRef.Text));
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }
    } // End of class AdvancedSettingsPage
} // End of namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
